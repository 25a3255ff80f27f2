/*
 * Builds and summarises a preview of correction plans without changing the given model. Onizle
 * picks one candidate per plan, works out its risk and reversibility, dry-runs its operations on a
 * copy of the model, and checks that the finding closes and the gate passes. Each check that fails
 * stops that plan with a reason code. Onizle then sorts the records, blocks plans whose affected
 * elements overlap an earlier approvable plan, and derives an approval code from a hash. OnayOzeti
 * takes that preview result and turns it into counted, paged text lines, using PlanSatiri to
 * format each plan row.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renretec.Core.Duzeltme.Plan;

public sealed partial class DuzeltmePlani
{
    public const string UrunIslemOneki = "Renretec";
    public const string ReferansIslemOneki = "RC";
    /// <summary>Planın kullanıcı seçimine göre etkin adayı.</summary>
    public static JsonObject Secilen(JsonObject p, JsonNode? secim)
    {
        var adaylar = DzPy.A(p["adaylar"]);
        // An explicit selection is final: the first candidate whose adayNo equals it is returned,
        // or null if none matches, with no fallback to the automatic choice below.
        if (!DzPy.Bos(secim))
        {
            return adaylar.Select(a => (JsonObject)a!).FirstOrDefault(a => DzPy.Esit(a["adayNo"], secim));
        }
        foreach (var a in adaylar)
        {
            if (DzPy.S(a!["tur"]) != "YALNIZ_RAPOR" && !DzPy.T(DzPy.G(a, "soru")))
            {
                return (JsonObject)a;
            }
        }
        // Reached only when every candidate is report-only or carries a question; the first
        // candidate is returned anyway, and an empty list gives null.
        return adaylar.Count > 0 ? (JsonObject)adaylar[0]! : null;
    }

    /// <summary>
    /// Targets and relation uids of every operation go into one set, so an element touched by
    /// several operations is listed once, and the result is sorted.
    /// </summary>
    public static List<string> PlanEtkilenen(JsonObject a)
    {
        var kume = new HashSet<string>();
        foreach (var x in DzPy.A(a["islemler"]))
        {
            if (DzPy.T(DzPy.G(x, "hedef")))
            {
                kume.Add(DzPy.Sz(x["hedef"]));
            }
            foreach (var u in IliskiUidler(DzPy.G(x, "iliski")))
            {
                kume.Add(u);
            }
        }
        return DzPy.Sirali(kume);
    }

    public static (DzModel, Baglam) KuruKosum(DzModel M, JsonObject a)
    {
        // Operations run on a copy in their listed order, so each one sees the effects of the
        // previous ones while the given model stays unchanged. A DzHata thrown by any step reaches
        // the caller; Onizle catches it.
        var kopya = M.Kopya();
        var baglam = new Baglam
        {
            UidVer = (Mx, gecici, i) => i == 0 ? gecici : gecici + "#" + (i + 1),
        };
        foreach (var x in DzPy.A(a["islemler"]))
        {
            UygulaIslem(kopya, DzPy.O(x), baglam);
        }
        return (kopya, baglam);
    }

    public static string ElemanEtiketi(DzModel M, string? uid)
    {
        if (uid == null || !M.Has(uid))
        {
            return "#?";
        }
        var e = M.El(uid);
        var p = e["p"];
        // Mark is preferred, then Sheet Number, then Number. When none is set, the element id is
        // used instead.
        var etk = DzPy.Or(DzPy.Or(DzPy.G(p, "Mark"), DzPy.G(p, "Sheet Number")), DzPy.G(p, "Number"));
        return DzPy.T(etk) ? "'" + DzPy.Sz(etk) + "'" : "#" + DzPy.PyStr(e["id"]);
    }

    public JsonObject Onizle(DzModel M, JsonArray planlar, JsonObject ayar)
    {
        var b = DzSabit.Birlestir(ayar);
        var secim = DzPy.Or(DzPy.G(b, "secim"), new JsonObject());
        var ozet = new List<JsonObject>();
        foreach (var pn in planlar)
        {
            // The plan is deep-cloned so that writing _secilen below does not alter the caller's
            // array.
            var plan = (JsonObject)pn!.DeepClone();
            var planId = DzPy.Sz(plan["planId"]);
            // The selection is looked up by planId. Plans without an entry use the automatic
            // choice in Secilen.
            var sec = DzPy.Var(secim, planId) ? (JsonNode)secim[planId]! : null;
            var s = Secilen(plan, DzPy.Var(secim, planId) ? sec : null);
            if (DzPy.Var(secim, planId))
            {
                plan["_secilen"] = DzPy.K(sec);
            }
            var op = DzPy.O(plan["bulgu"]);
            // Default record: every early continue below leaves the remaining fields at these
            // values, so an abandoned plan is never approvable.
            var r = new JsonObject
            {
                ["planId"] = planId, ["kod"] = DzPy.K(op["kod"]), ["durum"] = "ONIZLENDI",
                ["secilenAday"] = s != null ? DzPy.K(s["adayNo"]) : null, ["tur"] = s != null ? DzPy.K(s["tur"]) : "YALNIZ_RAPOR",
                ["baslik"] = s != null ? DzPy.K(s["baslik"]) : "", ["soru"] = s != null ? DzPy.K(DzPy.G(s, "soru")) : null,
                ["risk"] = null, ["geriAlinabilir"] = true, ["tekTekOnay"] = false, ["onaylanabilir"] = false,
                ["neden"] = null, ["fark"] = new JsonArray(), ["anlikGoruntu"] = new JsonObject(),
                ["kapi"] = null, ["yol"] = null, ["uyarilar"] = new JsonArray(), ["silinecek"] = new JsonArray(), ["etkilenen"] = new JsonArray(),
            };
            // The primary element is the finding's uid, or else the first entry of its uidler
            // list.
            var stUid = DzPy.Or(DzPy.G(op, "uid"), DzPy.Ad(DzPy.G(op, "uidler")).Count > 0 ? DzPy.Ad(DzPy.G(op, "uidler"))[0] : null);
            var birincil = DzPy.S(stUid);
            r["birincil"] = DzPy.K(stUid);
            r["etiket"] = ElemanEtiketi(M, birincil);
            if (s != null && s.ContainsKey("muhendisOnayi"))
            {
                r["muhendisOnayi"] = DzPy.T(s["muhendisOnayi"]);
                r["notlar"] = s.ContainsKey("notlar") ? DzPy.K(s["notlar"]) : new JsonArray();
            }
            ozet.Add(r);

            if (s == null || DzPy.S(s["tur"]) == "YALNIZ_RAPOR")
            {
                r["neden"] = "DZ-ONAY-RAPOR"; continue;
            }
            if (DzPy.T(DzPy.G(s, "soru")))
            {
                r["neden"] = "DZ-SORU"; continue;
            }
            var sIslemler = DzPy.A(s["islemler"]).Select(o => DzPy.O(o)).ToList();
            // VERI is kept only when there are no operations. Otherwise the risk is the highest
            // among all operations by DzSabit.RiskSira, so one deleting step makes the whole plan
            // SILME.
            string risk = "VERI";
            if (sIslemler.Count > 0)
            {
                risk = OpRiski(M, sIslemler[0]);
                foreach (var o in sIslemler.Skip(1))
                {
                    var rr = OpRiski(M, o);
                    if (DzSabit.RiskSira[rr] > DzSabit.RiskSira[risk])
                    {
                        risk = rr;
                    }
                }
            }
            r["risk"] = risk;
            var etkilTahmin = PlanEtkilenen(s);
            r["etkilenen"] = DzPy.Dizi(etkilTahmin);

            // Staleness check: a PARAM_ATA step that records an "eski" value, whose target still
            // exists but now holds a different parameter value, means the model changed since
            // planning. The plan is then demoted to ONERILDI.
            if (sIslemler.Any(o => DzPy.S(o["tur"]) == "PARAM_ATA" && o.ContainsKey("eski")
                    && M.Has(DzPy.S(o["hedef"])) && !DzPy.Esit(DzPy.G(M.El(DzPy.Sz(o["hedef"]))["p"], DzPy.Sz(o["param"])), o["eski"])))
            {
                r["durum"] = "ONERILDI"; r["neden"] = "DZ-BAYAT"; continue;
            }
            bool gEvet = true;
            foreach (var o in sIslemler)
            {
                var g = IslemGeriAlinabilir(o);
                // When IslemGeriAlinabilir gives null, the step counts as reversible only if its
                // target already has a "sistem" value, as TersUret decides. A missing target
                // counts as irreversible. One irreversible step makes the whole plan irreversible.
                gEvet = gEvet && (g ?? !DzPy.Bos(DzPy.G(M.ElVeyaNull(DzPy.S(DzPy.G(o, "hedef"))), "sistem")));
            }
            r["geriAlinabilir"] = gEvet;
            // Deletion risk or any irreversible step forces one-by-one approval.
            r["tekTekOnay"] = risk == "SILME" || !gEvet;

            // The snapshot of fields the operations read goes into OnayKodu through its "ozet"
            // values, so a change to those fields changes the approval code.
            var haritaAcik = new AlanHaritasi();
            foreach (var o in sIslemler)
            {
                AlanBirlestir(haritaAcik, OkunanAlanlar(M, o));
            }
            r["anlikGoruntu"] = Anlik(M, haritaAcik);
            var paylasim = DzPy.T(M.Belge["paylasimli"]);
            // Uids absent from the model are filtered out first, so they count neither for nor
            // against ownership.
            bool hepSahipli = etkilTahmin.Where(M.Has).All(u => DzPy.S(M.El(u!)["sahip"]) == "OwnedByCurrentUser");
            // The dry-run-only path KURU is chosen only for a shared document where some existing
            // affected element is not owned by the current user.
            var yol = paylasim && !hepSahipli ? "KURU" : "REVIT_DENEME";
            r["yol"] = yol;
            if (paylasim)
            {
                // The first early-rejection code of the ownership decision becomes the reason, and
                // the plan stops before the dry run.
                var sg = SahiplikKarar(etkilTahmin.Where(M.Has).Select(u => SahiplikGirdisi(M, u!)), false, null);
                r["sahiplik"] = sg;
                if (DzPy.A(sg["erkenRet"]).Count > 0)
                {
                    r["neden"] = DzPy.K(sg["erkenRet"]![0]!["kod"]); continue;
                }
            }

            DzModel sonDurum;
            Baglam baglam;
            try
            {
                (sonDurum, baglam) = KuruKosum(M, s);
            }
            catch (DzHata e)
            {
                r["neden"] = e.Kod; r["hataMesaji"] = e.Mesaj; continue;
            }
            r["fark"] = Fark(M, sonDurum);
            // The dry run must also leave the finding closed on the resulting state; otherwise the
            // plan cannot be approved even though every operation succeeded.
            if (!PlanKapanis(sonDurum, plan))
            {
                r["neden"] = "DZ-BULGU-KAPANMADI"; continue;
            }
            // Deleted uids are deduplicated and sorted so repeated deletions of one element appear
            // once.
            r["silinecek"] = DzPy.Dizi(DzPy.Sirali(baglam.Silinen.Distinct()));
            r["uyarilar"] = DzPy.Dizi(baglam.Uyarilar.Select(u => DzPy.K(u["metin"])));

            if (yol == "REVIT_DENEME")
            {
                // Labeling steps (ETIKET_EKLE) are not treated as writes, so their targets stay
                // outside the gate scope.
                var yazilan = new HashSet<string>(sIslemler.Where(o => DzPy.S(o["tur"]) != "ETIKET_EKLE")
                    .Select(o => DzPy.S(DzPy.G(o, "hedef"))));
                // Gate scope: predicted elements that still exist after the dry run and were
                // written by a step, plus every element the dry run created.
                var kapsam = new HashSet<string>(etkilTahmin.Where(u => sonDurum.Has(u) && yazilan.Contains(u)));
                var ustuOlusan = baglam.TumOlusan().ToList();
                kapsam.UnionWith(ustuOlusan);
                var ihlal = KapiDenetle(M, sonDurum, kapsam, ustuOlusan, b);
                r["kapi"] = new JsonObject { ["gecti"] = ihlal.Count == 0, ["ihlaller"] = ihlal };
                if (ihlal.Count > 0)
                {
                    r["neden"] = "DZ-ONAY-KAPI"; continue;
                }
            }
            else
            {
                r["kapi"] = new JsonObject { ["gecti"] = null, ["ihlaller"] = new JsonArray(), ["not"] = "Revit denemesi yapilmadi (paylasimli model, sahiplik yok)" };
                // Without a Revit trial only pure data changes (VERI) can be approved.
                if (risk != "VERI")
                {
                    r["neden"] = "DZ-WS-DENEME-YOK"; continue;
                }
            }
            r["onaylanabilir"] = true;
        }

        // Overlap is resolved in sorted order: the first approvable plan claims its affected uids.
        // For example, P1 affecting {a,b} and P2 affecting {b} leaves P2 blocked with ortusen
        // "P1". Blocked plans claim nothing, so a later plan touching only their uids can still be
        // approved.
        var sira = Sirala(ozet);
        var f = new Dictionary<string, string>();
        foreach (var r in sira)
        {
            if (DzPy.T(r["onaylanabilir"]))
            {
                var etkilR = DzPy.A(r["etkilenen"]).Select(u => DzPy.Sz(u)).ToList();
                var ortusen = etkilR.Where(f.ContainsKey).ToList();
                if (ortusen.Count > 0)
                {
                    r["onaylanabilir"] = false; r["neden"] = "DZ-ORTUSME"; r["ortusen"] = f[ortusen[0]];
                }
                else
                {
                    foreach (var u in etkilR)
                    {
                        f[u] = DzPy.Sz(r["planId"]);
                    }
                }
            }
        }
        // Positions are 1-based and assigned after sorting, so PlanSatiri numbers rows in the
        // displayed order.
        for (int i = 0; i < sira.Count; i++)
        {
            sira[i]["sira"] = i + 1;
        }
        // The code is computed after overlap blocking, so the final onaylanabilir flags are part
        // of the hash.
        string kod = OnayKodu(sira);
        return new JsonObject { ["belge"] = new JsonObject { ["ad"] = DzPy.K(M.Belge["ad"]), ["yol"] = DzPy.K(M.Belge["yol"]) },
            ["planlar"] = DzPy.Dizi(sira), ["onayKodu"] = kod };
    }

    private static JsonObject SahiplikGirdisi(DzModel M, string u)
    {
        var e = M.El(u);
        // Element fields are renamed for the ownership input: sahip becomes checkout and sahipAdi
        // becomes sahip.
        return new JsonObject { ["uid"] = u, ["checkout"] = DzPy.K(e["sahip"]), ["guncellik"] = DzPy.K(e["guncellik"]), ["sahip"] = DzPy.K(e["sahipAdi"]) };
    }

    public static List<JsonObject> Sirala(List<JsonObject> l)
    {
        // Order keys are RiskliOnceSira, then RiskAgirlikSira, then the finding code via
        // KodKarsilastir, then planId. Records equal on all four keep their input order.
        return DzPy.KararliSirala(l, (a, b) =>
        {
            var c = RiskliOnceSira(a).CompareTo(RiskliOnceSira(b));
            if (c != 0)
            {
                return c;
            }
            c = RiskAgirlikSira(a).CompareTo(RiskAgirlikSira(b));
            if (c != 0)
            {
                return c;
            }
            c = DzPy.KodKarsilastir(DzPy.S(a["kod"]), DzPy.S(b["kod"]));
            if (c != 0)
            {
                return c;
            }
            return DzPy.Sira.Compare(DzPy.Sz(a["planId"]), DzPy.Sz(b["planId"]));
        });
    }

    public static string OnayKodu(IEnumerable<JsonObject> sira)
    {
        // Per plan the code covers planId, the chosen candidate, each snapshot entry's ozet value
        // and the approvable flag; other fields do not affect it.
        var ozet = sira.Select(r =>
        {
            var c = new JsonObject();
            foreach (var kv in DzPy.O(r["anlikGoruntu"]))
            {
                c[kv.Key] = DzPy.K(kv.Value!["ozet"]);
            }
            return (JsonNode)DzPy.Dizi(new JsonNode?[] { DzPy.K(r["planId"]), DzPy.K(r["secilenAday"]), c, DzPy.K(r["onaylanabilir"]) });
        });
        // The canonical JSON is hashed with SHA-256, and the first 8 hex digits are upper-cased
        // and split 4 and 4, so a digest starting "3f9a0c7e" yields "3F9A-0C7E".
        var g = DzPy.Sha256Hex(DzPy.Kanonik(DzPy.Dizi(ozet))).Substring(0, 8).ToUpperInvariant();
        return g.Substring(0, 4) + "-" + g.Substring(4, g.Length - 4);
    }

    private static bool PyIntMi(JsonNode? n, out long l)
    {
        return DzPy.TamMi(n, out l);
    }

    public static JsonObject OnayOzeti(DzModel M, JsonObject on, JsonNode azamiN, JsonNode atlaN, JsonObject ayar)
    {
        var b = DzSabit.Birlestir(ayar);
        // The page size falls back to the merged settings only when no value is passed.
        var azamiHam = DzPy.Bos(azamiN) ? b["azami"] : azamiN;
        // The page size must be an integer from 1 to 100 and the skip count an integer of 0 or
        // more; anything else gives DZ-SAYFA.
        if (!PyIntMi(azamiHam, out var azami) || azami < 1 || azami > 100
            || !PyIntMi(atlaN, out var atla) || atla < 0)
        {
            return new JsonObject { ["hata"] = "DZ-SAYFA" };
        }
        var planlar = DzPy.A(on["planlar"]).Select(x => DzPy.O(x)).ToList();
        var n = planlar.Count;
        // With plans present, the skip count must point inside the list. An empty list accepts any
        // valid skip count.
        if (n > 0 && atla >= n)
        {
            return new JsonObject { ["hata"] = "DZ-SAYFA" };
        }

        var tur = new Dictionary<string, int> { ["OTOMATIK"] = 0, ["ONERILI"] = 0, ["YALNIZ_RAPOR"] = 0 };
        var risk = new Dictionary<string, int> { ["VERI"] = 0, ["GEOMETRI"] = 0, ["SILME"] = 0 };
        int riskGeriAlinamaz = 0, tekTek = 0, onaylanamaz = 0;
        int olusan = 0, silinen = 0;
        var degisen = new HashSet<string>();

        foreach (var r in planlar)
        {
            // tur must be OTOMATIK, ONERILI or YALNIZ_RAPOR; any other value makes the dictionary
            // indexer throw KeyNotFoundException.
            tur[DzPy.Sz(r["tur"])] += 1;
            // Plans without a risk, such as report-only or abandoned-early ones, are left out of
            // the risk, irreversible and one-by-one counts.
            if (DzPy.T(r["risk"]))
            {
                risk[DzPy.Sz(r["risk"])] += 1;
                if (!DzPy.T(r["geriAlinabilir"]))
                {
                    riskGeriAlinamaz++;
                }
                if (DzPy.T(r["tekTekOnay"]))
                {
                    tekTek++;
                }
            }
            if (DzPy.S(r["tur"]) != "YALNIZ_RAPOR" && !DzPy.T(r["onaylanabilir"]))
            {
                onaylanamaz++;
            }
            foreach (var f in DzPy.A(r["fark"]))
            {
                var up = DzPy.Sz(f!["degisim"]);
                // Changed elements are counted once per uid, while every other entry counts per
                // row. Anything that is neither DEGISTI nor OLUSTU is taken as a deletion.
                if (up == "DEGISTI")
                {
                    degisen.Add(DzPy.Sz(f["uid"]));
                }
                else if (up == "OLUSTU")
                {
                    olusan++;
                }
                else
                {
                    silinen++;
                }
            }
        }
        var satirlar = new List<string>
        {
            "Düzeltme önizlemesi — " + DzPy.PyStr(on["belge"]!["ad"]) + ": " + n + " plan ("
                + tur["OTOMATIK"] + " otomatik, " + tur["ONERILI"] + " önerili, "
                + tur["YALNIZ_RAPOR"] + " yalnız rapor)",
            "Risk: " + risk["VERI"] + " yalnız veri, " + risk["GEOMETRI"]
                + " geometri, " + risk["SILME"] + " silme; geri alınamaz " + riskGeriAlinamaz
                + "; tek tek onay gereken " + tekTek,
            "Değişecek eleman " + degisen.Count + ", yeni eleman " + olusan + ", silinecek eleman " + silinen
                + "; onaylanamaz " + onaylanamaz,
            "Onay kodu: " + DzPy.Sz(on["onayKodu"]),
        };
        var kop = KopyaOnerisi(on, b);
        if (DzPy.T(kop["oneri"]))
        {
            satirlar.Add(DzPy.Sz(kop["metin"]));
        }
        if (n == 0)
        {
            satirlar.Add("Gösterilecek plan yok");
            return new JsonObject { ["satirlar"] = DzPy.Dizi(satirlar), ["toplam"] = 0, ["atla"] = DzPy.K(atlaN), ["azami"] = DzPy.K(azamiHam), ["sonraki"] = null };
        }
        // Page end: with atla 20 and azami 10, n = 25 gives son = 25, a "21–25 / 25" header and
        // sonraki null, while n = 40 gives son = 30 and sonraki 30.
        var son = Math.Min((long)n, atla + azami);
        satirlar.Add("Gösterilen " + (atla + 1) + "–" + son + " / " + n);
        for (long i = atla; i < son; i++)
        {
            satirlar.Add(PlanSatiri(M, planlar[(int)i]));
        }
        // atla and azami echo the raw inputs, not the parsed numbers.
        return new JsonObject { ["satirlar"] = DzPy.Dizi(satirlar), ["toplam"] = n, ["atla"] = DzPy.K(atlaN), ["azami"] = DzPy.K(azamiHam), ["sonraki"] = son < n ? (JsonNode)son : null };
    }

    public static string PlanSatiri(DzModel M, JsonObject r)
    {
        var e = M.ElVeyaNull(DzPy.S(r["birincil"]));
        // The category's display name comes from DzSabit.KategoriAd, falling back to the raw
        // category, or "?" when the primary element is not in the model.
        var kat = e != null ? DzSabit.KategoriAd.GetValueOrDefault(DzPy.Sz(e["kategori"]), DzPy.Sz(e["kategori"])) : "?";
        var s = DzPy.PyStr(r["sira"]) + ". [" + DzPy.Sz(r["kod"]) + "] " + kat + " " + DzPy.Sz(r["etiket"]) + " — " + DzPy.Sz(r["baslik"]);
        var t = DzPy.Sz(r["tur"]);
        // Risk is left out of the label for report-only plans and for plans that stopped before a
        // risk was set.
        if (t == "YALNIZ_RAPOR" || DzPy.Bos(r["risk"]))
        {
            s += " (" + DzSabit.TurAd[t] + ")";
        }
        else
        {
            s += " (" + DzSabit.RiskAd[DzPy.Sz(r["risk"])] + ", " + DzSabit.TurAd[t] + ")";
        }
        if (DzPy.T(r["risk"]) && !DzPy.T(r["geriAlinabilir"]))
        {
            s += " · geri alınamaz";
        }
        if (DzPy.T(r["tekTekOnay"]))
        {
            s += " · tek tek onay";
        }
        if (DzPy.T(DzPy.G(r, "muhendisOnayi")))
        {
            s += " · mühendis onayı";
        }
        // Only notes at level UYARI are counted.
        int uy = DzPy.Ad(DzPy.G(r, "notlar")).Count(x => DzPy.S(x!["seviye"]) == "UYARI");
        if (uy > 0)
        {
            s += " · uyarı " + uy;
        }
        // A pending question takes precedence over the unapprovable reason, so at most one of the
        // two is shown.
        if (DzPy.T(DzPy.G(r, "soru")))
        {
            s += " · soru: " + DzPy.Sz(r["soru"]);
        }
        else if (t != "YALNIZ_RAPOR" && !DzPy.T(r["onaylanabilir"]))
        {
            s += " · onaylanamaz: " + DzPy.PyStr(r["neden"]);
        }
        return s;
    }
}
