/*
 * Builds elevator cabin and door rule requests for each measured element, adds whole-building
 * rules from the cabin with the largest area, and, when there are two or more cabins, inserts a
 * 34/2 group line into the report. Kurallar, EkBulgu and GrupKurallari are handed to
 * DenetimKurali.Degerlendirici to form Temel. Degerlendir runs Temel first and then parses the
 * same text again to get the cabin list. Condition functions answer true, false or null, where
 * null leaves the condition undecided.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renretec.Core.Yonetmelik.Denetimler;

/// <summary>
/// D26 — Asansor kabini ve kapisi, kural tablosundan (TASLAK). "Tek asansörlü
/// bina" kosulu kabin adedine gore, "izin verebilir" kosulu her kabinde
/// uygulanir. "En az 1 asansör" satirlari en buyuk alanli kabinle denetlenir;
/// birden cok kabinde 34/2 grup satiri eklenir.
/// </summary>
public static class D26_Asansor
{
    static readonly Regex Izin = new Regex("izin verebilir$", RegexOptions.ECMAScript | RegexOptions.CultureInvariant);
    static readonly Regex Tek = new Regex("^tek asansörlü bina", RegexOptions.ECMAScript | RegexOptions.CultureInvariant);
    static readonly Regex EnAz = new Regex("^en az 1 asansör", RegexOptions.ECMAScript | RegexOptions.CultureInvariant);

    /// <summary>
    /// Answers only true or null, never false, so a condition without "izin verebilir" at its end
    /// stays undecided.
    /// </summary>
    static bool? IzinFn(string cp) => Izin.IsMatch(cp) ? (bool?)true : null;

    public static IEnumerable<DenetimKurali.KuralIstegi> Kurallar(DenetimKurali.Olcu o, JsonObject bina)
    {
        // Without a numeric "dar" no rules are emitted for the element, even when "alan" or
        // "kapiNet" are present.
        if (JsDeger.Sayi(o, "dar") is not double dar) return Array.Empty<DenetimKurali.KuralIstegi>();
        // True only when "adet" equals 1, so a missing count counts as a multi-cabin building.
        bool tek = JsDeger.Esit(o, "adet", 1);
        // The single-elevator test is checked before the permission test, so it gives a definite
        // true or false from tek.
        DenetimKurali.ElemanFonksiyonu ek = (cp, _) => Tek.IsMatch(cp) ? (bool?)tek : IzinFn(cp);
        var k = new List<DenetimKurali.KuralIstegi>
        {
            new("IMAR-34-02-01", dar, "asansor kabini dar kenari", ElemanFn: ek),
            new("IMAR-34-02-02", JsDeger.Sayi(o, "alan"), "asansor kabini alani", ElemanFn: ek),
        };
        // The door rule is added only when a door width exists; EkBulgu reports the opposite case.
        if (JsDeger.Sayi(o, "kapiNet") is double net)
            k.Add(new("IMAR-34-02-03", net, "asansor kapisi net gecis genisligi", ElemanFn: ek));
        return k;
    }

    public static IEnumerable<string> EkBulgu(DenetimKurali.Olcu o)
    {
        // The note appears only when the cabin rules were produced (dar present) but the door rule
        // was skipped (kapiNet missing).
        if (JsDeger.Sayi(o, "dar") is null || JsDeger.Sayi(o, "kapiNet") is not null)
            return Array.Empty<string>();
        return new[] { "BULGU|BILGI|" + o.Eleman + "|kapi net genisligi parametresi yok (KapiNet) — IMAR-34-02-03 / 34-04-03 bu kabinde olculmedi" };
    }

    /// <summary>En buyuk alanli kabin uzerinden 10+ kat satirlari.</summary>
    public static IEnumerable<DenetimKurali.KuralIstegi> GrupKurallari(List<DenetimKurali.Olcu> olculer, JsonObject bina)
    {
        var alanli = olculer.Where(o => JsDeger.Sayi(o, "alan") is not null).ToList();
        if (alanli.Count == 0) return Array.Empty<DenetimKurali.KuralIstegi>();
        // The strict > keeps the earlier cabin on ties; for areas 2.5, 3.1, 3.1 the second cabin
        // is chosen.
        var buyuk = alanli.Aggregate((x, y) => JsDeger.Sayi(y, "alan") > JsDeger.Sayi(x, "alan") ? y : x);
        // Only "en az 1 asansör" conditions resolve to true; every other condition stays null.
        DenetimKurali.ElemanFonksiyonu ek = (cp, _) => EnAz.IsMatch(cp) ? (bool?)true : null;
        var k = new List<DenetimKurali.KuralIstegi>
        {
            new("IMAR-34-04-01", JsDeger.Sayi(buyuk, "dar"), "en buyuk kabin dar kenari (10+ kat)", null, ek, buyuk.Eleman),
            new("IMAR-34-04-02", JsDeger.Sayi(buyuk, "alan"), "en buyuk kabin alani (10+ kat)", null, ek, buyuk.Eleman),
        };
        if (JsDeger.Sayi(buyuk, "kapiNet") is double net)
            k.Add(new("IMAR-34-04-03", net, "en buyuk kabin kapi net genisligi (10+ kat)", null, ek, buyuk.Eleman));
        return k;
    }

    /// <summary>Grup satiri (34/2) ya da null (uygulanmaz).</summary>
    public static string? GrupSatiri(IReadOnlyList<Ruhsat.RuhsatOnKontrol.Kabin> kab, double s1, double s2, double s3)
    {
        var r = Ruhsat.RuhsatOnKontrol.Grup340206(kab, s1, s2, s3);
        if (!r.Uygulanir) return null;
        // Counts cabins with no door width; the note naming them is used only in the PASS and
        // REVIEW_REQUIRED lines.
        int bos = kab.Count(c => c.KapiNet is null);
        var ozet = "34/2 olculerini saglayan " + r.Saglayan + " / " + r.N + " asansor; gereken >= floor(" + r.N + "/2) = " + r.Gerek;
        var not = bos > 0 ? " (kapi net olcusu olmayan " + bos + " kabin saglayan sayilmadi)" : "";
        // Any Durum other than the two named values falls to the last branch, which reports the
        // unknown-measure count instead of the door note.
        return r.Durum switch
        {
            "PASS" => "BULGU|BILGI|asansorler|" + ozet + not + " [IMAR-34-02-06]",
            "REVIEW_REQUIRED" => "BULGU|UYARI|asansorler|" + ozet + not + " [IMAR-34-02-06] — formullu kural, HATA'ya yukseltilmedi",
            _ => "BULGU|BILGI|asansorler|" + ozet + "; olcusu bilinmeyen " + r.Bilinmeyen + " kabin karari belirler — denetlenemedi [IMAR-34-02-06]",
        };
    }

    static readonly Func<string, JsonObject, string> Temel = DenetimKurali.Degerlendirici(
        "D26", "Asansor kabini ve kapisi (kural tablosundan) [TASLAK]", Kurallar, EkBulgu, GrupKurallari, null);

    public static readonly Func<string, JsonObject, string> Degerlendir = (metin, bina) =>
    {
        // The base report is computed first and is returned unchanged on every early exit below.
        string temel = Temel(metin, bina);
        var kab = DenetimKurali.AyristirOlcu(metin).Olculer;
        if (kab.Count < 2) return temel;
        // All three rule values must exist in the table, or no group line is added.
        if (JsDeger.KuralDegeri("IMAR-34-02-01") is not double k1 ||
            JsDeger.KuralDegeri("IMAR-34-02-02") is not double k2 ||
            JsDeger.KuralDegeri("IMAR-34-02-03") is not double k3) return temel;
        // Pozitif turns zero, negative or missing measures into null before they are passed to the
        // group check.
        string? satir = GrupSatiri(kab.Select(o => new Ruhsat.RuhsatOnKontrol.Kabin(
            Pozitif(o, "dar"),
            Pozitif(o, "alan"),
            Pozitif(o, "kapiNet"))).ToList(), k1, k2, k3);
        if (satir is null) return temel;
        var sat = temel.Split('\n').ToList();
        // The first "SAYI|" line is replaced by the group line plus a new "SAYI|" line holding the
        // old index; lines [h, a, b, SAYI|2] become [h, a, b, group, SAYI|3].
        int son = sat.FindIndex(x => x.StartsWith("SAYI|", StringComparison.Ordinal));
        sat.RemoveAt(son);
        sat.InsertRange(son, new[] { satir, "SAYI|" + (son) });
        return string.Join("\n", sat);
    };

    /// <summary>Olcu nesnesinden pozitif sayi (0 ya da eksik = yok).</summary>
    internal static double? Pozitif(DenetimKurali.Olcu o, string k) =>
        JsDeger.Sayi(o, k) is double v && v > 0 ? v : null;
}
