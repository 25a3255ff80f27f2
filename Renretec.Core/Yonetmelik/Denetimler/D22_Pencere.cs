/*
 * Checks the window sill height against IMAR-38-01-02 and passes a callback so that conditions
 * ending in "korkuluk yoksa" depend on whether a railing stands in front of the window.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static Renretec.Core.Yonetmelik.DenetimKurali;

namespace Renretec.Core.Yonetmelik.Denetimler;

// Denetim 22 — Pencere esik kotu. Onunde gerekli yukseklikte (0.5 mm toleransla)
// korkuluk varsa "korkuluk yoksa" ile biten kosullar uygulanmaz.
public static class D22_Pencere
{
    private static readonly Regex KorkulukYoksa = new(@"korkuluk yoksa$", RegexOptions.ECMAScript | RegexOptions.CultureInvariant);

    public static IEnumerable<KuralIstegi> Kurallar(Olcu o, JsonObject? bina)
    {
        if (JsDeger.Sayi(o, "esik") is not { } esik) return System.Array.Empty<KuralIstegi>();
        var hGerekli = JsDeger.KuralDegeri("IMAR-38-01-01");
        var korkulukH = JsDeger.Sayi(o, "korkulukH");
        // The railing counts when it reaches the IMAR-38-01-01 value within 0.5 mm: with 1000
        // required, 999.5 passes and 999.4 does not. If either value is missing, the railing
        // counts as absent.
        var korkulukVar = korkulukH is { } kh && hGerekli is { } hg && kh >= hg - 0.5;
        // The callback answers only conditions matching KorkulukYoksa and returns null for every
        // other condition.
        return new[] { new KuralIstegi("IMAR-38-01-02", esik,
            "pencere esik kotu" + (korkulukH is { } g ? " (onunde korkuluk " + JsSayi(g) + " mm)" : " (onunde korkuluk yok)"),
            null, (cp, c) => KorkulukYoksa.IsMatch(cp) ? !korkulukVar : null, null, true) };
    }
    public static readonly System.Func<string, JsonObject, string> Degerlendir =
        Degerlendirici("D22", "Pencere esik kotu ve korkuluk (kural tablosundan) [TASLAK]", Kurallar);
}
