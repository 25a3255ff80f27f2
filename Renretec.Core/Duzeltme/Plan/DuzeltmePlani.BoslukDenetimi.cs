/*
 * Checks a proposed opening in a host element, builds the operations that create it, and decides
 * whether a correction plan counts as closed. BoslukDenetim tests the opening against the host's
 * plane bounds, nearby structural elements and fire data. It returns notes, an engineer flag, a
 * fire flag and an optional rejection reason, which have the same shape as the inputs
 * TekBoslukAdayi uses to build a candidate. For plan closure, PlanKapanis checks each passage one
 * of two ways: a TASI passage is measured against the host, and any other passage must be covered
 * by an opening on its host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using static Renretec.Core.Duzeltme.Plan.DzPy;
using static Renretec.Core.Duzeltme.DzSabit;

namespace Renretec.Core.Duzeltme.Plan
{
    public sealed partial class DuzeltmePlani
    {
        // Rapor öğesine notlar (yoksa boş dizi) ve muhendisOnayi=false eklenir.
        private static JsonObject RaporN(int no, string baslik, string gerekce, JsonArray? notlar = null)
        {
            // muhendisOnayi is fixed at false for every report built here, whatever the notes say.
            var o = Rapor(no, baslik, gerekce);
            o["notlar"] = notlar != null ? K(notlar) : new JsonArray();
            o["muhendisOnayi"] = false;
            return o;
        }

        // Boşluk denetimi → (notlar, mühendis onayı, yangın notu, ret nedeni).
        // Ret nedeni yalnız boşluk host sınırını aşıyorsa ya da taşıyıcı elemanı kesiyorsa dolar;
        // eleman değişmez.
        private (JsonArray notlar, bool muh, bool yng, string? neden) BoslukDenetim(DzModel M, JsonObject h,
            Duzlem Dz, JsonObject b, JsonObject ay)
        {
            // Both flags start false and are raised only by the warnings below; rejection returns
            // whatever notes exist at that moment.
            var notlar = new JsonArray();
            bool muh = false, yng = false;
            var kutu = Vek(b["duzlemKutu"]);
            var snr = Dz.Sinir;
            // The box is compared as two lower bounds (indices 0, 1) and two upper bounds (2, 3).
            // For example, with bounds [0,0,5000,3000], a box starting at -0.5 falls below the
            // 1e-6 tolerance and is rejected before any other check runs.
            if (kutu[0] < snr[0] - 1e-6 || kutu[1] < snr[1] - 1e-6
                || kutu[2] > snr[2] + 1e-6 || kutu[3] > snr[3] + 1e-6)
                return (notlar, muh, yng, "boşluk host sınırını aşıyor (" +
                    (Dz.Tur == "DUVAR" ? "duvar ucu/kot" : "döşeme kenarı") + "); güzergâh kararı");
            // Ceilings skip the load-bearing warning; a load-bearing wall or floor only raises the
            // engineer flag and is not rejected.
            if (Dz.Tur != "TAVAN" && T(G(h, "tasiyici")))
            {
                muh = true;
                notlar.Add(Not("UYARI", "TASIYICI", "Taşıyıcı elemanda boşluk: otomatik uygulanmaz; " +
                    "taşıyıcı sistem mühendisinin onayı gerekir."));
            }
            if (Dz.Tur == "DUVAR")
            {
                // A round opening uses its diameter for both width and height.
                bool dy = S(b["bicim"]) == "YUVARLAK";
                double bg = dy ? D(b["cap"]) : D(b["genislik"]);
                double by = dy ? D(b["cap"]) : D(b["yukseklik"]);
                double bue = PyMax(bg, by);
                // Size is judged by the larger side over wall thickness. For example, a 300 × 200
                // opening in a 200 mm wall gives 1.5, which triggers the warning when the
                // threshold is 1.0.
                double oran = bue / Dz.T;
                if (oran > D(ay["buyukBoslukOrani"]) + 1e-9)
                {
                    muh = true;
                    notlar.Add(Not("UYARI", "BUYUK", "Duvar kalınlığına göre büyük boşluk: " + TrSayi(bue) +
                        " / " + TrSayi(Dz.T) + " = " + TrSayi(oran) + " > " + TrSayi(ay["buyukBoslukOrani"]) +
                        " [VARSAYILAN]. Mühendis onayı gerekir."));
                }
                // The lintel check uses width only and adds information without raising the
                // engineer flag.
                if (bg > D(ay["lentoEsigiMm"]) + 1e-9)
                    notlar.Add(Not("BILGI", "LENTO", "Boşluk genişliği " + TrSayi(bg) + " mm > " +
                        TrSayi(ay["lentoEsigiMm"]) + " mm [VARSAYILAN]: duvar türüne göre lento gerekebilir."));
            }
            if (Dz.Tur != "TAVAN")
            {
                var kutu3b = BoslukKutu3b(Dz, kutu);
                string p = Sz(h["uid"]);
                // Keys are sorted so the reported intersecting element is the same on every run.
                // The host itself, elements without a box, and non-structural elements other than
                // load-bearing walls are skipped.
                foreach (string u in Sirali(Enumerable.Select(M.E, kv => kv.Key)))
                {
                    var e = M.El(u);
                    if (u == p) continue;
                    if (!T(G(e, "kutu"))) continue;
                    string kat = Sz(e["kategori"]);
                    if (!(YapisalKategori.Contains(kat) ||
                          (kat == "OST_Walls" && T(G(e, "tasiyici"))))) continue;
                    // Intersection rejects at once; a nearby but non-intersecting element adds one
                    // warning per element.
                    var (kapsar, uzk) = KutuMesafe(kutu3b, Vek(e["kutu"]));
                    if (kapsar)
                        return (notlar, muh, yng, "boşluk taşıyıcı elemanı kesiyor: " + u + " (" +
                            KategoriAd.GetValueOrDefault(kat, kat) + ")");
                    if (uzk < D(ay["yapiKenarMesafesiMm"]) - 1e-9)
                    {
                        muh = true;
                        notlar.Add(Not("UYARI", "YAKIN", "Boşluk kenarı taşıyıcı elemana (" + u + ") " +
                            TrSayi(uzk) + " mm; eşik " + TrSayi(ay["yapiKenarMesafesiMm"]) +
                            " mm [VARSAYILAN]. Mühendis onayı gerekir."));
                    }
                }
            }
            // The rating is taken from "Fire Rating", or failing that "Yangın Dayanımı", and
            // trimmed; an empty value adds no note.
            string yn = Strip(S(Or(Or(G(h["p"], "Fire Rating"), G(h["p"], "Yangın Dayanımı")),
                Str(""))) ?? "")!;
            if (yn.Length > 0)
            {
                yng = true;
                notlar.Add(Not("UYARI", "YANGIN", "Yangın dayanımlı eleman (" + yn + "): geçiş, elemanın " +
                    "dayanımını koruyan bir yangın durdurucu ile kapatılmalı; sistem seçimi yangın " +
                    "danışmanının. [VARSAYILAN uyarı metni; yönetmelikte bu konuda madde bulunamadı]"));
            }
            // A fire role with a matching rule adds a second fire note, which carries the rule
            // itself.
            if (YanginRolKural.TryGetValue(S(Or(G(h, "yanginRolu"), Str(""))) ?? "", out var r))
            {
                yng = true;
                var (kural, isim) = KuralNotu(r);
                notlar.Add(Not("UYARI", "YANGIN-KURAL", "Bu eleman için " + isim + " yangın dayanımı " +
                    kural.Kosul + " şartı var; geçiş bu dayanımı bozmamalı [ÇIKARIM].", r));
            }
            // A null reason means the opening may proceed; the two flags decide whether it needs
            // approval.
            return (notlar, muh, yng, null);
        }

        // ───────────────────────── DZ karnesi yardımcıları ─────────────────────────

        // Geçiş izi (pay kadar büyütülmüş) boşluk tarafından kapsanıyor mu: daire boşlukta,
        // daire geçişte merkez-yarıçap, değilse izin dört köşesi denetlenir; daire yoksa düzlem
        // kutusu karşılaştırılır. Tolerans 0.05.
        private static bool KapsarMi(JsonObject x, JsonObject g, double pay = 0.0)
        {
            // The footprint is first enlarged by pay on every side.
            var a = Buyut(Vek(g["iz"]), pay);
            if (T(G(x, "daire")))
            {
                var da = Vek(x["daire"]);
                double mx = da[0], my = da[1], rr = da[2];
                if (T(g["daireMi"]))
                {
                    // A round passage is treated as a circle whose radius is half the larger side.
                    // It fits if centre distance plus that radius is at most rr + 0.05. For
                    // example, a footprint of [-50,-50,50,50] in a circle of r = 60 at the origin
                    // gives 0 + 50 ≤ 60.05, so it fits.
                    double mtx = (a[0] + a[2]) / 2, mty = (a[1] + a[3]) / 2,
                        ry = PyMax(a[2] - a[0], a[3] - a[1]) / 2;
                    return Hypot(mtx - mx, mty - my) + ry <= rr + 0.05;
                }
                // A rectangular footprint fits the circle only if all four corners lie within it.
                foreach (double nokx in new[] { a[0], a[2] })
                    foreach (double noky in new[] { a[1], a[3] })
                        if (!(Hypot(nokx - mx, noky - my) <= rr + 0.05)) return false;
                return true;
            }
            // Without a circle, the plane box must enclose the footprint; an element with neither
            // cannot cover anything.
            var kt = G(x, "duzlemKutu");
            if (!T(kt)) return false;
            var k = Vek(kt);
            return k[0] <= a[0] + 0.05 && k[1] <= a[1] + 0.05
                && k[2] >= a[2] - 0.05 && k[3] >= a[3] - 0.05;
        }

        // Düzlem kutuları örtüşme alanı > 0 (kenardan değme SAYILMAZ).
        private static bool KesisirMi(JsonObject x, JsonObject g)
        {
            var kt = G(x, "duzlemKutu");
            if (!T(kt)) return false;
            var k = Vek(kt);
            var i = Vek(g["iz"]);
            // Both overlap widths must be positive. For example, boxes [0,0,10,10] and
            // [10,0,20,10] share only an edge, giving width 0, so they do not intersect.
            return PyMin(k[2], i[2]) - PyMax(k[0], i[0]) > 1e-9
                && PyMin(k[3], i[3]) - PyMax(k[1], i[1]) > 1e-9;
        }

        // Host üzerindeki tüm BOŞLUK/SAFT: BOSLUK iliski.host eşleşirse; SAFT iliski.hostlar
        // birden çok host listeleyebilir.
        private static List<string> HostBosluklari(DzModel M, string host)
        {
            var o = new List<string>();
            foreach (string u in Sirali(Enumerable.Select(M.E, kv => kv.Key)))
            {
                var x = M.El(u);
                // A missing relation becomes an empty object, so the element simply does not
                // match.
                var il = Or(G(x, "iliski"), new JsonObject());
                string kat = Sz(x["kategori"]);
                // Both kinds are listed only when they have a plane box, since KapsarMi can use
                // it.
                if (kat == "BOSLUK" && S(G(il, "host")) == host && T(G(x, "duzlemKutu"))) o.Add(u);
                else if (kat == "SAFT" && Icinde(host, Or(G(il, "hostlar"), new JsonArray())) &&
                    T(G(x, "duzlemKutu"))) o.Add(u);
            }
            return o;
        }

        /// <summary>
        /// A passage is closed if any opening on its host covers the unenlarged footprint.
        /// </summary>
        private static bool GecisKapandi(DzModel M, JsonObject g)
            => HostBosluklari(M, Sz(g["host"])).Any(u => KapsarMi(M.El(u), g));

        // Plan kapanışı: geçişler varsa TASI geçişinde eleman host'a paralel olmalı ve alt ucu
        // (eksen en düşük z − yariZ) döşeme üst kotunun altına inmemeli; diğer geçişler bir
        // boşlukla kapanmış olmalı. Geçiş yoksa kapanış koşulu, o da yoksa bulgunun kapanışı.
        public static bool PlanKapanis(DzModel M, JsonObject p)
        {
            if (T(G(p, "gecisler")))
            {
                // The first passage that fails makes the whole plan open.
                foreach (JsonNode n in A(p["gecisler"]))
                {
                    var g = O(n);
                    if (S(G(g, "tip")) == "TASI")
                    {
                        // If the moved element no longer exists, the plan is not closed.
                        var ek = M.ElVeyaNull(S(g["uid"]));
                        if (ek == null) return false;
                        var hk = M.El(Sz(g["host"]));
                        var an = GecisAnaliz(ek, hk);
                        // The bottom end is the lowest axis z minus yariZ. For example, z values
                        // 3100 and 3050 with yariZ 50 give 3000, which passes against a top level
                        // of 3000 because the 0.05 tolerance applies.
                        double uek = Enumerable.Aggregate(Enumerable.Select(
                            A(ek["eksen"]), z => D(z![2])), PyMin) - D(g["yariZ"]);
                        if (an.Durum != "PARALEL" || uek < D(hk["doseme"]["ustKot"]) - 0.05)
                            return false;
                        continue;
                    }
                    // Passages other than TASI must be covered by an opening on their host.
                    if (!GecisKapandi(M, g)) return false;
                }
                return true;
            }
            // Without passages, the element named by the condition must still exist with the
            // required level and position.
            var k = G(p, "kapanisKosulu");
            if (T(k))
            {
                var x = M.ElVeyaNull(S(k["uid"]));
                return x != null && Esit(x["seviye"], k["seviye"]) && Esit(x["konum"], k["konum"]);
            }
            // Otherwise closure is delegated to the finding's own check.
            return Kapanis(M, O(p["bulgu"]));
        }

        // Geçiş planına uygunluk: D06/D09 bulgusu, ekseni ve kesiti olan eleman, duvar/döşeme
        // ya da yapısal kategoride bir host.
        public static bool GecisUygun(DzModel M, JsonObject b)
        {
            string kd = S(b["kod"]);
            if (kd != "D06" && kd != "D09") return false;
            // The existence check comes before the lookup on the next line.
            if (!M.Has(S(G(b, "uid")))) return false;
            var x = M.El(Sz(b["uid"]));
            var olcu = Or(G(b, "olcu"), null);
            // The host is read from olcu.host; if it is missing or unknown, the finding is not
            // eligible.
            var g = M.ElVeyaNull(S(G(olcu, "host")));
            if (!T(G(x, "eksen")) || !T(G(x, "kesit")) || g == null) return false;
            // The host qualifies with wall or floor data, or with a structural category.
            return T(Or(G(g, "duvar"), G(g, "doseme")))
                || YapisalKategori.Contains(Sz(g["kategori"]));
        }

        // ───────────────────────── operasyon üretimi ─────────────────────────

        // Boşluk boyut metni: "G × Y × D mm" ya da "ØC × D mm".
        private static string BoyutMetni(JsonObject b)
        {
            // Round openings show Ø, diameter and depth; others show width, height and depth.
            if (S(b["bicim"]) == "YUVARLAK")
                return "Ø" + TrSayi(b["cap"]) + " × " + TrSayi(b["derinlik"]) + " mm";
            return TrSayi(b["genislik"]) + " × " + TrSayi(b["yukseklik"]) + " × " +
                TrSayi(b["derinlik"]) + " mm";
        }

        // Boşluk oluşturma operasyonu: tur, gecici, kategori, p, iliski, duzlemKutu, daire,
        // yontem, parametrik, profil. Tek geçişte iliski.gecen, birden çokta iliski.gecenler.
        private static JsonObject BoslukOp(string gecici, string host, List<string> gecenler, JsonObject b)
        {
            // Shape, type and depth are always copied; round openings add diameter, others add
            // width and height.
            var p = new JsonObject { ["Bicim"] = K(b["bicim"]), ["Tur"] = K(b["tur"]),
                ["Derinlik"] = K(b["derinlik"]) };
            if (S(b["bicim"]) == "YUVARLAK")
                p["Cap"] = K(b["cap"]);
            else
            {
                p["Genislik"] = K(b["genislik"]);
                p["Yukseklik"] = K(b["yukseklik"]);
            }
            // A single passer is stored under gecen, and any other count under gecenler, so
            // consumers must read both keys.
            var iliski = gecenler.Count == 1
                ? new JsonObject { ["host"] = host, ["gecen"] = gecenler[0] }
                : new JsonObject { ["host"] = host, ["gecenler"] = Dizi(gecenler) };
            return new JsonObject
            {
                ["tur"] = "OLUSTUR", ["gecici"] = gecici, ["kategori"] = "BOSLUK",
                ["p"] = p, ["iliski"] = iliski, ["duzlemKutu"] = K(b["duzlemKutu"]),
                ["daire"] = K(b["daire"]), ["yontem"] = K(b["yontem"]),
                ["parametrik"] = K(b["parametrik"]), ["profil"] = K(b["profil"]),
            };
        }

        // Kılıf oluşturma operasyonu: tur, gecici, kategori, tip, p{IcCap,DisCap,Boy},
        // iliski{host,gecen}, yontem NewFamilyInstance.
        private static JsonObject KilifOp(string gecici, string host, string gecen, JsonObject b)
        {
            // Sleeve diameters and length come from the kilif object, which must be present.
            var kilif = O(b["kilif"]);
            var p = new JsonObject { ["IcCap"] = K(kilif["icCap"]), ["DisCap"] = K(kilif["disCap"]),
                ["Boy"] = K(kilif["boy"]) };
            return new JsonObject
            {
                ["tur"] = "OLUSTUR", ["gecici"] = gecici, ["kategori"] = "KILIF",
                ["tip"] = K(kilif["tip"]), ["p"] = p,
                ["iliski"] = new JsonObject { ["host"] = host, ["gecen"] = gecen },
                ["yontem"] = "NewFamilyInstance",
            };
        }

        // Geçiş kaydı: bulgu, eleman, host ve ayak izi; kesit daire ve açı dik eşiği içindeyse daireMi.
        private static JsonObject GecisKaydi(JsonNode bid, string uid, string host, Analiz an, JsonObject e, JsonObject ay)
        {
            // daireMi is true only for a DAIRE section at or below the perpendicular-angle
            // threshold; it selects the circle-in-circle test in KapsarMi. an.Aci must have a
            // value.
            return new JsonObject
            {
                ["bulguId"] = K(bid), ["uid"] = uid, ["host"] = host,
                ["iz"] = Dizi(an.AyakIzi), ["daireMi"] = S(e["kesit"]["bicim"]) == "DAIRE" &&
                    an.Aci!.Value <= D(ay["dikAciEsigiDerece"]),
            };
        }

        // Tek boşluk adayı: onay nedeni varsa ONERILI, yoksa OTOMATIK; notlar ve
        // muhendisOnayi adaya eklenir.
        private static JsonObject TekBoslukAdayi(int no, string host, List<string> gecenler,
            JsonObject b, JsonArray notlar, bool muh, bool yng, string? ekNeden = null)
        {
            bool birlesik = gecenler.Count > 1;
            // The opening is temporary id yeni:1, and the optional sleeve is yeni:2, tied to the
            // first passer only.
            var ops = Dizi(BoslukOp("yeni:1", host, gecenler, b));
            if (T(G(b, "kilif"))) ops.Add(KilifOp("yeni:2", host, gecenler[0], b));
            // Any collected reason makes the candidate ONERILI. For example, a blind opening with
            // the engineer flag lists "mühendis onayı, kör boşluk".
            var neden = new List<string>();
            if (muh) neden.Add("mühendis onayı");
            if (yng) neden.Add("yangın notu");
            if (S(b["tur"]) == "NIS") neden.Add("kör boşluk");
            if (T(G(b, "kilifNeden"))) neden.Add("kılıf");
            if (!string.IsNullOrEmpty(ekNeden)) neden.Add(ekNeden);
            string oneri = neden.Count > 0 ? "ONERILI" : "OTOMATIK";
            // Any type other than DELIK is described as a blind opening (niş) in the title and
            // rationale.
            bool delik = S(b["tur"]) == "DELIK";
            bool yuv = S(b["bicim"]) == "YUVARLAK";
            string baslik = (birlesik ? "Birleşik boşluk aç (" + gecenler.Count + " geçiş, " : "Boşluk aç (") +
                (delik ? "delik" : "niş") + ", " + (yuv ? "yuvarlak" : "dikdörtgen") + "): " + BoyutMetni(b) +
                (T(G(b, "kilif")) ? " + kılıf " + Sz(b["kilif"]["tip"]) : "");
            string gerekce = (delik
                ? "tesisat tam geçiş: doğası gereği [VARSAYILAN sezgisel]; boşluk açılır [selin 20:23]"
                : "tesisatın ucu host içinde bitiyor; kör boşluk") +
                (birlesik ? "; birleşik: net aralık eşiği altında" : "") +
                (neden.Count > 0 ? "; onay koşulu: " + string.Join(", ", neden) : "");
            var o = Aday(no, oneri, baslik, ops, gerekce);
            // The notes and engineer flag from the check are copied onto the candidate.
            o["notlar"] = K(notlar);
            o["muhendisOnayi"] = muh;
            return o;
        }
    }
}
