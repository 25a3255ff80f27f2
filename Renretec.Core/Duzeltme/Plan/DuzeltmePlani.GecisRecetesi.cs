/*
 * Turns clash findings between services and host elements into correction plans. Each finding is
 * screened first: structural hosts, parallel runs, missing crossings, crossings already enclosed
 * by an existing opening and crossings only partly cut by one are answered directly, and the rest
 * go into a pool. GecisBirlestir merges the pool into groups, and each group becomes one opening
 * candidate; pairs it reports as different service groups get notes. Openings whose findings all
 * have shaft intent and that overlap across hosts are bundled by SaftBilesenleri into shaft plans.
 * The method returns the plans and, separately, the findings dismissed because an existing opening
 * already suffices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using static Renretec.Core.Duzeltme.Plan.DzPy;

namespace Renretec.Core.Duzeltme.Plan;

public sealed partial class DuzeltmePlani
{
    /// <summary>
    /// The second returned list only receives findings whose crossing an existing host opening
    /// already encloses with at least asgariPayMm of margin.
    /// </summary>
    public (List<JsonObject>, List<JsonObject>) ReceteGecis(DzModel M, List<JsonObject> bl, JsonObject ayar)
    {
        var b = DzSabit.Birlestir(ayar);
        // c collects plans, d dismissed findings and havuz crossings that still need a new
        // opening; pool indexes are the keys later used by ctx and bridAdayi.
        var c = new List<JsonObject>(); var d = new List<JsonObject>(); var havuz = new List<Oge>();
        foreach (var l in bl)
        {
            var uid = Sz(l["uid"]); var m = M.El(uid); var p = Sz(l["olcu"]["host"]); var q = M.El(p);
            var r = "PL-" + Sz(l["bulguId"]); var s = Sz(q["kategori"]);
            // Structural hosts stop here with a report-only plan whose wording depends on column
            // or beam category; nothing is moved or cut.
            if (DzSabit.YapisalKategori.Contains(s))
            {
                c.Add(Plan(r, l, Dizi(RaporN(1, "Taşıyıcı elemandan geçiş (" + DzSabit.KategoriAd[s] + ")",
                    s == "OST_StructuralColumns" ? "kolonda boşluk açılmaz; tesisat güzergâhı değiştirilmeli"
                        : "kirişte geçiş taşıyıcı sistem kararıdır (kılıflı kiriş geçişi taşıyıcı projede tasarlanır)",
                    Dizi(Not("UYARI", "TASIYICI", "Taşıyıcı elemanda boşluk asla otomatik açılmaz; mühendis kararı."))))));
                continue;
            }
            var analiz = GecisAnaliz(m, q); var dz = analiz.D;
            if (analiz.Durum == "PARALEL")
            {
                // Only a service running lengthwise inside a ceiling board gets a move candidate;
                // every other parallel case becomes a report.
                if (dz.Tur == "TAVAN" && analiz.Icinde == true)
                {
                    double yal = T(G(m, "yalitim")) ? D(m["yalitim"]) : 0.0;
                    double ky = KesitYariDogrultu(O(m["kesit"]), yal, analiz.U, new double[] { 0, 0, 1 });
                    // bn lifts the service until its lowest surface (lowest axis z minus the
                    // vertical half-extent ky) reaches the ceiling top; e.g. UstKot 3000, lowest
                    // axis z 2800 and ky 50 give 3000 − 2750 = 250 before Y1.
                    double bn = Y1(dz.UstKot - (A(m["eksen"]).Select(pt => D(pt[2])).Aggregate(PyMin) - ky));
                    // Connected, pinned or grouped services are not moved; the plan only reports
                    // that the level must change along the route.
                    if (T(m["bagliOlanlar"]) || T(m["pinned"]) || T(m["grupta"]))
                    {
                        c.Add(Plan(r, l, Dizi(RaporN(1, "Tesisat asma tavan levhası içinde boyuna",
                            "bağlı/kilitli tesisat; kot güzergâh boyunca değiştirilmeli"))));
                    }
                    else
                    {
                        var tasi = Aday(1, "ONERILI", "Taşı: (0, 0, " + TrSayi(bn) + ") mm (asma tavanın üstüne)",
                            Dizi(new JsonObject { ["tur"] = "TASI", ["hedef"] = K(l["uid"]), ["vektor"] = Dizi(0.0, 0.0, bn) }),
                            "tesisat asma tavan levhası içinde boyuna gidiyor; tavan delinmez, tesisat tavan üstüne alınır (değme çakışma değil)");
                        tasi["notlar"] = new JsonArray(); tasi["muhendisOnayi"] = false;
                        var pl = Plan(r, l, Dizi(tasi));
                        // The crossing record keeps ky so the half-extent behind bn travels with
                        // the plan.
                        pl["gecisler"] = Dizi(new JsonObject { ["bulguId"] = K(l["bulguId"]), ["uid"] = K(l["uid"]), ["host"] = p, ["tip"] = "TASI", ["yariZ"] = ky });
                        c.Add(pl);
                    }
                }
                else
                    c.Add(Plan(r, l, Dizi(RaporN(1, analiz.Icinde == true ? "Boyuna gömülü tesisat" : "Geçiş yok",
                        analiz.Icinde == true ? "tesisat host içinde boyuna gidiyor; boşluk değil güzergâh/kot kararı" : "eksen host düzlemine paralel, host'a girmiyor"))));
                continue;
            }
            if (analiz.Durum == "YOK") { c.Add(Plan(r, l, Dizi(RaporN(1, "Geçiş bulunamadı", analiz.Neden + " (bulgu eski olabilir)")))); continue; }
            var g = GecisKaydi(l["bulguId"], Sz(l["uid"]), p, analiz, m, b);
            var tek = BoslukBoyut(M, m, q, analiz, b);
            var z = HostBosluklari(M, p);
            double asgari = D(b["asgariPayMm"]);
            // Coverage is checked before intersection, so a sufficient opening dismisses the
            // finding instead of producing an enlargement.
            var kapsayan = z.Where(u => KapsarMi(M.El(u), g, asgari)).ToList();
            if (kapsayan.Count > 0) { d.Add(new JsonObject { ["bulguId"] = K(l["bulguId"]), ["neden"] = "mevcut boşluk yeterli: " + kapsayan[0] }); continue; }
            var kesisen = z.Where(u => KesisirMi(M.El(u), g)).ToList();
            if (kesisen.Count > 0)
            {
                // Only the first intersecting opening is proposed for enlargement, with the
                // crossing record attached.
                var pl = Plan(r, l, Dizi(BuyutAdayi(M, kesisen[0], p, Sz(l["uid"]), dz, tek, b))); pl["gecisler"] = Dizi(K(g)); c.Add(pl); continue;
            }
            // Payli is the crossing trace grown by the opening margin; only plain holes without
            // sleeve or report are marked mergeable.
            havuz.Add(new Oge { B = l, E = m, H = q, An = analiz, D = dz, Tek = tek, G = g, Host = p,
                HostTur = dz.Tur, Grup = TesisatGrubu(m), Payli = Buyut(analiz.Iz, D(tek["pay"])),
                Birlesebilir = S(tek["tur"]) == "DELIK" && !T(G(tek, "kilif")) && !T(G(tek, "rapor")) });
        }
        // gruplar holds lists of pool indexes, each becoming one opening; gecset holds pool index
        // pairs that the note below describes as different service groups left unmerged.
        var esn = GecisBirlestir(havuz, b); var gruplar = esn.Item1; var gecset = esn.Item2;
        var ctx = new Dictionary<int, List<JsonObject>>();
        foreach (var (cp, cs) in gecset)
        {
            string dg = havuz[cp].Grup, dm = havuz[cs].Grup; string kur = KuralNotu("IMAR-33-10-01").Item2;
            var n = Not("BILGI", "GRUP", kur + ": farklı tesisat grupları (" + string.Join(", ", Sirali(new[] { dg, dm }.Distinct())) + ") ortak bacada olamaz; döşeme geçişleri birleştirilmedi.", "IMAR-33-10-01");
            // Each side of a pair receives the note once; equal notes are detected with Esit.
            foreach (var ei in new[] { cp, cs }) { if (!ctx.TryGetValue(ei, out var ek)) { ek = new List<JsonObject>(); ctx[ei] = ek; } if (!ek.Any(y => Esit(y, n))) ek.Add(n); }
        }
        var acik = new List<Acik>();
        foreach (var gr in gruplar)
        {
            var gv = gr.Select(i => havuz[i]).ToList();
            var hb = gv[0].D; var hh = gv[0].H; string hi = gv[0].Host;
            // A one-member group keeps its own size; larger groups are sized from all members'
            // padded footprints on the first member's plane.
            var id = gv.Count == 1 ? gv[0].Tek : BirlesikBoyut(hb, gv.Select(o => o.Payli).ToList(), b);
            var (notlar, muh, yng, rapor) = BoslukDenetim(M, hh, hb, id, b);
            if (T(G(gv[0].Tek, "kilifNeden"))) notlar.Add(Not("BILGI", "KILIF", "Kılıf istendi ama " + Sz(gv[0].Tek["kilifNeden"]) + "; boşluk kılıfsız boyutlandı."));
            // Pair notes are copied with K and skipped when an equal note is already present.
            foreach (int i in gr) foreach (var kd in (ctx.TryGetValue(i, out var lc) ? lc : new List<JsonObject>()).Where(n => !notlar.Any(x => Esit((JsonNode)x, n))).ToList()) notlar.Add(K((JsonObject)kd));
            // Rapor prefers the reason from BoslukDenetim and falls back to the first member's
            // size report; a non-null Rapor later turns the candidate into a report.
            acik.Add(new Acik { Gl = gr, Oge = gv, D = hb, H = hh, Host = hi, B = id, Notlar = notlar, Muh = muh, Yng = yng, Rapor = rapor ?? S(G(gv[0].Tek, "rapor")), Kisim = gv[0].An.Durum == "KISMI" });
        }
        var bridAdayi = new Dictionary<int, int>();
        // bridAdayi maps every pool index to the opening it ended up in.
        for (int gi = 0; gi < acik.Count; gi++) foreach (int ci in acik[gi].Gl) bridAdayi[ci] = gi;
        foreach (var (cp, cs) in gecset)
        {
            var ga = acik[bridAdayi[cp]]; var gs = acik[bridAdayi[cs]];
            double[] ba = Vek(ga.B["duzlemKutu"]), bs = Vek(gs.B["duzlemKutu"]);
            // Boxes are [minX, minY, maxX, maxY] and the overlap must exceed 1e-9 on both axes, so
            // boxes that only touch at an edge do not count; overlapping openings of an unmerged
            // pair both get the same report.
            if (PyMin(ba[2], bs[2]) - PyMax(ba[0], bs[0]) > 1e-9 && PyMin(ba[3], bs[3]) - PyMax(ba[1], bs[1]) > 1e-9)
                foreach (var g2 in new[] { ga, gs }) g2.Rapor = "boşluk, farklı tesisat grubunun boşluğuyla çakışıyor; gruplar ayrı geçmeli (IMAR-33-10-01): güzergâh kararı";
        }
        var saft = SaftBilesenleri(acik, b); var bagli = new HashSet<int>();
        // Each shaft component yields one plan, and bagli keeps its openings out of the individual
        // loop below.
        foreach (var nn in saft) { bagli.UnionWith(nn); c.Add(SaftPlani(M, nn.Select(i => acik[i]).ToList(), b)); }
        for (int i = 0; i < acik.Count; i++)
        {
            if (bagli.Contains(i)) continue;
            // The plan id and base finding come from the first member of the opening.
            var ag = acik[i]; var on = ag.Oge[0].B; var ets = "PL-" + Sz(on["bulguId"]);
            var gec = ag.Oge.Select(o => Sz(o.B["uid"])).ToList();
            var acts = new JsonArray();
            if (ag.Rapor != null) acts.Add(RaporN(1, "Boşluk açılamaz", ag.Rapor, ag.Notlar));
            else
            {
                acts.Add(TekBoslukAdayi(1, ag.Host, gec, ag.B, ag.Notlar, ag.Muh, ag.Yng, null));
                // A partial crossing adds a second action asking to check the service end inside
                // the host.
                if (ag.Kisim) acts.Add(RaporN(2, "Tesisat ucunu kontrol et", "uç host içinde bitiyor; bağlantı eksik olabilir"));
            }
            // gecisler lists every member's crossing; bulguIdler is added only when several
            // findings share the opening.
            var pl = Plan(ets, on, acts); pl["gecisler"] = Dizi(ag.Oge.Select(o => K(o.G))); if (ag.Oge.Count > 1) pl["bulguIdler"] = Dizi(ag.Oge.Select(o => K(o.B["bulguId"]))); c.Add(pl);
        }
        return (c, d);
    }

    /// Mevcut boşluğu büyütme adayı — geçen kümeye BİRLEŞTİRİLİR, ayrı ayrı ÖNERİLMEZ.
    private static JsonObject BuyutAdayi(DzModel M, string xid, string hid, string gecen, Duzlem Dz, JsonObject tek, JsonObject ay)
    {
        var ex = M.El(xid);
        // Existing shafts are not resized here; a report asking for manual profile change is
        // returned instead.
        if (S(ex["kategori"]) == "SAFT") return RaporN(1, "Mevcut şaft yetersiz: " + xid, "şaft profili elle büyütülmeli (şaft silinmez)");
        double adm = D(ay["yuvarlamaAdimiMm"]);
        var e1 = Vek(ex["duzlemKutu"]); var n1 = Vek(tek["duzlemKutu"]);
        // un is the union of the existing and required boxes; e.g. [0,0,200,100] and
        // [150,50,400,300] give [0,0,400,300], width 400, height 300, centre (200,150).
        var un = new double[] { PyMin(e1[0], n1[0]), PyMin(e1[1], n1[1]), PyMax(e1[2], n1[2]), PyMax(e1[3], n1[3]) };
        double nw = AdimYukari(un[2] - un[0], adm), nh = AdimYukari(un[3] - un[1], adm), cx = (un[0]+un[2])/2, cy = (un[1]+un[3])/2;
        // The new box is centred on the union centre with the stepped sizes, so any growth from
        // stepping is split equally on both sides.
        var kutu = Dizi(Y1(cx - nw/2), Y1(cy - nh/2), Y1(cx + nw/2), Y1(cy + nh/2));
        JsonObject o;
        // Parametric, non-circular openings are resized in place; all others are deleted and
        // recreated as a rectangle whose depth is the plane thickness.
        if (T(G(ex, "parametrik")) && !T(G(ex, "daire")))
        {
            o = Aday(1, "ONERILI", "Boşluğu büyüt " + xid + ": " + TrSayi(G(ex["p"], "Genislik")) + " × " + TrSayi(G(ex["p"], "Yukseklik")) + " → " + TrSayi(nw) + " × " + TrSayi(nh) + " mm",
                Dizi(new JsonObject { ["tur"] = "BOYUTLA", ["hedef"] = xid, ["iliski"] = new JsonObject { ["host"] = hid, ["gecen"] = gecen },
                    ["yeni"] = new JsonObject { ["Genislik"] = Y1(nw), ["Yukseklik"] = Y1(nh), ["duzlemKutu"] = kutu } }),
                "değişmezlik: mevcut boşluk geçişi kesiyor ama yetmiyor; yeni boşluk açılmaz, mevcut büyütülür");
        }
        else
        {
            var pr = new JsonObject { ["bicim"] = "DIKDORTGEN", ["tur"] = "DELIK", ["genislik"] = Y1(nw), ["yukseklik"] = Y1(nh),
                ["derinlik"] = Y1(Dz.T), ["daire"] = null, ["duzlemKutu"] = kutu };
            YontemProfil(Dz, pr);
            o = Aday(1, "ONERILI", "Boşluğu yeniden aç " + xid + ": " + TrSayi(nw) + " × " + TrSayi(nh) + " mm (eskisi silinir)",
                Dizi(new JsonObject { ["tur"] = "SIL", ["hedef"] = xid }, BoslukOp("yeni:1", hid, new List<string> { gecen }, pr)),
                "değişmezlik: çizim tabanlı boşluk API ile büyütülmez [ÇIKARIM]; eskisi silinip büyüğü açılır");
        }
        // Engineer approval is required exactly when the host carries the tasiyici flag.
        o["notlar"] = new JsonArray(); o["muhendisOnayi"] = T(G(M.El(hid), "tasiyici"));
        return o;
    }

    /// Şaft aileleri: geçen aile kesişen çiftlerle union.
    private static List<List<int>> SaftBilesenleri(List<Acik> acik, JsonObject ay)
    {
        // Only openings whose every member has bulguNiyet SHAFT are considered.
        var saft = Enumerable.Range(0, acik.Count).Where(i => acik[i].Oge.All(o => o.B["bulguNiyet"]?.ToString() == "SHAFT")).ToList();
        // ata is a union-find parent map in which each index starts as its own root.
        var ata = saft.ToDictionary(i => i, i => i);
        for (int a = 0; a < saft.Count; a++) for (int b = a + 1; b < saft.Count; b++)
        {
            int i = saft[a], j = saft[b];
            var pi = acik[i]; var pj = acik[j];
            // Openings are joined only across different hosts and only when their first members
            // share a service group.
            if (pi.Host == pj.Host || pi.Oge[0].Grup != pj.Oge[0].Grup) continue;
            var ki = Vek(pi.B["duzlemKutu"]); var kj = Vek(pj.B["duzlemKutu"]);
            bool ortusuyor = PyMin(ki[2], kj[2]) - PyMax(ki[0], kj[0]) > 1e-9 && PyMin(ki[3], kj[3]) - PyMax(ki[1], kj[1]) > 1e-9;
            // j's root is attached under i's root; Kok follows parents without path compression.
            if (ortusuyor) { int k2 = Kok(j); ata[k2] = Kok(i); }
        }
        var comp = new Dictionary<int, List<int>>(); var order = new List<int>();
        // Components are ordered by the first appearance of their root in saft.
        foreach (int i in saft) { int k = Kok(i); if (!comp.TryGetValue(k, out var cc)) { cc = new List<int>(); comp[k] = cc; order.Add(k); } cc.Add(i); }
        int Kok(int i) { while (ata[i] != i) i = ata[i]; return i; }
        double enAz = D(ay["saftEnAzKat"]);
        // A component is kept only if its lowest base elevation (TabanK) is at or above the
        // configured saftEnAzKat elevation; members are returned in ascending order.
        return order.Select(k => comp[k]).Where(c => c.Select(i => acik[i].D.TabanK).DefaultIfEmpty(0).Min() >= enAz)
            .Select(c => c.OrderBy(i => i).ToList()).ToList();
    }
}
