/*
 * Turns a list of findings into correction plans. Each finding is handled in one of four ways.
 * Accepted or pre-filtered findings are skipped, transition findings are collected and planned as
 * one batch, empty-Mark findings are grouped by element category, and all others get candidates
 * one at a time. Empty-Mark groups are numbered from a Mark pattern and skip marks already used in
 * the category or reserved earlier through the shared Ayrilan. Group membership, and pinning for
 * geometry changes, are checked as preconditions. The final plan and skip lists are ordered by id.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Duzeltme.Plan;

/// <summary>
/// PLAN_DUZELTME §4/§4.1 (+ RAPOR kabul yolu, §4.2 kontrolleri §4.3 geçidi) Python birebir.
/// </summary>
public sealed partial class DuzeltmePlani
{
    /// <summary>
    /// Builds a report-only candidate that carries an empty operation list, only a title and a
    /// reason.
    /// </summary>
    public static JsonObject Rapor(int no, string baslik, string gerekce)
        => Aday(no, "YALNIZ_RAPOR", baslik, new JsonArray(), gerekce);

    /// <summary>§4.2 ön koşul kontrolleri (GRUP→grup üyesi; PIN→yalnız geometri).</summary>
    public static List<string> OnKosulHatalari(DzModel M, string uid, bool geometri)
    {
        var e = M.El(uid);
        var hata = new List<string>();
        // Group membership is checked for every change, but pinning only when geometri is set.
        // ReceteMarkBos passes false, so a Mark edit can only be blocked by DZ-GRUP.
        if (DzPy.T(e["grupta"])) hata.Add("DZ-GRUP");
        if (geometri && DzPy.T(e["pinned"])) hata.Add("DZ-PIN");
        return hata;
    }

    /// <summary>
    /// A missing or falsy Mark falls back to an empty string before trimming. If DzPy.S gives null
    /// for the value, the call throws.
    /// </summary>
    static string MarkMetni(JsonObject e)
        => DzPy.Strip(DzPy.S(DzPy.Or(DzPy.G(e["p"], "Mark"), DzPy.Str(""))) ?? throw new InvalidOperationException("Mark dize degil"));

    /// <summary>§4.1: verilen kategorideki mevcut Mark'lar.</summary>
    public static HashSet<string> MarkKullanilan(DzModel M, string kategori)
    {
        var s = new HashSet<string>();
        // Scans every element of the model. Marks that are empty after trimming are not counted as
        // used.
        foreach (var kv in M.E)
        {
            var e = (JsonObject)kv.Value!;
            if (DzPy.S(e["kategori"]) != kategori) continue;
            var mk = MarkMetni(e);
            if (mk.Length > 0) s.Add(mk);
        }
        return s;
    }

    static JsonObject Plan(string pid, JsonNode bulgu, JsonArray adaylar)
        => new() { ["planId"] = pid, ["bulgu"] = DzPy.K(bulgu), ["adaylar"] = adaylar };

    // ---- reçeteler ----

    public JsonObject Recete(DzModel M, JsonArray bulgular, JsonObject ayar)
    {
        var planlar = new List<JsonObject>();
        var atlanan = new List<JsonObject>();
        var ayrilan = new Ayrilan();
        var markKategoriler = new List<string>();
        var markGruplari = new Dictionary<string, List<JsonObject>>();
        var gecisler = new List<JsonObject>();
        foreach (var dugum in bulgular)
        {
            var b = DzPy.O(dugum)!;
            // Accepted findings are tested before anything else, so a transition or D14 finding
            // with kabul set still only lands in atlanan.
            if (DzPy.T(DzPy.G(b, "kabul")))
            {
                atlanan.Add(new JsonObject { ["bulguId"] = DzPy.K(b["bulguId"]), ["neden"] = "istisna (KABUL)" });
                continue;
            }
            var kod = DzPy.Sz(b["kod"]);
            var alt = DzPy.S(DzPy.G(b, "altTur"));
            var pid = "PL-" + DzPy.Sz(b["bulguId"]);
            // Transition findings are set aside and planned together after the loop. This test
            // runs ahead of the D14 filter and the Mark grouping.
            if (GecisUygun(M, b))
            {
                gecisler.Add(b);
                continue;
            }
            if (kod == "D14")
            {
                var neden = D14OnSuzgec(M, b);
                if (neden != null)
                {
                    atlanan.Add(new JsonObject { ["bulguId"] = DzPy.K(b["bulguId"]), ["neden"] = neden });
                    continue;
                }
            }
            // Empty-Mark findings are grouped by their element's category. markKategoriler keeps
            // first-seen order, but the loop after this one walks the categories in DzPy.Sirali
            // order.
            if (kod == "D03" && alt == "MARK_BOS")
            {
                var kategori = DzPy.Sz(M.El(DzPy.Sz(b["uid"]))["kategori"]);
                if (!markGruplari.TryGetValue(kategori, out var grup))
                {
                    grup = new List<JsonObject>();
                    markGruplari[kategori] = grup;
                    markKategoriler.Add(kategori);
                }
                grup.Add(b);
                continue;
            }
            var adaylar = ReceteTek(M, b, ayar, ayrilan);
            var plan = Plan(pid, b, DzPy.Dizi(adaylar));
            // For a level change whose first candidate has operations, the plan gets a closing
            // condition. It is built from the finding's uid, the yeniSeviye of that candidate's
            // first operation and the element's current konum.
            if (kod == "SEV" && adaylar.Count > 0 && DzPy.T(adaylar[0]["islemler"]))
            {
                var e = M.El(DzPy.Sz(b["uid"]));
                plan["kapanisKosulu"] = new JsonObject { ["uid"] = DzPy.K(b["uid"]), ["seviye"] = DzPy.K(adaylar[0]["islemler"]![0]!["yeniSeviye"]), ["konum"] = DzPy.K(e["konum"]) };
            }
            planlar.Add(plan);
        }
        foreach (var kategori in DzPy.Sirali(markKategoriler))
        {
            // Each returned pid is matched back to its finding by rebuilding PL-<bulguId>.
            // ReceteMarkBos returns one entry per finding of the group, so First finds a match.
            foreach (var (pid, satirlar) in ReceteMarkBos(M, markGruplari[kategori], ayar, ayrilan))
                planlar.Add(Plan(pid, markGruplari[kategori].First(x => "PL-" + DzPy.Sz(x["bulguId"]) == pid), DzPy.Dizi(satirlar)));
        }
        if (gecisler.Count > 0)
        {
            var (gecisPlanlari, gecisAtlanan) = ReceteGecis(M, gecisler, ayar);
            planlar.AddRange(gecisPlanlari);
            atlanan.AddRange(gecisAtlanan);
        }
        // Plans from all three paths are merged and sorted by planId with DzPy.Sira, so the output
        // follows ids rather than input order.
        return new JsonObject
        {
            ["planlar"] = DzPy.Dizi(planlar.OrderBy(p => DzPy.Sz(p["planId"]), DzPy.Sira)),
            ["atlanan"] = DzPy.Dizi(atlanan.OrderBy(x => DzPy.Sz(x["bulguId"]), DzPy.Sira)),
        };
    }

    public static List<(string pid, List<JsonObject> satirlar)> ReceteMarkBos(DzModel M, List<JsonObject> bl, JsonObject ayar, Ayrilan ayrilan)
    {
        var onEk = DzPy.G(ayar, "onEk");
        var markBicimi = ayar.TryGetPropertyValue("markBicimi", out var mb) ? DzPy.Sz(mb) : "{onEk}{sira}";
        // Without a prefix no number is invented. Each finding gets one suggestion with no
        // operations, asking the user for a prefix.
        if (!DzPy.T(onEk))
            return bl.Select(b => ("PL-" + DzPy.Sz(b["bulguId"]), new List<JsonObject> { Aday(1, "ONERILI", "Mark: (boş) → ?", new JsonArray(), "Mark boş; numaralama şeması kullanıcı kararı", "Boş Mark'lar için ön ek verin (ör. 'K-'); ön ek modelden tahmin edilmez.") })).ToList();
        var onekS = DzPy.Sz(onEk);
        // The category is read from the first finding only, so bl must be non-empty. Recete groups
        // findings by category before calling, so every finding in bl shares it.
        var kategori = DzPy.Sz(M.El(DzPy.Sz(bl[0]["uid"]))["kategori"]);
        var kullanilan = MarkKullanilan(M, kategori);
        kullanilan.UnionWith(ayrilan.MarkAl(kategori));
        // Levels are indexed by ascending kot, with ties broken by uid. For example, kot 0 'S2'
        // and kot 3 'S1' give S2→0 and S1→1. An element whose level is not found gets index 0, the
        // same as the lowest level.
        var sirali = M.Dizi("seviyeler").Select(s => DzPy.O(s)!).OrderBy(s => DzPy.D(s["kot"])).ThenBy(s => DzPy.Sz(s["uid"]), DzPy.Sira).ToList();
        var sev = new Dictionary<string, int>();
        for (var i = 0; i < sirali.Count; i++) sev[DzPy.Anahtar(sirali[i]["uid"])] = i;
        var sevkot = new Dictionary<string, double>();
        foreach (var s in M.Dizi("seviyeler")) sevkot[DzPy.Anahtar(s["uid"])] = DzPy.D(s["kot"]);
        // An absent key gives KIMLIK. Any value other than KAT_KONUM orders the findings by
        // element uid.
        var siralama = DzPy.S(DzPy.G(ayar, "siralama")) ?? "KIMLIK";
        if (ayar.ContainsKey("siralama")) siralama = DzPy.Sz(ayar["siralama"]);
        double KatSirasi(JsonObject x) { var e = M.El(DzPy.Sz(x["uid"])); return sev.TryGetValue(DzPy.Anahtar(e["seviye"]), out var q) ? q : 0; }
        double UstZeminde(JsonObject x) { var e = M.El(DzPy.Sz(x["uid"])); return DzKart.UstZeminFiziksel(M, DzPy.Sz(x["uid"])) ? 1 : 0; }
        double SeviyeKotu(JsonObject x) { var e = M.El(DzPy.Sz(x["uid"])); return sevkot.TryGetValue(DzPy.Anahtar(e["seviye"]), out var q) ? q : 0; }
        double ElemanKotu(JsonObject x) { var e = M.El(DzPy.Sz(x["uid"])); return DzPy.D(e["kot"]); }
        // KAT_KONUM orders by level index first. Elements not on an upper floor come before those
        // that are, then come level kot and element kot.
        var sirali2 = siralama == "KAT_KONUM"
            ? bl.OrderBy(KatSirasi).ThenBy(UstZeminde).ThenBy(SeviyeKotu).ThenBy(ElemanKotu).ToList()
            : bl.OrderBy(x => DzPy.Sz(x["uid"]), DzPy.Sira).ToList();
        var sayac = new Dictionary<int, long>();
        var sonuc = new List<(string, List<JsonObject>)>();
        foreach (var b in sirali2)
        {
            var uid = DzPy.Sz(b["uid"]);
            var eb = M.El(uid);
            var katI = sev.TryGetValue(DzPy.Anahtar(eb["seviye"]), out var q3) ? q3 : 0;
            // Counters are kept per level only when the pattern contains {kat}. Otherwise every
            // finding shares counter 0 and numbering runs on across levels. Each counter starts at
            // 1.
            var kat = markBicimi.Contains("{kat}", System.StringComparison.Ordinal) ? katI : 0;
            long k = sayac.TryGetValue(kat, out var q4) ? q4 : 1;
            string iz;
            // Candidates that are already taken are skipped. With onEk "K-", the default pattern
            // and kullanilan = {K-1, K-2}, the first mark given is K-3 and the counter then stands at 4.
            do
            {
                iz = markBicimi.Replace("{onEk}", onekS).Replace("{kat}", katI.ToString(System.Globalization.CultureInfo.InvariantCulture));
                var kk = k;
                // Each SiraRe match is replaced by the counter, left-padded with zeros to the
                // width in its first group; for example, width 3 and counter 7 give 007. kk is a
                // fresh copy on each pass for the lambda.
                iz = SiraRe.Replace(iz, m2 => kk.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(int.Parse(m2.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), '0'));
                iz = iz.Replace("{sira}", kk.ToString(System.Globalization.CultureInfo.InvariantCulture));
                k += 1;
            } while (kullanilan.Contains(iz));
            // k already points past the mark just produced, so the next finding on this counter
            // starts from the following number.
            sayac[kat] = k;
            // The mark is reserved in the shared Ayrilan before preconditions are checked. A group
            // member that only gets a report still uses up its number.
            kullanilan.Add(iz); ayrilan.MarkAl(kategori).Add(iz);
            var hata = OnKosulHatalari(M, uid, false);
            // A blocked element gets a report naming its first error code instead of a PARAM_ATA
            // change. Otherwise the change records the old Mark next to the new one.
            if (hata.Count > 0)
                sonuc.Add(("PL-" + DzPy.Sz(b["bulguId"]), new List<JsonObject> { Rapor(1, "Mark boş; grup üyesi", "grup üyesi eleman değiştirilmez (" + hata[0] + ")") }));
            else
                sonuc.Add(("PL-" + DzPy.Sz(b["bulguId"]), new List<JsonObject>
                {
                    Aday(1, "ONERILI", "Mark: (boş) → '" + iz + "'", DzPy.Dizi(new JsonNode[] { new JsonObject { ["tur"] = "PARAM_ATA", ["hedef"] = uid, ["param"] = "Mark", ["yeni"] = iz, ["eski"] = DzPy.K(DzPy.G(eb["p"], "Mark")) } }), "numaralama şeması " + markBicimi + " (" + siralama + ")")
                }));
        }
        return sonuc;
    }
}
