/*
 * Checks a JSON drawing input and works out the outer-shell geometry used for dimensioning.
 * KuralSec picks a Kural from the stage name, or from the scale when no stage is given.
 * GirdiDenetle walks each input list and returns sorted, de-duplicated error codes. DisKabuk joins
 * outer walls into closed loops through shared end nodes, sorts the loops into blocks and holes,
 * checks each wall's normal against its loop's winding, and builds edges with DonguKenarlari.
 * Findings go into the OlcuBulgular that the caller passes in.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;

namespace Renretec.Core.Olculendirme;

/// <summary>
/// Dış kabuk komşuluk ağı; iç cephe yüz izleri (DSGYYA 6.2.1).
/// </summary>
public static partial class OlcuPlan
{
    // ---------- Python semantiği ----------

    private static bool Skaler(JsonNode? n)
        => n is not JsonArray && n is not JsonObject;

    /// <summary>
    /// Scalar ids pass through unchanged; arrays and objects become "-" so the error code still
    /// carries printable text.
    /// </summary>
    private static JsonNode KimlikMetni(JsonNode? i)
        => Skaler(i) ? i! : JsonValue.Create("-")!;

    /// <summary>
    /// K and G share axis "X" and differ only in the sign of the third element, and D and B do the
    /// same on "Y"; any other letter throws KeyNotFoundException.
    /// </summary>
    private static (int TN, int TS, int TD, string Eks) Taraf(string s) => s switch
    {
        "K" => (0, 1, 1, "X"),
        "G" => (0, 1, -1, "X"),
        "D" => (1, 0, 1, "Y"),
        "B" => (1, 0, -1, "Y"),
        _ => throw new KeyNotFoundException(s),
    };

    /// <summary>
    /// The invariant culture keeps codes such as BLOK_SAYISI independent of the current locale.
    /// </summary>
    private static string I(long x) => x.ToString(CultureInfo.InvariantCulture);

    // ---------- olcu_degerlendirme.kural_sec ----------

    private static Kural Tablo(string evre) => evre switch
    {
        "uygulama" => new Kural(new List<int> { 1, 2, 3, 4 }, "tam", true, "tam", evre),
        "kesin" => new Kural(new List<int> { 1, 2, 3, 4 }, "tam", false, "tam", evre),
        "on" => new Kural(new List<int> { 1, 2, 3 }, "tek", false, "ana", evre),
        "blok" => new Kural(new List<int> { 1 }, "yok", false, "yok", evre),
        "fikir" => new Kural(new List<int>(), "yok", false, "yok", evre),
        _ => throw new KeyNotFoundException(evre),
    };

    public static Kural KuralSec(JsonObject gor, OlcuBulgular bul)
    {
        var olcek = gor["olcek"];
        double p = OlcuPy.F(olcek);
        var evre = OlcuPy.Al(gor, "evre");
        string e;
        // With no usable evre, the scale decides the stage: 40 gives "uygulama", 75 gives "kesin",
        // 150 gives "on" and 500 gives "blok".
        if (!OlcuPy.Dogru(evre))
            e = p <= 50 ? "uygulama" : p <= 100 ? "kesin" : p <= 200 ? "on" : "blok";
        else
        {
            // A non-string evre throws here, and an unknown string throws later in Tablo.
            e = OlcuPy.Dize(evre) ?? throw new KeyNotFoundException(OlcuPy.PyStr(evre));
            int[]? esik = e switch { "uygulama" or "kesin" => new[] { 50, 100 }, "on" => new[] { 50, 100, 200 }, _ => null };
            // A scale that is not one of the stage's expected values is reported with its integer
            // part; for example, evre "on" at scale 75.5 gives OLCEK_EVRE "on-75". "blok" and
            // "fikir" have no expected scales, so they are never flagged.
            if (esik != null && !esik.Any(x => x == p))
                bul.Ekle("OLCEK_EVRE",
                    $"{e}-{new BigInteger(Math.Truncate(p)).ToString(CultureInfo.InvariantCulture)}");
        }
        // "fikir" is reported, and Tablo gives it an empty list.
        if (e == "fikir") bul.Ekle("FIKIR_EVRESI", "-");
        return Tablo(e);
    }

    // ---------- girdi.dogrula_taslak → girdi.denetle ----------

    private static IEnumerable<JsonObject> Liste(JsonObject g, string ad)
        => (OlcuPy.Al(g, ad) as JsonArray)?.Select(x => (JsonObject)x!) ?? Enumerable.Empty<JsonObject>();

    public static List<string> GirdiDenetle(JsonObject g)
    {
        var h = new List<string>();
        // A missing gorunus becomes an empty object, so the checks below report OLCEK_GECERSIZ
        // instead of failing.
        var gor = OlcuPy.Dogru(OlcuPy.Al(g, "gorunus")) ? (JsonObject)g["gorunus"]! : new JsonObject();
        var olcek = OlcuPy.Al(gor, "olcek");
        if (!OlcuPy.IntMi(olcek) || OlcuPy.F(olcek) <= 0) h.Add("OLCEK_GECERSIZ:-");
        // A missing tur counts as "plan".
        var gorunusTuru = OlcuPy.Dize(OlcuPy.Var(gor, "tur") ? gor["tur"] : JsonValue.Create("plan"));
        if (gorunusTuru is not ("plan" or "kesit" or "gorunus"))
            h.Add("GORUNUS_TURU_GECERSIZ:-");
        var ev = OlcuPy.Al(gor, "evre");
        if (ev != null && OlcuPy.Dize(ev) is not ("uygulama" or "kesin" or "on" or "blok" or "fikir"))
            h.Add("EVRE_GECERSIZ:-");

        // kimlik (ID, ':' yok)
        var gorulen = new HashSet<string>(StringComparer.Ordinal);
        // Ids must be unique across all six lists together, so a wall and a column both named "K1"
        // give KIMLIK_TEKRAR:K1.
        foreach (var ad in new[] { "duvarlar", "akslar", "acikliklar", "kolonlar", "odalar", "merdivenler" })
        foreach (var o in Liste(g, ad))
        {
            var kn = OlcuPy.Al(o, "id");
            var s = OlcuPy.Dize(kn);
            // The ':' is rejected because face labels built in DuvarYuzleri join the id and the
            // face with ':'.
            if (s == null || s.Length == 0 || s.Contains(':'))
                h.Add($"KIMLIK_GECERSIZ:{OlcuPy.PyStr(KimlikMetni(kn))}");
            else
            {
                if (gorulen.Contains(s)) h.Add($"KIMLIK_TEKRAR:{s}");
                gorulen.Add(s);
            }
        }

        // duvarlar
        var duvarIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var w in Liste(g, "duvarlar"))
        {
            var kid = KimlikMetni(OlcuPy.Al(w, "id"));
            // The id is recorded before the geometry checks, so an opening on a rejected wall
            // still finds its wall.
            duvarIds.Add(Sorgu.BuyukModel.BmJson.PyAnahtar(kid));
            var kal = OlcuPy.Al(w, "kalinlik");
            bool perde = OlcuPy.DizeEsit(OlcuPy.Al(w, "tur"), "perde");
            // A perde wall may have zero thickness; every other wall needs a positive thickness.
            if (!OlcuPy.NoktaMi(OlcuPy.Al(w, "a")) || !OlcuPy.NoktaMi(OlcuPy.Al(w, "b"))
                || !OlcuPy.SayiMi(kal) || !(perde ? OlcuPy.F(kal) >= 0 : OlcuPy.F(kal) > 0))
            { h.Add($"DUVAR_GECERSIZ:{OlcuPy.PyStr(kid)}"); continue; }

            var a = OlcuPy.Nokta(w["a"]);
            var b = OlcuPy.Nokta(w["b"]);
            var dd = new N2(b.X - a.X, b.Y - a.Y);
            // Walls of length 1.0 or less are rejected, e.g. a=(0,0), b=(0.6,0.8).
            if (OlcuPy.Hypot(dd.X, dd.Y) <= 1.0)
            { h.Add($"DUVAR_GECERSIZ:{OlcuPy.PyStr(kid)}"); continue; }

            if (OlcuPy.Dogru(OlcuPy.Al(w, "egri")) && OlcuPy.Al(w, "yayOrta") != null)
            {
                var yo = OlcuPy.Al(w, "yayOrta");
                // A curved wall fails when OlcuGeo.CemberMerkez returns null for its two ends and
                // yayOrta.
                if (!OlcuPy.NoktaMi(yo) || OlcuGeo.CemberMerkez(a, b, OlcuPy.Nokta(yo)) == null)
                { h.Add($"DUVAR_GECERSIZ:{OlcuPy.PyStr(kid)}"); continue; }
            }
            var diy = OlcuPy.Al(w, "disYon");
            // disYon is required only when dis is set, but when it is present it is checked either
            // way.
            if (OlcuPy.Dogru(OlcuPy.Al(w, "dis")) && diy == null) h.Add($"DIS_YON_YOK:{OlcuPy.PyStr(kid)}");
            else if (diy != null)
            {
                if (!OlcuPy.NoktaMi(diy) || OlcuPy.Hypot(OlcuPy.F(diy[0]), OlcuPy.F(diy[1])) == 0)
                { h.Add($"DIS_YON_GECERSIZ:{OlcuPy.PyStr(kid)}"); continue; }
                var du = OlcuGeo.Birim(dd);
                var dy = OlcuGeo.Birim(OlcuPy.Nokta(diy));
                // disYon must be perpendicular to the wall: for a wall along X, (0,1) gives a dot
                // product of 0 and passes, while (1,1) gives about 0.707 and fails.
                if (Math.Abs(du.X * dy.X + du.Y * dy.Y) > 1e-3)
                    h.Add($"DIS_YON_GECERSIZ:{OlcuPy.PyStr(kid)}");
            }
        }

        foreach (var ax in Liste(g, "acikliklar"))
        {
            // The reference is matched through the same PyAnahtar key that filled duvarIds.
            if (!Skaler(OlcuPy.Al(ax, "duvar")) || !duvarIds.Contains(Sorgu.BuyukModel.BmJson.PyAnahtar(OlcuPy.Al(ax, "duvar"))))
                h.Add($"ACIKLIK_DUVAR_YOK:{OlcuPy.PyStr(OlcuPy.Al(ax, "id"))}");
            else if (!OlcuPy.NoktaMi(OlcuPy.Al(ax, "merkez")) || !OlcuPy.SayiMi(OlcuPy.Al(ax, "genislik"))
                     || !(OlcuPy.F(ax["genislik"]) > 0))
                h.Add($"ACIKLIK_GECERSIZ:{OlcuPy.PyStr(OlcuPy.Al(ax, "id"))}");
        }

        foreach (var ak in Liste(g, "akslar"))
            if (!OlcuPy.NoktaMi(OlcuPy.Al(ak, "a")) || !OlcuPy.NoktaMi(OlcuPy.Al(ak, "b")))
                h.Add($"AKS_GECERSIZ:{OlcuPy.PyStr(OlcuPy.Al(ak, "id"))}");

        foreach (var o in Liste(g, "odalar"))
        {
            var tur = OlcuPy.Al(o, "tur");
            // A missing tur is allowed.
            if (tur != null && OlcuPy.Dize(tur) is not ("normal" or "merdiven" or "saft" or "asansor"))
                h.Add($"ODA_TURU_GECERSIZ:{OlcuPy.PyStr(OlcuPy.Al(o, "id"))}");
        }

        foreach (var m in Liste(g, "merdivenler"))
        {
            var kollar = OlcuPy.Al(m, "kollar") as JsonArray;
            // At least one flight is needed, and each flight needs a positive genislik and a
            // length above 1.0.
            bool kolOk = kollar != null && kollar.Count > 0 && kollar.All(k =>
            {
                var ko = k as JsonObject;
                return ko != null && OlcuPy.NoktaMi(OlcuPy.Al(ko, "a")) && OlcuPy.NoktaMi(OlcuPy.Al(ko, "b"))
                    && OlcuPy.SayiMi(OlcuPy.Al(ko, "genislik")) && OlcuPy.F(ko["genislik"]) > 0
                    && OlcuPy.Hypot(OlcuPy.F(ko["b"]![0]) - OlcuPy.F(ko["a"]![0]),
                                    OlcuPy.F(ko["b"]![1]) - OlcuPy.F(ko["a"]![1])) > 1.0;
            });
            var bas = OlcuPy.Al(m, "basamak");
            var rh = OlcuPy.Al(m, "riht");
            // basamak must pass IntMi, fail BoolMu and be positive; riht must be a positive
            // number.
            if (!kolOk || !OlcuPy.IntMi(bas) || OlcuPy.BoolMu(bas) || OlcuPy.F(bas) <= 0
                || !OlcuPy.SayiMi(rh) || OlcuPy.F(rh) <= 0)
                h.Add($"MERDIVEN_GECERSIZ:{OlcuPy.PyStr(OlcuPy.Al(m, "id"))}");
        }

        // Distinct merges repeats, e.g. two invalid walls sharing an id leave a single
        // DUVAR_GECERSIZ entry.
        return OlcuPy.Sirali(h.Distinct(StringComparer.Ordinal), OlcuPy.SK);
    }

    // ---------- yuz / ofset ----------

    private static (double Ofset, string Taraf) YuzOfset(Duvar w, string taraf, string mod,
        OlcuBulgular bul)
    {
        // Perde walls are measured on their axis.
        if (w.Perde) return (0.0, "eksen");
        if (mod == "cekirdek" && w.KatmanVar)
        {
            var k = w.Katmanlar.Select(x => (JsonObject)x!).ToList();
            // The layer thicknesses must add up to T within 1.0, and one layer must be marked
            // cekirdek; otherwise KATMAN_TOPLAM is reported and half the thickness is used.
            if (Math.Abs(OlcuPy.Topla(k.Select(x => OlcuPy.F(x["kalinlik"]))) - w.T) > 1.0
                || !k.Any(x => OlcuPy.Dogru(OlcuPy.Al(x, "cekirdek"))))
            { bul.Ekle("KATMAN_TOPLAM", w.Id); return (w.T / 2, taraf); }
            double alt = 0;
            // Layers are counted in list order from "dis" and in reverse order from any other
            // side, up to the core. For example, T=300 with layers 50, 200 (core) and 50 gives
            // alt=50, offset 100 and side "dis-c".
            foreach (var x in taraf == "dis" ? k : k.AsEnumerable().Reverse())
            {
                if (OlcuPy.Dogru(OlcuPy.Al(x, "cekirdek"))) break;
                alt += OlcuPy.F(x["kalinlik"]);
            }
            return (w.T / 2 - alt, $"{taraf}-c");
        }
        return (w.T / 2, taraf);
    }

    private static List<(double Ofset, string Kisim)> DuvarYuzleri(Duvar w)
    {
        double e = w.EksenKoord();
        if (w.Perde) return new() { (e, $"{w.Id}:eksen") };
        // Only the sign of the normal's component is used, and zero counts as -1.
        double izd = w.Yon == "Y" ? w.N.Y : w.N.X;
        izd = izd > 0 ? 1 : -1;
        // For example, axis 1000, T=200 and sign +1 give faces 1100 ":dis" and 900 ":ic".
        return new()
        {
            (e + izd * w.T / 2, $"{w.Id}:dis"),
            (e - izd * w.T / 2, $"{w.Id}:ic"),
        };
    }

    // ---------- 6.2.1 ----------

    private static DisKabukSonuc DisKabuk(List<Duvar> duvarlar, OlcuAyar ay, OlcuBulgular bul)
    {
        double tol = ay.Tol;
        var dis = OlcuPy.Sirali(duvarlar.Where(w => w.Dis), (a, b) => OlcuPy.SK(a.Id, b.Id));
        // With no outer walls there are no edges and no errors.
        if (dis.Count == 0) return new(null, null, new());

        var dugum = new List<Dugum>();
        // Points within tol on both axes share a node; the scan is linear, so the first matching
        // node wins.
        Dugum Bul(N2 pt)
        {
            foreach (var d in dugum)
                if (Math.Abs(d.P.X - pt.X) <= tol && Math.Abs(d.P.Y - pt.Y) <= tol) return d;
            var n = new Dugum { P = pt };
            dugum.Add(n);
            return n;
        }
        foreach (var w in dis)
        {
            Bul(w.A).L.Add((w, 'a'));
            Bul(w.B).L.Add((w, 'b'));
        }
        // Every node must join exactly two wall ends. A dangling end (1) or a junction of three
        // walls aborts the whole shell after each open node is reported.
        var acik = dugum.Where(d => d.L.Count != 2).ToList();
        if (acik.Count > 0)
        {
            foreach (var d in acik)
                bul.Ekle("DIS_KABUK_ACIK", $"{OlcuPy.FmtSayi(d.P.X)};{OlcuPy.FmtSayi(d.P.Y)}");
            return new(null, null, new());
        }

        var gruplar = new List<List<(Duvar W, N2 A, N2 B)>>();
        var izlendi = new HashSet<string>(StringComparer.Ordinal);
        // Loops start from each unvisited wall in Id order. Walking leaves through the node's
        // other wall, and a wall entered at its b end is flipped so that each (A,B) pair follows
        // the direction of travel.
        foreach (var baslangic in dis)
        {
            if (izlendi.Contains(baslangic.Id)) continue;
            var dong = new List<(Duvar W, N2 A, N2 B)>();
            var yt = baslangic; var sb = baslangic.A; var no = baslangic.B;
            while (true)
            {
                dong.Add((yt, sb, no));
                izlendi.Add(yt.Id);
                var sir = Bul(no).L.Where(x => x.Item1.Id != yt.Id).ToList();
                if (sir.Count == 0) break;
                var (hw, huc) = sir[0];
                if (hw.Id == baslangic.Id) break;
                if (izlendi.Contains(hw.Id)) break;
                (sb, no) = huc == 'a' ? (hw.A, hw.B) : (hw.B, hw.A);
                yt = hw;
            }
            gruplar.Add(dong);
        }
        // With several loops and cokBlok set to "atla", the shell is skipped.
        if (gruplar.Count > 1 && ay.Esit("cokBlok", "atla"))
        {
            bul.Ekle("COK_BLOK", "-");
            return new(null, null, new());
        }

        var kapalilar = gruplar.Select(s => s.Select(x => x.A).ToList()).ToList();
        var deligi = new List<bool>();
        for (int k = 0; k < gruplar.Count; k++)
        {
            // The midpoint of a loop's first edge is tested against the other loops. An odd count
            // makes it a hole: a courtyard inside one block gives 1, and an island inside that
            // courtyard gives 2, so it is a block.
            var (_, a, b) = gruplar[k][0];
            var orta = new N2((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            int n = 0;
            for (int j = 0; j < gruplar.Count; j++)
                if (j != k && OlcuGeo.IcindeMi(orta, kapalilar[j])) n++;
            deligi.Add(n % 2 == 1);
        }
        var hatalar = new List<string>();
        var donguBilgileri = new List<(List<(Duvar W, N2 A, N2 B)> D, bool SaatTersi, double IcBeklenen)>();
        for (int k = 0; k < gruplar.Count; k++)
        {
            var dongu = gruplar[k];
            double alan = 0;
            // This is the shoelace sum; a positive value means counterclockwise with Y pointing
            // up.
            foreach (var (_, p, q) in dongu) alan += p.X * q.Y - q.X * p.Y;
            bool saatTersi = alan > 0;
            double ic = deligi[k] ? -1 : 1;
            foreach (var (w, p, q) in dongu)
            {
                var kenarYonu = OlcuGeo.Birim(new N2(q.X - p.X, q.Y - p.Y));
                // The expected outward normal is the right-hand normal for a counterclockwise loop
                // and the left-hand one for a clockwise loop, reversed for holes. For the square
                // (0,0),(10,0),(10,10),(0,10), the first edge expects (0,-1).
                var beklenen = saatTersi ? new N2(kenarYonu.Y, -kenarYonu.X) : new N2(-kenarYonu.Y, kenarYonu.X);
                beklenen = new N2(beklenen.X * ic, beklenen.Y * ic);
                // A dot product below 0.99 allows roughly 8 degrees of deviation.
                if (beklenen.X * w.N.X + beklenen.Y * w.N.Y < 0.99)
                    hatalar.Add($"DIS_YON_TUTARSIZ:{w.Id}");
            }
            donguBilgileri.Add((dongu, saatTersi, ic));
        }
        // A mismatch returns only the sorted errors, in the second slot.
        if (hatalar.Count > 0)
            return new(null, OlcuPy.Sirali(hatalar, OlcuPy.SK), new());

        var kenarlar = new List<Kenar>();
        var deliklerK = new List<List<Kenar>>();
        int blok = 0;
        for (int k = 0; k < donguBilgileri.Count; k++)
        {
            var (d, saatTersi, ic) = donguBilgileri[k];
            // Block edges get Blok numbers from 1 in loop order; hole edges are kept apart and are
            // not numbered.
            var kk = DonguKenarlari(d, saatTersi, ic, ay, bul);
            if (deligi[k]) deliklerK.Add(kk);
            else { blok++; foreach (var x in kk) x.Blok = blok; kenarlar.AddRange(kk); }
        }
        if (blok > 1) bul.Ekle("BLOK_SAYISI", I(blok));
        return new(kenarlar, null, deliklerK);
    }
}
