/*
 * Builds the status report returned by the renretec_durum tool. Each call reads the current
 * licence result and the tool registry through the supplied delegates, so nothing is cached
 * between calls. The report lists every registered tool with its schema and contract, the licence
 * details and fixed policy values, and optional sections. Licence-source fields appear only when
 * the ILisansKaynagi constructor was used; a settings error and environment data appear only when
 * their delegates return non-null.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Lisans;

namespace Renretec.Core.Sunucu;

/// Eklenti surumu, lisans ve acik araclarin listesi. Salt okunur ve lisanssiz calisir:
/// "neden calismiyor" anlarinda once bunu cagirmak istenir. Gecerlilik anahtari ciktiya girmez.
public sealed class DurumAraci : IArac
{
    private readonly Func<LisansSonucu> _lisans;
    private readonly Func<AracKaydi> _kayit;
    private readonly string _surum;
    private readonly ILisansKaynagi? _kaynak;
    private readonly string? _anahtarKaynagi;
    private readonly Func<string?>? _ayarHatasi;

    /// <summary>
    /// The delegates are stored, not invoked, so licence state and the tool list are read fresh on
    /// each CalistirAsync.
    /// </summary>
    public DurumAraci(Func<LisansSonucu> lisans, Func<AracKaydi> kayit, string surum)
    { _lisans = lisans; _kayit = kayit; _surum = surum; }

    /// Lisans kaynagi baglandiginda durum; kaynak, son yenileme, kayit sayfasi ve makine ozetini de gosterir.
    public DurumAraci(ILisansKaynagi kaynak, Func<AracKaydi> kayit, string surum,
        string? anahtarKaynagi = null, Func<string?>? ayarHatasi = null)
        : this(kaynak.Durum, kayit, surum)
    { _kaynak = kaynak; _anahtarKaynagi = anahtarKaynagi; _ayarHatasi = ayarHatasi; }

    /// <summary>
    /// This is optional and init-only; when it is set, its object is added under "ortam" on every
    /// call.
    /// </summary>
    public Func<JsonObject>? Ortam { get; init; }

    public string Ad => "renretec_durum";
    public string Aciklama => "Eklenti surumu, lisans durumu ve acik araclarin listesi (salt okunur, lisanssiz calisir).";
    public bool SaltOkunur => true;
    public bool LisansGerekir => false;
    public AracSozlesmesi Sozlesme => AracSozlesmesi.BelgesizOkuma(Ad);

    public Task<JsonNode?> CalistirAsync(JsonObject parametreler, CancellationToken iptal)
    {
        LisansSonucu lisans = _lisans();
        var araclar = new JsonArray();
        foreach (IArac arac in _kayit().Hepsi)
        {
            araclar.Add(new JsonObject
            {
                ["ad"] = arac.Ad,
                ["aciklama"] = arac.Aciklama,
                ["saltOkunur"] = arac.SaltOkunur,
                ["lisansGerekir"] = arac.LisansGerekir,
                ["girdiSemasi"] = arac.Sozlesme.BelgeKullanir
                    ? BelgeBaglami.SemayaEkle(arac.GirdiSemasi ?? Sema.Nesne(), !arac.SaltOkunur)
                    : (arac.GirdiSemasi ?? Sema.Nesne()).DeepClone(),
                ["sozlesme"] = arac.Sozlesme.Json(arac.SaltOkunur)
            });
        }

        var l = new JsonObject
        {
            ["durum"] = lisans.Durum.ToString(),
            ["aciklama"] = lisans.Aciklama,
            ["araclarAcik"] = lisans.AraclarAcik,
            ["lisansNo"] = lisans.Veri?.LisansNo,
            ["gecerlilikSonu"] = lisans.Veri?.GecerlilikSonu.ToString("u"),
            ["aboneSonu"] = lisans.Veri is { } a ? (a.AboneSonu == DateTimeOffset.MaxValue ? "suresiz" : a.AboneSonu.ToString("u")) : null,
            ["kalanSaat"] = lisans.Kalan is { } k ? Math.Round(k.TotalHours, 1) : null,
            ["bitisYakin"] = lisans.BitisYakin,
            ["uyari"] = lisans.Uyari,
            // Politika tek yerden, LisansPolitikasi'ndan okunur.
            ["politika"] = new JsonObject
            {
                ["cevrimdisiGun"] = LisansPolitikasi.CevrimdisiSure.TotalDays,
                ["yenilemeAraligiSaat"] = LisansPolitikasi.YenilemeAraligi.TotalHours,
                ["uyariSaat"] = LisansPolitikasi.UyariSuresi.TotalHours
            }
        };
        if (_kaynak != null)
        {
            l["kaynak"] = _kaynak.Kaynak;
            l["lisansId"] = lisans.Veri?.LisansNo;
            l["sonYenileme"] = lisans.Veri?.Verilis.ToString("u");
            l["kayitSayfasi"] = _kaynak.KayitSayfasi;
            // The length guard keeps the range slice from throwing on a digest shorter than 12
            // characters, which is returned whole.
            l["makineOzetiIlk12"] = _kaynak.MakineOzeti.Length >= 12 ? _kaynak.MakineOzeti[..12] : _kaynak.MakineOzeti;
            if (_anahtarKaynagi != null) l["anahtarKaynagi"] = _anahtarKaynagi;
        }
        // Okunamayan ayar dosyasi sessiz kalmaz: durum bunu soyler.
        string? ayarHatasi = _ayarHatasi?.Invoke();
        if (ayarHatasi != null) l["ayarHatasi"] = ayarHatasi;
        // The licence block is nested under "lisans" beside the product name, the plugin version
        // and the tool list.
        JsonNode sonuc = new JsonObject
        {
            ["urun"] = "Renretec",
            ["surum"] = _surum,
            ["lisans"] = l,
            ["araclar"] = araclar
        };
        JsonObject? ortam = Ortam?.Invoke();
        if (ortam != null) sonuc["ortam"] = ortam;
        return Task.FromResult<JsonNode?>(sonuc);
    }
}
