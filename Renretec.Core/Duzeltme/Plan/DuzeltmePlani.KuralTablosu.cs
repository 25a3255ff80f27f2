/*
 * Builds correction plans and serves a rule table parsed from markdown. SaftPlani merges a sorted
 * list of openings into one plan with two candidates: a separate opening in each slab, and a
 * single shaft spanning from the lowest to the highest elevation. The constructor fills _kurallar,
 * and KuralAl, KuralSaglar and KuralNotu read it, so SaftPlani's rule notes depend on the table
 * holding IMAR-33-10-01 and, when a fire role appears, YANGIN-41-10-01. ModelKur normalises raw
 * model JSON into a DzModel, with elements re-keyed by uid and missing collections defaulted.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renretec.Core.Duzeltme.Plan;

/// <summary>
/// Düzeltme planı.
/// </summary>
public sealed partial class DuzeltmePlani
{
    /// <summary>
    /// Keyed by the first cell of each table row with case-sensitive comparison; only the
    /// constructor writes to it.
    /// </summary>
    readonly Dictionary<string, Kural> _kurallar = new(StringComparer.Ordinal);

    /// <summary>Döşemeleri tesisatla geçilen açıklar için ayrı boşluk ve tek şaft adaylarını kurar.</summary>
    JsonObject SaftPlani(DzModel M, List<Acik> liste, JsonObject ay)
    {
        // Sorting by AcikSirasi fixes the order of the yeni:N ids, the notes and the
        // gecisler/bulguIdler arrays, so equal inputs give equal plans.
        liste = liste.OrderBy(a => AcikSirasi(M, a)).ToList();
        // Aggregate has no seed, so an empty list throws here. A finding replaces the running pick
        // only when its bulguId is strictly smaller under DzPy.Sira, so on ties the earlier
        // finding in sorted order wins.
        var bulgu = liste.SelectMany(a => a.Oge.Select(o => o.B))
            .Aggregate((m, b) => KodNoktasiKucuk(DzPy.Sz(b["bulguId"]), DzPy.Sz(m["bulguId"])) ? b : m);
        var planId = "PL-" + DzPy.Sz(bulgu["bulguId"]);
        var islemler = new JsonArray();
        var notlar = new JsonArray();
        bool muh = false, yng = false;
        var gecenler = new List<string>();
        var bulguIdler = new JsonArray();
        var gecisler = new JsonArray();
        var sayac = 0;
        foreach (var a in liste)
        {
            // Counting from 1 gives the temporary ids yeni:1, yeni:2 and so on, one per opening.
            sayac++;
            var uidler = a.Oge.Select(o => DzPy.Sz(o.B["uid"])).ToList();
            islemler.Add(BoslukOp("yeni:" + sayac, a.Host, uidler, a.B));
            // ToList completes the duplicate filtering against the notes gathered before this
            // opening, then appends.
            foreach (var not in a.Notlar.Where(n => YeniNot(notlar, n)).ToList()) notlar.Add(DzPy.K(not));
            muh = muh || a.Muh;
            yng = yng || a.Yng;
            gecenler.AddRange(uidler.Where(u => YeniGecen(gecenler, u)).ToList());
            foreach (var o in a.Oge) bulguIdler.Add(DzPy.K(o.B["bulguId"]));
            foreach (var o in a.Oge) gecisler.Add(DzPy.K(o.G));
        }

        // The | operator binds tighter than ?:, so either flag set on any opening makes the
        // candidate ONERILI instead of OTOMATIK.
        var tur = muh | yng ? "ONERILI" : "OTOMATIK";
        var ayri = Aday(1, tur, "Her döşemeye ayrı boşluk (" + liste.Count + " döşeme, " + gecenler.Count + " geçiş)", islemler,
            "tesisat tam geçiş: doğası gereği [VARSAYILAN sezgisel]; boşluk açılır [ozan 20:23]" +
            (muh ? "; onay koşulu: mühendis onayı" : "") + (yng ? "; yangın notu" : ""), null);
        ayri["notlar"] = notlar;
        ayri["muhendisOnayi"] = muh;

        var adim = DzPy.D(ay["yuvarlamaAdimiMm"]);
        var kutular = liste.Select(a => DzPy.Vek(a.B["duzlemKutu"])).ToList();
        // Union of every plane box: the smallest left and bottom edges and the largest right and
        // top edges.
        double[] sinir =
        {
            kutular.Select(x => x[0]).Aggregate(PyMin), kutular.Select(x => x[1]).Aggregate(PyMin),
            kutular.Select(x => x[2]).Aggregate(PyMax), kutular.Select(x => x[3]).Aggregate(PyMax),
        };
        // The spans are passed through AdimYukari with the rounding step from ay, and the box is
        // then rebuilt around the union's centre, so any change in size is shared evenly between
        // both sides. Example: boxes [0,0,300,200] and [100,50,450,260] give the union
        // [0,0,450,260] with its centre at (225,130).
        var genislik = AdimYukari(sinir[2] - sinir[0], adim);
        var yukseklik = AdimYukari(sinir[3] - sinir[1], adim);
        var ortaX = (sinir[0] + sinir[2]) / 2d;
        var ortaY = (sinir[1] + sinir[3]) / 2d;
        double[] kutu =
        {
            DzPy.Y1(ortaX - genislik / 2d), DzPy.Y1(ortaY - yukseklik / 2d),
            DzPy.Y1(ortaX + genislik / 2d), DzPy.Y1(ortaY + yukseklik / 2d),
        };
        // The shaft runs from the lowest bottom elevation to the highest top elevation of all
        // openings.
        var altK = liste.Select(a => AltKot(M, a)).Aggregate(PyMin);
        var ustK = liste.Select(a => UstKot(M, a)).Aggregate(PyMax);
        // Levels are sorted by elevation, then by uid, so SeviyeBul and the fallback below see a
        // fixed order.
        var sv = M.Dizi("seviyeler").Select(s => DzPy.O(s))
            .OrderBy(s => DzPy.D(s["kot"])).ThenBy(s => DzPy.Sz(s["uid"]), DzPy.Sira).ToList();
        var altS = SeviyeBul(sv, altK);
        var ustS = SeviyeBul(sv, ustK);
        // If the level found for the top is not above the bottom level, the first sorted level
        // accepted by UstSeviyeAdayi is used; if none is accepted, ustS becomes null and the shaft
        // turns into a report.
        if (altS != null && ustS != null && DzPy.D(ustS["kot"]) <= DzPy.D(altS["kot"]))
        {
            var ustler = sv.Where(s => UstSeviyeAdayi(s, altS, ustK)).ToList();
            ustS = ustler.Count > 0 ? ustler[0] : null;
        }

        var hostlar = liste.Select(a => a.Host).ToList();
        // The group comes from the first element of the first sorted opening; the note states that
        // the shaft carries a single group.
        var grup = liste[0].Oge[0].Grup;
        var imarNotu = KuralNotu("IMAR-33-10-01").Not;
        var saftNotlari = DzPy.Dizi(new JsonNode[]
        {
            Not("BILGI", "SAFT-GRUP", imarNotu + ": şaftta tek tesisat grubu var (" + grup + ").", "IMAR-33-10-01"),
        });
        // A fire warning is added when any element's olcu.mahalRolu is YGH or KACIS_MERDIVENI.
        if (liste.Any(a => a.Oge.Any(o =>
                DzPy.S(DzPy.G(DzPy.Or(DzPy.G(o.B, "olcu"), null), "mahalRolu")) is "YGH" or "KACIS_MERDIVENI")))
        {
            var yanginNotu = KuralNotu("YANGIN-41-10-01").Not;
            saftNotlari.Add(Not("UYARI", "SAFT-YANGIN", yanginNotu + ": kaçış merdiveni yuvasına ve yangın güvenlik holüne tesisat şaftı kapağı açılamaz; şaft kapağının yeri buna göre seçilmeli [ÇIKARIM].", "YANGIN-41-10-01"));
        }
        var tasiyici = hostlar.Any(h => Tasiyici(M, h));

        JsonObject saft;
        // Without both levels, the shaft candidate becomes a RaporN report, which still carries
        // the collected notes.
        if (altS == null || ustS == null)
        {
            saft = RaporN(2, "Şaft", "şaft için alt/üst seviye bulunamadı", saftNotlari);
        }
        else
        {
            // The structural warning goes first in the notes, and the same flag later sets
            // muhendisOnayi.
            if (tasiyici)
                saftNotlari.Insert(0, Not("UYARI", "TASIYICI", "Taşıyıcı elemanda boşluk: otomatik uygulanmaz; taşıyıcı sistem mühendisinin onayı gerekir.", null));
            var altUid = DzPy.Sz(altS["uid"]);
            var ustUid = DzPy.Sz(ustS["uid"]);
            // The offsets are relative to each level's elevation. Example: altK 3000 with a level
            // at 2800 gives AltOfset 200.
            var op = new JsonObject
            {
                ["tur"] = "OLUSTUR", ["gecici"] = "yeni:1", ["kategori"] = "SAFT",
                ["p"] = new JsonObject
                {
                    ["Genislik"] = DzPy.Y1(genislik), ["Yukseklik"] = DzPy.Y1(yukseklik),
                    ["AltSeviye"] = altUid, ["AltOfset"] = DzPy.Y1(altK - DzPy.D(altS["kot"])),
                    ["UstSeviye"] = ustUid, ["UstOfset"] = DzPy.Y1(ustK - DzPy.D(ustS["kot"])),
                    ["AltKot"] = DzPy.Y1(altK), ["UstKot"] = DzPy.Y1(ustK),
                },
                ["iliski"] = new JsonObject { ["hostlar"] = DzPy.Dizi(hostlar), ["gecenler"] = DzPy.Dizi(gecenler) },
                ["duzlemKutu"] = DzPy.Dizi(kutu),
                ["daire"] = null,
                ["yontem"] = "NewOpening(Level,Level,CurveArray)",
                ["parametrik"] = false,
            };
            // The corners run (x0,y0), (x1,y0), (x1,y1), (x0,y1) around the rounded box.
            op["profil"] = new JsonObject
            {
                ["koseler"] = DzPy.Dizi(new[] { (kutu[0], kutu[1]), (kutu[2], kutu[1]), (kutu[2], kutu[3]), (kutu[0], kutu[3]) }
                    .Select<(double, double), JsonNode>(KoseNoktasi)),
            };
            saft = Aday(2, "ONERILI",
                "Şaft aç: " + DzPy.TrSayi(genislik) + " × " + DzPy.TrSayi(yukseklik) + " mm, " + altUid + " → " + ustUid +
                " (" + hostlar.Count + " döşeme)",
                DzPy.Dizi(new JsonNode[] { op }), "toplu düşey geçiş: döşemeler hizalı; tek şaft mimari karar (önerili)", null);
            saft["notlar"] = saftNotlari;
            saft["muhendisOnayi"] = tasiyici;
        }

        // Both candidates are always returned together; ayri always comes first and is index 0.
        return new JsonObject
        {
            ["planId"] = planId,
            ["bulgu"] = DzPy.K(bulgu),
            ["adaylar"] = DzPy.Dizi(new JsonNode[] { ayri, saft }),
            ["gecisler"] = gecisler,
            ["bulguIdler"] = bulguIdler,
        };
    }

    static bool KodNoktasiKucuk(string a, string b) => DzPy.Sira.Compare(a, b) < 0;

    /// <summary>
    /// Line endings are normalised first. Only lines starting with "| " are treated as rows, and
    /// rows with fewer than nine split parts are skipped. Cells 1, 2, 5 and 7 are used, and cell 5
    /// is matched against KosulRe for an operator, a number and an optional third group. A later
    /// row with the same id overwrites an earlier one.
    /// </summary>
    public DuzeltmePlani(string kuralTablosuMd)
    {
        foreach (var ham in kuralTablosuMd.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (!ham.StartsWith("| ", StringComparison.Ordinal)) continue;
            var p = (ham + "\n").Split('|').Select(DzPy.Strip).ToArray();
            if (p.Length < 9) continue;
            var m = KosulRe.Match(p[5]);
            // When KosulRe does not match, the operator and the value stay null, so KuralSaglar
            // later throws for this rule. Decimal commas are turned into dots and parsed with the
            // invariant culture.
            _kurallar[p[1]] = new Kural(p[1], p[5], p[7], p[2], m.Success ? m.Groups[1].Value : null,
                m.Success ? double.Parse(m.Groups[2].Value.Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture) : null,
                m.Success && m.Groups[3].Success && m.Groups[3].Value.Length > 0 ? m.Groups[3].Value : "");
        }
    }

    public int KuralSayisi => _kurallar.Count;

    /// <summary>
    /// An unknown id throws DzHata with code DZ-KURAL-YOK instead of returning null.
    /// </summary>
    public Kural KuralAl(string kid) =>
        _kurallar.TryGetValue(kid, out var v) ? v : throw new DzHata("DZ-KURAL-YOK", $"{kid} DOGRULANMIS_KURALLAR.md'de yok");

    public bool KuralSaglar(string kid, double deger)
    {
        var k = KuralAl(kid);
        // The tolerance is 0.5 for mm rules and 1e-6 otherwise. It widens only the >=, <= and =
        // checks; the strict > and < checks use none. Example: a ">=" 900 mm rule accepts 899.6,
        // because 899.6 >= 899.5.
        var sinir = k.Birim == "mm" ? 0.5 : 1e-6;
        // A rule with no parsed value throws here, and an unrecognised operator throws
        // KeyNotFoundException below.
        var b = k.Deger ?? throw new InvalidOperationException($"{kid} sinir degeri yok");
        bool d = k.Islem switch
        {
            ">=" => deger >= b - sinir,
            "<=" => deger <= b + sinir,
            ">" => deger > b,
            "<" => deger < b,
            "=" => Math.Abs(deger - b) <= sinir,
            _ => throw new KeyNotFoundException($"{kid} islem yok"),
        };
        return d;
    }

    public (Kural Kural, string Not) KuralNotu(string kid)
    {
        var k = KuralAl(kid);
        // The note has the form "[id] (Madde x)" and is used as a prefix in SaftPlani's messages.
        return (k, "[" + kid + "] (Madde " + k.Madde + ")");
    }

    /// <summary>Varsayılan eleman nesnesi.</summary>
    public static JsonObject ElemanVarsayilan()
    {
        // Each call returns fresh objects, so callers may change the defaults freely.
        return new JsonObject
        {
            ["id"] = 0, ["kategori"] = "", ["tip"] = null, ["seviye"] = null, ["konum"] = null, ["p"] = new JsonObject(),
            ["pinned"] = false, ["grupta"] = false, ["saltOkunurP"] = new JsonArray(),
            ["sahip"] = "OwnedByCurrentUser", ["sahipAdi"] = null, ["guncellik"] = "CurrentWithCentral", ["sistem"] = null,
            ["acikUclar"] = new JsonArray(), ["yerlesik"] = null, ["gorunusler"] = new JsonArray(), ["bagliOlanlar"] = new JsonArray(),
            ["kutu"] = null, ["etiketHedef"] = null, ["kapak"] = null, ["iliski"] = null,
            ["hataUret"] = new JsonObject(), ["uyariUret"] = new JsonObject(), ["yazmaYutar"] = new JsonArray(),
        };
    }

    public static JsonObject ElemanKur(JsonObject e)
    {
        var o = ElemanVarsayilan();
        // Every key in e overrides its default, and keys not among the defaults are added as well.
        foreach (var kv in e) o[kv.Key] = DzPy.K(kv.Value);
        return o;
    }

    /// <summary>Model nesnesini kurar: belge alanları + elemanlar + çekirdek sayaçlar + varsayılan çatı.</summary>
    public static DzModel ModelKur(JsonObject m)
    {
        // Works on a deep clone, so the caller's object is left unchanged.
        var ham = (JsonObject)m.DeepClone();
        var belge = new JsonObject { ["ad"] = "Model", ["yol"] = "", ["paylasimli"] = false, ["korumali"] = false,
            ["saltOkunur"] = false, ["acikIslem"] = false };
        // Supplied belge fields override the defaults, and the result replaces the original belge.
        if (ham["belge"] is JsonObject u) foreach (var kv in u) belge[kv.Key] = DzPy.K(kv.Value);
        ham["belge"] = belge;

        var elemanlar = new JsonObject();
        // The element list is removed from the clone and stored again under E, keyed by uid; with
        // duplicate uids, the later element replaces the earlier one.
        ham.TryGetPropertyValue("elemanlar", out var el);
        ham.Remove("elemanlar");
        foreach (var e in DzPy.Ad(el))
            elemanlar[DzPy.Sz(e["uid"])] = ElemanKur(DzPy.O(e));
        ham["E"] = elemanlar;

        // Only collections that are absent get defaults; existing ones, even null ones, are kept.
        foreach (var (key, factory) in new (string, Func<JsonNode>)[] { ("tipler", () => new JsonObject()), ("gorunusler", () => new JsonArray()),
                                    ("seviyeler", () => new JsonArray()), ("parametreTurleri", () => new JsonObject()),
                                    ("dogalCiftler", () => new JsonArray()) })
            if (!ham.ContainsKey(key)) ham[key] = factory();
        // The counter starts at 0 only when the model does not already contain one.
        if (!ham.ContainsKey("_sayac")) ham["_sayac"] = 0;
        return new DzModel(ham);
    }

    /// <summary>Bu eleman başka bir etiket tarafından hedefleniyor mu.</summary>
    public static bool Etiketli(DzModel M, string uid) => M.E.Any(kv => DzPy.S(kv.Value["etiketHedef"]) == uid);
}
