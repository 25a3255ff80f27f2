/*
 * Checks the zone in front of each door for obstructing elements. OnBolge builds a world-axis box
 * for an opening from its position, wall direction, width, wall thickness and level elevation, and
 * tells whether an element sits inside the wall itself. KapiOnuAraci reads doors, asks the reader
 * for elements of the D04 categories that intersect each door's box, and drops those inside the
 * wall. Listed exception IDs are only counted; every other hit becomes a warning entry. The D10
 * helpers build a clearance box from sill and head heights, or from the opening's own box when
 * those are missing.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Kapi;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Sorgu;

public sealed record KorkulukBilgisi(long Id, string? Mark, long? KatId, string? Tip, double? YukseklikMm, double? TabanOfsetMm, long? EvSahibiId);

public sealed record ElemanOlcusu(long Id, string Kategori, long? KatId, string? Mark, string? Tip, double? Deger);

public sealed record UyariBilgisi(string Tur, string Metin, string Onem, IReadOnlyList<long> Elemanlar);

public static class OnBolge
{
    // D04 kapi onu kotlari (mm).
    public const double D04UstMm = 2100.0;
    public const double D04AltMm = 10.0;
    public const double D10DerinlikMm = 300.0;
    public const double D10IcMm = 10.0;

    public static readonly IReadOnlyList<string> D04Kategoriler = new[]
    {
        "OST_PipeCurves", "OST_DuctCurves", "OST_Conduit", "OST_PipeFitting", "OST_DuctFitting",
        "OST_MechanicalEquipment", "OST_PlumbingFixtures", "OST_Casework",
    };

    /// <summary>
    /// Rotates the direction a quarter turn counterclockwise in plan and drops Z, so (1,0,0)
    /// becomes (0,1,0).
    /// </summary>
    public static Nokta Normal(Nokta yon) => new(-yon.Y, yon.X, 0);

    // Kutu = dunya eksenli sinir kutusu (elemanlar eksen-hizali; donusum yok).
    public static (Nokta Min, Nokta Max) Kutu(Nokta merkez, Nokta yon, double yariGenislik, double derinlik, double zAlt, double zUst)
    {
        // Takes the four plan corners of the rectangle spanned along the wall and its normal, then
        // keeps their min and max. For a diagonal wall the box is therefore larger than the
        // rectangle. Example: direction (1,0), half width 450 and depth 1000 give X ±450 and Y
        // ±1000 around the centre.
        var n = Normal(yon);
        var kose = new List<Nokta>();
        for (int i = -1; i <= 1; i += 2)
            for (int j = -1; j <= 1; j += 2)
                kose.Add(merkez + yon * (i * yariGenislik) + n * (j * derinlik));
        return (new Nokta(kose.Min(p => p.X), kose.Min(p => p.Y), zAlt), new Nokta(kose.Max(p => p.X), kose.Max(p => p.Y), zUst));
    }

    /// <summary>
    /// Requires non-null width and level elevation, which the caller checks first. A 900 mm door in
    /// a 200 mm wall reaches 100+900 = 1000 mm to each side, and spans level+10 to level+2100 mm in
    /// height.
    /// </summary>
    public static (Nokta Min, Nokta Max) D04Kutu(AciklikBilgisi k) =>
        Kutu(k.Konum, k.DuvarYonu, k.GenislikMm!.Value / 2, k.DuvarKalinlikMm / 2 + k.GenislikMm.Value,
            k.KatKotMm!.Value + D04AltMm, k.KatKotMm.Value + D04UstMm);

    // Duvarin icindeki parca (gomulu tesisat) uyarisiz es gecilir.
    public static bool DuvarIci(KutuElemani e, AciklikBilgisi k)
    {
        var n = Normal(k.DuvarYonu);
        var g = (e.Min + e.Max) / 2;
        var d = e.Max - e.Min;
        // The element's centre must lie within half the wall thickness plus 1 mm of the wall axis,
        // and its extent across the wall must be at most the thickness plus 2 mm. Example: a 200
        // mm wall, a centre 80 mm off the axis (≤101) and a depth of 150 mm (≤202) count as
        // in-wall.
        return Math.Abs((g - k.Konum).IcCarpim(n)) <= k.DuvarKalinlikMm / 2 + 1 &&
               d.IcCarpim(new Nokta(Math.Abs(n.X), Math.Abs(n.Y), 0)) <= k.DuvarKalinlikMm + 2;
    }

    // D10 Serbest bosluk yuksekligi: kat+esik ... en ust {kat+baslik, kutu Zupper} araligi.
    public static readonly IReadOnlyList<string> D10Kategoriler = new[]
    {
        "OST_PlumbingFixtures", "OST_MechanicalEquipment", "OST_ElectricalEquipment",
        "OST_Casework", "OST_Furniture", "OST_SpecialityEquipment",
    };

    public static (double Min, double Max) D10Kotlar(AciklikBilgisi k)
    {
        // Uses level+head only when head exceeds sill. Otherwise, or when the level or sill is
        // missing, it falls back to the opening's box Z, which must then be present.
        double min = (k.KatKotMm.HasValue && k.EsikMm.HasValue) ? k.KatKotMm.Value + k.EsikMm.Value : k.KutuMin!.Value.Z;
        double max = (k.KatKotMm.HasValue && k.BaslikMm.HasValue && k.EsikMm.HasValue && k.BaslikMm.Value > k.EsikMm.Value) ? k.KatKotMm.Value + k.BaslikMm.Value : k.KutuMax!.Value.Z;
        return (min, max);
    }

    public static (Nokta Min, Nokta Max) D10Kutu(AciklikBilgisi k)
    {
        var (min, max) = D10Kotlar(k);
        // Shrinks the range by 10 mm at each end, so (0, 2100) becomes 10 to 2090.
        return Kutu(k.Konum, k.DuvarYonu, k.GenislikMm!.Value / 2, k.DuvarKalinlikMm / 2 + D10DerinlikMm, min + D10IcMm, max - D10IcMm);
    }
}
public abstract class OnBolgeAraciTemeli : SorguAraci
{
    protected OnBolgeAraciTemeli(OkuyucuCalistirici c) : base(c) { }
    protected override JsonObject TemelSema
    {
        get
        {
            var s = Sema.Nesne(("azami", "number", "Listelenecek en fazla bulgu (varsayilan 100, en cok 500).", false));
            s["properties"]!.AsObject()["istisna"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "number" },
                ["description"] = "Bilincli kabul edilen eleman kimlikleri (orn. Deniz'in kabul ettigi EVYE-1). 'kabul' sayisina yazilir, listelenmez.",
            };
            // Cloned because a JsonNode that already has a parent cannot be attached to a second
            // one.
            s["properties"]!.AsObject()["kat"] = KatOzelligi.DeepClone();
            return s;
        }
    }
    /// <summary>
    /// Falls back when the mark is null or empty.
    /// </summary>
    protected static string Isim(string? mark, string yedek) => string.IsNullOrEmpty(mark) ? yedek : mark;
    /// <summary>
    /// Rounds to whole millimetres, with midpoints going to the even value.
    /// </summary>
    protected static JsonArray ZAraligi(double a, double b) => new(Math.Round(a), Math.Round(b));
}
public sealed class KapiOnuAraci : OnBolgeAraciTemeli
{
    public KapiOnuAraci(OkuyucuCalistirici c) : base(c) { }
    public override string Ad => "renretec_kapi_onu";
    public override string Aciklama => "Kapi onu engel: her kapinin iki yaninda, kapi genisligi derinliginde ve 2100 mm yukseklige kadar bolgeye giren boru, kanal, spiral, baglanti parcasi, mekanik ekipman, vitrifiye ve dolap (duvar icindekiler sayilmaz). Seviye UYARI (yonetmelik kurali degil). Salt okunur.";
    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa, IReadOnlyList<string> kategoriler)
    {
        // D04: istisna listesindekiler "kabul" sayisina yazilir, digerleri UYARI.
        var ist = DuvaraGirenAraci.IstisnaOku(p);
        var katlar = KatSozlugu(o);
        var katId = KatCoz(p, katlar);
        var kapilar = o.Acikliklar("OST_Doors", katId, out int okumadaAtlanan);
        var b = new List<JsonNode>();
        int uyari = 0, kabul = 0;
        int atlanan = 0;
        // Sorting by Id keeps the output order stable between runs.
        foreach (var k in kapilar.OrderBy(x => x.Id))
        {
            // Doors with a missing or non-positive width, or no level elevation, cannot get a box
            // and are counted as skipped.
            if (k.GenislikMm is not > 0 || k.KatKotMm is null) { atlanan++; continue; }
            var (min, max) = OnBolge.D04Kutu(k);
            foreach (var e in o.KutuyaGirenler(OnBolge.D04Kategoriler, min, max).OrderBy(x => x.Id))
            {
                // The in-wall test runs before the exception test, so an excepted element inside
                // the wall is not added to the accepted count.
                if (OnBolge.DuvarIci(e, k)) continue;
                if (ist.Contains(e.Id)) { kabul++; continue; }
                b.Add(new JsonObject
                {
                    ["seviye"] = "uyari",
                    ["eleman"] = Isim(e.Mark, Kategoriler.AdiniVer(e.Kategori)) + "#" + e.Id,
                    ["elemanId"] = e.Id,
                    ["kategori"] = Kategoriler.AdiniVer(e.Kategori),
                    ["kapi"] = k.Mark + "#" + k.Id,
                    ["kapiId"] = k.Id,
                    ["zMm"] = ZAraligi(e.Min.Z, e.Max.Z),
                });
            }
        }
        var c = Liste(b, b.Count, sayfa);
        c["kural"] = "D04 kapi onu (RC DEV kutuphane/denetim/D04_kapi_onu.cs): kapi merkezinden duvar boyunca +-genislik/2, duvar normali boyunca +-(duvar yari kalinligi + kapi genisligi), kot kat+10 ... kat+2100 mm. Sinir kutusu tabanli; acilim yonu ayrimi yok (iki yan).";
        c["kapiSayisi"] = kapilar.Count;
        // Adds together doors skipped here and those the reader skipped while reading.
        c["atlanan"] = atlanan + okumadaAtlanan;
        c["kabul"] = kabul;
        // Holds the level name only when a level filter was resolved, otherwise null.
        c["kat"] = katId is { } ki ? katlar[ki].Ad : null;
        return c;
    }
}
