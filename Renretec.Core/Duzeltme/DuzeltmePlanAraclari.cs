/*
 * Validates correction-tool parameters, resolves element identifiers in findings against a model
 * and runs the plan computation, turning every rejection into an argument error from Gecersiz.
 * Findings are meant to pass Bulgular first, which checks their shape and returns a deep copy.
 * Hesapla then builds the model, rewrites that copy's identifiers in place through KimlikCoz, asks
 * the rule table for a recipe and previews a separate copy of its plans. UrunYazimi and
 * IlkDurumlar read the resulting Hesap record, and the remaining helpers assemble JSON schema
 * fragments for tool descriptions.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Renretec.Core.Duzeltme.Plan;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Duzeltme;

/// <summary>
/// Duzeltme araçları: <c>duzeltme.planla</c> (salt okunur ön izleme),
/// <c>duzeltme.uygula</c> ve geri alma için ortak yardımcılar.
/// </summary>
public static class DuzeltmePlanAraclari
{
    /// <summary>Çağrı başına en çok bulgu.</summary>
    public const int EnCokBulgu = 500;

    /// <summary>
    /// Günlük/Geri Al notu: uygulama günlüğü bellekte, belge başına tutulur;
    /// dosyaya yazılmaz.
    /// </summary>
    public const string GunlukNotu =
        "Uygulama gunlugu BELLEKTE tutulur (belge basina); Revit kapaninca kaybolur, diske yazilmaz. " +
        "Ondan sonra geri alma yalniz Revit'in kendi Geri Al'i ile.";

    /// <summary>Üç araç (planla, uygula, geriAl).</summary>
    public static IEnumerable<IArac> Hepsi(
        Plan.DuzeltmePlani dz, DuzeltmeKaynakCalistirici kaynak,
        DuzeltmeYaziciCalistirici yazici, DuzeltmeGunlukDeposu gunluk) =>
        [
            new DuzeltmePlaniAraci(dz, kaynak),
            new DuzeltmeUygulaAraci(dz, yazici, gunluk),
            new DuzeltmeGeriAlAraci(yazici, gunluk),
        ];

    /// <summary>
    /// Kural tablosu bir kez okunur, dize olarak verilir. Dosya yoksa ya da
    /// okunamazsa boş tabloyla devam edilir.
    /// </summary>
    public static DuzeltmePlani KuralTablosuYukle(string? mdYolu)
    {
        // The initial text is kept when the path is null, the file is missing, or reading fails
        // with an IO or access error, so a plan object is always returned.
        var md = "";
        try
        {
            if (mdYolu is not null && File.Exists(mdYolu)) md = File.ReadAllText(mdYolu);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return new DuzeltmePlani(md);
    }

    /// <summary>
    /// Every validation failure here goes through this helper, so all share one error code; veri
    /// carries structured detail such as limits or missing ids.
    /// </summary>
    internal static AracHatasi Gecersiz(string m, JsonNode? veri = null) => new(-32602, m, veri);

    /// <summary>Bulgu dizisi: her bulgu nesnedir, bulguId ve kod boş olmayan
    /// dizedir, bulguId tekrar etmez; uidler varsa dizidir.</summary>
    internal static JsonArray Bulgular(JsonObject p)
    {
        // A missing key, a non-array value and an empty array all get this same message.
        if (p["bulgular"] is not JsonArray d || d.Count == 0)
            throw Gecersiz(
                "bulgular bos olmayan dizi olmali: [{bulguId, kod, altTur?, uid | uidler, olcu?, kuralId?, kabul?}] " +
                "(duzeltme.md §1.1).");
        // Example: 501 findings fail with enCok 500 and gelen 501 in the error data; exactly 500
        // pass.
        if (d.Count > EnCokBulgu)
            throw Gecersiz($"bulgular {d.Count} oge; cagri basina en cok {EnCokBulgu}.",
                new JsonObject { ["enCok"] = EnCokBulgu, ["gelen"] = d.Count });
        // Ordinal comparison keeps "A1" and "a1" distinct, so only exact duplicate ids are
        // rejected.
        var gorulen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var n in d)
        {
            // Checking stops at the first bad element, so one error names only the first offender.
            if (n is not JsonObject b || DzPy.S(b["bulguId"]) is not { Length: > 0 } id
                || DzPy.S(b["kod"]) is not { Length: > 0 })
                throw Gecersiz("her bulgu nesne olmali; bulguId ve kod bos olmayan dize.");
            if (!gorulen.Add(id))
                throw Gecersiz("ayni bulguId iki kez: " + id);
            // Only the type of uidler is checked; a finding with neither uid nor uidler passes,
            // and uid itself is not type-checked.
            if (b.ContainsKey("uidler") && b["uidler"] is not JsonArray)
                throw Gecersiz("bulgu " + id + ": uidler dizi olmali.");
        }
        // The deep copy keeps later in-place rewrites by KimlikCoz off the caller's request
        // object.
        return (JsonArray)d.DeepClone();
    }

    /// <summary>ayar nesnesi; yoksa boş nesne.</summary>
    internal static JsonObject Ayar(JsonObject p)
    {
        // An absent key and an explicit JSON null both count as missing.
        if (p["ayar"] is null) return new JsonObject();
        if (p["ayar"] is not JsonObject o)
            throw Gecersiz("ayar nesne olmali (duzeltme.md §13 ayarlari; orn. {\"onEk\":\"K-\",\"secim\":{\"PL-B1\":2}}).");
        return (JsonObject)o.DeepClone();
    }

    /// <summary>model: her elemanı uid taşıyan nesne olan bir elemanlar dizisi
    /// içermelidir; yoksa null.</summary>
    internal static JsonObject? Model(JsonObject p)
    {
        if (p["model"] is null) return null;
        // One elemanlar entry that is not an object, or whose uid DzPy.S turns into null, rejects
        // the whole model; an empty elemanlar array passes.
        if (p["model"] is JsonObject o && o["elemanlar"] is JsonArray e
            && !e.Any(n => n is not JsonObject x0 || DzPy.S(x0["uid"]) is null))
            return (JsonObject)o.DeepClone();
        throw Gecersiz("model ref §1 sahte model bicimi olmali: {belge, elemanlar:[{uid, id, kategori, ...}], tipler, gorunusler, seviyeler, ...}.");
    }

    internal static bool? Bool(JsonObject p, string ad)
    {
        if (p[ad] is null) return null;
        // Only a JSON boolean passes; a JSON null is treated as absent and yields null.
        return p[ad] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : throw Gecersiz($"{ad} true ya da false olmali.");
    }

    internal static string? Dize(JsonObject p, string ad)
    {
        if (p[ad] is null) return null;
        // An empty string is rejected here, whereas an absent key yields null.
        return p[ad] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0
            ? s : throw Gecersiz($"{ad} bos olmayan dize olmali.");
    }

    /// <summary>Bulgulardaki bütün kimlikler (uid, uidler dizileri, olcu'daki
    /// host ile başlayan alanlar). Tekrar yok, sıra kararlı.</summary>
    public static DuzeltmeDokumIstegi Toplanacak(JsonArray bulgular)
    {
        // Sorted sets give both de-duplication and the stable order: strings in ordinal order,
        // integers ascending.
        var u = new SortedSet<string>(StringComparer.Ordinal);
        var k = new SortedSet<long>();
        // Tries a string first, then an integer, then recurses into arrays, so nested arrays are
        // flattened and objects are ignored.
        void Dolas(JsonNode? n)
        {
            if (DzPy.S(n) is { } s) u.Add(s);
            else if (DzPy.TamMi(n, out var t)) k.Add(t);
            else if (n is JsonArray a) foreach (var x in a) Dolas(x);
        }
        foreach (var n in bulgular)
        {
            Dolas(DzPy.G(n, "uid"));
            Dolas(DzPy.G(n, "uidler"));
            // Every olcu key beginning with "host" contributes, e.g. host and hostA; the ordinal
            // match leaves "Host" out.
            if (DzPy.G(n, "olcu") is JsonObject olcu)
                foreach (var kv in olcu)
                    if (kv.Key.StartsWith("host", StringComparison.Ordinal)) Dolas(kv.Value);
        }
        return new(u.ToList(), k.ToList());
    }

    /// <summary>Bulgulardaki sayısal kimlikler modeldeki UniqueId'ye çevrilir;
    /// modelde bulunamayan kimlikler toplanır ve tek hatayla bildirilir.</summary>
    internal static void KimlikCoz(DzModel M, JsonArray bulgular)
    {
        var eksik = new List<string>();
        // Built lazily, so findings holding only string uids never trigger a scan of the model.
        Dictionary<long, string>? harita = null;
        JsonNode? Coz(JsonNode? n)
        {
            if (DzPy.S(n) is { } s)
            {
                // String ids are kept unchanged but still checked, so a stale uid is reported too.
                if (!M.Has(s)) eksik.Add(s);
                return n;
            }
            // Values that are neither string nor integer pass through untouched and are never
            // reported.
            if (!DzPy.TamMi(n, out var t)) return n;
            // (elementId → uid) haritası bir kez kurulur
            harita ??= M.E.Where(kv => DzPy.TamMi(kv.Value["id"], out _))
                .GroupBy(kv => DzPy.TamMi(kv.Value["id"], out var x) ? x : 0)
                .ToDictionary(g => g.Key, g => g.First().Key);
            // Example: an id 12345 mapped to uid "abc" replaces the number with that string; when
            // several elements share an id, the first in its group wins.
            if (harita.TryGetValue(t, out var uid)) return (JsonNode)uid;
            // Invariant culture keeps the listed numbers independent of the current locale.
            eksik.Add(t.ToString(CultureInfo.InvariantCulture));
            return n;
        }
        JsonNode? Liste(JsonNode? x) => DzPy.K(Coz(x));
        foreach (JsonObject o in bulgular)
        {
            // Only uid, each uidler entry and olcu.host are rewritten; other host-prefixed olcu
            // keys that Toplanacak collects stay as given.
            if (o.ContainsKey("uid") && !DzPy.Bos(o["uid"])) o["uid"] = DzPy.K(Coz(o["uid"]));
            if (o["uidler"] is JsonArray d)
                o["uidler"] = DzPy.Dizi(d.Select(Liste));
            if (o["olcu"] is JsonObject olcu && DzPy.TamMi(olcu["host"], out _))
                olcu["host"] = DzPy.K(Coz(olcu["host"]));
        }
        // Every finding is processed before throwing, so one error covers all gaps: the message
        // shows up to 20 distinct ids, the data up to 100, and sayi the full distinct count.
        if (eksik.Count > 0)
            throw Gecersiz(
                "Modelde bulunamayan eleman(lar) (bulgu bayat olabilir; denetimi yeniden calistirin): " +
                string.Join(", ", eksik.Distinct().Take(20)),
                new JsonObject { ["bulunamayan"] = DzPy.Dizi(eksik.Distinct().Take(100)), ["sayi"] = eksik.Distinct().Count() });
    }

    internal static Hesap Hesapla(Plan.DuzeltmePlani dz, JsonObject? modelJson, JsonArray bulgular, JsonObject ayar)
    {
        var M = Plan.DuzeltmePlani.ModelKur(modelJson);
        // Runs outside the try, so its missing-element error is not rewrapped; it mutates bulgular
        // in place so the recipe sees resolved uids.
        KimlikCoz(M, bulgular);
        try
        {
            var recete = dz.Recete(M, bulgular, ayar);
            // The preview gets a deep copy of the recipe's plans, so changes made during preview
            // leave Recete intact and the record holds both.
            var planlar = (JsonArray)recete["planlar"]!.DeepClone();
            var on = dz.Onizle(M, planlar, ayar);
            return new(M, recete, planlar, on);
        }
        catch (DzHata e)
        {
            // The core's own code is kept in the error data so callers can tell rejections apart.
            throw Gecersiz($"Duzeltme cekirdegi reddetti ({e.Kod}): {e.Mesaj}", new JsonObject { ["hata"] = e.Kod });
        }
        catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException
                                    or ArgumentException or IndexOutOfRangeException)
        {
            // Only these four exception types are converted; any other exception propagates
            // unchanged.
            throw Gecersiz("Bulgu ya da model cekirdekce islenemedi (eksik alan?): " + e.Message);
        }
    }

    /// <summary>Planların kısa özeti.</summary>
    public static string PlanOzeti(JsonNode? planlar) => Plan.DzPy.Ozet(planlar);

    /// <summary>Verilen plandaki seçilen aday (adayNo eşleşmesi); yoksa null.</summary>
    internal static JsonObject? SecilenAday(JsonArray planlar, string pid, JsonNode? secilen) =>
        planlar.OfType<JsonObject>().Where(p => DzPy.S(p["planId"]) == pid)
            .SelectMany(p => DzPy.Ad(p["adaylar"]).OfType<JsonObject>())
            .FirstOrDefault(a => DzPy.Esit(a["adayNo"], secilen));

    /// <summary>Ön izlemedeki her plan için seçilen adayın engelleri ve planın
    /// yazılıp yazılmayacağı.</summary>
    internal static JsonArray UrunYazimi(Hesap h) =>
        DzPy.Dizi(DzPy.A(h.On["planlar"]).Select(rn =>
        {
            var r = DzPy.O(rn);
            var pid = DzPy.Sz(r["planId"]);
            // Matches each preview row to the recipe plan by planId and picks the candidate whose
            // adayNo equals secilenAday; when none matches, sec is null and is passed on as is.
            var sec = SecilenAday(h.Planlar, pid, r["secilenAday"]);
            var engeller = DuzeltmeYazimi.AdayEngelleri(h.M, pid, sec);
            // A plan is writable only when it has no blockers and its tur is not YALNIZ_RAPOR, so
            // report-only plans can still list blockers.
            return new JsonObject
            {
                ["planId"] = pid,
                ["sira"] = DzPy.K(r["sira"]),
                ["yazilir"] = engeller.Count == 0 && DzPy.S(r["tur"]) != "YALNIZ_RAPOR",
                ["engeller"] = DzPy.Dizi(engeller),
            };
        }));

    internal static JsonObject IlkDurumlar(JsonObject on)
    {
        var d = new JsonObject();
        // Any durum other than ONIZLENDI, including a missing one, becomes ONERILDI; a repeated
        // planId overwrites the earlier entry.
        foreach (var r in DzPy.A(on["planlar"]))
            d[DzPy.Sz(r!["planId"])] = DzPy.S(r["durum"]) == "ONIZLENDI" ? "ONIZLENDI" : "ONERILDI";
        return d;
    }

    /// <summary>
    /// Produces a minimal object schema with properties only and no required list.
    /// </summary>
    internal static JsonObject Semasi(params (string Ad, JsonObject Alan)[] alanlar)
    {
        var o = new JsonObject();
        foreach (var (ad, alan) in alanlar) o[ad] = alan;
        return new JsonObject { ["type"] = "object", ["properties"] = o };
    }

    internal static JsonObject T_(string tur, string aciklama) =>
        new() { ["type"] = tur, ["description"] = aciklama };

    /// <summary>
    /// The items schema requires only bulguId and kod; the stricter checks are done in Bulgular.
    /// </summary>
    internal static JsonObject BulguSemasi() => new()
    {
        ["type"] = "array",
        ["description"] = $"1-{EnCokBulgu} bulgu (duzeltme.md §1.1): {{bulguId, kod (D03, D04, D07, D09, D11, D14, D22, SEV, P10 ...), " +
                          "altTur? (MARK_TEKRAR, MARK_BOS, ETIKETSIZ ...), uid | uidler (UniqueId; sayi verilirse ElementId), olcu?, kuralId?, kabul?}.",
        ["items"] = new JsonObject { ["type"] = "object", ["required"] = new JsonArray("bulguId", "kod") },
    };

    /// <summary>
    /// Result of one Hesapla run: the built model, the full recipe, its separately copied plans and
    /// the preview.
    /// </summary>
    internal sealed record Hesap(DzModel M, JsonObject Recete, JsonArray Planlar, JsonObject On);
}
