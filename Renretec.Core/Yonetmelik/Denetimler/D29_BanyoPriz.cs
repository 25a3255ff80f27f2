/*
 * Checks socket and switch distances in bathrooms. ElemanFn compares the mm thresholds captured
 * from the condition text with the element's "h" and "yatay" measures and answers true, false or
 * null. Kurallar emits a rule only for each measure that exists. EkBulgu notes elements whose room
 * had no tub or shower.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renretec.Core.Yonetmelik.Denetimler;

/// <summary>
/// D29 — Banyo/dusta priz ve anahtar mesafesi, kural tablosundan (TASLAK).
/// Kosul sutunundaki doseme ustu ve kuvet/dus kenarina yatay mesafe esikleri
/// elemanin olculeriyle karsilastirilarak kuralin uygulanip uygulanmadigi
/// belirlenir.
/// </summary>
public static class D29_BanyoPriz
{
    static readonly Regex Banyo = new Regex("^banyo/duş$", RegexOptions.ECMAScript | RegexOptions.CultureInvariant);
    /// <summary>
    /// The captured threshold is an integer or decimal in mm, parsed by JsDeger.SayiOku.
    /// </summary>
    static readonly Regex Dosemeden = new Regex(@"^eleman döşemeden < (\d+(?:\.\d+)?) mm$", RegexOptions.ECMAScript | RegexOptions.CultureInvariant);
    static readonly Regex Yatay = new Regex(@"^eleman küvet/duş kenarından yatay < (\d+(?:\.\d+)?) mm$", RegexOptions.ECMAScript | RegexOptions.CultureInvariant);

    static DenetimKurali.ElemanFonksiyonu ElemanFn(DenetimKurali.Olcu o) => (cp, _) =>
    {
        // The bathroom/shower condition always holds for elements checked here.
        if (Banyo.IsMatch(cp)) return true;
        var md = Dosemeden.Match(cp);
        if (md.Success)
        {
            if (JsDeger.Sayi(o, "h") is not double yh) return null;
            // With h 400 and a threshold of 600 the condition is true.
            return yh < JsDeger.SayiOku(md.Groups[1].Value);
        }
        var my = Yatay.Match(cp);
        if (my.Success)
        {
            // With no horizontal measure, a room known to have no tub (kuvet 0) gives false, and
            // any other case stays null.
            if (JsDeger.Sayi(o, "yatay") is not double yg) return JsDeger.Esit(o, "kuvet", 0) ? (bool?)false : null;
            return yg < JsDeger.SayiOku(my.Groups[1].Value);
        }
        // Unrecognized condition text stays undecided.
        return null;
    };

    public static IEnumerable<DenetimKurali.KuralIstegi> Kurallar(DenetimKurali.Olcu o, JsonObject bina)
    {
        var fn = ElemanFn(o);
        // Any tur other than "anahtar", including a missing one, is named "priz".
        string adi = JsDeger.Esit(o, "tur", "anahtar") ? "anahtar" : "priz";
        var kural = new List<DenetimKurali.KuralIstegi>();
        if (JsDeger.Sayi(o, "yatay") is double y)
            kural.Add(new("ELEK-63-02-01", y, adi + " kuvet/dus kenarina yatay mesafe", ElemanFn: fn, SatirYazimiVar: true));
        if (JsDeger.Sayi(o, "h") is double h)
            kural.Add(new("ELEK-63-02-02", h, adi + " doseme ustu yukseklik", ElemanFn: fn));
        return kural;
    }

    /// <summary>
    /// The note is added only when kuvet equals 0, which is the case where the horizontal rule
    /// could not be measured.
    /// </summary>
    public static IEnumerable<string> EkBulgu(DenetimKurali.Olcu o) =>
        JsDeger.Esit(o, "kuvet", 0)
            ? new[] { "BULGU|BILGI|" + o.Eleman + "|" + JsDeger.DizeYa(o, "oda", "mahal") + " icinde kuvet/dus teknesi bulunamadi (aile adi kuvet/dus/bathtub/shower) — ELEK-63-02-01 olculemedi" }
            : Array.Empty<string>();

    public static readonly Func<string, JsonObject, string> Degerlendir = DenetimKurali.Degerlendirici(
        "D29", "Banyo/dusta priz ve anahtar mesafesi (kural tablosundan) [TASLAK]", Kurallar, EkBulgu, null, null);
}
