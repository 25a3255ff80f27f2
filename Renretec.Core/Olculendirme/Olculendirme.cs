/*
 * Takes one JSON request and returns one JSON result object for a dimensioning step on building
 * data. Kos reads "islem" and runs one operation on the request. Plan generation and the parsing
 * of "satirlar" are called directly. Section chains, checking of existing dimensions and scoring
 * of generated against existing dimensions are built here. Normalize, metin, kirp, kural and kiyas
 * run a single geometry or rule step. Tolerances and paper distances come from OlcuAyar.Al on the
 * same request, and findings go into an OlcuBulgular made inside the call. The class has no
 * mutable fields, so nothing carries over from one call to the next.
 */
namespace Renretec.Core.Olculendirme;

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

public static class Olculendirme {
    public const string ReferansSha256 = "c538123899c7b0db8548c1fdd137adde878a940ea7b4777456870d4254a51730";

    /// <summary>
    /// Formats with the invariant culture, so ids such as "d1:0" in findings do not change with the
    /// thread's current culture.
    /// </summary>
    private static string I(long x) => x.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Karma kol: istege gore plan/kesit/denetim/olcut/snowdon.
    /// </summary>
    public static JsonObject Kos(JsonObject g) {
        // A missing "islem" falls back to "plan"; any present value, even an empty or odd one, is
        // passed on as it is.
        JsonNode islemN = OlcuPy.Var(g, "islem") ? g["islem"]! : JsonValue.Create("plan");
        string? islem = OlcuPy.Dize(islemN);
        // When Dize yields null, the error shows the raw node through PyStr, because there is no
        // string to print. Any name not listed also throws ArgumentException. The snowdon arm
        // requires a "satirlar" array.
        return islem switch {
            null => throw new System.ArgumentException($"bilinmeyen islem {OlcuPy.PyStr(islemN)}"),
            "plan" => OlcuPlan.PlanUret(g).Cikti,
            "kesit" => KesitUret(g),
            "denetim" => Denetle(g),
            "olcut" => OlcutUret(g),
            "snowdon" => OlcuSnowdon.Ayristir(g["satirlar"]!.AsArray().Select(x => OlcuPy.Dize(x)!).ToList()),
            "normalize" => NormalizeIslem(g),
            "metin" => MetinIslem(g),
            "kural" => KuralIslem(g),
            "kirp" => KirpIslem(g),
            "kiyas" => KiyasIslem(g),
            _ => throw new System.ArgumentException($"bilinmeyen islem {islem}"),
        };
    }

    // ------------------------------------------------------------ KESIT

    private static JsonObject KesitUret(JsonObject g) {
        // gorunus is used only when Dogru accepts it; otherwise an empty object stands in, so the
        // lookups below do not fail on a missing view.
        JsonObject gorunus = OlcuPy.Dogru(OlcuPy.Al(g, "gorunus")) ? (JsonObject)g["gorunus"]! : [];
        JsonNode olcekN = OlcuPy.Al(gorunus!, "olcek");
        // The scale must pass IntMi and be positive, or the call returns GIRDI_HATA at once,
        // before levels, openings or config are read.
        if (!OlcuPy.IntMi(olcekN) || OlcuPy.F(olcekN) <= 0) {
            return new JsonObject {
                ["durum"] = "GIRDI_HATA",
                ["hatalar"] = OlcuPy.Dizi(["OLCEK_GECERSIZ:-"]),
            };
        }
        double olcek = OlcuPy.F(olcekN);
        OlcuAyar cfg = OlcuAyar.Al(g);
        double tol = cfg.Tol;
        OlcuBulgular bulgular = new();

        // Sorting by kot and then by id gives a fixed order when two levels share an elevation.
        JsonArray seviyelerN = g["seviyeler"] as JsonArray ?? [];
        List<JsonObject> seviyeler = OlcuPy.Sirali(seviyelerN.Select(x => (JsonObject)x!).ToList(),
            (a, b) => { int k0 = OlcuPy.DK(OlcuPy.F(a["kot"]), OlcuPy.F(b["kot"])); return k0 != 0 ? k0 : OlcuPy.SK(OlcuPy.Dize(a["id"])!, OlcuPy.Dize(b["id"])!); });
        JsonNode? ustN = OlcuPy.Al(g, "ust");
        List<(double K, string Ref)> kotlar = seviyeler.Select(s => (OlcuPy.F(s["kot"]), OlcuPy.Dize(s["id"]) + ":seviye")).ToList();
        // The optional top element is appended after the sorted levels and is not sorted in. Its
        // ref ends in ":ust", which KotOnceligi ranks with levels.
        if (OlcuPy.Dogru(ustN)) kotlar.Add((OlcuPy.F(ustN!["kot"]), OlcuPy.Dize(ustN!["id"]) + ":ust"));

        JsonArray kotCiktisi = [];
        JsonArray acikliklarN = g["acikliklar"] as JsonArray ?? [];
        List<JsonObject> acikliklar = acikliklarN.Select(x => (JsonObject)x!).ToList();

        // In an elevation view no chains are built: only elevation labels are emitted, and these
        // include each opening's lintel and sill.
        if (OlcuPy.DizeEsit(OlcuPy.Al(gorunus, "tur"), "gorunus")) {
            List<(double K, string Ref)> kotlar2 = new(kotlar);
            foreach (var ac in acikliklar) {
                kotlar2.Add((OlcuPy.F(ac["lento"]), OlcuPy.Dize(ac["id"]) + ":lento"));
                kotlar2.Add((OlcuPy.F(ac["denizlik"]), OlcuPy.Dize(ac["id"]) + ":denizlik"));
            }
            // Order is elevation, then KotOnceligi (level/top 1, lintel 2, sill 3), then ref, so
            // at equal heights a level wins the dedupe below.
            kotlar2 = OlcuPy.Sirali(kotlar2, (a, b) => { int k0 = OlcuPy.DK(a.K, b.K); if (k0 != 0) return k0; int i0 = KotOnceligi(a.Ref).CompareTo(KotOnceligi(b.Ref)); return i0 != 0 ? i0 : OlcuPy.SK(a.Ref, b.Ref); });
            List<(double K, string Ref)> tekilKotlar = [];
            foreach (var (kt, rf) in kotlar2) {
                // Each value is compared with the last kept value, not the previous one. With tol
                // 1, the values 300, 300.8 and 301.6 keep 300 and 301.6, because 301.6 is 1.6 away
                // from 300.
                if (tekilKotlar.Count > 0 && System.Math.Abs(kt - tekilKotlar[^1].K) <= tol) continue;
                tekilKotlar.Add((kt, rf));
            }
            foreach (var (kt, rf) in tekilKotlar) kotCiktisi.Add(new JsonObject { ["ref"] = rf, ["kot"] = OlcuPy.R1(kt), ["metin"] = OlcuPy.KotMetin(kt) });
            // This branch returns empty zincirler and dusen arrays and has no "metin" key.
            return new JsonObject {
                ["durum"] = "KESIT",
                ["zincirler"] = new JsonArray(),
                ["kotlar"] = kotCiktisi,
                ["bulgular"] = OlcuPy.Dizi(bulgular.Liste()),
                ["dusen"] = new JsonArray(),
            };
        }

        // Keys 1, 2 and 3 are the overall, level and opening lines. Because the dictionary is
        // sorted, the loop below always handles them in that order.
        SortedDictionary<int, List<(double K, string Ref)>> cizgiler = [];
        if (kotlar.Count >= 2) {
            // The overall line needs at least two elevations and takes the lowest and highest
            // under OlcuGeo.TK.
            cizgiler[1] = [OlcuPy.EnKucuk(kotlar, (a, b) => OlcuGeo.TK(a, b)), OlcuPy.EnBuyuk(kotlar, (a, b) => OlcuGeo.TK(a, b))];
            cizgiler[2] = new List<(double K, string Ref)>(kotlar);
        }
        List<(double K, string Ref)> aclar = [];
        foreach (var ac in acikliklar) {
            double denZ = OlcuPy.F(ac["denizlik"]), lent = OlcuPy.F(ac["lento"]);
            // For each opening, take the nearest elevation at or below the sill and the nearest at
            // or above the lintel, both within tol. With levels 0 and 300, sill 90 and lintel 210,
            // this adds 0, 300, 90 and 210.
            List<(double K, string Ref)> altL = kotlar.Where(x => x.K <= denZ + tol).ToList();
            List<(double K, string Ref)> ustL = kotlar.Where(x => x.K >= lent - tol).ToList();
            if (altL.Count > 0) aclar.Add(OlcuPy.EnBuyuk(altL, (a, b) => OlcuGeo.TK(a, b)));
            if (ustL.Count > 0) aclar.Add(OlcuPy.EnKucuk(ustL, (a, b) => OlcuGeo.TK(a, b)));
            aclar.Add((denZ, OlcuPy.Dize(ac["id"]) + ":denizlik"));
            aclar.Add((lent, OlcuPy.Dize(ac["id"]) + ":lento"));
        }
        // Slot 3 exists only when at least one opening produced entries.
        if (aclar.Count > 0) cizgiler[3] = aclar;

        Dictionary<int, string> adlar = new() { [1] = "S-TOP", [2] = "S-SEV", [3] = "S-ACK" };
        List<(double L, double U)> izlenen = [];
        SortedDictionary<int, List<(double K, string Ref)>> segmentli = [];
        List<string> kirpilan = [];
        // izlenen collects the intervals of lines already placed, so Kirp on a later slot sees
        // what lower slots cover. A null result drops the line and lists it as "<name>:TEKRAR" in
        // dusen.
        foreach (var (sv, adaylar) in cizgiler) {
            List<(double K, string Ref)> normal = OlcuGeo.Normalize(adaylar, olcek, cfg, bulgular);
            // A line that normalizes to fewer than two points is skipped without an entry in
            // dusen.
            if (normal.Count < 2) continue;
            List<(double K, string Ref)>? sonuc = OlcuGeo.Kirp(normal, izlenen, cfg);
            if (sonuc == null) { kirpilan.Add(adlar[sv] + ":TEKRAR"); continue; }
            segmentli[sv] = sonuc;
            OlcuGeo.TEkle(izlenen, sonuc);
        }

        List<Zincir> zincirler = [];
        double sol = OlcuPy.Var(g, "sol") ? OlcuPy.F(g["sol"]) : 0;
        // Offsets are handed out from the highest slot down, so the opening chain gets indeks 1
        // and sits closest to `sol`. With ilkMesafeKagit 10, aralikKagit 7 and olcek 50, slots 3,
        // 2 and 1 get paper gaps 10, 17 and 24, placed at sol-500, sol-850 and sol-1200.
        foreach (int sv in segmentli.Keys.OrderByDescending(x => x).ToList()) {
            int indeks = zincirler.Count + 1;
            double gr = cfg.S("ilkMesafeKagit") + (indeks - 1) * cfg.S("aralikKagit");
            zincirler.Add(OlcuGeo.ZincirCikti(adlar[sv], "Z", segmentli[sv],
                sol - gr * olcek, gr, sv));
        }
        // After offsets are fixed, the chains are reordered by ascending slot for output.
        zincirler = OlcuPy.Sirali(zincirler, (a, b) => a.Sv.CompareTo(b.Sv));

        // Here the elevations keep their input order (sorted levels, then top) without the dedupe
        // used in the elevation view.
        foreach (var (kt, rf) in kotlar) kotCiktisi.Add(new JsonObject { ["ref"] = rf, ["kot"] = OlcuPy.R1(kt), ["metin"] = OlcuPy.KotMetin(kt) });
        JsonObject metinler = [];
        // Text layout adds findings to the shared bulgular, so it must run before bulgular.Liste()
        // is read in the result.
        foreach (Zincir z in zincirler)
            metinler[z.Id] = OlcuPy.Dizi(OlcuGeo.MetinYerlesim(z.Segmentler, olcek, cfg, z.Id, bulgular));
        return new JsonObject {
            ["durum"] = "KESIT",
            ["zincirler"] = new JsonArray(zincirler.Select(z => z.Json()).ToArray()),
            ["kotlar"] = kotCiktisi,
            ["bulgular"] = OlcuPy.Dizi(bulgular.Liste()),
            ["dusen"] = OlcuPy.Dizi(OlcuPy.Sirali(kirpilan, OlcuPy.SK)),
            ["metin"] = metinler,
        };
    }

    /// <summary>
    /// Only the text after the first colon is used. A ref with no colon throws
    /// IndexOutOfRangeException, and an unknown suffix throws KeyNotFoundException.
    /// </summary>
    internal static int KotOnceligi(string r) => r.Split(':')[1] switch {
        "seviye" or "ust" => 1,
        "lento" => 2,
        "denizlik" => 3,
        var s => throw new KeyNotFoundException(s),
    };

    // ------------------------------------------------------------ DENETIM

    private sealed record Olcu(string Id, string Eksen, List<string> Refs, List<double> Koord, double? Hat);

    /// <summary>
    /// A null array gives an empty list. id, eksen, refs and koord are required, while hat becomes
    /// null when Al finds nothing.
    /// </summary>
    private static List<Olcu> Olculer(JsonArray? a) => (a ?? []).Select(x => (JsonObject)x!).Select(d => new Olcu(
            OlcuPy.Dize(d["id"])!,
            OlcuPy.Dize(d["eksen"])!,
            d["refs"]!.AsArray().Select(r => OlcuPy.Dize(r)!).ToList(),
            d["koord"]!.AsArray().Select(OlcuPy.F).ToList(),
            OlcuPy.Al(d, "hat") is { } h ? OlcuPy.F(h) : null)).ToList();

    /// <summary>Dis duvarlarin kapsami.</summary>
    private static Dictionary<string, (double Lo, double Hi)>? BinaKapsami(List<Duvar> duvarlar) {
        List<double> xs = [], ys = [];
        foreach (var w in duvarlar) {
            // Only exterior walls set the envelope.
            if (!w.Dis) continue;
            foreach (var n in new[] { w.A, w.B }) {
                // A wall with Yon "D" widens its X values by half its thickness, and one with "Y"
                // widens Y. A "D" wall from (0,0) to (500,0) with T 20 gives X (-10,510) and Y
                // (0,0).
                double dx = w.Yon == "D" ? w.T / 2 : 0, dy = w.Yon == "Y" ? w.T / 2 : 0;
                xs.Add(n.X - dx); xs.Add(n.X + dx); ys.Add(n.Y - dy); ys.Add(n.Y + dy);
            }
        }
        // With no exterior walls there is no envelope. The O04 anchors then lose the envelope
        // bounds, and O09 is skipped.
        if (xs.Count == 0) return null;
        return new() { ["X"] = (xs.Min(), xs.Max()), ["Y"] = (ys.Min(), ys.Max()) };
    }

    private static JsonObject Denetle(JsonObject g) {
        JsonObject gorunus = OlcuPy.Dogru(OlcuPy.Al(g, "gorunus")) ? (JsonObject)g["gorunus"]! : [];
        // Unlike the section path, a missing scale here defaults to 100 and is not rejected.
        double olcek = OlcuPy.Var(gorunus, "olcek") ? OlcuPy.F(gorunus["olcek"]) : 100;
        OlcuAyar cfg = OlcuAyar.Al(g);
        double tol = cfg.Tol;
        OlcuBulgular bulgular = new();

        JsonArray duvarlarN = g["duvarlar"] as JsonArray ?? [];
        List<Duvar> duvarlar = duvarlarN.Select(x => (JsonObject)x!).Where(w => !OlcuPlan.GizliMi(w))
            .Select(w => new Duvar(w)).ToList();
        // Ordinal map from wall id to wall, used for the opening checks (O07); with repeated ids
        // the last wall wins.
        Dictionary<string, Duvar> dmap = new(System.StringComparer.Ordinal);
        foreach (var d in duvarlar) dmap[d.Id] = d;

        JsonArray olcumlerN = g["olculer"] as JsonArray ?? [];
        // Sorting by id makes "earlier" in the O02 duplicate test and the order of findings
        // repeatable.
        List<Olcu> mevcut = OlcuPy.Sirali(Olculer(olcumlerN), (a, b) => OlcuPy.SK(a.Id, b.Id));

        HashSet<string> refler = [];
        // refler holds the element ids referenced by any existing dimension; O01 and O07 test
        // membership in it.
        foreach (var d in mevcut) refler.UnionWith(d.Refs.Select(OlcuGeo.ElemanId));

        JsonArray aksL = g["akslar"] as JsonArray ?? [];
        List<Aks> akslar = aksL.Select(x => (JsonObject)x!).Where(a => !OlcuPlan.GizliMi(a))
            .Select(a => new Aks { Id = OlcuPy.Dize(a["id"])!, A = OlcuPy.Nokta(a["a"]), B = OlcuPy.Nokta(a["b"]) }).ToList();
        // Axes are grouped by direction using a 0.5 tolerance on the endpoint coordinate that
        // stays constant. A group is checked only if it has at least two axes, and then each axis
        // in it that no dimension references gets O01.
        foreach (string yon in new[] { "D", "Y" }) {
            var grup = akslar.Where(a => yon == "D" ? System.Math.Abs(a.A.X - a.B.X) <= 0.5 : System.Math.Abs(a.A.Y - a.B.Y) <= 0.5).ToList();
            if (grup.Count < 2) continue;
            foreach (var a in grup) if (!refler.Contains(a.Id)) bulgular.Ekle("O01", a.Id);
        }

        List<(string Eksen, double A, double B)> goruldu = [];
        foreach (var d in mevcut) {
            var k = d.Koord;
            for (int i = 0; i < k.Count - 1; i++) {
                double a = k[i], b = k[i + 1];
                // O08 flags a segment shorter than tol; the detail is "<id>:<segment index>".
                if (System.Math.Abs(b - a) < tol) bulgular.Ekle("O08", d.Id + ":" + I(i));
                // O02 flags a segment whose two ends both match, within tol, a segment already
                // seen on the same axis. Earlier segments of the same dimension count too.
                if (goruldu.Any(t => t.Eksen == d.Eksen && System.Math.Abs(a - t.A) <= tol && System.Math.Abs(b - t.B) <= tol))
                    bulgular.Ekle("O02", d.Id + ":" + I(i));
                goruldu.Add((d.Eksen, a, b));
            }
        }
        // O03 flags a two-point dimension whose ends fall on points of a same-axis chain with
        // three or more points, spanning at least two of its segments but not the whole chain.
        // With chain [0,100,250,400], [0,250] is flagged, while [0,400] and [0,100] are not.
        foreach (var d in mevcut) {
            if (d.Koord.Count != 2) continue;
            double a = d.Koord[0], b = d.Koord[1];
            foreach (var h in mevcut) {
                if (ReferenceEquals(h, d) || h.Eksen != d.Eksen || h.Koord.Count < 3) continue;
                int ia = h.Koord.FindIndex(x => System.Math.Abs(x - a) <= tol), ib = h.Koord.FindIndex(x => System.Math.Abs(x - b) <= tol);
                if (ia >= 0 && ib >= 0 && ib - ia >= 2 && !(ia == 0 && ib == h.Koord.Count - 1))
                    bulgular.Ekle("O03", d.Id);
            }
        }

        Dictionary<string, (double Lo, double Hi)>? kapsam = BinaKapsami(duvarlar);
        foreach (var d in mevcut) {
            List<double> capa = [];
            foreach (var h in mevcut) if (!ReferenceEquals(h, d) && h.Eksen == d.Eksen) capa.AddRange(h.Koord);
            // The anchors are axes whose X (for eksen "X") or Y coordinate stays within 0.5 along
            // their length.
            int kapsamAks = d.Eksen == "X" ? 0 : 1;
            foreach (var a in akslar) if (System.Math.Abs(a.A[kapsamAks] - a.B[kapsamAks]) <= 0.5) capa.Add(a.A[kapsamAks]);
            // When an envelope exists, d.Eksen must be "X" or "Y", or the lookup throws
            // KeyNotFoundException.
            if (kapsam != null) { var (lo, hi) = kapsam[d.Eksen]; capa.Add(lo); capa.Add(hi); }
            // O04 flags a dimension none of whose coordinates lies within tol of an anchor:
            // another same-axis dimension's coordinate, an axis line or an envelope bound.
            if (!d.Koord.Any(x => capa.Any(y => System.Math.Abs(x - y) <= tol)))
                bulgular.Ekle("O04", d.Id);
        }

        foreach (var d in mevcut) {
            var k = d.Koord;
            // Layout runs only for the findings it adds. The segment lengths come from consecutive
            // coordinates, and Max(0, …) gives zero segments for empty or single-point koord.
            OlcuGeo.MetinYerlesim(Enumerable.Range(0, System.Math.Max(0, k.Count - 1)).Select(i => k[i + 1] - k[i]).ToList(), olcek, cfg, d.Id, bulgular);
        }
        // Text overlap findings are renamed to O05 with the same detail. The ToList copy lets
        // entries be removed from S inside the loop.
        foreach (var t in bulgular.S.Where(t => t.Item1 == "METIN_CAKISMA").ToList()) {
            bulgular.S.Remove(t);
            bulgular.Ekle("O05", t.Item2);
        }
        for (int i = 0; i < mevcut.Count; i++) {
            var a = mevcut[i];
            foreach (var b in mevcut.Skip(i + 1)) {
                if (b.Eksen != a.Eksen || a.Hat == null || b.Hat == null) continue;
                // Two lines count as close when they are less than metinYukKagit*olcek apart. With
                // 3 and scale 100 that is 300, so lines at 1000 and 1200 are close.
                if (System.Math.Abs((double)a.Hat - (double)b.Hat) >= cfg.S("metinYukKagit") * olcek) continue;
                // O06 also needs the coordinate ranges to overlap by more than tol. [0,500] and
                // [400,900] overlap by 100, so the pair is flagged as "a+b".
                if (System.Math.Min(a.Koord.Max(), b.Koord.Max()) - System.Math.Max(a.Koord.Min(), b.Koord.Min()) > tol)
                    bulgular.Ekle("O06", a.Id + "+" + b.Id);
            }
        }
        // O07 applies only at scale 100 or larger drawings (olcek ≤ 100) and flags visible
        // openings in exterior walls that no dimension references.
        if (olcek <= 100) {
            JsonArray aclL = g["acikliklar"] as JsonArray ?? [];
            foreach (JsonObject ac in aclL.Select(x => (JsonObject)x!)) {
                if (OlcuPlan.GizliMi(ac)) continue;
                string? did = OlcuPy.Dize(OlcuPy.Al(ac, "duvar"));
                // An opening with no wall, an unknown or hidden wall id, or an interior wall is
                // skipped.
                if (did == null || !dmap.TryGetValue(did, out Duvar? w) || !w.Dis) continue;
                if (!refler.Contains(OlcuPy.Dize(ac["id"])!))
                    bulgular.Ekle("O07", OlcuPy.Dize(ac["id"])!);
            }
        }
        if (kapsam != null) {
            double etol = cfg.S("yakinKagit") * olcek;
            foreach (string eks in new[] { "X", "Y" }) {
                var (lo, hi) = kapsam[eks];
                // O09 flags an axis when no dimension on it reaches both envelope bounds within
                // yakinKagit*olcek.
                if (!mevcut.Any(d => d.Eksen == eks && d.Koord.Min() <= lo + etol && d.Koord.Max() >= hi - etol))
                    bulgular.Ekle("O09", eks);
            }
        }
        return new JsonObject {
            ["durum"] = "DENETIM",
            ["bulgular"] = OlcuPy.Dizi(bulgular.Liste()),
            ["bulguDetay"] = bulgular.Detay(),
        };
    }

    // -------------------------------------------------------------- OLCUT

    private static JsonObject OlcutHesap(List<Olcu> olculer, List<Aks> akslar, List<Acik> acikliklar,
        HashSet<string> disDuvarIds, double tol) {
        // The set of element ids that any of the given dimensions references; the two coverage
        // ratios test membership in it.
        HashSet<string> refEl = new(olculer.SelectMany(d => d.Refs).Select(OlcuGeo.ElemanId), System.StringComparer.Ordinal);
        // Axes with Yon "A" are left out of the axis coverage count.
        List<string> aksKimlik = akslar.Where(a => a.Yon != "A").Select(a => a.Id).ToList();
        // An opening counts only when its raw wall value is a string naming an exterior wall.
        List<string> disAcKim = acikliklar.Where(o => OlcuPy.Dize(o.DuvarHam) is { } hd && disDuvarIds.Contains(hd)).Select(o => o.Id).ToList();

        // segSay counts every segment, and tekrar counts segments that match an earlier same-axis
        // segment at both ends within tol, in id order, as in O02.
        int tekrar = 0, segSay = 0;
        List<(string Eksen, double A, double B)> goruldu = [];
        foreach (var d in OlcuPy.Sirali(olculer, (a, b) => OlcuPy.SK(a.Id, b.Id))) {
            var k = d.Koord;
            for (int i = 0; i < k.Count - 1; i++) {
                segSay++;
                if (goruldu.Any(t => t.Eksen == d.Eksen && System.Math.Abs(k[i] - t.A) <= tol && System.Math.Abs(k[i + 1] - t.B) <= tol))
                    tekrar++;
                goruldu.Add((d.Eksen, k[i], k[i + 1]));
            }
        }
        // Each ratio is rounded by R3 and is null when its denominator is zero. For example, 3 of
        // 4 axes referenced gives 0.75.
        return new JsonObject {
            ["aksKapsama"] = aksKimlik.Count > 0 ? OlcuPy.R3((double)aksKimlik.Count(x => refEl.Contains(x)) / aksKimlik.Count) : null,
            ["disAciklikKapsama"] = disAcKim.Count > 0 ? OlcuPy.R3((double)disAcKim.Count(o => refEl.Contains(o)) / disAcKim.Count) : null,
            ["olcuSayisi"] = olculer.Count,
            ["segmentSayisi"] = segSay,
            ["tekrar"] = tekrar,
        };
    }

    /// <summary>
    /// Plan kurali + mevcut olculer + akslar + mevcut refler: uretilen/mevcut
    /// hesap ozetleri, ref ve segment ortusme orani.
    /// </summary>
    private static JsonObject OlcutUret(JsonObject g) {
        PlanSonucu plan = OlcuPlan.PlanUret(g);
        // A failed plan result is returned unchanged, so a scoring call can also return the plan's
        // output.
        if (!plan.Plan) return plan.Cikti;
        double tol = OlcuAyar.Al(g).Tol;
        HashSet<string> disDuvarIds = new(plan.Duvarlar.Where(w => w.Dis).Select(w => w.Id), System.StringComparer.Ordinal);
        List<Olcu> uret = plan.Zincirler.Select(z => new Olcu(z.Id, z.Eksen, z.Refs, z.Koord, z.Hat)).ToList();
        // "mevcut" is optional; when it is missing, the existing summary counts zero dimensions.
        List<Olcu> mevcut = Olculer(g["mevcut"] as JsonArray);
        JsonObject uretilenOzet = OlcutHesap(uret, plan.Akslar, plan.Acikliklar, disDuvarIds, tol);
        JsonObject mevcutOzet = OlcutHesap(mevcut, plan.Akslar, plan.Acikliklar, disDuvarIds, tol);
        HashSet<string> uretilenRefler = new(uret.SelectMany(d => d.Refs).Select(OlcuGeo.ElemanId), System.StringComparer.Ordinal);
        HashSet<string> mevcutRefler = new(mevcut.SelectMany(d => d.Refs).Select(OlcuGeo.ElemanId), System.StringComparer.Ordinal);
        HashSet<string> birlik = new(uretilenRefler, System.StringComparer.Ordinal); birlik.UnionWith(mevcutRefler);
        // Intersection over union of referenced element ids: {A,B,C} against {B,C,D} gives 2/4 =
        // 0.5.
        double? refOrtusme = birlik.Count > 0 ? OlcuPy.R3((double)uretilenRefler.Count(x => mevcutRefler.Contains(x)) / birlik.Count) : null;
        Dictionary<long, int> segUret = [];
        foreach (Zincir z in plan.Zincirler) foreach (double s in z.Segmentler) {
            // Histogram of generated segment lengths, keyed by the rounded absolute length, so
            // direction and small fractions do not matter.
            long k = OlcuPy.TamYuvarla(System.Math.Abs(s)); segUret[k] = segUret.GetValueOrDefault(k) + 1;
        }
        Dictionary<long, int> segMev = [];
        foreach (var d in mevcut) { var k0 = d.Koord; for (int i = 0; i < k0.Count - 1; i++) { long k = OlcuPy.TamYuvarla(System.Math.Abs(k0[i + 1] - k0[i])); segMev[k] = segMev.GetValueOrDefault(k) + 1; } }
        int toplamMev = segMev.Values.Sum();
        // Each existing length bucket is matched up to the count generated. With existing {300:2,
        // 120:1} and generated {300:1, 120:3}, 2 of 3 match, giving 0.667.
        int ortusen = segMev.Sum(x => System.Math.Min(x.Value, segUret.GetValueOrDefault(x.Key)));
        return new JsonObject {
            ["durum"] = "OLCUT",
            ["uretilen"] = uretilenOzet,
            ["mevcut"] = mevcutOzet,
            ["refOrtusme"] = OlcuPy.Sayi(refOrtusme),
            ["segmentOrtusme"] = toplamMev > 0 ? OlcuPy.R3((double)ortusen / toplamMev) : null,
        };
    }

    // --------------------------------------------------- normalize/metin/kirp/kural

    private static JsonObject NormalizeIslem(JsonObject g) {
        OlcuAyar cfg = OlcuAyar.Al(g);
        OlcuBulgular bulgular = new();
        // Each candidate needs "u" and "ref"; "olcek" is required too, and F reads it below.
        List<(double K, string Ref)> adaylar = g["adaylar"]!.AsArray().Select(a => (OlcuPy.F(a!["u"]), OlcuPy.Dize(a["ref"])!)).ToList();
        List<(double K, string Ref)> normal = OlcuGeo.Normalize(adaylar, OlcuPy.F(g["olcek"]), cfg, bulgular);
        return new JsonObject {
            ["durum"] = "NORMALIZE",
            ["koord"] = OlcuPy.Dizi(normal.Select(x => OlcuPy.R1(x.K))),
            ["refs"] = OlcuPy.Dizi(normal.Select(x => x.Ref)),
            ["bulgular"] = OlcuPy.Dizi(bulgular.Liste()),
        };
    }

    private static JsonObject MetinIslem(JsonObject g) {
        OlcuAyar cfg = OlcuAyar.Al(g);
        OlcuBulgular bulgular = new();
        List<double> segmentler = g["segmentler"]!.AsArray().Select(OlcuPy.F).ToList();
        // The chain id is always "Z" here, so any layout finding carries that id.
        List<string> etiketler = OlcuGeo.MetinYerlesim(segmentler, OlcuPy.F(g["olcek"]), cfg, "Z", bulgular);
        return new JsonObject {
            ["durum"] = "METIN",
            ["metin"] = OlcuPy.Dizi(etiketler),
            ["metinler"] = OlcuPy.Dizi(segmentler.Select(OlcuPy.CmMetin)),
            ["bulgular"] = OlcuPy.Dizi(bulgular.Liste()),
        };
    }

    private static JsonObject KirpIslem(JsonObject g) {
        OlcuAyar cfg = OlcuAyar.Al(g);
        JsonArray arr = g["koord"]!.AsArray();
        // Without usable refs, placeholders "R0:dis", "R1:dis" and so on are made, one per
        // coordinate.
        List<string> refler = OlcuPy.Dogru(OlcuPy.Al(g, "refs"))
            ? g["refs"]!.AsArray().Select(r => OlcuPy.Dize(r)!).ToList()
            : Enumerable.Range(0, arr.Count).Select(i => "R" + I(i) + ":dis").ToList();
        // Zip stops at the shorter of koord and refs, so extra entries on either side are dropped.
        List<(double K, string Ref)> normal = arr.Zip(refler).Select(x => (OlcuPy.F(x.First), x.Second)).ToList();
        JsonArray izlenenN = g["tekrar"] as JsonArray ?? [];
        // Each "tekrar" entry is a [L, U] pair of intervals already covered.
        List<(double L, double U)> izlenen = izlenenN.Select(x => ((double L, double U))(OlcuPy.F(x![0]), OlcuPy.F(x[1]))).ToList();
        List<(double K, string Ref)>? sonuc = OlcuGeo.Kirp(normal, izlenen, cfg);
        // A null from Kirp means the chain is dropped, reported as dustu true with null koord and
        // refs.
        if (sonuc == null) return new JsonObject { ["durum"] = "KIRP", ["koord"] = null, ["refs"] = null, ["dustu"] = true };
        return new JsonObject {
            ["durum"] = "KIRP",
            ["koord"] = OlcuPy.Dizi(sonuc.Select(x => OlcuPy.R1(x.K))),
            ["refs"] = OlcuPy.Dizi(sonuc.Select(x => x.Ref)),
            ["dustu"] = false,
        };
    }

    /// <summary>
    /// Chains on X, Y or Z are keyed by axis, so segments from different chains on the same axis
    /// count as duplicates; any other chain is keyed by its id.
    /// </summary>
    private static string Anahtar(Zincir z) => z.Eksen is "X" or "Y" or "Z" ? z.Eksen : z.Id;

    private static JsonObject KiyasIslem(JsonObject g) {
        PlanSonucu plan = OlcuPlan.PlanUret(g);
        if (!plan.Plan) return plan.Cikti;
        double tol = OlcuAyar.Al(g).Tol;
        List<(string Ek, double A, double B)> uretilen = [];
        foreach (Zincir zc in plan.Zincirler)
            for (int i = 0; i < zc.Koord.Count - 1; i++) uretilen.Add((Anahtar(zc), zc.Koord[i], zc.Koord[i + 1]));
        // Two ranges match when the keys are equal and both ends lie within tol.
        bool Kapsanir((string Ek, double A, double B) t, List<(string Ek, double A, double B)> lst) => lst.Any(x => t.Ek == x.Ek && System.Math.Abs(t.A - x.A) <= tol && System.Math.Abs(t.B - x.B) <= tol);
        List<(string Ek, double A, double B)> benzersiz = [];
        // Generated segments are deduped keeping the first, and the difference is reported as
        // tekrar.
        foreach (var t in uretilen) if (!Kapsanir(t, benzersiz)) benzersiz.Add(t);
        List<(string Ek, double A, double B)> gerekli = [];
        JsonArray gerekliN = g["gerekli"] as JsonArray ?? [];
        // Required ranges are also deduped, so repeats do not inflate gerekliSayisi.
        foreach (JsonNode? n in gerekliN) { var t = Aralik(n); if (!Kapsanir(t, gerekli)) gerekli.Add(t); }
        JsonArray izinliN = g["izinli"] as JsonArray ?? [];
        List<(string Ek, double A, double B)> izinli = izinliN.Select(q => { var (e, a, b) = Aralik(q); return (e, a, b); }).ToList();

        List<string> eksik = gerekli.Where(t => !Kapsanir(t, benzersiz)).Select(AralikMetni).ToList();
        // fazla lists unique generated segments that are neither required nor allowed.
        List<string> fazla = benzersiz.Where(t => !Kapsanir(t, gerekli) && !Kapsanir(t, izinli)).Select(AralikMetni).ToList();
        int karsilanan = gerekli.Count - eksik.Count;
        return new JsonObject {
            ["durum"] = "KIYAS",
            ["gerekliSayisi"] = gerekli.Count,
            ["karsilanan"] = karsilanan,
            ["kapsama"] = gerekli.Count > 0 ? OlcuPy.R3((double)karsilanan / gerekli.Count) : null,
            ["eksik"] = OlcuPy.Dizi(eksik),
            ["fazla"] = OlcuPy.Dizi(fazla),
            ["fazlaSayisi"] = fazla.Count,
            ["uretilenSegment"] = uretilen.Count,
            ["tekrar"] = uretilen.Count - benzersiz.Count,
            ["zincirListesi"] = OlcuPy.Dizi(plan.Zincirler.Select(z => z.Id)),
            ["bulgular"] = OlcuPy.Dizi(plan.Bulgular),
        };
    }

    private static (string, double, double) Aralik(JsonNode? q) {
        double a = OlcuPy.F(q!["a"]), b = OlcuPy.F(q["b"]);
        // Ends are swapped to keep a ≤ b, so {eksen X, a 500, b 200} becomes (X, 200, 500).
        if (b < a) (a, b) = (b, a);
        return (OlcuPy.Dize(q["eksen"])!, a, b);
    }

    /// <summary>
    /// Gives "eksen:a~b", with both numbers formatted by FmtSayi.
    /// </summary>
    private static string AralikMetni((string Ek, double A, double B) t) => t.Ek + ":" + OlcuPy.FmtSayi(t.A) + "~" + OlcuPy.FmtSayi(t.B);

    private static JsonObject KuralIslem(JsonObject g) {
        OlcuBulgular bulgular = new();
        // "gorunus" is required and must be a JSON object; KuralSec writes its findings into this
        // bulgular.
        OlcuPlan.Kural kural = OlcuPlan.KuralSec((JsonObject)g["gorunus"]!, bulgular);
        return new JsonObject {
            ["durum"] = "KURAL",
            ["kural"] = kural.Json(),
            ["bulgular"] = OlcuPy.Dizi(bulgular.Liste()),
        };
    }
}
