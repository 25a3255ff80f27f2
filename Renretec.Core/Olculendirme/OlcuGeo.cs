/*
 * Geometry and layout helpers for dimensioning: unit vectors, the circle through three points,
 * arcs and their extreme points, line–circle intersection, dimension chains, polygon area and
 * containment, interval subtraction, grouping of intervals onto shared lines, and label placement.
 * Chain helpers run in sequence: Normalize sorts and thins candidate references, Kirp trims chain
 * ends against the pairs TEkle has recorded, and ZincirCikti rounds the result into a Zincir.
 * Settings come from an OlcuAyar, and findings go to the caller's OlcuBulgular.
 */
namespace Renretec.Core.Olculendirme;

/// <summary>olculendirme_kesin.py'nin OlcuGeo sınıfı birebir.</summary>
public static class OlcuGeo
{
    public static N2 Birim(N2 v)
    {
        // Divides by the Euclidean length so the result has length 1; for example, (3,4) becomes
        // (0.6,0.8).
        double n = OlcuPy.Hypot(v.X, v.Y);
        return new N2(v.X / n, v.Y / n);
    }

    /// <summary>ads_numeric.py circumcenter birebir (Listing 6).</summary>
    public static N2? CemberMerkez(N2 a, N2 b, N2 m)
    {
        double ax = a.X, ay = a.Y, bx = b.X, by = b.Y, mx = m.X, my = m.Y;
        // d is twice the signed area of triangle a–b–m, so it is zero when the three points are
        // collinear.
        double d = 2 * (ax * (by - my) + bx * (my - ay) + mx * (ay - by));
        // The collinearity threshold scales with the squared length of a–b, with a floor of 1; for
        // example, |ab| = 100 gives a threshold of 1e-6·10000 = 0.01, and nearly collinear points
        // give null.
        double olcek = OlcuPy.Max(1, Math.Pow(OlcuPy.Hypot(bx - ax, by - ay), 2));
        if (Math.Abs(d) < 1e-6 * olcek) return null;
        double s1 = ax * ax + ay * ay, s2 = bx * bx + by * by, s3 = mx * mx + my * my;
        // Standard circumcenter formula: s1, s2 and s3 are the squared norms of the three points,
        // weighted by coordinate differences and divided by d.
        double ux = (s1 * (by - my) + s2 * (my - ay) + s3 * (ay - by)) / d;
        double uy = (s1 * (mx - bx) + s2 * (ax - mx) + s3 * (bx - ax)) / d;
        return new N2(ux, uy);
    }

    public static double Aci(N2 v) => Math.Atan2(v.Y, v.X);
    /// <summary>
    /// Reduces t1 − t0 modulo 2π with OlcuPy.Mod; YayKur and YayIcinde treat the result as the
    /// counter-clockwise sweep from t0 to t1.
    /// </summary>
    public static double CcwFark(double t0, double t1) => OlcuPy.Mod(t1 - t0, 2 * Math.PI);

    /// <summary>Uçlardan geçen, orta noktayı içeren TEK (saat-tersi) yay.</summary>
    public static Yay YayKur(N2 c, double r, N2 p0, N2 p1, N2 m)
    {
        double t0 = Aci(new N2(p0.X - c.X, p0.Y - c.Y)),
               t1 = Aci(new N2(p1.X - c.X, p1.Y - c.Y)),
               tm = Aci(new N2(m.X - c.X, m.Y - c.Y));
        // If m is reached before p1 when sweeping counter-clockwise from p0, the arc runs p0→p1;
        // otherwise it runs p1→p0 with the complementary sweep. For example, t0=0, t1=π/2 and tm=π
        // gives π > π/2, so T0=π/2 and Acik=3π/2.
        if (CcwFark(t0, tm) <= CcwFark(t0, t1))
            return new Yay { C = c, R = r, T0 = t0, Acik = CcwFark(t0, t1) };
        return new Yay { C = c, R = r, T0 = t1, Acik = CcwFark(t1, t0) };
    }

    /// <summary>
    /// The 1e-12 slack lets the end angle itself count as inside despite rounding.
    /// </summary>
    public static bool YayIcinde(Yay y, double t) => CcwFark(y.T0, t) <= y.Acik + 1e-12;

    /// <summary>Yayın h yönündeki en uç noktası: uçlar ya da yay içindeyse teğet nokta.</summary>
    public static (double Sapma, string Durum) YayEnUc(Yay y, N2 p0, N2 p1, N2 h)
    {
        // Candidates are projections onto h: always both endpoints, plus the circle's farthest
        // point c·h + R when h's angle lies on the arc. That value is the true maximum projection
        // only if h has length 1.
        var adaylar = new List<(double, string)>
        {
            (p0.X * h.X + p0.Y * h.Y, "uc"),
            (p1.X * h.X + p1.Y * h.Y, "uc"),
        };
        if (YayIcinde(y, Aci(h)))
            adaylar.Add((y.C.X * h.X + y.C.Y * h.Y + y.R, "teget"));
        // (sapma) h yönünde; tüm adaylar h ile çarpıldığından kıyas sapma üzerinde
        return OlcuPy.EnBuyuk(adaylar, TK);
    }

    /// <summary>Önce sapma, eşitse durum karşılaştırılır.</summary>
    public static int TK((double Sapma, string Durum) a, (double Sapma, string Durum) b)
    {
        int k = OlcuPy.DK(a.Sapma, b.Sapma);
        return k != 0 ? k : OlcuPy.SK(a.Durum, b.Durum);
    }

    /// <summary>Doğrunun çemberle, verilen noktaya en yakın kesişimi (ads_numeric).</summary>
    public static N2? DogruCember(N2 p, N2 d, N2 c, double r, N2 yakin)
    {
        // With o = p − c, solving |o + t·d|² = r² reduces to t² + 2·bb·t + cc = 0 when d has unit
        // length, so t = −bb ± √disc.
        double ox = p.X - c.X, oy = p.Y - c.Y;
        double bb = d.X * ox + d.Y * oy;
        double cc = ox * ox + oy * oy - r * r;
        double disc = bb * bb - cc;
        if (disc < 0)
        {
            // A slightly negative discriminant, down to −r, is treated as a tangent so rounding
            // near-misses still give a point. For example, with r = 5, disc = −3 becomes 0, while
            // disc = −6 returns null.
            if (disc > -1 * r) disc = 0; else return null;   // hata ölçeğine göre kırp, fırlatma
        }
        double sdisc = Math.Sqrt(disc);
        var cand = new List<N2>();
        foreach (double t in new[] { -bb - sdisc, -bb + sdisc })
            cand.Add(new N2(p.X + t * d.X, p.Y + t * d.Y));
        // Of the two candidates, which coincide when tangent, returns the one with the smaller
        // squared distance to yakin.
        return OlcuPy.EnKucuk(cand, (q1, q2) => OlcuPy.DK(Math.Pow(q1.X - yakin.X, 2) + Math.Pow(q1.Y - yakin.Y, 2),
                                                          Math.Pow(q2.X - yakin.X, 2) + Math.Pow(q2.Y - yakin.Y, 2)));
    }

    // ---------------- AÇI İPLİĞİ ----------------
    public static double Oncelik(string r)
    {
        // Priority depends only on the text after the first colon, and a lower value is preferred;
        // unrecognised fields get 4.0. A reference without a colon throws.
        int kol = r.IndexOf(':');
        if (kol < 0) throw new InvalidOperationException("ref ':' icermiyor: " + r);
        string alan = r[(kol + 1)..];
        return alan switch
        {
            "dis" or "ust" or "ic" or "uc" or "dis-c" or "eksen" or "ic-c" or "seviye" => 1.0,
            "teget" or "kose-a" or "kose-b" => 1.5,
            "aks" => 2.0,
            "yuz-" or "yuz+" => 3.0,
            _ => 4.0
        };
    }

    /// <summary>
    /// Returns the text before the first colon, or the whole string when there is none; unlike
    /// Oncelik, it does not throw.
    /// </summary>
    public static string ElemanId(string r)
    {
        int k = r.IndexOf(':');
        return k >= 0 ? r[..k] : r;
    }

    /// <summary>
    /// Orders two references by Oncelik priority, then by OlcuPy.SK on the full reference string.
    /// </summary>
    private static int OK((double T, string R) a, (double T, string R) b)
    {
        int k = OlcuPy.DK(Oncelik(a.R), Oncelik(b.R));
        return k != 0 ? k : OlcuPy.SK(a.R, b.R);
    }

    public static List<(double T, string R)> Normalize(List<(double T, string R)> adaylar, double p, OlcuAyar ay, OlcuBulgular bul)
    {
        double tol = ay.Tol;
        // Sorts by coordinate; at equal coordinates the preferred reference comes first.
        var s = OlcuPy.Sirali(adaylar, (a, b) => { int k = OlcuPy.DK(a.T, b.T); return k != 0 ? k : OK(a, b); });
        var d = new List<(double T, string R)>();
        foreach (var (t, r) in s)
        {
            // First pass: a coordinate within tol of the last kept entry counts as the same place,
            // and the preferred entry replaces it together with its coordinate. Because comparison
            // is always against the last kept entry, values 0, 0.8 and 1.6 with tol 1 collapse to
            // one entry if 0.8 wins.
            if (d.Count > 0 && Math.Abs(t - d[^1].T) <= tol)
            {
                if (OK((t, r), d[^1]) < 0) d[^1] = (t, r);
            }
            else d.Add((t, r));
        }
        // Second pass: the minimum spacing is given in paper units and multiplied by p; for
        // example, yakinKagit 2 and p 50 give 100. Of two entries closer than this, only the
        // preferred one is kept, and the dropped reference is reported as YAKIN_REF.
        double yakin = ay.S("yakinKagit") * p;
        var f = new List<(double T, string R)>();
        foreach (var (t, r) in d)
        {
            if (f.Count > 0 && t - f[^1].T < yakin)
            {
                var son = f[^1];
                if (OK((t, r), son) < 0) { bul.Ekle("YAKIN_REF", son.R); f[^1] = (t, r); }
                else bul.Ekle("YAKIN_REF", r);
            }
            else f.Add((t, r));
        }
        return f;
    }

    public static List<double> Segmentler(List<(double T, string R)> ch)
    {
        var segs = new List<double>();
        // n coordinates give n−1 consecutive differences; a chain with zero or one entry gives an
        // empty list.
        for (int i = 0; i < ch.Count - 1; i++) segs.Add(ch[i + 1].T - ch[i].T);
        return segs;
    }

    // ---------------- ÇATIŞMA (BATMA) KIRPMASI ----------------
    public static bool TIcinde(double a, double b, List<(double, double)> t, double tol) =>
        t.Any(x => Math.Abs(a - x.Item1) <= tol && Math.Abs(b - x.Item2) <= tol);

    public static List<(double T, string R)> Kirp(List<(double T, string R)> ch, List<(double, double)> t, OlcuAyar ay)
    {
        // With trimming off, the chain is returned unchanged if it has at least two entries,
        // otherwise null.
        if (!ay.D("uclariKirp"))
            return ch.Count >= 2 ? ch : null;
        double tol = ay.Tol;
        // The start and end move inward while their outermost segment matches, within tol at both
        // ends, a pair already in t; inner segments are never checked. For example, chain 0,10,20
        // with (0,10) in t becomes 10,20.
        int bas = 0, son = ch.Count - 1;
        while (bas < son && TIcinde(ch[bas].T, ch[bas + 1].T, t, tol)) bas++;
        while (son > bas && TIcinde(ch[son - 1].T, ch[son].T, t, tol)) son--;
        // Fewer than two remaining entries means no segment is left to dimension.
        if (son - bas < 1) return null;
        return ch.GetRange(bas, son - bas + 1);
    }

    public static void TEkle(List<(double, double)> t, List<(double T, string R)> ch)
    {
        // Records every consecutive pair so that Kirp can trim those segments from later chains.
        for (int i = 0; i < ch.Count - 1; i++) t.Add((ch[i].T, ch[i + 1].T));
    }

    public static Zincir ZincirCikti(string zid, string eks, List<(double T, string R)> ch, double? hat, double? ofs, int sv)
    {
        // Segments are computed from unrounded coordinates and then rounded with R1; Hat and Ofset
        // stay null when not supplied.
        var z = new Zincir
        {
            Id = zid,
            Eksen = eks,
            Refs = ch.Select(x => x.R).ToList(),
            Koord = ch.Select(x => OlcuPy.R1(x.T)).ToList(),
            Segmentler = Segmentler(ch).Select(OlcuPy.R1).ToList(),
            Hat = hat == null ? null : OlcuPy.R1(hat.Value),
            Ofset = ofs == null ? null : OlcuPy.R1(ofs.Value),
            Sv = sv
        };
        return z;
    }

    // ---------------- MODÜL 3 GEOMETRİ ----------------
    public static (double Alan, N2 Merkez) PoligonAlanMerkez(List<N2> pts)
    {
        // Shoelace sums: the cross products give twice the signed area and weight the centroid
        // sums.
        double a = 0, cx = 0, cy = 0;
        int n = pts.Count;
        for (int i = 0; i < n; i++)
        {
            double x0 = pts[i].X, y0 = pts[i].Y, x1 = pts[(i + 1) % n].X, y1 = pts[(i + 1) % n].Y;
            double cross = x0 * y1 - x1 * y0;
            a += cross;
            cx += (x0 + x1) * cross;
            cy += (y0 + y1) * cross;
        }
        a /= 2.0;
        if (a == 0) return (0, pts[0]);
        double cxn = cx / (6 * a) / 1; double cyn = cy / (6 * a) / 1;
        // The centroid uses the signed area, so the sign cancels for either winding, while the
        // area is returned as an absolute value.
        return (Math.Abs(a), new N2(cxn, cyn));
    }

    public static bool IcindeMi(N2 pt, List<N2> pts)
    {
        double x = pt.X, y = pt.Y;
        bool ic = false;
        int n = pts.Count;
        for (int i = 0; i < n; i++)
        {
            double x0 = pts[i].X, y0 = pts[i].Y, x1 = pts[(i + 1) % n].X, y1 = pts[(i + 1) % n].Y;
            // Even-odd ray cast toward +x: an edge counts only when it crosses the horizontal line
            // through pt. The strict > on both ends keeps a shared vertex from counting twice.
            if ((y0 > y) != (y1 > y))
            {
                double xIter = x0 + (y - y0) * (x1 - x0) / (y1 - y0);
                if (x < xIter) ic = !ic;
            }
        }
        return ic;
    }

    /// <summary>Nokta poligonun içinde ya da bir kenarına tol kadar yakın mı (sınır içeride sayılır).</summary>
    public static bool IcindeMi(double[] pt, List<N2> pts, double tol)
    {
        // Only the first two entries of pt are used.
        var p = new N2(pt[0], pt[1]);
        if (IcindeMi(p, pts)) return true;
        int n = pts.Count;
        for (int i = 0; i < n; i++)
        {
            N2 a = pts[i], b = pts[(i + 1) % n];
            double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
            // The projection is clamped to the edge, so the distance is to the nearest point of
            // the segment; a zero-length edge is measured from its single point.
            double t = l2 > 0 ? OlcuPy.Max(0, OlcuPy.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2)) : 0;
            if (OlcuPy.Hypot(p.X - a.X - t * dx, p.Y - a.Y - t * dy) <= tol) return true;
        }
        return false;
    }

    public static List<(double, double)> AralikCikar(List<(double, double)> araliklar, List<(double, double)> kes, double tol)
    {
        // Each cut removes its overlap from every remaining piece. Pieces that overlap it by no
        // more than tol are kept whole, and any part left on either side of the cut survives.
        var sonuc = new List<(double, double)>(araliklar);
        foreach (var (kl, kh) in kes)
        {
            var yeni = new List<(double, double)>();
            foreach (var (lo, hi) in sonuc)
            {
                if (kh <= lo + tol || kl >= hi - tol)
                    yeni.Add((lo, hi));
                else
                {
                    if (kl > lo + tol) yeni.Add((lo, kl));
                    if (kh < hi - tol) yeni.Add((kh, hi));
                }
            }
            sonuc = yeni;
        }
        // Drops pieces no longer than tol. For example, (0,10) minus (3,5) with tol 0.1 gives
        // (0,3) and (5,10).
        return sonuc.Where(x => x.Item2 - x.Item1 > tol).ToList();
    }

    public static double HatKaydir(double hat, double lo, double hi, List<(double, double)> bantlar, double tol)
    {
        // A line outside every band (each widened by tol) stays put. Otherwise it moves to the
        // middle of the widest free gap in [lo,hi], and stays put if there is no gap. For example,
        // lo 0, hi 10, band (2,4) and hat 3 give gaps (0,2) and (4,10), so the result is 7.
        if (!bantlar.Any(b => b.Item1 - tol <= hat && hat <= b.Item2 + tol))
            return hat;
        var bos = AralikCikar(new List<(double, double)> { (lo, hi) }, new List<(double, double)>(bantlar), tol);
        if (bos.Count == 0)
            return hat;
        // en geniş boşluk; eşitse soldakini tercih et
        var secili = OlcuPy.Sirali(bos, (x, y) => { int k = OlcuPy.DK(-(x.Item2 - x.Item1), -(y.Item2 - y.Item1)); return k != 0 ? k : OlcuPy.DK(x.Item1, y.Item1); })[0];
        double lo2 = secili.Item1, hi2 = secili.Item2;
        return (lo2 + hi2) / 2;
    }

    public static List<(double, List<string>)> Batma(List<(double, double, string)> intervals, double tol, List<(double, double)> bantlar)
    {
        // Sorted by end, then start, then id, so each group is anchored at the earliest remaining
        // end.
        var sirali = OlcuPy.Sirali(intervals, (a, b) => { int k = OlcuPy.DK(a.Item2, b.Item2); if (k != 0) return k; k = OlcuPy.DK(a.Item1, b.Item1); return k != 0 ? k : OlcuPy.SK(a.Item3, b.Item3); });
        var kapsanan = new HashSet<string>(StringComparer.Ordinal);
        var output = new List<(double, List<string>)>();
        foreach (var (_, hi, oz) in sirali)
        {
            // Greedy grouping: each uncovered interval, in end order, takes every uncovered
            // interval starting before its end (less tol). The group shares one line midway
            // between the group's latest start and that end.
            if (kapsanan.Contains(oz)) continue;
            double pnt = hi;
            // The interval itself is always included, even when no longer than tol,
            // so the Max never sees an empty set.
            var izleyen = sirali.Where(t => !kapsanan.Contains(t.Item3) && (t.Item3 == oz || t.Item1 < pnt - tol)).ToList();
            double lo = OlcuPy.Max(izleyen.Select(t => t.Item1));
            double hat = (lo + pnt) / 2;
            if (bantlar != null && bantlar.Count > 0)
                hat = HatKaydir(hat, lo, pnt, bantlar, tol);
            output.Add((hat, izleyen.Select(t => t.Item3).ToList()));
            foreach (var z in izleyen) kapsanan.Add(z.Item3);
        }
        return output;
    }

    public static List<string> MetinYerlesim(List<double> segs, double p, OlcuAyar ay, string zid, OlcuBulgular bul)
    {
        double pay = ay.S("metinPayKagit");
        var prefix = new List<double> { 0 };
        // Prefix positions are in paper units, each drawing length divided by p.
        foreach (var s in segs) prefix.Add(prefix[^1] + s / p);
        var yerler = new string[segs.Count];
        var icBant = new List<(double, double)>();
        var ustBant = new List<(double, double)>();
        // Label width is the rune count of the CmMetin text times the per-character width, so a
        // surrogate pair counts as one character.
        Func<double, double> etiketGenisligi = s => OlcuPy.CmMetin(s).EnumerateRunes().Count() * ay.S("karakterGenKagit");
        var genislikler = segs.Select(etiketGenisligi).ToList();
        for (int i = 0; i < segs.Count; i++)
        {
            double kagitUzunlugu = prefix[i + 1] - prefix[i];
            // First pass: a label goes inside when its width plus a margin on each side fits the
            // segment; for example, width 6 with pay 1 fits a segment of 8.
            if (genislikler[i] + 2 * pay <= kagitUzunlugu + 1e-9)
            {
                double orta = (prefix[i] + prefix[i + 1]) / 2;
                yerler[i] = "ic";
                icBant.Add((orta - genislikler[i] / 2, orta + genislikler[i] / 2));
            }
        }
        Func<(double, double), List<(double, double)>, bool> cakisir = (iv, lst) =>
            lst.Any(b => iv.Item1 < b.Item2 + pay && b.Item1 < iv.Item2 + pay);
        for (int i = 0; i < segs.Count; i++)
        {
            // A label that does not fit inside tries the right of the segment end, then the left
            // of its start, checked against the inside and side labels placed so far. Failing
            // both, it goes above, centred; an overlap among labels above is reported as
            // METIN_CAKISMA but the label is still placed.
            if (yerler[i] == null)
            {
                double genislik = genislikler[i];
                var sag = (prefix[i + 1] + pay, prefix[i + 1] + pay + genislik);
                if (!cakisir(sag, icBant)) { yerler[i] = "sag"; icBant.Add(sag); continue; }
                var sol = (prefix[i] - pay - genislik, prefix[i] - pay);
                if (!cakisir(sol, icBant)) { yerler[i] = "sol"; icBant.Add(sol); continue; }
                double orta2 = (prefix[i] + prefix[i + 1]) / 2;
                var ust = (orta2 - genislik / 2, orta2 + genislik / 2);
                if (cakisir(ust, ustBant)) bul.Ekle("METIN_CAKISMA", zid + ":" + i.ToString(System.Globalization.CultureInfo.InvariantCulture));
                yerler[i] = "ust";
                ustBant.Add(ust);
            }
        }
        // One entry per segment: "ic", "sag", "sol" or "ust".
        return yerler.Select(k => k).ToList();
    }
}
