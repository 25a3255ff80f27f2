/*
 * Builds a dimension-chain plan for a view without writing to the model, leaving the writing to
 * renretec_olcu_ekle. A caller-supplied input with operation plan or kesit is run as given, while
 * the document path clones the view's collected input, applies the optional settings and phase,
 * and runs it through OlcuYazim.Kos. Yanit treats the result as successful only when its durum is
 * PLAN, and only then adds the approval code and the write section. The approval code is built
 * from the plan, the view id and the snapshot token from k.Anlik(), so a plan from supplied input
 * gets neither view id nor snapshot.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Olculendirme;

/// <summary>renretec_olculendirme_plani: bir görünüş için ölçü zinciri planı üretir. Modele yazmaz;
/// yazım renretec_olcu_ekle ile yapılır.</summary>
public sealed class OlculendirmePlaniAraci : IArac
{
    /// <summary>
    /// Runner that executes a lambda against the document context; only the document path uses it.
    /// </summary>
    private readonly OlculendirmeCalistirici _calistir;
    public OlculendirmePlaniAraci(OlculendirmeCalistirici c) => _calistir = c;

    public string Ad => "renretec_olculendirme_plani";
    public string Aciklama =>
        "Bir plan görünüşü için ölçü zinciri PLANI üretir (salt okunur; model değişmez): dış zincirler, iç " +
        "geçiş/açıklık zincirleri, aks zinciri; gereksiz ölçüler düşürülür. gorunusId verilmezse etkin " +
        "görünüş. Yanıt: plan (çekirdek çıktısı), Türkçe ozet, onayKodu, yazım ayrımı. Modele yazmak için " +
        "renretec_olcu_ekle (plan + onayKodu). İsteğe bağlı 'girdi': Revit yerine verilen tasarım girdisiyle " +
        "(islem plan/kesit) koşar; o plan modele yazılamaz.";
    public bool SaltOkunur => true;
    public bool LisansGerekir => true;
    public AracSozlesmesi Sozlesme => new("yok", "okuma", true, AracSozlesmesi.TumYillar,
        new[] {
            "Revit icinde hic calistirilmadi; yalniz Revit'siz testler var.",
            "Revit'ten toplama yalnız plan görünüşlerinde (FloorPlan, CeilingPlan, EngineeringPlan, AreaPlan); kesit/görünüş için 'girdi' verilir.",
            "Merdivenler Revit'ten toplanmaz (merdiven kuralları yalnız 'girdi' ile)."},
        new[] { "olculendirme araci" });

    /// <summary>
    /// gorunusId, evre and ayar serve the document path; girdi replaces them, and girdiyiDon
    /// applies to both paths.
    /// </summary>
    public JsonObject GirdiSemasi => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["gorunusId"] = new JsonObject { ["type"] = "number",
                ["description"] = "Görünüş kimliği (ElementId). Verilmezse etkin görünüş (renretec_model_bilgi etkinGorunus)." },
            ["evre"] = new JsonObject { ["type"] = "string", ["enum"] = OlcuYazim.DiziS(OlcuYazim.Evreler),
                ["description"] = "Proje evresi; verilmezse ölçekten türetilir (≤1:50 uygulama, ≤1:100 kesin, ≤1:200 ön, üstü blok)." },
            ["ayar"] = new JsonObject { ["type"] = "object",
                ["description"] = "Planlayıcı ayarları (ör. disYuz: bitmis|cekirdek, aciklikRef: kenar|merkez, " +
                    "karsiCepheTekrar). Verilmeyen varsayılanı alır." },
            ["girdi"] = new JsonObject { ["type"] = "object",
                ["description"] = "Gelişmiş/test: Revit yerine tasarım §1 girdisi (islem plan ya da kesit). " +
                    "gorunusId/evre/ayar ile birlikte verilmez." },
            ["girdiyiDon"] = new JsonObject { ["type"] = "boolean",
                ["description"] = "true: Revit'ten toplanan girdiyi de döndür (varsayılan false)." }
        }
    };

    public Task<JsonNode?> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        // Read before the branch because both paths can echo the planned input back.
        bool girdiyiDon = OlcuYazim.Bool(p, "girdiyiDon", false);
        // Islemler accepts plan and kesit; unlike the audit tool, the operation in the supplied
        // input is kept as given.
        var g = OlcuYazim.Girdi(p, Islemler, new[] { "gorunusId", "evre", "ayar" });
        if (g != null)
            return Task.FromResult<JsonNode?>(Yanit("girdi", null, null, g, OlcuYazim.Kos(g),
                null, Array.Empty<string>(), girdiyiDon));
        long? gid = OlcuYazim.GorunusParam(p, false);
        var ayar = OlcuYazim.Ayar(p);
        string? evre = OlcuYazim.Evre(p);
        return _calistir(k =>
        {
            var d = k.Dok(gid);
            // Cloned so the settings and phase edits below never change d.Girdi; the cast throws
            // if the collected input is not a JSON object.
            var girdi = (JsonObject)d.Girdi.DeepClone();
            // Settings are cloned before attaching because a node that already has a parent cannot
            // be added to another object.
            if (ayar != null) girdi["ayar"] = ayar.DeepClone();
            // The phase is written into the view section only when that section is an object;
            // otherwise it is dropped.
            if (evre != null && girdi["gorunus"] is JsonObject gv) gv["evre"] = evre;
            var c = OlcuYazim.Kos(girdi);
            // The snapshot token is taken in the same runner call that collected the input and
            // computed the plan.
            return Yanit("revit", d.Gorunus, k.Anlik(), girdi, c, d.Mevcut, d.Notlar, girdiyiDon);
        }, iptal);
    }

    private static readonly string[] Islemler = { "plan", "kesit" };
    internal static JsonObject Yanit(string kaynak, OlcuGorunusu? gor, string? anlik, JsonObject g,
        JsonObject c, JsonArray? mevcut, IReadOnlyList<string> notlar, bool girdiyiDon)
    {
        // Success requires durum to be the string PLAN; a missing, non-string or other value
        // leaves basarili false, which means no call details, no onayKodu, no yazim and the
        // failure next-step text.
        bool basarili = c["durum"] is JsonValue dv && dv.TryGetValue(out string? d) && d == "PLAN";
        // Call details are derived only for a successful plan and feed both the summary and the
        // write section.
        var det = basarili ? OlcuYazim.Cagrilar(c) : null;
        var gor2 = g["gorunus"] as JsonObject;
        string? gorAd = gor?.Ad;
        JsonNode? gorOlcek = gor != null ? JsonValue.Create(gor.Olcek) : gor2?["olcek"];
        string? gorMetin = OlcuYazim.GorunusMetni(gorAd, gorOlcek);
        var sonuc = new JsonObject
        {
            ["kaynak"] = kaynak,
            ["gorunus"] = gor != null
                ? new JsonObject { ["id"] = gor.Id, ["ad"] = gor.Ad, ["tur"] = gor.Tur, ["olcek"] = gor.Olcek }
            : new JsonObject { ["id"] = null, ["tur"] = gor2?["tur"]?.DeepClone() ?? "plan",
                ["olcek"] = gor2?["olcek"]?.DeepClone() },
            ["ozet"] = OlcuYazim.PlanOzeti(c, gorMetin, det),
            ["plan"] = c,
            ["onayKodu"] = basarili ? OlcuYazim.OnayKodu(c, gor?.Id, anlik) : null,
        };
        if (basarili) sonuc["yazim"] = OlcuYazim.Yazim(c, det);
        // Counts each collection in the planned input, 0 when a list is absent; mevcutOlcu is null
        // rather than 0 when no existing dimensions were passed, as on the supplied-input path.
        sonuc["girdiOzeti"] = new JsonObject
        {
            ["duvar"] = (g["duvarlar"] as JsonArray)?.Count ?? 0,
            ["aks"] = (g["akslar"] as JsonArray)?.Count ?? 0,
            ["aciklik"] = (g["acikliklar"] as JsonArray)?.Count ?? 0,
            ["kolon"] = (g["kolonlar"] as JsonArray)?.Count ?? 0,
            ["oda"] = (g["odalar"] as JsonArray)?.Count ?? 0,
            ["merdiven"] = (g["merdivenler"] as JsonArray)?.Count ?? 0,
            ["mevcutOlcu"] = mevcut?.Count
        };
        if (notlar.Count > 0) sonuc["notlar"] = OlcuYazim.DiziS(notlar);
        // The source is checked first, so a successful plan from supplied input still gets the
        // not-writable message.
        sonuc["sonrakiAdim"] = kaynak == "girdi"
            ? "Bu plan verilen girdiden üretildi; modele yazılamaz (renretec_olcu_ekle yalnız Revit görünüşünden " +
              "çıkarılan planı kabul eder)."
            : basarili
                ? "Yazmak için renretec_olcu_ekle: gorunusId, plan (bu yanıttaki 'plan' olduğu gibi), onayKodu ve " +
                  "belge (_belge.anlik). onizle varsayılan true (model değişmez)."
                : "Plan yok; girdi hatalarını giderip yeniden çalıştırın.";
        // The exact object that was planned, including any applied settings and phase, is attached
        // only on request.
        if (girdiyiDon) sonuc["girdi"] = g;
        return sonuc;
    }
}
