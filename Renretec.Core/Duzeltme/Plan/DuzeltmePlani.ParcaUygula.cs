/*
 * Applies the operations of several selected plans, in the given order, directly to the model M,
 * and for each operation records the values before and after, the inverse operation and any
 * elements it created. Each plan must pass its own checks in turn: no DzHata thrown, a read-back
 * check after parameter writes, PlanKapanis, and the warning handling in UyariIsle. The first
 * failure returns an error that names that plan. After all plans run, KapiDenetle compares M with
 * a copy taken before any change. A success returns a log record; the warnings list is returned in
 * every case. GeriRed separately builds a rejection result.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Duzeltme;

namespace Renretec.Core.Duzeltme.Plan;

public sealed partial class DuzeltmePlani
{
    public static (JsonObject?, List<string>, JsonObject?) ParcaUygula(
        DzModel M,
        List<string> pidler,
        Dictionary<string, JsonObject> pl,
        Dictionary<string, JsonObject> onr,
        JsonObject? ay,
        string? ad,
        JsonArray? gunluk)
    {
        // Error object returned in the third slot of the tuple; the first slot is null whenever
        // this is used.
        JsonObject Hata(string kod, string mesaj, IEnumerable<string> planlar) =>
            new()
            {
                ["kod"] = kod,
                ["mesaj"] = mesaj,
                ["planlar"] = DzPy.Dizi(planlar),
            };

        // Copy of M taken before any plan runs; it is the baseline KapiDenetle compares the final
        // model against.
        var geriDenemem = M.Kopya();
        var uygulananlar = new JsonArray();
        var olusturulan = new JsonObject();
        var uyarilar = new List<string>();
        // Targets written by any plan; together with the ids of created elements they form the
        // element set the gate check examines.
        var yazmaAlanlari = new HashSet<string>();
        var denetCiktilari = new List<string>();
        foreach (var k in pidler)
        {
            var o = onr[k];
            var aday = SecilenAday(pl[k], o["secilenAday"]);
            // A new context for each plan, so the ids registered under temporary names and the
            // warnings collected belong to this plan only.
            var ctx = Baglam.Yeni();
            var islemler = new JsonArray();
            var silinenPlan = new JsonObject();
            var sira = 0;
            foreach (var n in DzPy.A(aday["islemler"]))
            {
                var i = DzPy.O(n);
                sira++;
                // Copy of the model just before this operation, because TersUret must build the
                // inverse from the state the operation started from.
                var M0 = M.Kopya();
                var yazilan = YazilanAlanlar(i);
                var hedef = DzPy.S(DzPy.G(i, "hedef"));
                var hedefDurumu = DzPy.T(DzPy.G(i, "hedef"));
                JsonObject onceki;
                // Before-values are read only when the DzPy.T result for the target allows it;
                // otherwise onceki stays empty.
                if (hedefDurumu)
                {
                    onceki = new JsonObject();
                    foreach (var a in yazilan)
                    {
                        onceki[a] = AlanDegeri(M, hedef, a);
                    }
                }
                else
                {
                    onceki = new JsonObject();
                }

                // The deleted element's fields and id are captured before UygulaIslem runs, since
                // afterwards M no longer holds it.
                if (DzPy.S(i["tur"]) == "SIL" && M.Has(hedef))
                {
                    silinenPlan[hedef] = new JsonObject
                    {
                        ["alanlar"] = Duz(M, hedef),
                        ["id"] = DzPy.K(M.El(hedef)["id"]),
                    };
                }

                try
                {
                    UygulaIslem(M, i, ctx);
                }
                catch (DzHata e)
                {
                    // The first failing operation stops the whole run; later operations and plans
                    // are not applied, and the error names only the current plan.
                    return (null, uyarilar, Hata(e.Kod, e.Mesaj, new[] { k }));
                }

                var tur = DzPy.Sz(i["tur"]);
                List<string> cikan;
                // Only creating operations read the ids that UygulaIslem registered under the
                // operation's gecici key; a missing key yields an empty list.
                if (tur == "OLUSTUR" || tur == "ETIKET_EKLE" || tur == "KAPAK_KOY")
                {
                    var gc = DzPy.S(DzPy.G(i, "gecici"));
                    List<string>? ic;
                    if (gc != null && ctx.Olusturulan.TryGetValue(gc, out ic))
                    {
                        cikan = ic!;
                    }
                    else
                    {
                        cikan = [];
                    }
                }
                else
                {
                    cikan = [];
                }

                var (ters, geriA, neden) = TersUret(M0, i, cikan);
                JsonObject sonrasi = new();
                if (tur == "OLUSTUR" || tur == "ETIKET_EKLE" || tur == "KAPAK_KOY")
                {
                    // For creating operations the before-state is replaced by "did not exist"
                    // entries, e.g. ids E1 and E2 give {E1:{var:false}, E2:{var:false}}.
                    onceki = new JsonObject();
                    foreach (var c in cikan)
                    {
                        onceki[c] = new JsonObject { ["var"] = false };
                    }

                    sonrasi = new JsonObject();
                    foreach (var c in cikan)
                    {
                        sonrasi[c] = new JsonObject
                        {
                            ["var"] = true,
                            ["kategori"] = DzPy.K(M.El(c)["kategori"]),
                        };
                    }
                }
                else
                {
                    sonrasi = new JsonObject();
                    if (hedefDurumu)
                    {
                        foreach (var a in yazilan)
                        {
                            sonrasi[a] = AlanDegeri(M, hedef, a);
                        }
                    }
                }

                islemler.Add(new JsonObject
                {
                    ["no"] = sira,
                    ["tur"] = tur,
                    ["hedef"] = DzPy.K(DzPy.G(i, "hedef")),
                    ["olusturulan"] = DzPy.Dizi(cikan),
                    ["islem"] = DzPy.K(i),
                    ["ters"] = ters,
                    ["geriAlinabilir"] = geriA,
                    ["neden"] = neden,
                    ["onceki"] = onceki,
                    ["sonrasi"] = sonrasi,
                });
                // Read-back check: after a PARAM_ATA, the target's p entry for that parameter must
                // equal the requested yeni value, or the run fails with the target and parameter
                // name as message.
                if (tur == "PARAM_ATA")
                {
                    var pAd = DzPy.Sz(i["param"]);
                    if (!DzPy.Esit(DzPy.G(M.El(hedef)["p"], pAd), i["yeni"]))
                    {
                        return (null, uyarilar, Hata("DZ-GERI-OKUMA", $"{hedef} {pAd}", new[] { k }));
                    }
                }

                // Deleted targets are skipped because they no longer exist in M, and ETIKET_EKLE
                // targets are never counted as written.
                if (hedefDurumu && M.Has(hedef) && tur != "ETIKET_EKLE")
                {
                    yazmaAlanlari.Add(hedef);
                }

                denetCiktilari.AddRange(cikan);
            }

            // Created ids are published under "planId/temporaryName" keys, e.g. "P1/g1", in the
            // order held by OlusturulanSira.
            foreach (var kvp in ctx.OlusturulanSira)
            {
                olusturulan[k + "/" + kvp] = DzPy.Dizi(ctx.Olusturulan[kvp]);
            }

            if (!PlanKapanis(M, pl[k]))
            {
                return (null, uyarilar, Hata("DZ-BULGU-KAPANMADI", k, new[] { k }));
            }

            // A GERI_AL result from UyariIsle rejects the plan, with its errors and blocking items
            // joined by "; " as the message; any other result lets the plan's warnings through.
            var r = UyariIsle(ctx.Uyarilar, ay);
            if (DzPy.S(r["sonuc"]) == "GERI_AL")
            {
                return (null, uyarilar,
                    Hata("DZ-REVIT-HATA",
                        string.Join("; ", DzPy.A(r["hatalar"]).Concat(DzPy.A(r["engelleyen"])).Select(DzPy.Sz)),
                        new[] { k }));
            }

            uyarilar.AddRange(DzPy.A(r["uyarilar"]).Select(DzPy.Sz));
            uygulananlar.Add(new JsonObject
            {
                ["planId"] = k,
                ["kod"] = DzPy.K(o["kod"]),
                ["islemler"] = islemler,
                ["silinenAnlikGoruntu"] = silinenPlan,
            });
        }

        // Elements that were written or created are all checked, and the created ids are also
        // passed on as their own list.
        var denetim = new HashSet<string>(yazmaAlanlari);
        denetim.UnionWith(denetCiktilari);
        var ihlaller = KapiDenetle(geriDenemem, M, denetim, denetCiktilari, ay);
        if (ihlaller.Count > 0)
        {
            // Each violation is traced back to the plans whose targets or created ids appear in
            // its elemanlar. A K01 violation anywhere pulls in every applied plan.
            var planIdleri = new List<string>();
            foreach (var uy in uygulananlar)
            {
                var us = new HashSet<string>();
                foreach (var ik in DzPy.A(uy["islemler"]))
                {
                    us.Add(DzPy.S(ik["hedef"]));
                    foreach (var n in DzPy.A(ik["olusturulan"]))
                    {
                        us.Add(DzPy.Sz(n));
                    }
                }

                if (!ihlaller.Any(x => DzPy.Ad(DzPy.G(x, "elemanlar")).Any(u => us.Contains(DzPy.S(u)))))
                {
                    if (!ihlaller.Any(x => DzPy.S(x["kural"]) == "K01"))
                    {
                        continue;
                    }
                }

                planIdleri.Add(DzPy.Sz(uy["planId"]));
            }

            // The message lists the violated rule codes joined by commas; when no plan could be
            // matched, every requested plan id is reported.
            return (null, uyarilar,
                Hata("DZ-KAPI-RET",
                    string.Join(",", ihlaller.Select(x => DzPy.Sz(x["kural"]))),
                    planIdleri.Count > 0 ? planIdleri : pidler));
        }

        return (new JsonObject
        {
            ["surum"] = 1,
            ["kayitId"] = gunluk != null ? $"K-{gunluk.Count + 1}" : "K-?",
            ["tur"] = "UYGULAMA",
            ["belge"] = new JsonObject
            {
                ["ad"] = DzPy.K(M.Belge["ad"]),
                ["yol"] = DzPy.K(M.Belge["yol"]),
            },
            ["revitIslemAdi"] = ad,
            ["planlar"] = uygulananlar,
            ["olusturulan"] = olusturulan,
        }, uyarilar, null);
    }

    /// <summary>
    /// Builds a rejection result: sonuc and hata come first, then the extra key/value pairs in
    /// order, then durumlar and gunluk.
    /// </summary>
    private static JsonObject GeriRed(string hata, JsonObject? durumlar, JsonArray? gunluk,
        params (string, JsonNode?)[] ek)
    {
        var o = new JsonObject
        {
            ["sonuc"] = "REDDEDILDI",
            ["hata"] = hata,
        };
        foreach (var (anah, deger) in ek)
        {
            o[anah] = deger;
        }

        // These two are set after the extra pairs, so an extra pair using either key is
        // overwritten.
        o["durumlar"] = DzPy.K(durumlar);
        o["gunluk"] = DzPy.K(gunluk);
        return o;
    }
}
