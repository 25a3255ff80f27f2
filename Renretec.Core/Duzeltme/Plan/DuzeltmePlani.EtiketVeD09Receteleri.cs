/* Düzeltme planı besteleme — saf (Duzeltme_Plani.py)
 * D-03 etiket-bul+kutu-kopyala+konum-kopyala,
 * D-09 tasi+bosluk-ac,
 * D-14'ün eleme filtreleri. Yerleşim denetimleri projeksiyon tabanlı.
 */
using System.Text.Json.Nodes;
using static Renretec.Core.Duzeltme.Plan.DzPy;

namespace Renretec.Core.Duzeltme.Plan;

public sealed partial class DuzeltmePlani
{
    /* ---------- D-03: Etiket ekle ---------- */
    /**
     * Hedef görünüşler: paftada olan planlı görünüşler; yoksa kategorinin
     * etiketlendiği planlı görünüşler. Her görünüşte kutunun dört yanı
     * (tepe, sağ, alt, sol) önce lidersiz, sonra uzakta liderli denenir;
     * ilk çakışmasız yer alınır.
     */
    public static List<JsonObject> ReceteEtiket(DzModel M, JsonObject b, JsonObject ayar, Ayrilan ayrilan)
    {
        // Defaults are merged with the caller's ayar; C supplies etiketBoslukMm and etiketUzakMm
        // for the placement below.
        var C = DzSabit.Birlestir(ayar);
        string d = Sz(b["uid"]);
        var el = M.El(d);
        string kat = Sz(el["kategori"]);
        var et = G(Or(G(M.Kok, "etiketTipleri"), new JsonObject()), kat);
        // Without a label type for the element's category nothing can be placed, so the result is
        // a single report and no operation.
        if (!T(et))
            return new List<JsonObject>
            {
                Rapor(Dayanak.PROJEKSIYON, "Etiket ekle", $"kategori için yüklü etiket tipi yok (etiket ailesi yüklenmeli)"),
            };
        // Candidate views must have a type in PlanTurleri, no sablon flag, appear in the element's
        // own gorunusler list, and not hide the element's category.
        var plan = M.Dizi("gorunusler").Select(v => O(v)).Where(v =>
            S(G(v, "tur")) is { } ck && DzSabit.PlanTurleri.Contains(ck) && !T(G(v, "sablon")) &&
            Icinde(Sz(v["uid"]), el["gorunusler"]) &&
            !Icinde(kat, (JsonNode?)G(v, "gizliKategoriler") ?? new JsonArray())).ToList();
        // Views on a sheet take priority; views that already label this category are used only
        // when no candidate view is on a sheet.
        var hedef = plan.Where(v => T(G(v, "paftada"))).ToList();
        if (hedef.Count == 0)
            hedef = plan.Where(v => Icinde(kat, (JsonNode?)G(v, "etiketlenenKategoriler") ?? new JsonArray())).ToList();
        // Sorting by uid with the Sira comparer fixes the order of views, which decides the
        // numbering of gecici ids and which view reserves space first.
        hedef = hedef.OrderBy(v => Sz(v["uid"]), (System.Collections.Generic.IComparer<string>)Sira).ToList();
        // With no target view the candidate carries an empty operation list and a question for the
        // user instead of a placement.
        if (hedef.Count == 0)
            return new List<JsonObject>
            {
                Aday(Dayanak.PROJEKSIYON, "ONERILI", "Etiket ekle: görünüş?", new JsonArray(),
                    "paftada ya da kategorinin etiketlendiği plan görünüşü yok",
                    "Etiket hangi plan görünüşüne konsun?"),
            };
        // Kutu varsa o; yoksa konum.
        double[] kutu = T(el["kutu"]) ? Vek(el["kutu"])
            : T(el["konum"]) ? Vek(el["konum"]).Concat(Vek(el["konum"])).ToArray()
            : null;
        if (kutu == null)
            return new List<JsonObject>
            {
                Rapor(Dayanak.PROJEKSIYON, "Etiket ekle", "elemanın konumu ve kutusu yok"),
            };
        // When only konum exists, the box is that point repeated twice, [x,y,z,x,y,z], so indexes
        // 0, 1, 3 and 4 still give the x/y minimum and maximum and the label is placed around the
        // point itself.
        var konumArr = T(el["konum"]) ? A(el["konum"]) : null;
        // The anchor is the konum point when present, otherwise the box centre; for kutu
        // [0,0,0,4,2,3] with no konum the anchor is (2,1).
        double px = konumArr != null ? D(konumArr[0]) : (kutu[0] + kutu[3]) / 2,
            py = konumArr != null ? D(konumArr[1]) : (kutu[1] + kutu[4]) / 2;
        // Box layout is minimum x,y,z at indexes 0..2 and maximum at 3..5; only the x and y bounds
        // are used, so height is ignored.
        double kx1 = kutu[0], ky1 = kutu[1], kx2 = kutu[3], ky2 = kutu[4];
        var ops = new JsonArray(); var yerli = new List<string>(); var yer = new List<string>();
        foreach (var v in hedef)
        {
            // Label sizes are in millimetres on paper and are multiplied by the view scale, which
            // defaults to 100; a 10 mm wide label becomes 1000 model units at that scale.
            double olcek = v.ContainsKey("olcek") ? D(v["olcek"]) : 100.0;
            double genislik = D(et["genislikMm"]) * olcek, yukseklik = D(et["yukseklikMm"]) * olcek;
            double bosluk = D(C["etiketBoslukMm"]) * olcek;
            string ad = Sz(v["uid"]);
            // Obstacles are the view's note boxes plus label boxes already reserved in ayrilan for
            // this view, so labels placed by earlier calls are also avoided.
            var engeller = NotKutulari(M, ad).Concat(ayrilan.EtiketAl(ad)).ToList();
            (double[] Nokta, double[] Kutu2d, bool Lider)? y = null;
            // All four sides are tried at zero extra distance without a leader before any side is
            // tried further out with a leader.
            foreach (var (uzak0, lider) in new[] { (0.0, false), (D(C["etiketUzakMm"]) * olcek, true) })
            {
                foreach (var (ex, ey) in new[]
                {
                    (px, ky2 + bosluk + uzak0 + yukseklik / 2),     // tepe
                    (kx2 + bosluk + uzak0 + genislik / 2, py),      // sağ
                    (px, ky1 - bosluk - uzak0 - yukseklik / 2),     // alt
                    (kx1 - bosluk - uzak0 - genislik / 2, py),      // sol
                })
                {
                    // The candidate rectangle is centred on (ex,ey); for the top side with ky2=5,
                    // bosluk=200 and height 400 the centre y is 405, so the box spans 205..605 and
                    // its lower edge sits exactly bosluk above the element.
                    double[] k = { Y1(ex - genislik / 2), Y1(ey - yukseklik / 2), Y1(ex + genislik / 2), Y1(ey + yukseklik / 2) };
                    // Sides are tried in the order top, right, bottom, left, and the first one
                    // that overlaps no obstacle wins.
                    if (!engeller.Any(z => Kutu2dOrtusur(k, z)))
                    { y = (new[] { Y1(ex), Y1(ey) }, k, lider); break; }
                }
                if (y != null) break;
            }
            // A view with no free spot is remembered by name for the message and gets no
            // operation.
            if (y == null) { yer.Add(Sz(v["ad"])); continue; }
            // Reserving the chosen box in the shared ayrilan makes later calls for the same view
            // treat this label as an obstacle.
            ayrilan.EtiketAl(ad).Add(y.Value.Kutu2d);
            // gecici ids are numbered from the operations added so far, giving yeni:1, yeni:2 and
            // so on.
            ops.Add(new JsonObject
            {
                ["tur"] = "ETIKET_EKLE", ["gecici"] = "yeni:" + (ops.Count + 1), ["hedef"] = d, ["gorunus"] = ad,
                ["etiketTipi"] = K(et["tip"]), ["nokta"] = Dizi(y.Value.Nokta), ["lider"] = y.Value.Lider,
                ["kutu2d"] = Dizi(y.Value.Kutu2d),
            });
            yerli.Add(Sz(v["ad"]));
        }
        // Only when every target view failed is the result a report; otherwise partial failures
        // are listed in the candidate's rationale.
        if (ops.Count == 0)
            return new List<JsonObject>
            {
                Rapor(Dayanak.PROJEKSIYON, "Etiket ekle", $"çakışmasız etiket yeri bulunamadı: {string.Join(", ", yer)}"),
            };
        return new List<JsonObject>
        {
            Aday(Dayanak.PROJEKSIYON, "OTOMATIK", $"Etiket ekle: {string.Join(", ", yerli)}", ops,
                $"plan görünüşünde çakışmasız konum{(yer.Count > 0 ? $"; yer bulunamadı: {string.Join(", ", yer)}" : "")}"),
        };
    }

    /* ---------- D-09: doğası gereği giriyor mu + adaylar ---------- */
    public static (string Sinif, string Gerekce) D09Sinif(
        DzModel M, JsonObject e, string hostKat, double girme, JsonObject ay, double? kal)
    {
        // Tip, tipin ailesi ve Aile parametresi birlikte aranır.
        var aile = S(e["tip"]) is { } ti ? G(M.Nesne("tipler"), ti) : null;
        // The type, the type's family from the tipler table and the Aile parameter are joined into
        // one text so a single pattern match covers all three.
        var aileMetin = string.Join(" ",
            new[] { e["tip"], G(aile, "aile"), G(e["p"], "Aile") }.Where(T).Select(PyStr));
        // Checks run in a fixed order and the first match decides the class, so a name match wins
        // over the parameter, the category pair and the pass-through test.
        if (DzSabit.GomuluDesen.IsMatch(aileMetin))
            return ("DOGASI_GEREGI", "ad eşleşmesi");
        if (S(G(e["p"], "RC_Gomulu")) == "Evet")
            return ("DOGASI_GEREGI", "RC_Gomulu parametresi");
        if (hostKat != null && DzSabit.DogalGiris.Contains((Sz(e["kategori"]), hostKat)))
            return ("DOGASI_GEREGI", "kategori çifti");
        // The full pass-through test applies only when a host thickness is known and the
        // penetration reaches it.
        if (DzSabit.MepEgri.Contains(Sz(e["kategori"])) && kal is { } q && girme >= q)
            return ("DOGASI_GEREGI", "tesisat tam geçiş");
        // Otherwise the threshold decides: with yerlesimEsigiMm 50, a penetration of 30 is classed
        // as misplacement and 80 as uncertain.
        double esik = D(ay["yerlesimEsigiMm"]);
        return girme <= esik
            ? ("YANLIS_YERLESIM", $"girme {TrSayi(girme)} mm ≤ {TrSayi(esik)} mm")
            : ("BELIRSIZ", $"girme {TrSayi(girme)} mm > {TrSayi(esik)} mm");
    }

    private static double[] Vek3(JsonNode n)
    {
        // Shorter vectors are padded with zeros, so [0,1] becomes [0,1,0]; longer input is kept as
        // is.
        var e = Vek(n).ToList();
        while (e.Count < 3) e.Add(0);
        return e.ToArray();
    }

    /* ---------- D-09: Boşluk aç ---------- */
    public static (JsonObject Op, string Ozet) BoslukIslemi(DzModel M, JsonObject e, JsonObject o, JsonObject ay)
    {
        double[] k = Vek(e["kutu"]);
        double kenarPayi = D(ay["boslukKenarPayiMm"]);
        double en, gs;
        var nm = Vek3(o["normal"]);
        // The dominant axis of the face normal selects which two box extents span the opening: z
        // gives x and y, x gives y and z, y gives x and z; ties favour z, then x.
        if (Math.Abs(nm[2]) >= Math.Max(Math.Abs(nm[0]), Math.Abs(nm[1])))
        { en = k[3] - k[0]; gs = k[4] - k[1]; }
        else if (Math.Abs(nm[0]) >= Math.Abs(nm[1]))
        { en = k[4] - k[1]; gs = k[5] - k[2]; }
        else
        { en = k[3] - k[0]; gs = k[5] - k[2]; }
        // The edge margin is added on both sides, so a 100 wide box with a 25 margin gives a 150
        // wide opening.
        en = Y1(en + 2 * kenarPayi); gs = Y1(gs + 2 * kenarPayi);
        var hk = G(o, "hostKalinlik");
        // Depth is penetration plus margin; if it reaches the host thickness the opening becomes a
        // through hole clamped to that thickness, e.g. girme 180, margin 25, thickness 200 gives
        // 205, so DELIK of depth 200. With no thickness the result is always a niche.
        double der = Y1(D(o["girme"]) + kenarPayi);
        string tur = !Bos(hk) && der >= D(hk) ? "DELIK" : "NIS";
        if (tur == "DELIK") der = Y1(D(hk));
        var op = new JsonObject
        {
            ["tur"] = "OLUSTUR", ["gecici"] = "yeni:1", ["kategori"] = "BOSLUK",
            ["p"] = new JsonObject { ["Genislik"] = en, ["Yukseklik"] = gs, ["Derinlik"] = der, ["Tur"] = tur },
            ["iliski"] = new JsonObject { ["host"] = K(o["host"]), ["gecen"] = K(e["uid"]) },
        };
        return (op, $"Boşluk aç ({(tur == "DELIK" ? "delik" : "niş")}): {TrSayi(en)} × {TrSayi(gs)} × {TrSayi(der)} mm");
    }

    /* ---------- D-09: Taşı / Boşluk aç adayları ---------- */
    public static List<JsonObject> ReceteD09(DzModel M, JsonObject b, JsonObject ayar)
    {
        var C = DzSabit.Birlestir(ayar);
        string d = Sz(b["uid"]);
        var el = M.El(d);
        var olcu = (JsonObject)Or(G(b, "olcu"), new JsonObject());
        // An element counts as connected when it lists connected elements or its category is in
        // MepEgri.
        bool bagli = T(el["bagliOlanlar"]) || DzSabit.MepEgri.Contains(Sz(el["kategori"]));
        var host = G(olcu, "host");
        // The host category comes from the measurement when given, otherwise from the host element
        // when the model contains it.
        string hostKat = S(Or(G(olcu, "hostKategori"),
            S(host) is { } hu && M.Has(hu) ? M.El(hu)["kategori"] : null));
        var hk = G(olcu, "hostKalinlik");
        double girme = D(olcu["girme"]);
        var (sinif, neden) = D09Sinif(M, el, hostKat, girme, C, !Bos(hk) ? D(hk) : null);
        var nrm = Vek3(olcu["normal"]);
        double[] vektor = Enumerable.Range(0, 3).Select(i => TasimaBileseni(nrm, girme, i)).ToArray();
        var tasi = Aday(Dayanak.MODEL, "ONERILI", $"Taşı: ({string.Join(", ", vektor.Select(x => TrSayi(x)))}) mm",
            Dizi(new JsonNode[] { new JsonObject { ["tur"] = "TASI", ["hedef"] = d, ["vektor"] = Dizi(vektor) } }),
            $"yanlış yerleşim ({neden}): yüze taşı [VARSAYILAN sezgisel]");
        // An opening candidate exists only when a host is named and the element has a box.
        JsonObject? bos = null;
        if (T(host) && T(el["kutu"]))
        {
            var (op, ozet) = BoslukIslemi(M, el, olcu, C);
            bos = Aday(Dayanak.MODEL, "ONERILI", ozet, Dizi(new JsonNode[] { op }), "");
        }
        var adaylar = new List<JsonObject>();
        // The first branch that matches decides the candidates; a connected element is never
        // offered a move, only the opening and a report.
        if (sinif == "DOGASI_GEREGI" && bos != null)
        {
            bos["tur"] = "OTOMATIK";
            bos["gerekce"] = $"doğası gereği giriyor ({neden}) [VARSAYILAN sezgisel]; boşluk açılır [selim 20:23]";
            adaylar.Add(bos);
        }
        else if (bagli)
        {
            if (bos != null)
            {
                bos["gerekce"] = "bağlı eleman taşınmaz; boşluk açılabilir";
                adaylar.Add(bos);
            }
            adaylar.Add(Rapor(Dayanak.MODEL, "Duvara giren bağlı eleman", "taşımak bağlantıları koparır"));
        }
        else if (sinif == "BELIRSIZ")
        {
            tasi["gerekce"] = $"doğası gereği mi bilinmiyor ({neden}) [VARSAYILAN sezgisel]; seçim kullanıcının";
            adaylar.Add(tasi);
            if (bos != null) adaylar.Add(BoslukSecenegi(bos));
        }
        else
        {
            adaylar.Add(tasi);
            if (bos != null) adaylar.Add(BoslukSecenegi(bos));
        }
        // adayNo is 1-based and follows the final list order.
        for (int i = 0; i < adaylar.Count; i++)
            adaylar[i]["adayNo"] = i + 1;
        return adaylar;
    }

    /* ---------- D-14 eleme filtreleri ---------- */

    /** Kopya sayılmayan grubu ayıklar: gerekçe metni ya da null. */
    public static string? D14OnSuzgec(DzModel M, JsonObject b)
    {
        var uyeler = A(b["uidler"]).Select(u => M.El(Sz(u))).ToList();
        // Groups made only of categories starting with '<' are rejected with the first member's
        // category in the message.
        if (uyeler.All(x => Sz(x["kategori"]).StartsWith('<')))
            return $"Revit iç kategorisi ({Sz(uyeler[0]["kategori"])}): kopya sayılmaz, plan yok";
        // Members keyed to more than one owner view are view-specific and are not treated as
        // duplicates.
        if (uyeler.Select(x => Anahtar(G(x, "sahipGorunus"))).Distinct().Count() > 1)
            return "farklı görünüşlere ait görünüşe özel elemanlar (OwnerViewId farklı): kopya değil, plan yok";
        return null;
    }
}
