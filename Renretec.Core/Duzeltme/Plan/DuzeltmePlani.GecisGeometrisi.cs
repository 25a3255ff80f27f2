/*
 * Works out how a straight element axis crosses a host slab, and turns that crossing into opening
 * data held in JSON objects. GecisAnaliz measures the axis against the host plane and yields a
 * footprint box in plane coordinates. BoslukBoyut turns that result plus the settings object ay
 * into a hole or niche, an optional sleeve and a size, and YontemProfil then adds the creation
 * method and a 3D profile. GecisBirlestir groups nearby openings on the same host with a
 * union-find, and BirlesikBoyut sizes one rectangular hole covering a group's padded boxes.
 */
#pragma warning disable CS8618, CS8632, CS8602, CS8600, CS8604, CS8607, CS0162
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Renretec.Core.Duzeltme.Plan;

public sealed partial class DuzeltmePlani
{
    /// <summary>
    /// The axis parameter t is 0 at the first axis point and 1 at the second. The slab spans normal
    /// offsets -T/2..T/2 from the plane origin, so the crossing is the t-range between those two
    /// faces.
    /// </summary>
    public static Analiz GecisAnaliz(JsonObject e, JsonObject h)
    {
        Duzlem dz = HostDuzlem(h) ?? throw new InvalidOperationException("host duzlemi yok");
        JsonArray eksen = DzPy.A(e["eksen"]);
        double[] p = DzPy.Vek(eksen[0]), q = DzPy.Vek(eksen[1]);
        double[] yon = VAlt(q, p);
        double boy = VBoy(yon);
        double[] n = dz.N; double o = dz.T; double[] d = dz.E1; double[] d2 = dz.E2;
        if (boy < 1e-9)
            return new Analiz { Durum = "YOK", Neden = "eksen uzunluğu sıfır", D = dz };
        double[] u = VKat(yon, 1.0 / boy);
        double cs = VIc(u, n);
        double da = VIc(VAlt(p, dz.O), n), db = VIc(VAlt(q, dz.O), n);
        // Maps a normal offset back to t, which works because the offset is linear along the axis.
        // Example: da=-50, db=250, T=200 gives sf(-100) = -1/6 and sf(100) = 0.5.
        Func<double, double> sf = (ay) => (ay - da) / (db - da);
        // An axis at right angles to the normal never meets a face. Icinde only reports whether
        // the first point lies inside the slab.
        if (Math.Abs(cs) < 1e-9)
            return new Analiz { Durum = "PARALEL", Icinde = Math.Abs(da) < o / 2, Aci = 90.0, D = dz, U = u };
        List<double> ads = new List<double> { sf(-o / 2.0), sf(o / 2.0) };
        double sf0, sf1;
        // The faces are sorted because the axis may run against the normal.
        if (ads[1] < ads[0]) { sf0 = ads[1]; sf1 = ads[0]; } else { sf0 = ads[0]; sf1 = ads[1]; }
        // Angle between the axis and the normal. Abs folds both directions into one, and Min keeps
        // Acos from getting a rounding overshoot above 1.
        double aci = DzPy.Y1(Derece(Math.Acos(Math.Min(1.0, Math.Abs(cs)))));
        // The slab's t-range must overlap 0..1, with a small tolerance at each end.
        if (sf1 < -1e-9 || sf0 > 1.000000001)
            return new Analiz { Durum = "YOK", Neden = "eksen host'a ulaşmıyor", Aci = aci, D = dz };
        double lo = PyMax(sf0, 0.0), hi = PyMin(sf1, 1.0);
        // TAM only when the whole thickness lies within the segment. In the example sf0 = -1/6, so
        // the result is KISMI with lo=0 and hi=0.5, and IcDerinlik = 0.5 * 300 = 150.
        bool tam = sf0 >= -1e-9 && sf1 <= 1.000000001;
        double mid = sf(0.0);
        // Uses the mid-plane point when it lies on the segment, otherwise the middle of the
        // clipped range.
        if (!(-1e-9 <= mid && mid <= 1.000000001))
            mid = (lo + hi) / 2.0;
        double[] kesisim = VTop(p, VKat(yon, mid));
        double[] locMid = DuzlemKoord(dz, kesisim);
        double[] sF = dz.Sinir;
        // Sinir is read as [umin, vmin, umax, vmax], widened by 1e-6.
        if (!(sF[0] - 1e-6 <= locMid[0] && locMid[0] <= sF[2] + 1e-6 && sF[1] - 1e-6 <= locMid[1] && locMid[1] <= sF[3] + 1e-6))
            return new Analiz { Durum = "YOK", Neden = "kesişim host sınırı dışında", Aci = aci, D = dz };
        double[] a1 = DuzlemKoord(dz, VTop(p, VKat(yon, lo)));
        double[] a2 = DuzlemKoord(dz, VTop(p, VKat(yon, hi)));
        double y = DzPy.T(DzPy.G(e, "yalitim")) ? DzPy.D(e["yalitim"]) : 0.0;
        JsonObject kesit = DzPy.O(e["kesit"]);
        double enD = KesitYari(kesit, y, u, n, d);
        double enK = KesitYari(kesit, y, u, n, d2);
        // The bounding box of the clipped entry and exit points, grown by the section's
        // half-widths along E1 and E2. Iz keeps the raw values, and AyakIzi is the rounded copy.
        double[] iz = new double[] { PyMin(a1[0], a2[0]) - enD, PyMin(a1[1], a2[1]) - enK, PyMax(a1[0], a2[0]) + enD, PyMax(a1[1], a2[1]) + enK };
        return new Analiz { Durum = tam ? "TAM" : "KISMI", Kesisim = kesisim.Select(DzPy.Y1).ToArray(), DuzlemNokta = locMid.Select(DzPy.Y1).ToArray(), Aci = aci, YolBoyu = DzPy.Y1((hi - lo) * boy), IcDerinlik = DzPy.Y1((hi - lo) * Math.Abs(db - da)), AyakIzi = iz.Select(DzPy.Y1).ToArray(), Iz = iz, D = dz, U = u };
    }

    /// <summary>
    /// Returns the first argument on ties and whenever the comparison is false, for example when b
    /// is NaN.
    /// </summary>
    private static double PyMin(double a, double b) => b < a ? b : a;
    private static double PyMax(double a, double b) => b > a ? b : a;

    public static string TesisatGrubu(JsonObject e)
    {
        // An explicit grup value wins over the category and system tests.
        if (DzPy.T(DzPy.G(e, "grup")))
            return DzPy.Sz(e["grup"]);
        string kat = DzPy.S(e["kategori"]);
        if (kat == "OST_Conduit" || kat == "OST_CableTray" || kat == "OST_ConduitFitting" || kat == "OST_CableTrayFitting")
            return "ELEKTRIK_HABERLESME";
        if (GazRe.IsMatch(DzPy.S(DzPy.Or(DzPy.G(e, "sistem"), DzPy.Str(""))) ?? ""))
            return "DOGALGAZ";
        return "MEKANIK";
    }

    private static (JsonObject, double) KilifSec(DzModel M, JsonObject e, JsonObject ay)
    {
        double y = DzPy.T(DzPy.G(e, "yalitim")) ? DzPy.D(e["yalitim"]) : 0.0;
        // Example: cap 50, yalitim 10, kilifBoslukMm 5 gives 50 + 20 + 10 = 80.
        double gerek = DzPy.D(e["kesit"]["cap"]) + 2 * y + 2 * DzPy.D(ay["kilifBoslukMm"]);
        // The smallest fitting inner diameter wins, and names break ties through DzPy.Sira. With
        // no fit, kil is null and the caller reports gerek.
        List<JsonObject> uyg = DzPy.Ad(DzPy.G(M.Kok, "kilifTipleri")).Select(k => DzPy.O(k))
            .Where(k => DzPy.D(k["icCap"]) >= gerek - 1e-9).OrderBy(k => DzPy.D(k["icCap"])).ThenBy(k => DzPy.Sz(k["ad"]), DzPy.Sira).ToList();
        JsonObject? kil = uyg.Count > 0 ? uyg[0] : null;
        return (kil, gerek);
    }

    public static JsonObject BoslukBoyut(DzModel M, JsonObject e, JsonObject h, Analiz an, JsonObject ay)
    {
        Duzlem dz = an.D;
        // TAVAN hosts take asmaTavanPayiMm, all others gecisPayiMm. pk keeps the raw node so the
        // output echoes it unchanged.
        double pay = dz.Tur == "TAVAN" ? DzPy.D(ay["asmaTavanPayiMm"]) : DzPy.D(ay["gecisPayiMm"]);
        JsonNode pk = DzPy.K(dz.Tur == "TAVAN" ? ay["asmaTavanPayiMm"] : ay["gecisPayiMm"]);
        double adim = DzPy.D(ay["yuvarlamaAdimiMm"]);
        double[] iz = an.Iz;
        double gU = iz[2] - iz[0], gV = iz[3] - iz[1];
        double ou = (iz[0] + iz[2]) / 2, ov = (iz[1] + iz[3]) / 2;
        bool dairEksen = DzPy.S(e["kesit"]["bicim"]) == "DAIRE";
        bool dik = an.Aci.Value <= DzPy.D(ay["dikAciEsigiDerece"]);
        JsonNode aileler = DzPy.Or(DzPy.G(M.Kok, "boslukAileleri"), new JsonObject());
        double tN = dz.T;
        string tur; double derinlikPy;
        // A full crossing is a through hole at the host thickness. A partial one is a niche unless
        // its stepped depth reaches the thickness.
        if (an.Durum == "TAM") { tur = "DELIK"; derinlikPy = tN; }
        else
        {
            double derinlik = AdimYukari(an.IcDerinlik + pay, adim);
            if (derinlik >= tN) { tur = "DELIK"; derinlikPy = tN; }
            else { tur = "NIS"; derinlikPy = derinlik; }
        }
        JsonObject bos = new JsonObject { ["tur"] = tur, ["derinlik"] = DzPy.Y1(derinlikPy), ["pay"] = pk, ["kilif"] = null, ["kilifNeden"] = null, ["rapor"] = null };
        double? kilDis = null;
        // A sleeve is only considered for circular sections in a non-TAVAN through hole, and only
        // with kilif enabled. An angle above dikAciEsigiDerece gives a reason instead of a sleeve.
        if (DzPy.T(DzPy.G(ay, "kilif")) && dairEksen && dz.Tur != "TAVAN" && tur == "DELIK")
        {
            if (!dik) bos["kilifNeden"] = "eğik geçişte kılıf önerilmez (açı " + DzPy.TrSayi(an.Aci.Value) + "° > " + DzPy.TrSayi(ay["dikAciEsigiDerece"]) + "°)";
            else
            {
                var res = KilifSec(M, e, ay);
                var kil = res.Item1; double gerek = res.Item2;
                if (kil != null)
                {
                    // The sleeve's outer size plus kilifPayiMm on both sides. It later replaces
                    // the footprint-based diameter.
                    kilDis = AdimYukari(DzPy.D(kil["disCap"]) + 2 * DzPy.D(ay["kilifPayiMm"]), adim);
                    // Sleeve length is the host thickness, plus kilifTasmaDosemeMm on DOSEME
                    // hosts.
                    bos["kilif"] = new JsonObject { ["tip"] = DzPy.K(kil["ad"]), ["icCap"] = DzPy.K(kil["icCap"]), ["disCap"] = DzPy.K(kil["disCap"]), ["boy"] = DzPy.Y1(tN + (dz.Tur == "DOSEME" ? DzPy.D(ay["kilifTasmaDosemeMm"]) : 0.0)) };
                }
                else bos["kilifNeden"] = "uygun kılıf tipi yok (gereken iç çap ≥ " + DzPy.TrSayi(gerek) + " mm)";
            }
        }
        // A round hole needs a circular, near-perpendicular through hole. On hosts other than
        // DOSEME or TAVAN it also needs a YUVARLAK family in boslukAileleri.
        bool yuv = dairEksen && dik && tur == "DELIK" && ((dz.Tur == "DOSEME" || dz.Tur == "TAVAN") || DzPy.T(DzPy.G(aileler, "YUVARLAK")));
        if (tur == "NIS" && !DzPy.T(DzPy.G(aileler, "NIS"))) bos["rapor"] = "kör boşluk (niş) için boşluk ailesi yüklü değil";
        if (yuv)
        {
            // A nonzero sleeve size wins. Otherwise the diameter comes from the larger footprint
            // side plus pay on both sides, stepped with AdimYukari.
            double cap = kilDis is double kd && kd != 0.0 ? kd : AdimYukari(PyMax(gU, gV) + 2 * pay, adim);
            bos["bicim"] = "YUVARLAK"; bos["cap"] = DzPy.Y1(cap);
            bos["daire"] = DzPy.Dizi(DzPy.Y1(ou), DzPy.Y1(ov), DzPy.Y1(cap / 2));
            bos["duzlemKutu"] = DzPy.Dizi(DzPy.Y1(ou - cap / 2), DzPy.Y1(ov - cap / 2), DzPy.Y1(ou + cap / 2), DzPy.Y1(ov + cap / 2));
        }
        else
        {
            // Each side gets pay on both sides and is centred on the footprint centre, so the box
            // can grow past the footprint.
            double bu = AdimYukari(gU + 2 * pay, adim), bv = AdimYukari(gV + 2 * pay, adim);
            bos["bicim"] = "DIKDORTGEN"; bos["genislik"] = DzPy.Y1(bu); bos["yukseklik"] = DzPy.Y1(bv); bos["daire"] = null;
            bos["duzlemKutu"] = DzPy.Dizi(DzPy.Y1(ou - bu / 2), DzPy.Y1(ov - bv / 2), DzPy.Y1(ou + bu / 2), DzPy.Y1(ov + bv / 2));
        }
        YontemProfil(dz, bos);
        return bos;
    }

    /// <summary>
    /// Expects r to hold duzlemKutu, tur and bicim, and daire when bicim is YUVARLAK.
    /// </summary>
    public static void YontemProfil(Duzlem Dz, JsonObject r)
    {
        double[] kutu = DzPy.Vek(r["duzlemKutu"]);
        // Niches and round wall openings need the family-based void cut, and every other case uses
        // one of the two NewOpening forms.
        bool aileGerekli = DzPy.S(r["tur"]) == "NIS" || (Dz.Tur == "DUVAR" && DzPy.S(r["bicim"]) == "YUVARLAK");
        r["yontem"] = aileGerekli ? "AILE+AddInstanceVoidCut" : (Dz.Tur == "DUVAR" ? "NewOpening(Wall,XYZ,XYZ)" : "NewOpening(Element,CurveArray,bool)");
        r["parametrik"] = aileGerekli;
        // BoslukKutu3b treats w = ±T/2 as the slab faces. Non-wall profiles therefore sit on the
        // +T/2 face, and wall profiles stay at w = 0.
        double derinlik = Dz.Tur != "DUVAR" ? Dz.T / 2.0 : 0.0;
        // Round profiles map only the centre to 3D and copy the radius. Wall rectangles give two
        // opposite corners, and other hosts get four corners in order around the box.
        if (DzPy.S(r["bicim"]) == "YUVARLAK")
        {
            double[] dr = DzPy.Vek(r["daire"]);
            double[] mer = Duzlemden(Dz, dr[0], dr[1], derinlik);
            r["profil"] = new JsonObject { ["merkez"] = DzPy.Dizi(mer.Select(DzPy.Y1)), ["yaricap"] = DzPy.K(r["daire"][2]) };
        }
        else if (Dz.Tur == "DUVAR")
            r["profil"] = new JsonObject { ["kose1"] = DzPy.Dizi(Duzlemden(Dz, kutu[0], kutu[1], 0).Select(DzPy.Y1)), ["kose2"] = DzPy.Dizi(Duzlemden(Dz, kutu[2], kutu[3], 0).Select(DzPy.Y1)) };
        else
            r["profil"] = new JsonObject { ["koseler"] = DzPy.Dizi((new (double, double)[] { (kutu[0], kutu[1]), (kutu[2], kutu[1]), (kutu[2], kutu[3]), (kutu[0], kutu[3]) }).Select(p => (JsonNode)DzPy.Dizi(Duzlemden(Dz, p.Item1, p.Item2, derinlik).Select(DzPy.Y1)))) };
    }

    /// <summary>
    /// On each axis the gap is the positive separation or 0, and the two gaps combine by Hypot.
    /// Example: [0,0,10,10] against [13,14,20,20] gives gaps 3 and 4, so 5. Overlapping boxes give
    /// 0.
    /// </summary>
    private static double KutuAraligi(double[] a, double[] b) => Hypot(PyMax(PyMax(0.0, a[0] - b[2]), b[0] - a[2]), PyMax(PyMax(0.0, a[1] - b[3]), b[1] - a[3]));
    private static double[] Buyut(double[] k, double p) => new double[] { k[0] - p, k[1] - p, k[2] + p, k[3] + p };

    private static (List<List<int>>, List<(int, int)>) GecisBirlestir(List<Oge> ogeler, JsonObject ay)
    {
        // Ata is the parent array, and each item starts as its own root.
        var birlesim = new BirlesimBul { Ata = Enumerable.Range(0, ogeler.Count).ToArray() };
        List<(int, int)> uyar = new List<(int, int)>();
        double aralik = DzPy.D(ay["birlesmeAraligiMm"]);
        int ogeSayisi = ogeler.Count;
        for (int i = 0; i < ogeSayisi; i++)
            for (int j = i + 1; j < ogeSayisi; j++)
            {
                Oge ei = ogeler[i], ej = ogeler[j];
                if (ei.Host != ej.Host) continue;
                if (!ei.Birlesebilir || !ej.Birlesebilir) continue;
                // Distance is measured between the padded boxes, against birlesmeAraligiMm.
                if (KutuAraligi(ei.Payli, ej.Payli) > aralik + 1e-9) continue;
                // On DOSEME hosts, pairs from different installation groups are not merged and are
                // returned as warning pairs. Otherwise j's root is attached under i's root.
                if (ei.HostTur == "DOSEME" && ei.Grup != ej.Grup) uyar.Add((i, j));
                else { int rk = birlesim.KokBul(j); birlesim.Ata[rk] = birlesim.KokBul(i); }
            }
        List<int> kokler = new List<int>();
        birlesim.Gruplar = new Dictionary<int, List<int>>();
        // Gruplar is filled for every index before GrupUyeleri is applied. kokler keeps the roots
        // in first-seen order.
        for (int idx = 0; idx < ogeSayisi; idx++) { int rk = birlesim.KokBul(idx); List<int> liste; if (!birlesim.Gruplar.TryGetValue(rk, out liste)) { liste = new List<int>(); birlesim.Gruplar[rk] = liste; kokler.Add(rk); } liste.Add(idx); }
        // Groups are ordered by their first listed member.
        var grupDizisi = kokler.Select(birlesim.GrupUyeleri).OrderBy((List<int> l) => l[0]).ToList();
        return (grupDizisi, uyar);
    }

    private static JsonObject BirlesikBoyut(Duzlem Dz, List<double[]> payli, JsonObject ay)
    {
        double adim = DzPy.D(ay["yuvarlamaAdimiMm"]);
        // The union box of all padded boxes. An empty list makes Aggregate throw.
        var mn = new double[] { payli.Select(x => x[0]).Aggregate(PyMin), payli.Select(x => x[1]).Aggregate(PyMin), payli.Select(x => x[2]).Aggregate(PyMax), payli.Select(x => x[3]).Aggregate(PyMax) };
        double bu = AdimYukari(mn[2] - mn[0], adim), bv = AdimYukari(mn[3] - mn[1], adim);
        double ou = (mn[0] + mn[2]) / 2, ov = (mn[1] + mn[3]) / 2;
        // A merged opening is always a rectangular through hole at full thickness, with no sleeve.
        JsonObject bos = new JsonObject { ["bicim"] = "DIKDORTGEN", ["tur"] = "DELIK", ["genislik"] = DzPy.Y1(bu), ["yukseklik"] = DzPy.Y1(bv), ["derinlik"] = DzPy.Y1(Dz.T), ["daire"] = null, ["duzlemKutu"] = DzPy.Dizi(DzPy.Y1(ou - bu / 2), DzPy.Y1(ov - bv / 2), DzPy.Y1(ou + bu / 2), DzPy.Y1(ov + bv / 2)), ["kilif"] = null, ["kilifNeden"] = null, ["rapor"] = null };
        YontemProfil(Dz, bos);
        return bos;
    }

    private static double[] BoslukKutu3b(Duzlem Dz, double[] k)
    {
        List<double[]> pts = new List<double[]>();
        // The eight corners of the plane box between the two faces at ±T/2.
        foreach (double u in new double[] { k[0], k[2] })
            foreach (double v in new double[] { k[1], k[3] })
                foreach (double w in new double[] { -Dz.T / 2, Dz.T / 2 })
                    pts.Add(Duzlemden(Dz, u, v, w));
        // Returns [minX, minY, minZ, maxX, maxY, maxZ].
        return Enumerable.Range(0, 3).Select(i => pts.Select(p => p[i]).Aggregate(PyMin)).Concat(Enumerable.Range(0, 3).Select(i => pts.Select(p => p[i]).Aggregate(PyMax))).ToArray();
    }

    private static (bool, double) KutuMesafe(double[] a, double[] b)
    {
        // Overlap per axis, negative when the boxes are apart. Example: x-ranges 0..10 and 12..20
        // give -2.
        double[] o = Enumerable.Range(0, 3).Select(i => PyMin(a[i + 3], b[i + 3]) - PyMax(a[i], b[i])).ToArray();
        // Boxes that only touch, with overlap 0 on some axis, count as not intersecting, at
        // distance 0.
        if (o.All(x => x > 1e-9)) return (true, 0.0);
        double magt = 0;
        // Only negative overlaps add to the distance, which is the straight-line gap between the
        // boxes.
        foreach (double oo in o) { double d = PyMax(0.0, -oo); magt += d * d; }
        return (false, Math.Sqrt(magt));
    }
}
