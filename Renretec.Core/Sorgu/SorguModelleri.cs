using Renretec.Core.Kapi;

namespace Renretec.Core.Sorgu;

/// <summary>
/// Modelden çekilen ekipman özeti: aile, tip, kat ve okunan parametreler.
/// </summary>
public sealed record ElemanBilgisi(
    long Id,                   // ElementId
    string Kategori,           // kategori adı
    string Aile,               // aile adı
    string Tip,                // tip adı
    long? KatId,               // kat kimliği
    string Mark,               // "Etiket" parametresi (boşsa "")
    bool Etiketli,             // etiket var mı
    double? UzunlukMm = null,  // uzunluk (mm)
    bool Yatay = false,        // yatay mı
    bool? SistemVar = null,    // "Sistem Var" Evet/Hayır parametresi
    int BostaUc = 0,           // boştaki uç sayısı
    double? DikeyFarkMm = null // dikey fark (mm); okunamadıysa null
);

/// <summary>
/// Eleman→duvar önbelleğinin tek kaydı: hangi duvar, eleman o duvara mı bağlı.
/// </summary>
public sealed record DuvarKesisimi(long ElemanId, long DuvarId, bool DuvarHost);

/// <summary>
/// Duvar taramasının sayaçları.
/// </summary>
public sealed record DuvarTaramaSayaci(
    int KategoridekiOrnek,
    int KatDisi,
    int Olculemeyen,
    int Incelenen
);

/// <summary>
/// Modelden çekilen kapı/pencere özeti. <paramref name="DuvarYonu"/> açıklığın
/// bulunduğu duvarın yönü; <paramref name="DuvarKalinlikMm"/> duvar kalınlığı.
/// <paramref name="KutuMin"/>/<paramref name="KutuMax"/> açıklığın sınır kutusu.
/// </summary>
public sealed record AciklikBilgisi(
    long Id,
    string Mark,
    Nokta Konum,
    Nokta DuvarYonu,
    double DuvarKalinlikMm,
    double? GenislikMm,
    long? KatId,
    double? KatKotMm,
    double? EsikMm,
    double? BaslikMm,
    Nokta? KutuMin,
    Nokta? KutuMax,
    double? YukseklikMm = null
);
