/*
 * Turns one staircase measurement record into rule requests. Riser R, tread G, the 2R+G
 * combination, flight width W and nosing projection each feed a fixed list of rule codes when
 * present. The comma-separated step counts per flight yield a largest and a smallest count.
 * Degerlendir is built by handing Kurallar to Degerlendirici, so this class only decides which
 * value goes to which rule code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static Renretec.Core.Yonetmelik.DenetimKurali;

namespace Renretec.Core.Yonetmelik.Denetimler;

// Denetim 17 — Merdiven olculeri: riht (R), basis (G), 2a+b, kol genisligi (W),
// koldaki basamak sayilari ve basamak burnu cikintisi kural tablosundan denetlenir.
public static class D17_Merdiven
{
    /// <summary>
    /// This is the single pattern passed with most requests here; the two step-count requests are
    /// added without it.
    /// </summary>
    private static readonly Regex[] Tum = {
        new(@"^tüm merdivenler$", RegexOptions.ECMAScript | RegexOptions.CultureInvariant),
    };

    public static IEnumerable<KuralIstegi> Kurallar(Olcu o, JsonObject? bina)
    {
        var r = new List<KuralIstegi>();
        var R = JsDeger.Sayi(o, "R");
        var G = JsDeger.Sayi(o, "G");
        var W = JsDeger.Sayi(o, "W");
        var burun = JsDeger.Sayi(o, "burun");
        if (R != null)
            foreach (var k in new[] { "IMAR-31-02-01", "IMAR-31-02-02", "YANGIN-41-07-01" })
                r.Add(new KuralIstegi(k, R, "riht (basamak yuksekligi)", Tum));
        if (G != null)
            foreach (var k in new[] { "IMAR-31-03-03", "YANGIN-41-07-02" })
                r.Add(new KuralIstegi(k, G, "basis (basamak genisligi)", Tum));
        // Both values are needed; with R=170 and G=290 the checked value is 2*170+290 = 630.
        if (R != null && G != null)
            foreach (var k in new[] { "IMAR-31-03-01", "IMAR-31-03-02" })
                r.Add(new KuralIstegi(k, 2 * R + G, "2a+b", Tum));
        if (W != null)
            foreach (var k in new[] { "IMAR-31-01-01", "IMAR-31-01-02", "IMAR-31-01-03", "YANGIN-33-05-01" })
                r.Add(new KuralIstegi(k, W, "kol genisligi", Tum));
        // Kol basina basamak sayilari virgulle ayrik metin olarak gelir.
        var kolSayilari = (o.Metin("kol") ?? "").Split(',')
            .Select(JsDeger.Kirp).Where(x => x != "")
            .Select(JsSayiyaCevir).Where(x => x.HasValue && double.IsFinite(x.Value))
            .Select(x => x.Value).ToList();
        // Aggregate throws on an empty list, so this guard is required. Blank entries and entries
        // JsSayiyaCevir gives no finite value for were already dropped, so a field of only bad
        // entries adds nothing. For "12,8,15" the max rule gets 15 and the min rule gets 8.
        if (kolSayilari.Count > 0)
        {
            // En cok ve en az basamakli koldaki riht sayisi.
            r.Add(new KuralIstegi("YANGIN-41-02-01", kolSayilari.Aggregate(Math.Max), "koldaki riht sayisi (en cok)"));
            r.Add(new KuralIstegi("YANGIN-41-02-02", kolSayilari.Aggregate(Math.Min), "koldaki riht sayisi (en az)"));
        }
        if (burun != null)
            r.Add(new KuralIstegi("IMAR-31-04-03", burun, "basamak burnu cikintisi", Tum));
        return r;
    }

    public static readonly System.Func<string, JsonObject, string> Degerlendir =
        Degerlendirici("D17", "Merdiven olculeri (kural tablosundan) [TASLAK]", Kurallar);
}
