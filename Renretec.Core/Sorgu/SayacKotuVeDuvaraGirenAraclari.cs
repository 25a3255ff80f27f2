/*
 * Two read-only query tools over the model, each reading its arguments from p and its data from
 * the IModelOkuyucu. The meter tool matches electrical equipment by name pattern, reads each
 * meter's bottom edge and splits the meters into over the 1800 mm limit, not measurable and
 * compliant. The wall tool takes wall intersections for the chosen categories and optional level,
 * counts host-wall intersections and excepted ids apart, and lists the remaining elements once
 * each with their walls. Invalid arguments throw AracHatasi with code -32602 before the model is
 * queried.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Sorgu;

public sealed class SayacKotuAraci(OkuyucuCalistirici c) : SorguAraci(c)
{
    public override string Ad => "renretec_sayac_kotu";

    public override string Aciklama =>
        "Elektrik sayaclarinin alt kenari kendi katindan en cok 1800 mm mi (ELEK-51-05-01, Elektrik Ic Tesisleri " +
        "Yonetmeligi 51/k). Sayac = aile ya da tip adinda 'sayac'/'meter' gecen elektrik ekipmani (desen " +
        "degistirilebilir). Salt okunur.";

    protected override JsonObject TemelSema
    {
        get
        {
            var s = Sema.Nesne(("azami", "number",
                "Listelenecek en fazla eleman (varsayilan 100, en cok 500).", false));
            s["properties"]!.AsObject()["desen"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] = "Sayaci taniyan ad parcalari (aile/tip adinda aranir, Turkce harf ve " +
                    "buyuk/kucuk farki yok). Bos: sayac, meter.",
            };
            return s;
        }
    }

    /// <summary>Sinir: ELEK-51-05-01 Elektrik Ic Tesisleri Yonetmeligi madde 51/k — Sayac
    /// en cok 1,80 metre yukseklikte olur.</summary>
    public const double SinirMm = 1800.0;

    /// <summary>Sayac taninma desenleri (varsayilan; 'desen' ile degistirilir).</summary>
    public static readonly IReadOnlyList<string> VarsayilanDesenler = ["sayac", "meter"];

    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa,
        IReadOnlyList<string> kategoriler)
    {
        // Patterns are validated first, so a bad 'desen' fails before any model read.
        var desenler = DesenOku(p);
        var katlar = KatSozlugu(o);

        // The family and type names are joined with a space and normalised. Patterns from 'desen'
        // were normalised in DesenOku, so the ordinal Contains compares like with like. Ordering
        // by Id keeps paging stable between calls.
        var sayaclar = o.Elemanlar(["OST_ElectricalEquipment"])
            .Where(e => desenler.Any(d => Kategoriler
                .Normallestir(e.Aile + " " + e.Tip).Contains(d, StringComparison.Ordinal)))
            .OrderBy(e => e.Id)
            .ToList();

        // One batched lookup serves all meters; an id missing from the result counts as not
        // measurable.
        var alt = o.AltKenarlar(sayaclar.Select(e => e.Id).ToList());
        double? altKenar(ElemanBilgisi e) => alt.TryGetValue(e.Id, out var a) ? a : null;
        // The test is strictly greater, so exactly 1800 passes. A null never matches, so a meter
        // cannot be both a violation and not measurable.
        var ihlal = sayaclar.Where(e => altKenar(e) is > SinirMm).ToList();
        var olculemeyen = sayaclar.Where(e => altKenar(e) == null).ToList();

        JsonObject SayacSatiri(ElemanBilgisi e)
        {
            var o = SorguAraci.Eleman(e, katlar);
            // Rounding is only for display: 1800.4 mm is a violation yet is shown as 1800.
            if (altKenar(e) is { } a)
                o["altKenarMm"] = Math.Round(a, 0);
            return o;
        }

        var kural = new JsonObject
        {
            ["id"] = "ELEK-51-05-01",
            ["kaynak"] = "Elektrik Ic Tesisleri Yonetmeligi madde 51/k",
            ["metin"] = "Sayacın alt kenarının yerden yüksekliği en çok 1.80 m olmalıdır.",
            ["sinirMm"] = SinirMm,
            ["seviye"] = "hata",
        };
        string altKenarVarsayimi =
            "Sayac, aile/tip adindaki desenle taninir: " + string.Join(", ", desenler);

        // uygun is derived rather than counted: 10 meters with 2 over the limit and 1 not
        // measurable give 7. Liste gets the full count separately from the rows.
        var s = new JsonObject
        {
            ["kural"] = kural,
            ["varsayimlar"] = new JsonArray(
                altKenarVarsayimi,
                "'Yer' = elemanin kendi kat (Level) kotu; doseme kaplamasi kalinligi hesaba katilmaz.",
                "Alt kenar = elemanin sinir kutusunun en alt noktasi (aile geometrisine gore; parametre degil)."),
            ["sayacSayisi"] = sayaclar.Count,
            ["ihlal"] = Liste(ihlal.Select(SayacSatiri), ihlal.Count, sayfa),
            ["olculemeyen"] = Liste(olculemeyen.Select(SayacSatiri), olculemeyen.Count, sayfa),
            ["uygun"] = sayaclar.Count - ihlal.Count - olculemeyen.Count,
        };
        return s;
    }

    /// <summary>
    /// An absent or null 'desen' gives the defaults. Otherwise it must be an array of 1 to 10
    /// strings, each at least 2 characters once normalised, and the normalised form is what is
    /// stored.
    /// </summary>
    static IReadOnlyList<string> DesenOku(JsonObject p)
    {
        if (p["desen"] == null)
            return VarsayilanDesenler;
        if (p["desen"] is not JsonArray a || a.Count is < 1 or > 10)
            throw new AracHatasi(-32602, "desen 1-10 dizeden olusan dizi olmali.");
        var l = new List<string>();
        foreach (JsonNode? d in a)
        {
            if (d is not JsonValue v || !v.TryGetValue<string>(out var t) || Kategoriler.Normallestir(t).Length < 2)
                throw new AracHatasi(-32602, "desen ogeleri en az 2 harfli dize olmali.");
            l.Add(Kategoriler.Normallestir(t));
        }
        return l;
    }
}

/// <summary>Kati geometrisi duvarlarla kesisen elemanlar. Ev sahibi duvarla
/// kesisimler ayri sayilir; 'istisna' ile verilen kimlikler <b>kabul</b> sayisina yazilir,
/// listelenmez. Kesisim suzgeci kati geometrisi olmayan elemanlari gormez, bu yuzden
/// 0 sonuc "duvara giren yok" demek degildir.</summary>
public sealed class DuvaraGirenAraci(OkuyucuCalistirici c) : SorguAraci(c)
{
    public override string Ad => "renretec_duvara_giren";

    public override string Aciklama =>
        "Duvarin icine giren armatur ve ekipmanlar: kati geometrisi bir duvarla " +
        "kesisen aile ornekleri (ev sahibi duvari haric). Sivaalti/gomme urunler icin " +
        "'istisna' ile kimlik verilebilir. Buyuk modelde 'kat' ile kat kat calistirin. Salt okunur.";

    /// <summary>Varsayilan kategoriler: vitrifiye/armatur, mekanik, elektrik ve ozel ekipman.</summary>
    public static readonly IReadOnlyList<string> VarsayilanKategoriler =
    [
        "OST_PlumbingFixtures", "OST_MechanicalEquipment",
        "OST_ElectricalEquipment", "OST_SpecialityEquipment",
    ];

    protected override JsonObject TemelSema
    {
        get
        {
            var s = KategoriSemasi(
                "vitrifiye/armatur, mekanik, elektrik ve ozel ekipman.");
            s["properties"]!.AsObject()["istisna"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "number" },
                ["description"] = "Bilincli kabul edilen eleman kimlikleri (orn. gomme tablo). " +
                    "Bunlar 'kabul' sayisina yazilir, listelenmez.",
            };
            s["properties"]!.AsObject()["kat"] = KatOzelligi.DeepClone();
            return s;
        }
    }

    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa,
        IReadOnlyList<string> kategoriler)
    {
        var istisna = IstisnaOku(p);
        // A null category list falls back to the four defaults.
        var kat = kategoriler ?? VarsayilanKategoriler;
        var katlar = KatSozlugu(o);
        var katId = KatCoz(p, katlar);
        // s carries the scan statistics reported under 'tarama'.
        var kesisimler = o.DuvarKesisimleri(kat, katId, out var s);
        // Host-wall intersections are only counted, never listed.
        var evSahibi = kesisimler.Count(k => k.DuvarHost);
        var digerleri = kesisimler.Where(k => !k.DuvarHost).ToList();
        // kabul counts intersection records, not elements: an excepted element crossing two walls
        // adds 2.
        var kabul = digerleri.Count(k => istisna.Contains(k.ElemanId));

        // Grouping by element lists an element crossing several walls once. Only the groups on the
        // current page are looked up in the model.
        var gruplar = digerleri.Where(k => !istisna.Contains(k.ElemanId)).GroupBy(k => k.ElemanId)
            .OrderBy(g => g.Key).ToList();
        var liste = o.ElemanlarKimlikle(sayfa.Al(gruplar).Select(g => g.Key).ToList())
            .ToDictionary(e => e.Id);
        var ihlal = Liste(gruplar.Select(g =>
        {
            // An element the lookup does not return is still listed, with its id only.
            var n = liste.TryGetValue(g.Key, out var e)
                ? SorguAraci.Eleman(e, katlar)
                : new JsonObject { ["id"] = g.Key };
            // Each element's walls are de-duplicated and sorted ascending.
            n["duvarlar"] = new JsonArray(g.Select(k => k.DuvarId).Distinct().OrderBy(x => x)
                .Select(x => JsonValue.Create(x)!).ToArray());
            return (JsonNode)n;
        }), gruplar.Count, sayfa);
        // sonuc is the same object Liste returned; the fields below are added to it.
        var sonuc = ihlal;
        // kat is null when no level was resolved.
        sonuc["kat"] = katId is { } ki ? katlar[ki].Ad : null;
        sonuc["evSahibiDuvarHaric"] = evSahibi;
        sonuc["kabul"] = kabul;
        sonuc["tarama"] = new JsonObject
        {
            ["kategoridekiOrnek"] = s.KategoridekiOrnek,
            ["katDisi"] = s.KatDisi,
            ["olculemeyen"] = s.Olculemeyen,
            ["incelenen"] = s.Incelenen,
        };
        sonuc["not"] = "Seviye (hata/uyari) RC DEV D09 kodunda; bulutta tanimi yok, bulgu seviyesiz verilir. " +
            "Revit'in kesisim suzgeci kati geometrisi olmayan elemanlari bulmaz.";
        return sonuc;
    }

    /// <summary>
    /// An absent or null 'istisna' gives an empty set. A non-array or one longer than EnCokAzami
    /// throws. Duplicate ids collapse.
    /// </summary>
    internal static HashSet<long> IstisnaOku(JsonObject p)
    {
        var set = new HashSet<long>();
        if (p["istisna"] == null) return set;
        var a = p["istisna"] as JsonArray;
        if (a == null || a.Count > SorguAraci.EnCokAzami)
            throw new AracHatasi(-32602, "istisna en cok 500 kimlikten olusan dizi olmali.");
        foreach (JsonNode? d in a)
        {
            // Strings are rejected. 12.0 is accepted as 12, while 12.5, 0 and negative numbers
            // throw.
            if (d is not JsonValue v || !v.TryGetValue<double>(out var s) ||
                s != Math.Floor(s) || s <= 0)
                throw new AracHatasi(-32602, "istisna ogeleri pozitif tam sayi (eleman kimligi) olmali.");
            set.Add((long)s);
        }
        return set;
    }
}
