/*
 * Emits the narrow-side and area rules for lift platform places, and answers the "giriş rampası
 * yoksa" condition true only for elements whose rampa equals 0.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renretec.Core.Yonetmelik.Denetimler;

/// <summary>
/// D27 — Engelli kaldirma platformu yeri, kural tablosundan (TASLAK).
/// "Giriş rampası yoksa" kosulu yalniz rampa degeri 0 olan elemanlarda
/// uygulanir.
/// </summary>
public static class D27_EngelliPlatform
{
    static readonly Regex GirisRampasi = new Regex("^giriş rampası yoksa$", RegexOptions.ECMAScript | RegexOptions.CultureInvariant);

    public static IEnumerable<DenetimKurali.KuralIstegi> Kurallar(DenetimKurali.Olcu o, JsonObject bina)
    {
        // Both "dar" and "alan" must be numeric, or the element gets no rules.
        if (JsDeger.Sayi(o, "dar") is not double dar || JsDeger.Sayi(o, "alan") is not double alan)
            return Array.Empty<DenetimKurali.KuralIstegi>();
        // A missing rampa value gives false here, so such elements never trigger the ramp
        // condition.
        bool rampaYok = JsDeger.Esit(o, "rampa", 0);
        DenetimKurali.ElemanFonksiyonu ek = (cp, _) =>
            GirisRampasi.IsMatch(cp) ? (rampaYok ? (bool?)true : null) : null;
        return new[]
        {
            new DenetimKurali.KuralIstegi("IMAR-30-03-01", dar, "platform yeri dar kenari", ElemanFn: ek),
            new DenetimKurali.KuralIstegi("IMAR-30-03-02", alan, "platform yeri alani", ElemanFn: ek),
        };
    }

    /// <summary>
    /// Passes no extra finding, group or fourth argument to Degerlendirici.
    /// </summary>
    public static readonly Func<string, JsonObject, string> Degerlendir = DenetimKurali.Degerlendirici(
        "D27", "Engelli kaldirma platformu yeri (kural tablosundan) [TASLAK]", Kurallar, null, null, null);
}
