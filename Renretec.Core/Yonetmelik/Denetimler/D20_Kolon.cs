/*
 * Selects the column section rule from the shape field. A circular column is checked on its
 * diameter D and a rectangular one on its smaller side. Any other shape, or a shape missing one of
 * its dimensions, yields no request.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static Renretec.Core.Yonetmelik.DenetimKurali;

namespace Renretec.Core.Yonetmelik.Denetimler;

// Denetim 20 — Beton kolon enkesiti: dairesel kolonda cap (D), dikdortgen
// kolonda en kucuk kesit boyutu min(b,h) denetlenir; diger sekiller kapsam disi.
public static class D20_Kolon
{
    private static readonly Regex[] Daire     = { new(@"^dairesel kesit$",    RegexOptions.ECMAScript | RegexOptions.CultureInvariant) };
    private static readonly Regex[] Dikdortgen = { new(@"^dikdörtgen kesit$", RegexOptions.ECMAScript | RegexOptions.CultureInvariant) };

    public static IEnumerable<KuralIstegi> Kurallar(Olcu o, JsonObject? bina)
    {
        if (JsDeger.Esit(o, "sekil", "daire") && JsDeger.Sayi(o, "D") is { } d)
            return new[] { new KuralIstegi("TBDY-7.3.1.1-b", d, "dairesel kolon capi D", Daire) };
        // Both b and h must be present; with b=300 and h=250 the checked value is 250 and the
        // description carries 300x250.
        if (JsDeger.Esit(o, "sekil", "dikdortgen") && JsDeger.Sayi(o, "b") is { } b && JsDeger.Sayi(o, "h") is { } h)
            return new[] { new KuralIstegi("TBDY-7.3.1.1-a", Math.Min(b, h),
                "kolon en kucuk kesit boyutu min(b,h) (" + JsSayi(b) + "x" + JsSayi(h) + ")", Dikdortgen) };
        return System.Array.Empty<KuralIstegi>();
    }
    public static readonly System.Func<string, JsonObject, string> Degerlendir =
        Degerlendirici("D20", "Kolon enkesiti (kural tablosundan) [TASLAK]", Kurallar);
}
