using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renretec.Core.Yonetmelik.Denetimler;

/// <summary>
/// D25 — Park yeri olculeri, kural tablosundan (TASLAK). Arac turu
/// (RuhsatOnKontrol.D25Tur) kosul gibi davranir: baska turun satiri elenir;
/// tur anlasilamadiysa karar verilmez.
/// </summary>
public static class D25_Otopark
{
    static readonly Regex Tur = new Regex("^park yeri türü: (binek|engelli|kamyonet|otobus)$", RegexOptions.ECMAScript | RegexOptions.CultureInvariant);

    /// <summary>Her tur icin (genislik, uzunluk) kurali.</summary>
    static readonly (string Kisa, string Uzun)[] TurKurallari =
    {
        ("OTOPARK-D25-01", "OTOPARK-D25-02"), ("OTOPARK-D25-03", "OTOPARK-D25-04"),
        ("OTOPARK-D25-05", "OTOPARK-D25-06"), ("OTOPARK-D25-07", "OTOPARK-D25-08"),
    };

    static DenetimKurali.ElemanFonksiyonu ElemanFn(string tur) => (cp, _) =>
    {
        var m = Tur.Match(cp);
        // An unknown type leaves the row undecided; a known one keeps only its own rows.
        if (!m.Success || tur == "bilinmiyor") return null;
        return m.Groups[1].Value == tur;
    };

    public static IEnumerable<DenetimKurali.KuralIstegi> Kurallar(DenetimKurali.Olcu o, JsonObject bina)
    {
        var fn = ElemanFn(JsDeger.DizeYa(o, "tur", "bilinmiyor"));
        var k = new List<DenetimKurali.KuralIstegi>();
        foreach (var (kisa, uzun) in TurKurallari)
        {
            if (JsDeger.Sayi(o, "kisa") is double g) k.Add(new(kisa, g, "park yeri genisligi", ElemanFn: fn));
            if (JsDeger.Sayi(o, "uzun") is double u) k.Add(new(uzun, u, "park yeri uzunlugu", ElemanFn: fn));
        }
        return k;
    }

    public static IEnumerable<string> EkBulgu(DenetimKurali.Olcu o) =>
        JsDeger.DizeYa(o, "tur", "bilinmiyor") == "bilinmiyor"
            ? new[] { "BULGU|BILGI|" + o.Eleman + "|arac turu anlasilamadi (aile '" + JsDeger.Dize(o, "aile") + "', tip '" + JsDeger.Dize(o, "tip") + "') — park yeri turu on kosulu dogrulanamadi" }
            : Array.Empty<string>();

    public static readonly Func<string, JsonObject, string> Degerlendir = DenetimKurali.Degerlendirici(
        "D25", "Park yeri olculeri (kural tablosundan) [TASLAK]", Kurallar, EkBulgu, null, null);
}
