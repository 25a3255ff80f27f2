using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Renretec.Core.Kapi;
using Renretec.Core.Sorgu;

namespace Renretec.Core.Duzeltme;

/// <summary>
/// Düzeltme çekirdeğinin sabitleri: ayar varsayılanları, plan durum makinesi, kategori
/// kümeleri ve ad tabloları. Başka yerde duran küme oradan alınır.
/// </summary>
public static class DzSabit
{
    /// <summary>
    /// Çekirdeğin okuduğu her ayarın varsayılanı. [VARSAYILAN] değerler; ölçüler mm, açı derece.
    /// </summary>
    private static JsonObject Varsayilanlar() => new()
    {
        ["secim"] = new JsonObject(),
        ["azami"] = 20,                         // onay özeti sayfa boyu
        ["kopyaGeometriEsigi"] = 5,             // bundan çok geometri planı → kopyada dene önerisi
        ["d14EnCokGrup"] = 10,                  // kopya grubunda en çok eleman
        ["seviyeToleransMm"] = 10,
        ["yuvarlamaAdimiMm"] = 50,
        ["dikAciEsigiDerece"] = 10,
        ["yapiKenarMesafesiMm"] = 150,
        ["lentoEsigiMm"] = 300,
        ["gecisPayiMm"] = 25,                   // boşluk payı (her yanda)
        ["asmaTavanPayiMm"] = 50,
        ["asgariPayMm"] = 10,                   // mevcut boşluğun yeterli sayılması için en az pay
        ["buyukBoslukOrani"] = 2,               // boşluk / duvar kalınlığı
        ["yerlesimEsigiMm"] = 50,               // bu girmeye kadar yanlış yerleşim sayılır
        ["saftEnAzKat"] = 0,                    // şaft yalnız tabanı bu kotta ya da üstünde olan döşemelerden
        ["kilif"] = false,
        ["kilifTasmaDosemeMm"] = 50,
        ["kilifPayiMm"] = 10,
        ["kilifBoslukMm"] = 5,
        ["boslukKenarPayiMm"] = 25,
        ["birlesmeAraligiMm"] = 100,
        ["etiketUzakMm"] = 10,                  // kağıt mm; ölçekle çarpılır
        ["etiketBoslukMm"] = 2,
        ["enCokIslem"] = 200,                   // tek Revit işleminde en çok işlem
        ["enCokEtiket"] = 100,
        ["k01"] = new KapiAyarlari().EnCokEleman,  // KAPI-v2 K01 yeni eleman tavanı
    };

    /// <summary>Varsayılanlar + çağıranın ayarları (verilen anahtar kazanır, kopyalanır).</summary>
    public static JsonObject Birlestir(JsonObject? ayar)
    {
        var b = Varsayilanlar();
        if (ayar is not null)
            foreach (var kv in ayar) b[kv.Key] = kv.Value?.DeepClone();
        return b;
    }

    // ───────────────────────── plan durum makinesi ─────────────────────────

    /// <summary>
    /// (durum, olay) → yeni durum. Onay olay değildir: ONIZLENDI → ONAYLANDI doğrudan
    /// Onayla'da yazılır. Çakışma ya da hata planı öneriye döndürür (yeniden önizlenir);
    /// kısmi geri alma da planı GERI_ALINDI yapar, geri alınamayan işlemler günlükte kalır.
    /// </summary>
    private static readonly Dictionary<(string Durum, string Olay), string> Gecisler = new()
    {
        [("ONERILDI", "ONIZLE")] = "ONIZLENDI",
        [("ONERILDI", "REDDET")] = "REDDEDILDI",
        [("ONIZLENDI", "ONIZLE")] = "ONIZLENDI",
        [("ONIZLENDI", "REDDET")] = "REDDEDILDI",
        [("ONAYLANDI", "ONIZLE")] = "ONIZLENDI",
        [("ONAYLANDI", "REDDET")] = "REDDEDILDI",
        [("ONAYLANDI", "UYGULA_CAKISMA")] = "ONERILDI",
        [("ONAYLANDI", "UYGULA_HATA")] = "ONERILDI",
        [("ONAYLANDI", "UYGULA_TAMAM")] = "UYGULANDI",
        [("UYGULANDI", "GERI_AL_CAKISMA")] = "UYGULANDI",
        [("UYGULANDI", "GERI_AL_KISMI")] = "GERI_ALINDI",
        [("UYGULANDI", "GERI_AL_TAMAM")] = "GERI_ALINDI",
    };

    /// <summary>{yeni} ya da yasak geçişte {hata: DZ-GECIS}.</summary>
    public static JsonObject Gecis(string? durum, string? olay)
        => durum is not null && olay is not null && Gecisler.TryGetValue((durum, olay), out var y)
            ? new JsonObject { ["yeni"] = y }
            : new JsonObject { ["hata"] = "DZ-GECIS" };

    /// <summary>Yeni durum; yasak geçiş DzHata(DZ-GECIS) fırlatır.</summary>
    public static string GecisYeni(string durum, string olay)
        => Gecisler.TryGetValue((durum, olay), out var y) ? y
            : throw new Plan.DzHata("DZ-GECIS", durum + " + " + olay);

    // ───────────────────────── kategori kümeleri ─────────────────────────

    /// <summary>Açık ucuna kapak konabilen (PlaceCapOnOpenEnds) boru kategorileri.</summary>
    public static ISet<string> Kapakli => DuzeltmeOneriAraci.KapakliKategoriler;

    /// <summary>Eğri tabanlı MEP kategorileri: taşınmaz (bağlantı koparır), tam geçişte doğası gereği.</summary>
    public static readonly ISet<string> MepEgri = new HashSet<string>
    {
        "OST_PipeCurves", "OST_DuctCurves", "OST_Conduit", "OST_CableTray",
        "OST_FlexPipeCurves", "OST_FlexDuctCurves",
    };

    /// <summary>Taşıyıcı kategoriler (kolon, kiriş): boşluk asla otomatik açılmaz.</summary>
    public static readonly ISet<string> YapisalKategori = new HashSet<string>
    {
        "OST_StructuralColumns", "OST_StructuralFraming",
    };

    /// <summary>Etiketin konduğu plan görünüşü türleri (ViewType adları).</summary>
    public static readonly ISet<string> PlanTurleri = new HashSet<string>
    {
        "FloorPlan", "CeilingPlan", "EngineeringPlan",
    };

    public static IReadOnlyList<string> EtiketV2 => KapiKategorileri.EtiketV2;
    public static IReadOnlyList<string> Checkout => SahiplikKarari.CheckoutDegerleri;
    public static IReadOnlyList<string> Guncellik => SahiplikKarari.GuncellikDegerleri;

    /// <summary>PARAM_ATA'yı geometri riski yapan parametre türleri (parametreTurleri değerleri).</summary>
    public static readonly ISet<string> GeometriParamTurleri = new HashSet<string> { "uzunluk" };

    /// <summary>(eleman kategorisi, host kategorisi) doğal giriş: KAPI-v2 doğal çiftleri, iki yönde.</summary>
    public static readonly ISet<(string, string)> DogalGiris =
        KapiKategorileri.DogalCiftlerV2.SelectMany(c => new[] { (c.A, c.B), (c.B, c.A) }).ToHashSet();

    /// <summary>Tip/aile adında gömülü (sıva altı, ankastre) eleman.</summary>
    public static readonly Regex GomuluDesen = new(
        @"g[öo]m[üu]l[üu]|ankastre|s[ıi]va\s*alt[ıi]|embedded|recessed|concealed|flush",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // ───────────────────────── ad tabloları ─────────────────────────

    public static readonly IReadOnlyDictionary<string, string> KategoriAd =
        Kategoriler.Bilinen.ToDictionary(k => k.Anahtar, k => k.Ad);

    public static readonly IReadOnlyDictionary<string, string> TurAd = new Dictionary<string, string>
    {
        ["OTOMATIK"] = "otomatik", ["ONERILI"] = "önerili", ["YALNIZ_RAPOR"] = "yalnız rapor",
    };

    public static readonly IReadOnlyDictionary<string, string> RiskAd = new Dictionary<string, string>
    {
        ["VERI"] = "yalnız veri", ["GEOMETRI"] = "geometri", ["SILME"] = "silme",
    };

    /// <summary>
    /// Host'un yangın rolü → dayanım şartını veren kural kimliği. DOGRULANMIS_KURALLAR'da yangın
    /// dayanımı satırı yok; tablo boş.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> YanginRolKural = new Dictionary<string, string>();

    /// <summary>İşlem türü → risk (PARAM_ATA parametre türüne göre ayrıca çözülür).</summary>
    public static readonly Dictionary<string, string> OpRisk = new()
    {
        ["TIP_DEGISTIR"] = "GEOMETRI", ["TASI"] = "GEOMETRI", ["ETIKET_EKLE"] = "VERI",
        ["KAPAK_KOY"] = "GEOMETRI", ["SISTEM_TIPI_ATA"] = "VERI", ["ODA_YERLESTIR"] = "GEOMETRI",
        ["ODA_KALDIR"] = "GEOMETRI", ["OLUSTUR"] = "GEOMETRI", ["BOYUTLA"] = "GEOMETRI",
        ["SEVIYE_ATA"] = "GEOMETRI", ["SIL"] = "SILME", ["SIL_KENDI"] = "SILME",
    };

    /// <summary>Risk sırası (büyük = ağır); bilinmeyen risk 0 sayılır.</summary>
    public static readonly Dictionary<string, int> RiskSira = new()
    {
        ["VERI"] = 1, ["GEOMETRI"] = 2, ["SILME"] = 3,
    };
}
