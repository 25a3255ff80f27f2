/*
 * Checks mounting height for thermostats and data sockets. Kurallar emits one rule, chosen by the
 * element's "tur", and ElemanFn answers the two conditions for that same element. EkBulgu marks
 * heights taken from the family origin.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renretec.Core.Yonetmelik.Denetimler;

/// <summary>
/// D30 — Cihaz montaj kotu (termostat + data prizi), kural tablosundan (TASLAK).
/// Kati geometrisi olmayan (nokta kaynakli) elemanlarda yukseklik aile
/// orijininden okunur ve bilgi bulgusu eklenir.
/// </summary>
public static class D30_MontajKotu
{
    static readonly Regex Data = new Regex("^data ve ups prizleri$", RegexOptions.ECMAScript | RegexOptions.CultureInvariant);
    static readonly Regex Termostat = new Regex("^döşemeden ısıtma oda termostatı$", RegexOptions.ECMAScript | RegexOptions.CultureInvariant);

    static DenetimKurali.ElemanFonksiyonu ElemanFn(DenetimKurali.Olcu o) => (cp, _) =>
    {
        // True for data elements and false for every other type.
        if (Data.IsMatch(cp)) return JsDeger.Esit(o, "tur", "data");
        // The thermostat condition is never true: thermostats get null, and all other types get
        // false.
        if (Termostat.IsMatch(cp)) return JsDeger.Esit(o, "tur", "termostat") ? (bool?)null : false;
        return null;
    };

    public static IEnumerable<DenetimKurali.KuralIstegi> Kurallar(DenetimKurali.Olcu o, JsonObject bina)
    {
        // No numeric "h" means no rule at all, whatever the type.
        if (JsDeger.Sayi(o, "h") is not double h) return Array.Empty<DenetimKurali.KuralIstegi>();
        var fn = ElemanFn(o);
        // Elements that are neither termostat nor data get no rule.
        if (JsDeger.Esit(o, "tur", "termostat"))
            return new[] { new DenetimKurali.KuralIstegi("ISI19-3.7.2.6-03", h, "oda termostati montaj yuksekligi", ElemanFn: fn) };
        if (JsDeger.Esit(o, "tur", "data"))
            return new[] { new DenetimKurali.KuralIstegi("CSBE-334-01-01", h, "data prizi yuksekligi", ElemanFn: fn, SatirYazimiVar: true) };
        return Array.Empty<DenetimKurali.KuralIstegi>();
    }

    public static IEnumerable<string> EkBulgu(DenetimKurali.Olcu o) =>
        JsDeger.Esit(o, "kaynak", "nokta")
            ? new[] { "BULGU|BILGI|" + o.Eleman + "|kati geometri yok — yukseklik aile orijininden (montaj kotu yaklasik)" }
            : Array.Empty<string>();

    public static readonly Func<string, JsonObject, string> Degerlendir = DenetimKurali.Degerlendirici(
        "D30", "Cihaz montaj kotu: termostat ve data prizi (kural tablosundan) [TASLAK]", Kurallar, EkBulgu, null, null);
}
