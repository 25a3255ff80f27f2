namespace Renretec.Core.Pafta;

/// <summary>Kayıtlı görünüm şablonu.</summary>
public sealed record GorunusKaydi(
    long Id, string Uid, string Ad, string Tur,
    long Olcek, bool Sablon, string? Seviye, string? Disiplin,
    double? KagitGen, double? KagitYuk,
    IReadOnlyList<long> Paftalar);

/// <summary>Antet tipi.</summary>
public sealed record AntetTipiKaydi(long Id, string Ad, double? Gen, double? Yuk);

/// <summary>Proje seviyeleri.</summary>
public sealed record SeviyeKaydi(long Id, string Ad, double Kot, bool KatMi);

/// <summary>
/// Projenin paftalı nihai haritası.
/// </summary>
public sealed record PaftaDokumu(
    string? Baslik,
    IReadOnlyList<PaftaKaydi> Paftalar,
    IReadOnlyList<YerlesimKaydi> Yerlesimler,
    IReadOnlyList<RevizyonKaydi> Revizyonlar,
    IReadOnlyList<GorunusKaydi> Gorunusler,
    IReadOnlyList<AntetTipiKaydi> AntetTipleri,
    IReadOnlyList<SeviyeKaydi> Seviyeler);
