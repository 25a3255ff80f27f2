namespace Renretec.Core.Lisans;

/// <summary>
/// Bir lisans denetiminin sonucu: durum, okunur açıklama, lisans verisi ve bitişe kalan süre.
/// </summary>
public sealed record LisansSonucu(LisansDurumu Durum, string Aciklama, LisansVerisi? Veri = null, TimeSpan? Kalan = null)
{
    /// <summary>Araçlar yalnız iki geçerli durumda açılır.</summary>
    public bool AraclarAcik => Durum is LisansDurumu.Gecerli or LisansDurumu.GecerliYenilenmeli;

    /// <summary>Geçerli lisansın bitişine uyarı süresinden az kaldı.</summary>
    public bool BitisYakin => AraclarAcik && Kalan is { } k && k <= LisansPolitikasi.UyariSuresi;

    public string? Uyari => BitisYakin
        ? $"Lisansin bitmesine {Math.Max(0, Math.Round(Kalan!.Value.TotalHours, 1))} saat kaldi; yenileyin."
        : null;
}

/// <summary>İmzalı lisansın içeriği. AboneSonu == DateTimeOffset.MaxValue: süresiz.</summary>
public sealed class LisansVerisi
{
    public string LisansNo { get; init; } = "";
    public string Musteri { get; init; } = "";
    public string Urun { get; init; } = "";
    public string Makine { get; init; } = "";
    public DateTimeOffset Verilis { get; init; }
    public DateTimeOffset GecerlilikSonu { get; init; }
    public DateTimeOffset AboneSonu { get; init; } = DateTimeOffset.MaxValue;
}
