/*
 * Checks slab thickness t only for slabs not flagged with str equal to 0. The flat-slab rule
 * applies when kiris equals 0 and the ribbed-slab rule when the type name looks ribbed; both can
 * apply to one slab. EkBulgu reports the excluded slabs, so a skipped check still shows up.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static Renretec.Core.Yonetmelik.DenetimKurali;

namespace Renretec.Core.Yonetmelik.Denetimler;

// Denetim 21 — Doseme plak kalinligi. Yalniz tasiyici (Structural) isaretli
// dosemeler denetlenir: altinda kiris yoksa kirissiz doseme, tip adi disli
// doseme belirtiyorsa disli doseme kurali uygulanir.
public static class D21_Doseme
{
    public const int EkOzetEsik = 5;
    /// <summary>
    /// Matches ribbed-slab words in the type name with letter case spelled out, accepting s or ş in
    /// "dişli" and u or ü in "nervür".
    /// </summary>
    private static readonly Regex Disli = new(@"[dD][iI][sSşŞ][lL][iI]|[aA][sS][mM][oO][lL][eE][nN]|[nN][eE][rR][vV][uUüÜ][rR]",
        RegexOptions.ECMAScript | RegexOptions.CultureInvariant);
    private static readonly Regex[] Kirissiz = { new(@"^kirişsiz döşeme$",         RegexOptions.ECMAScript | RegexOptions.CultureInvariant) };
    private static readonly Regex[] Yerinde  = { new(@"^yerinde dökme dişli döşeme", RegexOptions.ECMAScript | RegexOptions.CultureInvariant) };

    public static IEnumerable<KuralIstegi> Kurallar(Olcu o, JsonObject? bina)
    {
        var r = new List<KuralIstegi>();
        if (JsDeger.Sayi(o, "t") is not { } t || JsDeger.Esit(o, "str", 0d)) return r;
        if (JsDeger.Esit(o, "kiris", 0d))
            r.Add(new KuralIstegi("TBDY-7.11.10-01", t, "kirissiz doseme adayi (altinda kiris yok) plak kalinligi", Kirissiz));
        if (Disli.IsMatch(JsDeger.Dize(o, "tip")))
            r.Add(new KuralIstegi("TBDY-7.11.2-01", t, "disli doseme plak kalinligi (tip adindan)", Yerinde));
        return r;
    }
    /// <summary>
    /// This reports even when t is missing, since it tests only the str flag.
    /// </summary>
    public static IEnumerable<string> EkBulgu(Olcu o) => !JsDeger.Esit(o, "str", 0d)
        ? System.Array.Empty<string>()
        : new[] { "BULGU|BILGI|" + o.Eleman + "|doseme tasiyici (Structural) isaretli degil; TBDY plak kurallari uygulanmadi" };
    public static readonly System.Func<string, JsonObject, string> Degerlendir =
        Degerlendirici("D21", "Doseme kalinligi (kural tablosundan) [TASLAK]", Kurallar, EkBulgu, null, EkOzetEsik);
}
