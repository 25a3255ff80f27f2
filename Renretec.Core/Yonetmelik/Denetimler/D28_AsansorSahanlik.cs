/*
 * Checks landing width in front of elevator doors. Kurallar picks the value to test and builds one
 * condition function, which is shared by both rule rows. That function filters rows by the door
 * type in the condition text and holds back a definite answer when the cabin faces rooms on two
 * sides. EkBulgu adds notes for an unknown door type and for the two-sided case.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renretec.Core.Yonetmelik.Denetimler;

/// <summary>
/// D28 — Asansor kapisi onu sahanlik genisligi, kural tablosundan (TASLAK).
/// Kabinin iki yuzunde mahal varsa kucuk olan sahanlik degerlendirilir ve
/// sonuc kesin sayilmaz. Kapi tipi belirtilmisse kosul filtre gibi davranir:
/// farkli tipli eleman elenir; tip bilinmiyorsa karar verilmez.
/// </summary>
public static class D28_AsansorSahanlik
{
    static readonly Regex Kapi = new Regex("^asansör kapısı (sürgülü|dışa açılan)$", RegexOptions.ECMAScript | RegexOptions.CultureInvariant);

    static DenetimKurali.ElemanFonksiyonu ElemanFn(string kapi, bool kesin) => (cp, _) =>
    {
        var m = Kapi.Match(cp);
        if (!m.Success) return null;
        // An unknown door type leaves every door-type condition undecided.
        if (kapi == "bilinmiyor") return null;
        bool surgulu = m.Groups[1].Value == "sürgülü";
        // Any type other than "surgulu", including "disa", counts as non-sliding; a "surgulu" door
        // meets the "dışa açılan" row as false.
        if (surgulu != (kapi == "surgulu")) return false;
        // In the two-sided case a matching type gives null instead of true, so the result is not
        // taken as definite.
        return kesin ? (bool?)true : null;
    };

    public static IEnumerable<DenetimKurali.KuralIstegi> Kurallar(DenetimKurali.Olcu o, JsonObject bina)
    {
        if (JsDeger.Sayi(o, "sah") is not double sahanlik) return Array.Empty<DenetimKurali.KuralIstegi>();
        var sahanlik2 = JsDeger.Sayi(o, "sah2");
        // The two-sided case needs both yon "iki" and a numeric sah2.
        bool iki = JsDeger.Esit(o, "yon", "iki") && sahanlik2 is not null;
        // For sah 1500 and sah2 1200 the rules test 1200.
        double deger = iki ? Math.Min(sahanlik, sahanlik2!.Value) : sahanlik;
        string kapi = JsDeger.DizeYa(o, "kapi", "bilinmiyor");
        // kesin is false exactly when the smaller of two landings is tested.
        var fn = ElemanFn(kapi, !iki);
        string olcuAdi = "asansor kapisi onu sahanlik (" + (kapi == "surgulu" ? "surgulu" : kapi == "disa" ? "disa acilan" : "kapi tipi bilinmiyor") + (iki ? "; iki yuzde mahal, kucugu" : "") + ")";
        return new[]
        {
            new DenetimKurali.KuralIstegi("IMAR-34-02-04", deger, olcuAdi, ElemanFn: fn),
            new DenetimKurali.KuralIstegi("IMAR-34-02-05", deger, olcuAdi, ElemanFn: fn),
        };
    }

    public static IEnumerable<string> EkBulgu(DenetimKurali.Olcu o)
    {
        var k = new List<string>();
        if (JsDeger.DizeYa(o, "kapi", "bilinmiyor") == "bilinmiyor")
            k.Add("BULGU|BILGI|" + o.Eleman + "|asansor kapi tipi ('Kapi Tipi') okunamadi — IMAR-34-02-04/05 on kosulu dogrulanamadi");
        // This note depends only on yon being "iki", not on sah2 being present.
        if (JsDeger.Esit(o, "yon", "iki"))
            k.Add("BULGU|BILGI|" + o.Eleman + "|kabinin iki yuzunde de mahal var (" + JsDeger.Dize(o, "sah") + " / " + JsDeger.Dize(o, "sah2") + " mm) — kapi yuzu bilinmiyor, kucuk olan degerlendirildi");
        return k;
    }

    public static readonly Func<string, JsonObject, string> Degerlendir = DenetimKurali.Degerlendirici(
        "D28", "Asansor kapisi onu sahanlik genisligi (kural tablosundan) [TASLAK]", Kurallar, EkBulgu, null, null);
}
