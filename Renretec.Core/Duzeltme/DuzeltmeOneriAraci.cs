/*
 * Turns one finding type into a correction plan without changing the model. Sorgula checks tur and
 * onEk, reads elements through the model reader, and builds a result holding tur, modelDegisti
 * false, a paged plan list and, depending on the branch, text naming the tool that applies the
 * plan or a note. Level ids are turned into level names through the dictionary from KatSozlugu.
 * Each of the four types has its own branch with its own default categories, filter and sort
 * order.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Renretec.Core.Sorgu;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Duzeltme;

/// <summary>
/// renretec_duzeltme_oner — bulguyu DÜZELTME PLANINA çevirir. SALT OKUNUR (model değişmez):
/// araç yalnız plan döner; uygulama renretec_mark_duzelt / renretec_etiket_ekle ile yapılır.
///   - mark_tekrar        → <c>MarkDuzeltici.TekrarPlani</c> — yeni benzersiz Mark
///   - mark_bos           → <c>MarkDuzeltici.BosPlani</c> + onEk (verilmezse plan yapılmaz, sorulur)
///   - etiketsiz          → etiketi eklenecek elemanlar (plan görünüş seçmez)
///   - acik_uc            → boruda Plumbing.PlumbingUtils.PlaceCapOnOpenEnds yolu, diğerlerinde incele
/// </summary>
public sealed class DuzeltmeOneriAraci : SorguAraci
{
    /// <summary>
    /// This order sets the schema enum and the list shown in the invalid-tur error.
    /// </summary>
    public static readonly IReadOnlyList<string> Turler = new[] { "mark_tekrar", "mark_bos", "etiketsiz", "acik_uc" };

    public DuzeltmeOneriAraci(OkuyucuCalistirici c) : base(c) { }

    public override string Ad => "renretec_duzeltme_oner";
    public override string Aciklama =>
        "Bulgulari duzeltme PLANINA cevirir (model degismez): mark_tekrar -> yeni benzersiz Mark; " +
        "mark_bos -> onEk + sira; etiketsiz -> etiket eklenecekler (gorunus secilmeli); " +
        "acik_uc -> boruda kapak, digerlerinde incele. Salt okunur.";

    /// <summary>
    /// Only elements in these categories get "kapak_ya_da_bagla" and the cap method in the acik_uc
    /// plan.
    /// </summary>
    internal static readonly HashSet<string> KapakliKategoriler = new(StringComparer.Ordinal)
    { "OST_PipeCurves", "OST_PipeFitting", "OST_PipeAccessory" };

    /// <summary>
    /// Starts from the shared category schema and adds tur, which is required, and onEk.
    /// </summary>
    protected override JsonObject TemelSema
    {
        get
        {
            var s = SorguAraci.KategoriSemasi("turun sorgu aracindaki varsayilan kategoriler.");
            var p = s["properties"]!.AsObject();
            p["tur"] = new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray(Turler.Select(t => (JsonNode?)JsonValue.Create(t)).ToArray()),
                ["description"] = "Duzeltme turu.",
            };
            p["onEk"] = new JsonObject
            {
                ["type"] = "string",
                ["description"] = "Yalniz mark_bos: yeni Mark on eki (orn. 'K-'), 1-20 karakter. " +
                                  "Verilmezse plan yapilmaz, sorulur.",
            };
            s["required"]!.AsArray().Add("tur");
            return s;
        }
    }

    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa, IReadOnlyList<string>? kategoriler)
    {
        // A missing, non-string or unknown tur fails with -32602 before the model is read.
        var tur = p["tur"] is JsonValue tv && tv.TryGetValue(out string? t) && Turler.Contains(t)
            ? t! : throw new AracHatasi(-32602, "tur su degerlerden biri olmali: " + string.Join(", ", Turler));
        string? onEk = null;
        // A JSON null onEk reads as C# null here, so it counts as absent. Any other value is
        // rejected for types other than mark_bos, even when valid. Otherwise it must be a
        // non-blank string of at most 20 characters: "K-" passes, while "   " or a 21-character
        // string fails.
        if (p["onEk"] is { } oNode)
        {
            if (tur != "mark_bos")
                throw new AracHatasi(-32602, "onEk yalniz mark_bos ile verilir.");
            if (oNode is not JsonValue ov || !ov.TryGetValue(out onEk)
                || string.IsNullOrWhiteSpace(onEk) || onEk.Length > 20)
                throw new AracHatasi(-32602, "onEk 1-20 karakter dize olmali.");
        }

        var katlar = SorguAraci.KatSozlugu(o);
        var g = new JsonObject { ["tur"] = tur, ["modelDegisti"] = false };

        switch (tur)
        {
            case "mark_tekrar":
            case "mark_bos":
            {
                // When no categories are given, the defaults are Kategoriler.EtiketIstenen.
                var liste = o.Elemanlar(kategoriler ?? Kategoriler.EtiketIstenen).ToList();
                // Keeps each element's level id so plan rows can show the level name next to the
                // new Mark.
                var once = liste.ToDictionary(e => e.Id, e => e.KatId);
                string? KatAd(long? id) => id.HasValue && katlar.TryGetValue(id.Value, out var k) ? k.Ad : null;
                // With no prefix, no plan is made. The result reports how many Marks are blank,
                // returns an empty page, and asks for a prefix only when that count is above zero.
                if (tur == "mark_bos" && onEk == null)
                {
                    var bos = liste.Count(e => string.IsNullOrWhiteSpace(e.Mark));
                    g["markBos"] = bos;
                    g["sorulacak"] = bos == 0 ? null
                        : "Bos Mark'lar icin on ek verin (onEk, orn. 'K-'). On ek modelden tahmin edilmez.";
                    g["plan"] = SorguAraci.Liste(Array.Empty<JsonNode?>(), 0, sayfa);
                    break;
                }
                var girdi = liste.Select(e => (e.Id, e.Kategori, e.Mark));
                IReadOnlyList<MarkDegisimi> plan = tur == "mark_tekrar"
                    ? MarkDuzeltici.TekrarPlani(girdi) : MarkDuzeltici.BosPlani(girdi, onEk);
                JsonNode Uret(MarkDegisimi d) => new JsonObject
                {
                    ["islem"] = "mark_degistir", ["id"] = d.Id, ["kategori"] = Kategoriler.AdiniVer(d.Kategori),
                    ["kat"] = KatAd(once[d.Id]), ["eskiMark"] = d.EskiMark, ["yeniMark"] = d.YeniMark, ["neden"] = d.Neden,
                };
                // The full plan count goes to Liste, so the page size from sayfa does not change
                // the total that is reported.
                g["plan"] = SorguAraci.Liste(plan.Select(Uret), plan.Count, sayfa);
                g["uygulayan"] = "renretec_mark_duzelt (plan.liste aynen verilebilir; onizle varsayilan true)";
                break;
            }
            case "etiketsiz":
            {
                // Example: an untagged horizontal pipe 1200 mm long is left out, and so is a pipe
                // with no known length, because null counts as 0. An untagged fitting is kept
                // whatever its shape. Sorting by category and then id keeps page contents stable
                // between calls.
                var liste = o.Elemanlar(kategoriler ?? Kategoriler.EtiketIstenen)
                    // boruda yalnız yatay ve en az 1500 mm uzunlukta olanlar
                    .Where(e => !e.Etiketli && (e.Kategori != "OST_PipeCurves" || (e.Yatay && (e.UzunlukMm ?? 0) >= 1500)))
                    .OrderBy(e => e.Kategori, StringComparer.Ordinal).ThenBy(e => e.Id).ToList();
                g["plan"] = SorguAraci.Liste(liste.Select(e => (JsonNode?)new JsonObject
                {
                    ["islem"] = "etiket_ekle", ["id"] = e.Id, ["kategori"] = Kategoriler.AdiniVer(e.Kategori),
                    ["kat"] = e.KatId is { } k && katlar.TryGetValue(k, out var kat) ? kat.Ad : null,
                    ["mark"] = e.Mark,
                    ["gorunus"] = null, // seçilecek
                }), liste.Count, sayfa);
                g["not"] = "Etiketin konacagi gorunus secilmeli (IndependentTag.Create bir gorunus ister); plan gorunus secmez.";
                g["uygulayan"] = "renretec_etiket_ekle (plan.liste + gorunus; onizle varsayilan true)";
                break;
            }
            // Only acik_uc reaches this branch, since tur was checked against Turler above.
            default: // acik_uc
            {
                // Defaults to Kategoriler.Tesisat, keeps only elements with open ends, and lists
                // those with the most open ends first.
                var liste = o.Elemanlar(kategoriler ?? Kategoriler.Tesisat)
                    .Where(e => e.BostaUc > 0)
                    .OrderByDescending(e => e.BostaUc)
                    .ThenBy(e => e.Kategori, StringComparer.Ordinal).ThenBy(e => e.Id).ToList();
                g["plan"] = SorguAraci.Liste(liste.Select(e => (JsonNode?)new JsonObject
                {
                    // Example: an OST_PipeCurves element with 2 open ends gets "kapak_ya_da_bagla"
                    // plus the cap method, while an OST_DuctCurves element gets "incele" and a
                    // null revitYontemi.
                    ["islem"] = KapakliKategoriler.Contains(e.Kategori) ? "kapak_ya_da_bagla" : "incele",
                    ["id"] = e.Id, ["kategori"] = Kategoriler.AdiniVer(e.Kategori),
                    ["kat"] = e.KatId is { } k && katlar.TryGetValue(k, out var kat) ? kat.Ad : null,
                    ["bostaUc"] = e.BostaUc,
                    ["revitYontemi"] = KapakliKategoriler.Contains(e.Kategori)
                        ? "Plumbing.PlumbingUtils.PlaceCapOnOpenEnds (kapak tipi borunun yonlendirme tercihlerinde tanimli olmali)"
                        : null,
                }), liste.Count, sayfa);
                g["not"] = "Acik ucun kapanmasi mi baska elemana baglanmasi mi gerektigi modelden bilinmez; karar kullanicinin. " +
                           "Kanal ve tava icin kapak API'si bulunmadi.";
                break;
            }
        }
        return g;
    }
}
