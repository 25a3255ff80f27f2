/*
 * Produces rule requests for either handrails or guardrails, depending on whether the element's
 * type is "kupeste". Handrails get their top level and cross-section checked. Everything else gets
 * guardrail height Hy, plus any family-matched rules whose measure mentions "üst kot". EkBulgu
 * adds a note for ramp handrails, where only one level is measured.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static Renretec.Core.Yonetmelik.DenetimKurali;

namespace Renretec.Core.Yonetmelik.Denetimler;

// Denetim 19 — Korkuluk ve kupeste olculeri: kupestede ust kot ve kesit,
// korkulukta yukseklik ve aile eslesmesinden gelen ust kot kurallari.
public static class D19_Korkuluk
{
    private static readonly Regex Rampa = new(@"[rR][aA][mM][pP][aA]", RegexOptions.ECMAScript | RegexOptions.CultureInvariant);

    public static IEnumerable<KuralIstegi> Kurallar(Olcu o, JsonObject? bina)
    {
        var r = new List<KuralIstegi>();
        if (JsDeger.Esit(o, "tur", "kupeste"))
        {
            // Each handrail value is optional and checked on its own; the section value goes to
            // two rule codes.
            if (JsDeger.Sayi(o, "Hs") is { } hs)
                r.Add(new KuralIstegi("IMAR-30-05-01", hs, "kupeste ust kotu (seviyeden)"));
            if (JsDeger.Sayi(o, "kesit") is { } k)
                foreach (var rk in new[] { "IMAR-30-05-03", "IMAR-30-05-04" })
                    r.Add(new KuralIstegi(rk, k, "kupeste kesiti (cap yerine)"));
        }
        else
        {
            var Hy = JsDeger.Sayi(o, "Hy");
            // Any present Hy is used, including zero; there is no positive-value test here.
            if (Hy != null)
                r.Add(new KuralIstegi("IMAR-38-01-01", Hy, "korkuluk yuksekligi (yerlesim noktasindan)"));
            foreach (var rule in YonetmelikEslesme.Aile(JsDeger.Dize(o, "aile")))
            {
                var olcu = JsDeger.Dize(rule["olcu"]) ?? "";
                // Family rules are consulted only for guardrails and need Hy; the match is an
                // ordinal substring test on the Turkish text.
                if (olcu.Contains("üst kot", System.StringComparison.Ordinal) && Hy != null)
                    r.Add(new KuralIstegi(JsDeger.Dize(rule["kural"]) ?? "undefined", Hy,
                        "korkuluk ust kotu (eslesme: " + (JsDeger.Dize(rule["kullanim"]) ?? "undefined") + ")"));
            }
        }
        return r;
    }
    public static IEnumerable<string> EkBulgu(Olcu o)
    {
        // A ramp is detected from the family name, matching "rampa" in any letter case.
        if (JsDeger.Esit(o, "tur", "kupeste") && Rampa.IsMatch(JsDeger.Dize(o, "aile")))
            // Rampa kupestelerinde yalniz ust duzey olculur; rapora bilgi notu eklenir.
            return new[]
            {
                "BULGU|BILGI|" + o.Eleman + "|2. duzey kupeste (IMAR-30-05-02) olculmedi — yalniz ust duzey",
            };
        return System.Array.Empty<string>();
    }
    public static readonly System.Func<string, JsonObject, string> Degerlendir =
        Degerlendirici("D19", "Korkuluk ve kupeste yuksekligi (kural tablosundan) [TASLAK]", Kurallar, EkBulgu);
}
