/*
 * Suggests sheet numbers, presentation order, view layout, view scale, title block fields, sheet
 * list order and revision plans without changing the Revit model. The parameters are checked
 * first. The core input then comes either straight from the caller's "girdi" object or from a
 * snapshot of the model, which Hazirla turns into input through a builder it returns. Kos runs the
 * chosen PaftaUretim operation on that input and moves any "_notlar" entries the builder left into
 * the result's notes. A fixed result object is returned, with "modelDegisti" always false.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;
using static Renretec.Core.Duzeltme.YazanArac;
using static Renretec.Core.Pafta.PaftaArac;

namespace Renretec.Core.Pafta;

/// <summary>
/// Pafta onerisi (salt okunur): model okunur, Revit'e yazilmaz. "girdi" verilirse Revit'e gidilmez;
/// cekirdek dogrudan verilen girdi uzerinde calisir.
/// </summary>
public sealed class PaftaOnerAraci(PaftaCalistirici c) : IArac
{
    /// <summary>
    /// Gap between views, passed to the layout core as "aralik".
    /// </summary>
    public const long Aralik = 15;

    /// <summary>
    /// Valid values of "islem"; CalistirAsync rejects anything else using ordinal comparison.
    /// </summary>
    public static readonly string[] Islemler =
        ["numarala", "sunus", "yerlestir", "olcek", "antet", "liste", "revizyon"];
    /// <summary>
    /// Parameters that are rejected when "girdi" is given; "islem" is not among them, so it is
    /// still required alongside "girdi".
    /// </summary>
    private static readonly string[] ModelParametreleri =
        ["profil", "asama", "bicim", "istekler", "paftalar", "disiplinSirasi", "pafta", "antetTipi",
         "degerler", "uzerineYaz", "gorunusler", "gorunus", "tercih", "bol", "istek", "tarihler"];

    /// <summary>
    /// Default discipline prefix order for "liste" when the caller gives no "disiplinSirasi".
    /// </summary>
    public static readonly string[] DisiplinSirasi =
        ["G", "C", "A", "S", "SC", "F", "P", "M", "E", "EZ"];

    /// <summary>
    /// Passed to the antet core as "sablonDegerleri" together with the current field values.
    /// </summary>
    public static readonly string[] SablonDegerleri =
    [
        "Author",
        "Checker",
        "Designer",
        "Approver",
        "?",
        "",
    ];

    /// <summary>
    /// Maps the input keys of "degerler" to Revit sheet built-in parameter names; sent to the antet
    /// core as the "alanlar" list.
    /// </summary>
    public static readonly (string Anahtar, string Parametre)[] AntetAlanlari =
    [
        ("cizen", "SHEET_DRAWN_BY"),
        ("kontrol", "SHEET_CHECKED_BY"),
        ("tasarlayan", "SHEET_DESIGNED_BY"),
        ("onaylayan", "SHEET_APPROVED_BY"),
        ("tarih", "SHEET_ISSUE_DATE"),
    ];

    /// <summary>
    /// Default preferred scale denominator per TR stage, used by "olcek" when no "tercih" is given,
    /// e.g. stage "UP" gives 1/50; keys match ordinally, so "ÖP" must be written exactly.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, long> TrTercih = new Dictionary<string, long>(StringComparer.Ordinal)
    {
        ["FP"] = 200, ["ÖP"] = 100, ["KP"] = 100, ["UP"] = 50, ["SD"] = 10, ["ID"] = 2,
    };

    private readonly PaftaCalistirici _c = c;

    public string Ad => "renretec_pafta_oner";
    /// <summary>
    /// Tool description shown to the caller; it lists the seven operations that Islemler accepts.
    /// </summary>
    public string Aciklama =>
        "Pafta onerisi (salt okunur, model degismez): islem=numarala (dolu numaralari atlayarak " +
        "yeni pafta numaralari; TR Mimarlar Odasi '{asama}-{sira:2}' ya da SERBEST 'A101'), sunus " +
        "(MO Md. 3 sunus sirasi + numara), yerlestir (gorunuslerin paftada raf yerlesimi, sigmazsa " +
        "bolme ve olcek onerisi), olcek (gorunusun sigdigi olcek; daha ayrintili olcege inilmez), " +
        "antet (yazilacak/atlanacak antet alanlari), liste (pafta listesi sirasi), revizyon (yeni " +
        "revizyon plani ya da tarih gecerliligi). Model verisinden ya da 'girdi' ile (Revit'siz) " +
        "calisir.";
    public bool SaltOkunur => true;
    public bool LisansGerekir => true;

    /// <summary>
    /// Declared contract: read-only, for all Revit years, with its known limits listed as text.
    /// </summary>
    public AracSozlesmesi Sozlesme => new("yok", "okuma", true,
        AracSozlesmesi.TumYillar,
        BilinenSinirlar: ["Oneri modeli degistirmez; uygulamak icin renretec_pafta_olustur.", "girdi verilirse Revit'e gitmez.",
                   "Gorunus kagit boyutu View.Outline'dan (gorunus basligi haric) [CIKARIM].",
                   "Revit icinde hic calistirilmadi; yalniz Revit'siz testler var."],
        Testler: ["renretec_pafta_oner"]);

    /// <summary>
    /// A new schema object is built on every access; only "islem" is required, and the
    /// operation-specific rules are enforced in Hazirla, not here.
    /// </summary>
    public JsonObject GirdiSemasi => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["islem"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(Islemler.Select(i => (JsonNode)i).ToArray()) },
            ["girdi"] = new JsonObject
            {
                ["type"] = "object",
                ["description"] = "Istege bagli: cekirdek girdisi (referans bicimi); verilirse model okunmaz, diger parametreler verilmez.",
            },
            ["profil"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("TR", "SERBEST"), ["description"] = "Varsayilan TR." },
            ["asama"] = new JsonObject { ["type"] = "string", ["description"] = "FP, ÖP, KP, UP (varsayilan), SD, ID." },
            ["bicim"] = new JsonObject { ["type"] = "string", ["description"] = "numarala: numara bicimi (TR '{asama}-{sira:2}', SERBEST '{onek}{grup}{sira:2}')." },
            ["istekler"] = new JsonObject { ["type"] = "array", ["description"] = "numarala: [{onek?, grup?, asama?, bicim?}] her biri bir pafta." },
            ["paftalar"] = new JsonObject { ["type"] = "array", ["description"] = "sunus: [{id, kategori (genel, vaziyet, yerlesim, plan, tavan, kesit, gorunus, sistemDetayi, mahalListesi, otopark, teknik, diger), kot?, grup?}]." },
            ["disiplinSirasi"] = new JsonObject { ["type"] = "array", ["description"] = "liste: onek sirasi (varsayilan G, C, A, S, SC, F, P, M, E, EZ)." },
            ["pafta"] = new JsonObject { ["type"] = "string", ["description"] = "antet: pafta numarasi; yerlestir/olcek: antet kutusu bu paftadan." },
            ["antetTipi"] = new JsonObject { ["type"] = "number", ["description"] = "yerlestir/olcek: antet (title block) tip kimligi; kutu (0,0)-(gen,yuk)." },
            ["degerler"] = new JsonObject { ["type"] = "object", ["description"] = "antet: {cizen, kontrol, tasarlayan, onaylayan, tarih, ...: deger}." },
            ["uzerineYaz"] = new JsonObject { ["type"] = "boolean", ["description"] = "antet: dolu alanin uzerine yaz (varsayilan false)." },
            ["gorunusler"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "number" }, ["description"] = "yerlestir: gorunus kimlikleri (girdi sirasi korunur)." },
            ["gorunus"] = new JsonObject { ["type"] = "number", ["description"] = "olcek: gorunus kimligi." },
            ["tercih"] = new JsonObject { ["type"] = "number", ["description"] = "olcek: tercih edilen payda (TR varsayilani asamaya gore; SERBEST: gorunusun olcegi)." },
            ["bol"] = new JsonObject { ["type"] = "boolean", ["description"] = "yerlestir: sigmayanlari ardisik paftalara bol (varsayilan true)." },
            ["istek"] = new JsonObject { ["type"] = "object", ["description"] = "revizyon: {aciklama, tarih, paftalar[]}." },
            ["tarihler"] = new JsonObject { ["type"] = "array", ["description"] = "revizyon: gecerliligi sorulacak tarih metinleri." },
        },
        ["required"] = new JsonArray("islem"),
    };

    public Task<JsonNode?> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        // A missing "islem" and an unknown "islem" give different messages, and both list the
        // valid values.
        var islem = MetinParam(p, "islem") ?? throw Hata("islem zorunlu: " + string.Join(", ", Islemler));
        if (!Islemler.Contains(islem, StringComparer.Ordinal))
            throw Hata("islem su degerlerden biri olmali: " + string.Join(", ", Islemler));
        // A "girdi" key with a JSON null value falls through to the model path, but any key from
        // ModelParametreleri blocks the girdi path even when its value is null.
        if (p["girdi"] is not null)
        {
            // Only the first conflicting parameter, in ModelParametreleri order, is reported.
            var yakl = ModelParametreleri.FirstOrDefault(p.ContainsKey);
            if (yakl is not null) throw Hata("girdi verildiginde '" + yakl + "' verilmez.");
            var g = (p["girdi"] as JsonObject) ?? throw Hata("girdi nesne olmali.");
            // The input is deep-cloned so Kos can strip "_notlar" and run the core without
            // touching the caller's object; Revit is never called on this path.
            return Task.FromResult<JsonNode?>(Kos(islem, (JsonObject)g.DeepClone(), "girdi", null));
        }
        // Hazirla validates the parameters before the Revit call, so bad input fails without
        // reading the model.
        var ayar = Hazirla(islem, p);
        // The builder runs inside the Revit call on the model snapshot from Dokum; the model path
        // also echoes the built input as "girdi".
        return _c.Invoke(k => Kos(islem, ayar(k.Dokum()), "model", null, girdiyiGoster: true), iptal);
    }

    public static JsonObject Kos(string islem, JsonObject g, string kaynak, JsonArray? notlar,
        bool girdiyiGoster = false)
    {
        // Caller-supplied notes come first; builder notes and liste notes are appended after them.
        notlar ??= [];
        if (g["_notlar"] is JsonArray n)
        {
            // Each note is detached before it is re-added, because a JsonNode can have only one
            // parent; ToList takes a snapshot so the array is not changed while it is being
            // enumerated.
            foreach (var x in n.ToList()) { n.Remove(x); notlar.Add(x); }
            // The key is removed before validation so "_notlar" never reaches OneriGirdisiDenetle
            // or the core.
            g.Remove("_notlar");
        }
        OneriGirdisiDenetle(islem, g);
        List<string> oz = [];
        // The echo copy is taken before the core runs, so it shows the input exactly as it was
        // passed in.
        var girdiKopya = girdiyiGoster ? g.DeepClone() : null;
        // Any islem value other than the six listed goes to Revizyon.
        var cikti = Koru("girdi", () => islem switch
        {
            "numarala" => PaftaUretim.Numarala(g),
            "sunus" => PaftaUretim.Sunus(g),
            "yerlestir" => PaftaUretim.Yerlestir(g, oz, "oneri"),
            "olcek" => PaftaUretim.OlcekSec(g),
            "antet" => PaftaUretim.Antet(g),
            "liste" => PaftaUretim.Liste(g),
            _ => PaftaUretim.Revizyon(g),
        });
        // The liste notes are cloned because they may still belong to another tree; adding them
        // directly would fail on parent ownership.
        if (islem == "liste")
            foreach (var x in ListeNotlari(g))
                notlar.Add(x?.DeepClone());
        // The layout self-check fills "oz"; any entry turns into a warning that the result must
        // not be used.
        if (oz.Count > 0)
            notlar.Add("Yerlesim oz-sinamasi bozuldu (kutu alan disinda ya da cakisiyor); sonucu kullanmayin.");
        var sonuc = new JsonObject
        {
            ["islem"] = islem,
            ["kaynak"] = kaynak,
            ["cikti"] = cikti,
        };
        // Key order of the result: islem, kaynak, cikti, girdi (model path only), notlar,
        // modelDegisti.
        if (girdiKopya is not null) sonuc["girdi"] = girdiKopya;
        sonuc["notlar"] = notlar;
        sonuc["modelDegisti"] = false;
        return sonuc;
    }

    /// <summary>
    /// An exact number match is tried first and then a match after NormNo on both sides, e.g. a
    /// differently written form of the same number; if neither matches, this throws.
    /// </summary>
    private static PaftaKaydi PaftaBul(PaftaDokumu d, string no) =>
        d.Paftalar.FirstOrDefault(x => x.No == no)
        ?? d.Paftalar.FirstOrDefault(x => PaftaUretim.NormNo(x.No) == PaftaUretim.NormNo(no))
        ?? throw Hata("'" + no + "' numarali pafta modelde yok.");

    /// <summary>antetTipi verilirse (0,0)-(gen,yuk) kutu; yoksa verilen paftanin antet kutusu.</summary>
    public static PaftaKutusu AntetKutusu(PaftaDokumu d, long? antetTipi, string? pafta)
    {
        // antetTipi takes precedence over pafta when both are given.
        if (antetTipi is { } t)
        {
            var k = d.AntetTipleri.FirstOrDefault(x => x.Id == t)
                ?? throw Hata("antetTipi " + t + " modelde antet (title block) tipi degil.");
            // Width and height must both be present and positive; a null or non-positive value is
            // rejected.
            if (k.Gen is not > 0 || k.Yuk is not > 0)
                throw Hata("antetTipi " + t + " ('" + k.Ad + "') kagit boyutu okunamadi (SHEET_WIDTH/SHEET_HEIGHT).");
            // The box for a title block type starts at the origin, because no placed sheet exists
            // to take coordinates from.
            return new PaftaKutusu(0, 0, k.Gen.Value, k.Yuk.Value);
        }
        // Otherwise the box of the title block placed on that sheet is used; a sheet without one
        // throws.
        if (pafta is not null)
            return PaftaBul(d, pafta).AntetKutusu
                ?? throw Hata("'" + pafta + "' paftasinda antet (title block) yok.");
        throw Hata("antetTipi ya da pafta verilmeli (antet kutusu icin).");
    }

    /// <summary>
    /// Fixed sheet margins (left 20, others 10). A new object is built per call so each input tree
    /// owns its own node.
    /// </summary>
    public static JsonObject Kenar() => new() { ["sol"] = 20, ["sag"] = 10, ["ust"] = 10, ["alt"] = 10 };

    /// <summary>
    /// The title block band sits on the right side with width 180.
    /// </summary>
    public static JsonObject AntetBandi() => new() { ["taraf"] = "sag", ["genislik"] = 180 };

    /// <summary>
    /// View title height 12, aligned to the bottom; "olcek" subtracts this height from the usable
    /// area height.
    /// </summary>
    public static JsonObject Baslik() => new() { ["yuk"] = 12, ["hiza"] = "alt" };

    public static JsonObject Kutu(PaftaKutusu k) => new() { ["x0"] = k.X0, ["y0"] = k.Y0, ["x1"] = k.X1, ["y1"] = k.Y1 };

    /// <summary>
    /// A view is accepted only if it exists, is not a view template and has positive paper width
    /// and height; otherwise the error names the view.
    /// </summary>
    public static GorunusKaydi Gorunus(PaftaDokumu d, long id)
    {
        var v = d.Gorunusler.FirstOrDefault(x => x.Id == id)
            ?? throw Hata("gorunus " + id + " modelde yok ya da gorunus degil.");
        if (v.Sablon)
            throw Hata("gorunus " + id + " ('" + v.Ad + "') gorunus sablonu; paftaya konmaz.");
        if (v.KagitGen is not > 0 || v.KagitYuk is not > 0)
            throw Hata("gorunus " + id + " ('" + v.Ad + "') kagit boyutu yok (bos gorunus: View.Outline sifir).");
        return v;
    }

    /// <summary>Parametreleri dogrular; model dokumunden cekirdek girdisini ureten fonksiyonu dondurur.</summary>
    public static Func<PaftaDokumu, JsonObject> Hazirla(string islem, JsonObject p)
    {
        // Profile, stage, antetTipi and pafta are parsed for every operation, so an invalid
        // antetTipi fails even where it is unused.
        var profil = Profil(p);
        var asama = Asama(p);
        var antetTipi = p["antetTipi"] is not null ? Kimlik(p["antetTipi"], "antetTipi") : (long?)null;
        var pafta = MetinParam(p, "pafta");
        switch (islem)
        {
            case "numarala":
            {
                // The array must exist and hold 1 to 500 objects; an empty object requests one
                // sheet with all defaults.
                var ist = DiziParam(p, "istekler")
                    ?? throw Hata("numarala: istekler zorunlu ([{}] her biri bir pafta; onek/grup/asama/bicim istege bagli).");
                var d0 = ist.Count;
                if (d0 is > 500 or 0) throw Hata("numarala: istekler 1-500 oge olmali.");
                if (ist.Any(q => q is not JsonObject)) throw Hata("numarala: istekler ogeleri nesne olmali.");
                // An explicit bicim overrides the profile default.
                var bicim = MetinParam(p, "bicim") ?? (profil == "TR" ? "{asama}-{sira:2}" : "{onek}{grup}{sira:2}");
                // The clone is made once to detach it from the parameters, and again on each
                // build, because a node can have only one parent.
                var istKopya = (JsonArray)ist.DeepClone();
                return d => new JsonObject
                {
                    ["bicim"] = bicim, ["asama"] = asama,
                    ["mevcut"] = PaftaPy.JMetinler(d.Paftalar.Select(x => x.No)),
                    ["istekler"] = istKopya.DeepClone(),
                };
            }
            case "sunus":
            {
                var pl = DiziParam(p, "paftalar")
                    ?? throw Hata("sunus: paftalar zorunlu ([{id, kategori, kot?, grup?}]).");
                // Each entry needs a non-null id and a string kategori; sistemDetayi entries also
                // need a string grup, and kot, if present, must be numeric.
                for (var i = 0; i < pl.Count; i++)
                {
                    if (pl[i] is not JsonObject q || q["id"] is null || q["kategori"] is not JsonValue qv || !qv.TryGetValue<string>(out _))
                        throw Hata("sunus: paftalar[" + i + "] {id, kategori (metin)} icermeli.");
                    if (PaftaPy.Esit(q["kategori"], "sistemDetayi"))
                    {
                        if (q["grup"] is not JsonValue gv || !gv.TryGetValue<string>(out _))
                            throw Hata("sunus: paftalar[" + i + "] sistemDetayi icin grup harfi (MO Md. 8) zorunlu.");
                    }
                    if (q["kot"] is { } k && !SayiMi(k, out _)) throw Hata("sunus: paftalar[" + i + "].kot sayi olmali.");
                }
                var plKopya = (JsonArray)pl.DeepClone();
                return d => new JsonObject { ["asama"] = asama, ["mevcut"] = PaftaPy.JMetinler(d.Paftalar.Select(x => x.No)), ["paftalar"] = plKopya.DeepClone() };
            }
            case "liste":
            {
                // A caller-given order is cloned, otherwise the default is used; the string check
                // is applied to both.
                var ds = DiziParam(p, "disiplinSirasi") is { } a
                    ? (JsonArray)a.DeepClone()
                    : PaftaPy.JMetinler(DisiplinSirasi);
                if (ds.Any(x => x is not JsonValue v || !v.TryGetValue<string>(out _)))
                    throw Hata("disiplinSirasi metin dizisi olmali.");
                return d => new JsonObject { ["disiplinSirasi"] = ds.DeepClone(), ["paftalar"] = PaftaPy.JMetinler(d.Paftalar.Select(x => x.No)) };
            }
            case "antet":
            {
                // Both the sheet number and the degerler object are required; each value must be a
                // string or null.
                if (pafta is null) throw Hata("antet: pafta (numara) zorunlu.");
                var dg = NesneParam(p, "degerler") ?? throw Hata("antet: degerler zorunlu ({cizen: \"...\", tarih: \"...\"}).");
                if (dg.Any(kv => kv.Value is not null && (kv.Value is not JsonValue v || !v.TryGetValue<string>(out _))))
                    throw Hata("antet: degerler metin olmali.");
                var uzerine = MantikParam(p, "uzerineYaz") ?? false;
                var dgKopya = (JsonObject)dg.DeepClone();
                return d =>
                {
                    // The sheet is looked up only when the builder runs, so an unknown number
                    // fails inside the model call.
                    var f = PaftaBul(d, pafta);
                    var mevcut = new JsonObject();
                    // Null parameter values are sent as empty strings so the core always receives
                    // text for existing fields.
                    foreach (var (anahtar, metin) in f.AntetParametreleri) mevcut[anahtar] = metin ?? "";
                    return new JsonObject
                    {
                        ["alanlar"] = PaftaPy.JDizi(AntetAlanlari.Select(a => new JsonObject { ["anahtar"] = a.Anahtar, ["parametre"] = a.Parametre })),
                        ["degerler"] = dgKopya.DeepClone(), ["mevcut"] = mevcut,
                        ["sablonDegerleri"] = PaftaPy.JMetinler(SablonDegerleri), ["uzerineYaz"] = uzerine,
                    };
                };
            }
            // "tarihler" takes precedence over "istek"; with "tarihler" the builder ignores the
            // model snapshot entirely.
            case "revizyon":
                if (DiziParam(p, "tarihler") is { } tlist)
                {
                    if (tlist.Any(t => t is not JsonValue v || !v.TryGetValue<string>(out _)))
                        throw Hata("tarihler metin dizisi olmali.");
                    var ts = (JsonArray)tlist.DeepClone();
                    return _ => new JsonObject { ["tarihler"] = ts.DeepClone() };
                }
                else
                {
                    // Without "tarihler", "istek" is required, and the model's existing revisions
                    // are sent as "mevcut".
                    var istek = NesneParam(p, "istek")
                        ?? throw Hata("revizyon: istek ({aciklama, tarih, paftalar[]}) ya da tarihler zorunlu.");
                    var ik = (JsonObject)istek.DeepClone();
                    return d => new JsonObject
                    {
                        ["istek"] = ik.DeepClone(),
                        ["mevcut"] = PaftaPy.JDizi(d.Revizyonlar.Select(r => (JsonNode)new JsonObject
                        {
                            ["aciklama"] = r.Aciklama, ["no"] = r.No, ["sira"] = r.Sira,
                            ["tarih"] = r.Tarih, ["yayinlandi"] = r.Yayinlandi,
                        })),
                    };
                }
            case "yerlestir":
            {
                // Requires 1 to 200 view ids; every item must be a valid id and no id may repeat.
                var gv = DiziParam(p, "gorunusler")
                    ?? throw Hata("yerlestir: gorunusler (gorunus kimlikleri) zorunlu.");
                var d0 = gv.Count;
                if (d0 is > 200 or 0) throw Hata("yerlestir: gorunusler 1-200 oge olmali.");
                var ids = gv.Select(x => Kimlik(x, "gorunusler[]")).ToList();
                if (ids.Distinct().Count() != ids.Count) throw Hata("yerlestir: ayni gorunus iki kez.");
                // bol defaults to true; the key is written only when true.
                var bol = MantikParam(p, "bol") ?? true;
                // This is checked here so the model is not read when neither source of the box is
                // given.
                if (antetTipi is null && pafta is null) throw Hata("yerlestir: antetTipi ya da pafta verilmeli.");
                return d =>
                {
                    var k = AntetKutusu(d, antetTipi, pafta);
                    var girdi = new JsonObject
                    {
                        ["antetKutusu"] = Kutu(k),
                        ["kenar"] = Kenar(), ["antetBandi"] = AntetBandi(),
                        ["aralik"] = Aralik, ["baslik"] = Baslik(),
                        ["gorunusler"] = GorunusGirdisi(d, ids),
                    };
                    if (bol) girdi["bol"] = true;
                    if (profil == "TR")
                    {
                        // The upper limit is the largest denominator allowed for the stage. A view
                        // with a larger denominator is coarser than allowed, e.g. limit 100 and a
                        // view at 1/200.
                        var ust = PaftaDenetim.EvreOlcek[asama].Max();
                        var buyuk = ids.Select(i => Gorunus(d, i)).Where(v => v.Olcek > ust).ToList();
                        // The limit is sent to the core only if no view exceeds it; otherwise
                        // "ustSinir" is left out and a note names up to ten offending views, which
                        // Kos moves into the result notes.
                        if (buyuk.Count == 0) girdi["ustSinir"] = ust;
                        else girdi["_notlar"] = new JsonArray { (JsonNode?)(buyuk.Count + " gorunusun olcegi " + asama
                            + " evresinin MO Md. 9 ust sinirindan (1/" + ust + ") kaba: "
                            + string.Join(", ", buyuk.Take(10).Select(v => v.Ad + " 1/" + v.Olcek))
                            + "; olcek onerisinde ust sinir uygulanmadi (P20 bulgusu).") };
                    }
                    return girdi;
                };
            }
            case "olcek":
            {
                // The view id and a positive numeric tercih are checked before the model is read;
                // tercih may be fractional.
                var gid = Kimlik(p["gorunus"] ?? throw Hata("olcek: gorunus (kimlik) zorunlu."), "gorunus");
                double? tercihP = null;
                if (p["tercih"] is { } tj)
                {
                    if (!SayiMi(tj, out var tv) || tv <= 0) throw Hata("tercih pozitif payda olmali.");
                    tercihP = tv;
                }
                // Same box-source rule as yerlestir, checked before the model call.
                if (antetTipi is null && pafta is null) throw Hata("olcek: antetTipi ya da pafta verilmeli.");
                return d =>
                {
                    var v = Gorunus(d, gid);
                    var k = AntetKutusu(d, antetTipi, pafta);
                    // The usable area is computed by the same layout core with the same margins
                    // and band as yerlestir, so both operations agree on the space.
                    var (ulasX0, ulasY0, ulasX1, ulasY1) = PaftaUretim.Kullanilabilir(new JsonObject
                        { ["antetKutusu"] = Kutu(k), ["kenar"] = Kenar(), ["antetBandi"] = AntetBandi() });
                    // The view title height is subtracted from the usable height in "alan".
                    var baslik = PaftaPy.Sayi(Baslik()["yuk"]);
                    // A whole-number tercih is written as an integer (50.0 becomes 50) and a
                    // fractional one stays a double. Without tercih, TR uses the stage default and
                    // SERBEST uses the view's own current scale.
                    JsonNode tercih = tercihP is { } tv2
                        ? (tv2 == Math.Floor(tv2) ? JsonValue.Create((long)tv2) : JsonValue.Create(tv2))
                        : profil == "TR" ? TrTercih[asama] : v.Olcek;
                    var sonuc = new JsonObject
                    {
                        ["model"] = new JsonObject { ["gen"] = PaftaPy.R1J(v.KagitGen!.Value * v.Olcek), ["yuk"] = PaftaPy.R1J(v.KagitYuk!.Value * v.Olcek) },
                        ["alan"] = new JsonObject { ["gen"] = PaftaPy.R1J(ulasX1 - ulasX0), ["yuk"] = PaftaPy.R1J(ulasY1 - ulasY0 - baslik) },
                        ["tercih"] = tercih, ["mevcut"] = v.Olcek,
                        ["dizi"] = PaftaPy.JDizi(PaftaUretim.OlcekDizisi.Select(x => (JsonNode)x)),
                    };
                    // The limit is passed only when the preferred denominator is within it;
                    // otherwise a note is added and no limit is applied.
                    if (profil == "TR")
                    {
                        var ust = PaftaDenetim.EvreOlcek[asama].Max();
                        if (ust >= PaftaPy.Sayi(tercih)) sonuc["ustSinir"] = ust;
                        else sonuc["_notlar"] = new JsonArray { (JsonNode?)("tercih 1/" + PaftaPy.Sayi(tercih) + " " + asama
                            + " evresinin MO Md. 9 ust sinirindan (1/" + ust + ") kaba; ust sinir uygulanmadi.") };
                    }
                    return sonuc;
                };
            }
            // Not reached from CalistirAsync, which checks islem first; it guards direct callers
            // of Hazirla.
            default:
                throw Hata("bilinmeyen islem " + islem);
        }
    }

    /// <summary>
    /// Builds one entry per id in the given order; Gorunus throws on the first missing, template or
    /// empty view.
    /// </summary>
    public static JsonArray GorunusGirdisi(PaftaDokumu d, IEnumerable<long> ids) =>
        PaftaPy.JDizi(ids.Select(i =>
        {
            var v = Gorunus(d, i);
            JsonObject g = new() { ["id"] = i, ["gen"] = PaftaPy.R1J(v.KagitGen!.Value), ["yuk"] = PaftaPy.R1J(v.KagitYuk!.Value) };
            // "payda" is written only for a positive scale, so views without a usable scale carry
            // paper size alone.
            if (v.Olcek > 0) g["payda"] = v.Olcek;
            return (JsonNode?)g;
        }));
}
