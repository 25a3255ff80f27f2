/*
 * Turns a closed wall loop into dimension reference candidates for a plan. DonguKenarlari offsets
 * every wall to its chosen face, re-intersects neighbouring faces into a closed shell, and sets
 * each edge's outward normal N and trimmed arc Yay. TarafAdaylari and HizaliZincirler read those N
 * and Yay values. They find the faces visible from one side or lying along angled walls, and
 * return break points grouped by dimension ring. GecisAdaylari collects wall and column faces
 * crossed by a cut line. Findings go to the shared OlcuBulgular, and openings that get dimensioned
 * have their Olculdu flag set in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using static Renretec.Core.Olculendirme.OlcuPy;

namespace Renretec.Core.Olculendirme
{
    public static partial class OlcuPlan
    {
        // ---------------------------------------------------------------------
        // 1) DIŞ / İÇ KABUĞU TOPLARLAR
        // ---------------------------------------------------------------------
        private static List<Kenar> DonguKenarlari(
            List<(Duvar w, N2 a, N2 b)> sira, bool saatTersi, double isaret, OlcuAyar ay, OlcuBulgular bul)
        {
            double tol = ay.Tol;
            string disYuz = Dize(ay.Ham["disYuz"]);
            bool egriYay = ay.Esit("egriDuvar", "yay");

            var ofsetler = new List<OfsetliKenar>();
            foreach (var (w, A, B) in sira)
            {
                // YuzOfset returns the offset distance o and the ref suffix ek; P is the wall
                // start pushed o along the wall normal, so the face is the line through P with
                // direction D.
                var (o, ek) = YuzOfset(w, "dis", disYuz, bul);
                var D = OlcuGeo.Birim(new N2(B.X - A.X, B.Y - A.Y));
                var P = new N2(A.X + w.N.X * o, A.Y + w.N.Y * o);
                var d = new OfsetliKenar { Duvar = w, Ofset = o, Ek = ek, Yon = D, Nokta = P, Bas = A, Son = B };
                if (w.Yon == "E" && egriYay && w.C.HasValue)
                {
                    var (s, md) = (w.C.Value, w.YayOrta.Value);
                    // The dot product is positive when the normal points from the centre toward
                    // the arc, so the face radius grows; for example R=5 and o=0.1 gives 5.1,
                    // otherwise 4.9.
                    bool disaridaKat = w.N.X * (md.X - s.X) + w.N.Y * (md.Y - s.Y) > 0;
                    d.Yay = (s, disaridaKat ? w.R + o : w.R - o);
                }
                ofsetler.Add(d);
            }

            int n = ofsetler.Count;
            var uBas = new N2[n];
            var uSon = new N2[n];
            var ucgen = new (N2 From, N2 To, string Ref)?[n];

            // Each neighbouring pair is joined cyclically, with the last edge joining the first,
            // and the shared corner is written to uSon[i] and uBas[i+1]; sira must therefore be an
            // ordered closed loop.
            for (int i = 0; i < n; i++)
            {
                var a = ofsetler[i];
                var b = ofsetler[(i + 1) % n];
                // Crossing a.Nokta+s·a.Yon = b.Nokta+t·b.Yon with b.Yon gives s =
                // ((b.Nokta−a.Nokta)×b.Yon)/payda; e.g. a through (0,0.2) along (1,0) and b
                // through (9.8,0) along (0,1) give payda=1, s=9.8 and corner (9.8,0.2).
                double payda = a.Yon.X * b.Yon.Y - a.Yon.Y * b.Yon.X;
                var kose = a.Son;

                if (Math.Abs(payda) > 1e-9)
                {
                    double tp = b.Nokta.X - a.Nokta.X, tq = b.Nokta.Y - a.Nokta.Y;
                    double s = (tp * b.Yon.Y - tq * b.Yon.X) / payda;
                    var k = new N2(a.Nokta.X + s * a.Yon.X, a.Nokta.Y + s * a.Yon.Y);
                    uSon[i] = k;
                    uBas[(i + 1) % n] = k;
                }
                else
                {
                    // With parallel faces there is no intersection, so each edge ends at the
                    // original corner shifted by its own offset; a visible gap between those ends
                    // becomes a step edge referenced to the wall with the larger offset.
                    var f1 = new N2(kose.X + a.Duvar.N.X * a.Ofset, kose.Y + a.Duvar.N.Y * a.Ofset);
                    var f2 = new N2(kose.X + b.Duvar.N.X * b.Ofset, kose.Y + b.Duvar.N.Y * b.Ofset);
                    uSon[i] = f1;
                    uBas[(i + 1) % n] = f2;
                    if (Hypot(f1.X - f2.X, f1.Y - f2.Y) > tol)
                    {
                        var kesen = a.Ofset > b.Ofset ? a : b;
                        ucgen[i] = (f1, f2, $"{kesen.Duvar.Id}:uc");
                    }
                }

                // When exactly one side is an arc, the straight face is intersected with the
                // offset circle, using the line corner as the hint; a hit replaces that corner and
                // cancels any step edge.
                if ((a.Yay is not null) != (b.Yay is not null))
                {
                    var (biri, diger) = a.Yay is not null ? (a, b) : (b, a);
                    var kesis = OlcuGeo.DogruCember(diger.Nokta, diger.Yon, biri.Yay.Value.Item1, biri.Yay.Value.Item2, uSon[i]);
                    if (kesis is not null)
                    {
                        uSon[i] = kesis.Value;
                        uBas[(i + 1) % n] = kesis.Value;
                        ucgen[i] = null;
                    }
                }
            }

            var kabuk = new List<Kenar>();
            for (int i = 0; i < n; i++)
            {
                var w = ofsetler[i].Duvar;
                kabuk.Add(new Kenar
                {
                    P0 = uBas[i], P1 = uSon[i], Ref = $"{w.Id}:{ofsetler[i].Ek}",
                    Duvar = w, Egri = w.Yon == "E", YayHam = ofsetler[i].Yay
                });
                // A step edge is appended straight after its edge so the shell keeps loop order.
                if (ucgen[i] is var (f1, f2, r))
                    kabuk.Add(new Kenar { P0 = f1, P1 = f2, Ref = r, Duvar = null, Egri = false, YayHam = null });
            }
            // Edges shorter than tol are dropped, including ones collapsed to a point by
            // neighbouring intersections.
            kabuk = kabuk.Where(k => Hypot(k.P1.X - k.P0.X, k.P1.Y - k.P0.Y) > tol).ToList();

            foreach (var k in kabuk)
            {
                var dir = OlcuGeo.Birim(new N2(k.P1.X - k.P0.X, k.P1.Y - k.P0.Y));
                // The right-hand normal is used for a counter-clockwise loop and the left-hand one
                // otherwise, then multiplied by isaret; dir (1,0) with saatTersi gives (0,−1), and
                // isaret −1 flips it to (0,1).
                var nrm = saatTersi ? new N2(dir.Y, -dir.X) : new N2(-dir.Y, dir.X);
                k.N = new N2(nrm.X * isaret, nrm.Y * isaret);
                k.Yay = null;
                if (k.YayHam is { } yh)
                    k.Yay = OlcuGeo.YayKur(yh.Item1, yh.Item2, k.P0, k.P1, k.Duvar.YayOrta.Value);
            }
            return kabuk;
        }

        // ---------------------------------------------------------------------
        // 2) TARAF ADAYLARI
        // ---------------------------------------------------------------------
        private static bool EgikMi(Kenar k, OlcuAyar ay)
        {
            // Step edges have no wall and never count as slanted; angled walls count only under
            // the aligned setting, and arcs always count.
            var d = k.Duvar;
            if (d is null) return false;
            if (d.Yon == "A" && ay.Esit("aciliDuvar", "hizali")) return true;
            return k.Yay is not null;
        }

        private static string KoseRef(Kenar k, N2 pt)
        {
            // The wall end nearer to pt names the corner, and a tie goes to kose-a.
            var d = k.Duvar;
            double da = Hypot(pt.X - d.A.X, pt.Y - d.A.Y), db = Hypot(pt.X - d.B.X, pt.Y - d.B.Y);
            return $"{d.Id}:{(da <= db ? "kose-a" : "kose-b")}";
        }

        private static (Dictionary<int, List<(double K, string R)>> Halka, double? ArkaDuvar)
            TarafAdaylari(
            string S, List<Kenar> kenarlar, List<Aks> akslar,
            Dictionary<string, List<Acik>> acikliklarDuvar, Kural kural, double p,
            OlcuAyar ay, OlcuBulgular bul, SiraliSozluk<string, (Acik A, Kenar K)> gizliAcik)
        {
            // Taraf gives the along-side axis index ui, the across index vi and the sign vs toward
            // side S.
            var (ui, vi, vs, _) = Taraf(S);
            double tol = ay.Tol;

            var tarafYonu = new double[2]; tarafYonu[vi] = vs;
            var bakanKenarlar = new List<Kenar>();
            foreach (var k in kenarlar)
            {
                // Slanted edges face the side with any clearly positive tilt, while straight edges
                // must be almost exactly perpendicular to it (dp > 0.999).
                double dp = k.N.X * tarafYonu[0] + k.N.Y * tarafYonu[1];
                if (EgikMi(k, ay)) { if (dp > 0.01) bakanKenarlar.Add(k); continue; }
                if (!k.Egri && dp > 0.999) bakanKenarlar.Add(k);
            }

            var parcalar = new List<Parca>();
            foreach (var k in bakanKenarlar)
            {
                // v is the depth of the edge toward the side, measured at its start point.
                double v = k.P0.X * tarafYonu[0] + k.P0.Y * tarafYonu[1];
                var (a0, a1) = k.P0[ui] <= k.P1[ui] ? (k.P0[ui], k.P1[ui]) : (k.P1[ui], k.P0[ui]);
                var adaylar = bakanKenarlar.Where(o => o != k)
                    .Select(o => o.P0[ui] <= o.P1[ui] ? (o.P0[ui], o.P1[ui]) : (o.P1[ui], o.P0[ui])).ToList();
                // Spans of every other facing edge are cut out of this one; e.g. [0,10] minus
                // [4,6] leaves [0,4] and [6,10], and the 2 covered units mark the wall
                // GIZLI_CEPHE.
                var bosluk = OlcuGeo.AralikCikar(new() { (a0, a1) }, adaylar, tol);
                foreach (var (p0, p1) in bosluk) parcalar.Add(new Parca(p0, p1, v, k, EgikMi(k, ay)));
                if (a1 - a0 - Topla(bosluk.Select(x => x.Item2 - x.Item1)) > tol && k.Duvar is not null)
                    bul.Ekle("GIZLI_CEPHE", k.Duvar.Id);
            }
            if (parcalar.Count == 0) return (new(), null);

            // Straight pieces lying more than girintiEsikKagit·p behind the outermost piece are
            // reported; with 0.5 and p=2, anything deeper than 1 is reported.
            double maxV = Max(parcalar.Select(x => x.V));
            foreach (var x in parcalar)
                if (!x.Eg && x.K.Duvar is not null && maxV - x.V > ay.S("girintiEsikKagit") * p)
                    bul.Ekle("DERIN_GIRINTI", x.K.Duvar.Id);

            // After sorting by start, touching straight pieces at the same depth merge; (0,4,v3)
            // and (4,10,v3) become (0,10,v3).
            var sirali = Sirali(parcalar, (a, b) => DK(a.A0, b.A0) != 0 ? DK(a.A0, b.A0) : DK(a.A1, b.A1));
            var birlesikParcalar = new List<(double A0, double A1, double V, bool Eg)>();
            foreach (var x in sirali)
            {
                if (birlesikParcalar.Count > 0 && !x.Eg && !birlesikParcalar[^1].Eg
                    && Math.Abs(birlesikParcalar[^1].V - x.V) <= tol && Math.Abs(birlesikParcalar[^1].A1 - x.A0) <= tol)
                {
                    var l = birlesikParcalar[^1];
                    birlesikParcalar[^1] = (l.A0, x.A1, x.V, false);
                }
                else birlesikParcalar.Add((x.A0, x.A1, x.V, x.Eg));
            }

            // Break points closer than tol to an earlier one are dropped, so the first value found
            // is kept.
            var uclar = new List<double>();
            foreach (var (a0, a1, _, _) in birlesikParcalar)
                foreach (double u in new[] { a0, a1 })
                    if (!uclar.Any(x => Math.Abs(x - u) <= tol)) uclar.Add(u);
            uclar = Sirali(uclar, DK);

            // yay için teğetler: seçilen eksenle hangi uçta?
            var tegetAday = new List<(double Konum, string Ref)>();
            // uclar has at least one entry here because parcalar is not empty, so uclar[0] and
            // uclar[^1] exist.
            var dir = new double[2]; dir[ui] = 1;
            foreach (var k in kenarlar)
            {
                if (k.Yay is null) continue;
                foreach (double isaret in new[] { 1d, -1d })
                {
                    var hedef = new N2(dir[0] * isaret, dir[1] * isaret);
                    var (sonuc, tur) = OlcuGeo.YayEnUc(k.Yay, k.P0, k.P1, hedef);
                    if (tur != "teget") continue;
                    // A tangent point of an arc is added only when it lies beyond the current
                    // outermost break point on that end; the list is re-sorted at once so the next
                    // check sees the new extreme.
                    double u = sonuc * isaret;
                    if (isaret > 0 && u <= uclar[^1] + tol) continue;
                    if (isaret < 0 && u >= uclar[0] - tol) continue;
                    uclar.Add(u); uclar = Sirali(uclar, DK);
                    int mevcutSira = tegetAday.FindIndex(x => x.Konum == u);
                    if (mevcutSira >= 0) tegetAday[mevcutSira] = (tegetAday[mevcutSira].Konum, k.Duvar.Id + ":teget");
                    else tegetAday.Add((u, k.Duvar.Id + ":teget"));
                }
            }

            var refKenarlari = kenarlar.Where(RefKenariMi).ToList();
            var ref_ = new List<(double K, string R)>();
            foreach (double u in uclar)
            {
                var hazir = tegetAday.FindIndex(x => x.Konum == u);
                if (hazir >= 0) { ref_.Add((u, tegetAday[hazir].Ref)); continue; }
                // Break points take the reference of the first matching edge in loop order, an
                // edge across the chain (both ends at the point, a face the dimension can take)
                // before one that only starts there; failing that, a slanted edge corner,
                // preferring the one furthest toward this side, then by name.
                var adaylar = refKenarlari.Where(k => Math.Abs(k.P0[ui] - u) <= tol).ToList();
                if (adaylar.Any(k => Math.Abs(k.P1[ui] - u) <= tol))
                    adaylar = adaylar.Where(k => Math.Abs(k.P1[ui] - u) <= tol).ToList();
                if (adaylar.Count > 0)
                {
                    adaylar = Sirali(adaylar, (a, b) => DK(kenarlar.IndexOf(a), kenarlar.IndexOf(b)));
                    // The stored position is the edge's own P0 coordinate rather than the merged
                    // point u.
                    ref_.Add((adaylar[0].P0[ui], adaylar[0].Ref));
                    continue;
                }
                var kose = new List<(double Ofset, string Ref, double Konum)>();
                foreach (var k in kenarlar)
                {
                    if (!EgikMi(k, ay)) continue;
                    foreach (var uc in new[] { k.P0, k.P1 })
                        if (Math.Abs(uc[ui] - u) <= tol)
                            kose.Add((-uc[vi] * vs, KoseRef(k, uc), uc[ui]));
                }
                if (kose.Count > 0)
                {
                    kose = Sirali(kose, (a, b) => DK(a.Ofset, b.Ofset) != 0 ? DK(a.Ofset, b.Ofset)
                        : SK(a.Ref, b.Ref) != 0 ? SK(a.Ref, b.Ref) : DK(a.Konum, b.Konum));
                    ref_.Add((kose[0].Konum, kose[0].Ref));
                    continue;
                }
                // A point with no reference is reported and left out of every ring.
                bul.Ekle("REFSIZ_KIRILMA", $"{S}:{FmtSayi(u)}");
            }

            var halka = new Dictionary<int, List<(double K, string R)>>();
            // Ring 1 holds only the two outermost points, ring 2 all points, ring 3 the grid axes,
            // and ring 4 all points plus openings.
            if (kural.Dis.Contains(1) && ref_.Count >= 2) halka[1] = new() { ref_[0], ref_[^1] };
            if (kural.Dis.Contains(2)) halka[2] = new(ref_);
            if (kural.Dis.Contains(3)) halka[3] = AksAdaylari(akslar, ui);
            if (kural.Dis.Contains(4))
            {
                var l = new List<(double K, string R)>(ref_);
                foreach (var x in parcalar)
                {
                    if (x.K.Duvar is not { } d || x.Eg) continue;
                    foreach (var a in acikliklarDuvar.GetValueOrDefault(d.Id) ?? new())
                    {
                        double m = a.Merkez[ui], lo = m - a.Genislik / 2, hi = m + a.Genislik / 2;
                        // Only openings lying wholly inside one visible straight piece are
                        // dimensioned, and each one's Olculdu flag is set on the shared object.
                        if (lo < x.A0 - tol || hi > x.A1 + tol) continue;
                        a.Olculdu = true;
                        if (ay.Esit("aciklikRef", "merkez")) l.Add((m, $"{a.Id}:merkez"));
                        else { l.Add((lo, $"{a.Id}:kenar-")); l.Add((hi, $"{a.Id}:kenar+")); }
                    }
                }
                halka[4] = l;
            }

            // An opening on a facing straight wall that no single visible piece of that edge fully
            // shows is recorded as hidden, keyed by its id.
            foreach (var k in bakanKenarlar)
            {
                if (k.Duvar is not { } d || EgikMi(k, ay)) continue;
                foreach (var a in acikliklarDuvar.GetValueOrDefault(d.Id) ?? new())
                {
                    double m = a.Merkez[ui], lo = m - a.Genislik / 2, hi = m + a.Genislik / 2;
                    var (tlo, thi) = k.P0[ui] <= k.P1[ui] ? (k.P0[ui], k.P1[ui]) : (k.P1[ui], k.P0[ui]);
                    if (lo < tlo - tol || hi > thi + tol) continue;
                    if (!parcalar.Any(x => !x.Eg && x.K == k && x.A0 <= lo + tol && x.A1 >= hi - tol))
                        gizliAcik.Koy(a.Id, (a, k));
                }
            }

            // arka is the furthest reach toward the side, including arc bulges; multiplying by vs
            // turns it back into a coordinate, e.g. vs=−1 returns the minimum.
            double arka = Max(kenarlar.Select(k => k.P0.X * tarafYonu[0] + k.P0.Y * tarafYonu[1]));
            foreach (var k in kenarlar)
                if (k.Yay is not null)
                    arka = Max(arka, OlcuGeo.YayEnUc(k.Yay, k.P0, k.P1, new N2(tarafYonu[0], tarafYonu[1])).Item1);
            return (halka, arka * vs);

            bool RefKenariMi(Kenar k)
            {
                var d = k.Duvar;
                // Under the aligned setting, angled walls get no outline reference; for
                // side U, walls listed in the rule's acceptance table are also excluded.
                if (d is not null && d.Yon == "A" && ay.Esit("aciliDuvar", "hizali")) return false;
                if (S == "U" && d is not null && kural.Kabulde.ContainsKey(d.Id)) return false;
                return true;
            }
        }

        private static List<(double K, string R)> AksAdaylari(List<Aks> akslar, int ui)
        {
            // Axes are kept when their Yon code matches the axis index, and each is placed at its
            // A coordinate on ui.
            var l = new List<(double, string)>();
            foreach (var a in akslar)
                if (a.Yon == (ui == 0 ? "D" : "Y")) l.Add((a.A[ui], $"{a.Id}:aks"));
            return l;
        }

        // ---------------------------------------------------------------------
        // 3) GEÇİŞ ÇATISI ADAYLARI
        // ---------------------------------------------------------------------
        private static bool KirpmaIcinde(double x0, double y0, double x1, double y1, JsonNode? kr)
        {
            // Without a crop box everything counts as inside; otherwise the box test treats
            // touching edges as overlapping.
            if (!Dogru(kr)) return true;
            return !(x1 < F(kr!["x0"]) || x0 > F(kr!["x1"]) || y1 < F(kr!["y0"]) || y0 > F(kr!["y1"]));
        }

        private static List<(double Konum, string Ref)> GecisAdaylari(
            List<Duvar> duvarlar, List<Kolon> kolonlar, string eks, double hat, double tol)
        {
            // For a cut along X the line position is compared with index 1 and candidates lie
            // along index 0, and the reverse holds otherwise.
            int ui = eks == "X" ? 1 : 0;
            int di = 1 - ui;
            var aday = new List<(double, string)>();

            foreach (var w in duvarlar)
            {
                if (w.Yon != (eks == "X" ? "D" : "Y")) continue;
                var (lo, hi) = w.Uzanim();
                // A wall crossed strictly inside its span always gives both faces.
                if (lo + tol < hat && hat < hi - tol) { aday.AddRange(DuvarYuzleri(w)); continue; }
                if (Math.Abs(hat - lo) > tol && Math.Abs(hat - hi) > tol) continue;

                // iç bitiş: karşı tarafta 2+ duvar var mı
                foreach (var o in duvarlar)
                {
                    if (ReferenceEquals(o, w) || o.Yon != w.Yon) continue;
                    if (Math.Abs(o.EksenKoord() - w.EksenKoord()) > tol) continue;
                    if (Math.Abs(o.T - w.T) > tol) continue; // kalın/ince karışmasın
                    var (oLo, oHi) = o.Uzanim();
                    // At a wall end, faces are added only if a collinear wall of equal thickness
                    // continues past the line on the other side, so that the line meets the joint
                    // from the inside.
                    bool karsi = (Math.Abs(hat - lo) <= tol && oLo < hat - tol && hat - tol <= oHi)
                              || (Math.Abs(hat - hi) <= tol && oLo <= hat + tol && hat + tol < oHi);
                    if (karsi) { aday.AddRange(DuvarYuzleri(w)); break; }
                }
            }

            foreach (var w in kolonlar)
            {
                double yari = (eks == "X" ? w.Boy : w.En) / 2;
                // The line must pass at least tol inside the column; with centre (5,3), En 2, Boy
                // 4 and hat 3.5 for X, the faces are at 4 and 6.
                if (Math.Abs(hat - w.Merkez[ui]) >= yari - tol) continue;
                double dn = (eks == "X" ? w.En : w.Boy) / 2;
                aday.Add((w.Merkez[di] - dn, $"{w.Id}:yuz-"));
                aday.Add((w.Merkez[di] + dn, $"{w.Id}:yuz+"));
            }
            return aday;
        }

        // ---------------------------------------------------------------------
        // 4) HİZALI ZİNCİR TOPLARLAMA
        // ---------------------------------------------------------------------
        private static List<(string Id, List<(double K, string R)> H, N2 T, N2 N, double Ofs)> HizaliZincirler(
            List<Kenar> kenarlar, Dictionary<string, List<Acik>> acikDuvar, double p, OlcuAyar ay, OlcuBulgular bul)
        {
            double tol = ay.Tol;
            var sonuc = new List<(string, List<(double, string)>, N2, N2, double)>();
            // Each angled wall edge gives its own chain, ordered by wall id, so a wall split into
            // several edges can appear more than once.
            var hatlar = kenarlar.Where(k => k.Duvar is not null && k.Duvar.Yon == "A");
            foreach (var k in Sirali(hatlar, (a, b) => SK(a.Duvar!.Id, b.Duvar!.Id)))
            {
                var d = k.Duvar; var nrm = k.N;
                var t = OlcuGeo.Birim(new N2(d.B.X - d.A.X, d.B.Y - d.A.Y));
                double s0 = k.P0.X * t.X + k.P0.Y * t.Y, s1 = k.P1.X * t.X + k.P1.Y * t.Y;
                var l = new List<(double, string)> { (s0, KoseRef(k, k.P0)), (s1, KoseRef(k, k.P1)) };
                double lo = Min(s0, s1), hi = Max(s0, s1);
                foreach (var a in acikDuvar.GetValueOrDefault(d.Id) ?? new())
                {
                    // Openings are projected onto the wall direction t and kept only if they lie
                    // within the edge span.
                    double m = a.Merkez.X * t.X + a.Merkez.Y * t.Y, alo = m - a.Genislik / 2, ahi = m + a.Genislik / 2;
                    if (alo < lo - tol || ahi > hi + tol) continue;
                    a.Olculdu = true;
                    if (ay.Esit("aciklikRef", "merkez")) l.Add((m, $"{a.Id}:merkez"));
                    else { l.Add((alo, $"{a.Id}:kenar-")); l.Add((ahi, $"{a.Id}:kenar+")); }
                }
                // Normalize turns the points into final references, and chains left with fewer
                // than two are skipped.
                var refler = OlcuGeo.Normalize(l, p, ay, bul);
                if (refler.Count < 2) continue;
                // The dimension line sits at the edge's distance along its normal, plus the
                // first-line gap ilkMesafeKagit scaled by p.
                double ofs = k.P0.X * nrm.X + k.P0.Y * nrm.Y + ay.S("ilkMesafeKagit") * p;
                sonuc.Add((d.Id, refler, t, nrm, ofs));
            }
            return sonuc;
        }
    }
}
