/*
 * Builds door rule requests from height H and net passage width, and adds extra rules from the
 * family matches in YonetmelikEslesme. Kurallar and EkBulgu apply the same Olcum test, so each of
 * the two values either feeds rules or produces a BILGI line, never both. OlculemediKurallar ties
 * the wording of those lines back to the rule codes they stand for.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static Renretec.Core.Yonetmelik.DenetimKurali;

namespace Renretec.Core.Yonetmelik.Denetimler;

// Denetim 18 — Kapi olculeri: kapi yuksekligi (H) ve net gecis genisligi;
// aile eslesmelerinden gelen kurallar da uygulanir. Olculemeyen degerler EK BULGU olur.
public static class D18_Kapi
{
    public const int EkOzetEsik = 5;

    private static readonly Regex[] ButunKapilar = {
        new(@"^bütün yapılar, bütün kapılar$", RegexOptions.ECMAScript | RegexOptions.CultureInvariant),
    };
    private static readonly Regex[] NetNotu =
    {
        new(@"^ölçü net", RegexOptions.ECMAScript | RegexOptions.CultureInvariant),
        new(@"^revit nominal", RegexOptions.ECMAScript | RegexOptions.CultureInvariant),
    };
    private static readonly Regex Net    = new(@"[nN][eE][tT]",        RegexOptions.ECMAScript | RegexOptions.CultureInvariant);
    private static readonly Regex Height = new(@"[hH][eE][iI][gG][hH][tT]", RegexOptions.ECMAScript | RegexOptions.CultureInvariant);

    /// <summary>
    /// Null, zero and negative values all count as not measured, so H=0 produces no height rule and
    /// an EkBulgu note instead.
    /// </summary>
    private static bool Olcum(double? v) => v is > 0;

    public static IEnumerable<KuralIstegi> Kurallar(Olcu o, JsonObject? bina)
    {
        var r = new List<KuralIstegi>();
        var H = JsDeger.Sayi(o, "H");
        var net = JsDeger.Sayi(o, "net");
        if (Olcum(H))
        {
            r.Add(new KuralIstegi("IMAR-39-01-01", H, "kapi yuksekligi", ButunKapilar));
            // The fire-code height rule is requested without the door pattern list, unlike the
            // zoning rule above.
            r.Add(new KuralIstegi("YANGIN-47-01-02", H, "kapi yuksekligi"));
        }
        if (Olcum(net))
            foreach (var k in new[] { "IMAR-39-03-02", "YANGIN-47-01-01" })
                r.Add(new KuralIstegi(k, net, "net gecis genisligi", NetNotu));
        foreach (var rule in YonetmelikEslesme.Aile(JsDeger.Dize(o, "aile")))
        {
            // A missing or empty measure name becomes "", so both regex tests below fail and that
            // family rule is skipped.
            var olcu = JsDeger.Dize(rule["olcu"]) is { Length: > 0 } tam ? tam : "";
            var kural = JsDeger.Dize(rule["kural"]) ?? "undefined";
            var kullanim = JsDeger.Dize(rule["kullanim"]) ?? "undefined";
            // Net is tried first. A measure name matching both patterns goes to net width and
            // falls through to height only when net is not measured. Names matching neither
            // pattern add nothing.
            if (Net.IsMatch(olcu) && Olcum(net))
                r.Add(new KuralIstegi(kural, net, "net gecis genisligi (eslesme: " + kullanim + ")", NetNotu));
            else if (Height.IsMatch(olcu) && Olcum(H))
                r.Add(new KuralIstegi(kural, H, "kapi yuksekligi (eslesme)", ButunKapilar));
        }
        return r;
    }
    public static IEnumerable<string> EkBulgu(Olcu o)
    {
        var msgs = new List<string>();
        if (!Olcum(JsDeger.Sayi(o, "H")))
            msgs.Add("BULGU|BILGI|" + o.Eleman + "|kapi yuksekligi olculemedi (aile '"
                     + JsDeger.Dize(o, "aile") + "', H=" + (JsDeger.Sayi(o, "H") is { } h ? JsSayi(h) : "yok")
                     + "); yukseklik kurallari uygulanmadi");
        if (!Olcum(JsDeger.Sayi(o, "net")))
            msgs.Add("BULGU|BILGI|" + o.Eleman + "|net gecis genisligi olculemedi (aile '"
                     + JsDeger.Dize(o, "aile") + "' Net Gecis Genisligi tasimiyor); nominal Width "
                     + (JsDeger.Sayi(o, "W") is { } w ? JsSayi(w) : "?") + " mm net genislik kurallarina uygulanmadi");
        return msgs;
    }
    /// <summary>
    /// Each pattern matches text that EkBulgu writes and lists the two rule codes Kurallar adds
    /// directly for that value. Rewording an EkBulgu message without updating its pattern here
    /// breaks the link.
    /// </summary>
    public static readonly IReadOnlyList<(Regex Olay, string[] Kurallar)> OlculemediKurallar = new[]
    {
        (new Regex("kapi yuksekligi olculemedi", RegexOptions.ECMAScript | RegexOptions.CultureInvariant),
            new[] { "IMAR-39-01-01", "YANGIN-47-01-02" }),
        (new Regex("net gecis genisligi olculemedi", RegexOptions.ECMAScript | RegexOptions.CultureInvariant),
            new[] { "IMAR-39-03-02", "YANGIN-47-01-01" }),
    };
    public static readonly System.Func<string, JsonObject, string> Degerlendir =
        Degerlendirici("D18", "Kapi olculeri (kural tablosundan) [TASLAK]", Kurallar, EkBulgu, null, EkOzetEsik);
}
