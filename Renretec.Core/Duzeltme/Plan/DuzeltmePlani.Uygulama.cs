/*
 * Applies approved repair plans to the model M in stages. Each stage can stop early with a Red
 * result: document flags and identity against the preview `on`, shared-worker ownership of
 * affected elements, drift between each plan's snapshot and the current model, then a size split
 * by Parcala. What survives is applied chunk by chunk through ParcaUygula. A clone of `durumlar`
 * records each plan's state change through DzSabit.GecisYeni as plans conflict, fail or succeed.
 * The request's mode decides whether a whole chunk or a single plan is rolled back on error.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Renretec.Core.Duzeltme.Plan;

/// <summary>DuzeltmePlani.cs — onaylı planları Revit işlemlerine dönüştür;
/// belge bütünlüğü → paylaşımlı işçi sahipliği → anlık görüntü çakışması → boyut → uygulama.</summary>
public sealed partial class DuzeltmePlani
{
    public static JsonObject Uygula(
        DzModel M, JsonObject on, JsonArray planlar, JsonObject durumlar, JsonObject istek,
        JsonObject ayar, JsonArray gunluk)
    {
        // The merged settings `b` carry the limits later used by Parcala and ParcaUygula.
        var b = DzSabit.Birlestir(ayar);
        // A missing "mod" means all-or-nothing; any other value takes the per-plan path below.
        var mod = DzPy.S(DzPy.G(istek, "mod")) ?? "HEPSI_YA_DA_HICBIRI";
        var belge = M.Belge;
        // Conditions are checked in this order and the first true one returns its refusal code;
        // the document counts as different when either its name or its path differs from the
        // preview's.
        foreach (var (koşul, ad) in new (bool, string)[]
        {
            (DzPy.T(belge["korumali"]), "DZ-BELGE-KORUMALI"),
            (DzPy.T(belge["saltOkunur"]), "DZ-BELGE-SALTOKUNUR"),
            (DzPy.T(belge["acikIslem"]), "DZ-BELGE-ACIKISLEM"),
            (!DzPy.Esit(on["belge"]!["ad"], belge["ad"]) || !DzPy.Esit(on["belge"]!["yol"], belge["yol"]), "DZ-BELGE-FARKLI"),
        })
            if (koşul) return Red(ad, durumlar, gunluk);

        // Both lookups are keyed by planId, so a duplicated planId keeps only its last row.
        var onRow = new Dictionary<string, JsonObject>();
        foreach (var x in DzPy.A(on["planlar"]))
            onRow[DzPy.Sz(x!["planId"])] = (JsonObject)x!;
        var planRow = new Dictionary<string, JsonObject>();
        foreach (var x in planlar)
            planRow[DzPy.Sz(x!["planId"])] = (JsonObject)x!;
        // Selection follows the preview's order and keeps only plans whose status is exactly
        // "ONAYLANDI"; a plan present in `planlar` but absent from the preview is never applied.
        var secilen = DzPy.A(on["planlar"]).Select(x => DzPy.O(x))
            .Where(r => DzPy.S(DzPy.G(durumlar, DzPy.Sz(r["planId"]))) == "ONAYLANDI")
            .ToList<JsonObject>();
        // With nothing approved, the result is "BOS" and neither the model nor the journal gets a
        // new entry.
        if (secilen.Count == 0)
            return new JsonObject { ["sonuc"] = "BOS", ["hata"] = "DZ-ONAYLI-YOK", ["durumlar"] = DzPy.K(durumlar), ["gunluk"] = DzPy.K(gunluk) };

        // Later state transitions are written to this clone.
        var onayli = (JsonObject)durumlar.DeepClone();
        JsonObject sahiplik = null;
        if (DzPy.T(belge["paylasimli"]))
        {
            // Ownership is decided for the sorted, de-duplicated union of affected element ids
            // across selected plans, filtered to elements the model has.
            sahiplik = SahiplikKarar(
                DzPy.Sirali(secilen.SelectMany(r => DzPy.A(r["etkilenen"]).Select(x => DzPy.Sz(x)))
                    .Distinct().Where(M.Has)).Select(u => SahiplikGirdisi(M, u)).ToList(),
                DzPy.T(DzPy.G(istek, "sahiplikAl")), DzPy.G(istek, "checkoutSonucu"));
            // When checkout was called, the claimed elements are marked as owned in the model
            // before the permission check, so the mark stays even if the request is then refused.
            if (DzPy.T(sahiplik["checkoutCagrildi"]))
                foreach (var s in DzPy.A(sahiplik["sahiplenilen"]))
                    M.El(DzPy.Sz(s))["sahip"] = "OwnedByCurrentUser";
            if (!DzPy.T(sahiplik["izin"]))
                return Red(DzPy.Sz(sahiplik["kod"]), durumlar, gunluk, ("sahiplik", DzPy.K(sahiplik)));
        }

        var cakisma = new JsonArray();
        foreach (var r in secilen)
        {
            // The snapshot maps each uid to a summary and its field values; the field map lists
            // which fields Anlik must re-read now.
            var gor = DzPy.O(r["anlikGoruntu"]);
            var h = new AlanHaritasi();
            foreach (var kv in gor)
                h.Koy(kv.Key, DzPy.O(kv.Value!["alanlar"]).Select(x => x.Key).ToList());
            var simdi = Anlik(M, h);
            var farklar = new JsonArray();
            foreach (var uid in DzPy.Sirali(h.Sira))
            {
                // Matching summaries skip the field-by-field check; otherwise each differing field
                // is listed with its preview and current value.
                if (DzPy.Sz(simdi[uid]!["ozet"]) == DzPy.Sz(gor[uid]!["ozet"])) continue;
                foreach (var alan in h.Harita[uid])
                {
                    var simdiAlan = simdi[uid]!["alanlar"]![alan];
                    var goruntuAlan = gor[uid]!["alanlar"]![alan];
                    if (!DzPy.Esit(simdiAlan, goruntuAlan))
                        farklar.Add(new JsonObject { ["uid"] = uid, ["alan"] = alan, ["onizleme"] = DzPy.K(goruntuAlan), ["simdi"] = DzPy.K(simdiAlan) });
                }
            }
            if (farklar.Count > 0)
                cakisma.Add(new JsonObject { ["planId"] = DzPy.K(r["planId"]), ["farklar"] = farklar });
        }
        // Every drifting plan moves through UYGULA_CAKISMA; all-or-nothing refuses the whole
        // request, other modes drop just those plans and continue.
        if (cakisma.Count > 0)
        {
            foreach (var c in cakisma)
            {
                var pid = DzPy.Sz(c!["planId"]);
                onayli[pid] = DzSabit.GecisYeni(DzPy.Sz(onayli[pid]), "UYGULA_CAKISMA");
            }
            if (mod == "HEPSI_YA_DA_HICBIRI")
                return Red("DZ-CAKISMA", onayli, gunluk, ("cakisma", DzPy.K(cakisma)));
            var cp = new HashSet<string>(cakisma.Select(c => DzPy.Sz(c!["planId"])));
            secilen = secilen.Where(r => !cp.Contains(DzPy.Sz(r["planId"]))).ToList();
        }

        // Record count is OLUSTUR operations plus open ends of each existing KAPAK_KOY target,
        // e.g. two OLUSTUR and one KAPAK_KOY whose target has three open ends gives 5.
        var sayim = new List<Sayim>();
        foreach (var r in secilen)
        {
            var id = DzPy.Sz(r["planId"]);
            // Operations come from the candidate in the plan row chosen by the preview's
            // "secilenAday".
            var seçili = DzPy.A(SecilenAday(planRow[id], r["secilenAday"])["islemler"])
                .Select(o => DzPy.O(o)).ToList();
            var kayda = seçili.Count(o => DzPy.S(o["tur"]) == "OLUSTUR")
                      + seçili.Where(o => DzPy.S(o["tur"]) == "KAPAK_KOY" && M.Has(DzPy.S(o["hedef"])))
                              .Sum(o => AcikUclar(M, DzPy.Sz(o["hedef"])).Count);
            var etiket = (double)seçili.Count(o => DzPy.S(o["tur"]) == "ETIKET_EKLE");
            sayim.Add(new Sayim(id, seçili.Count, kayda, etiket));
        }
        // Parcala groups plan ids into chunks within the limits in `b`; a set "hata" means some
        // plan fits no chunk.
        var parca = Parcala(sayim, b);
        if (!DzPy.Bos(parca["hata"]))
            return Red("DZ-BOYUT", durumlar, gunluk, ("sigmayan", DzPy.K(parca["sigmayan"])));
        var parcalar = DzPy.A(parca["parcalar"])
            .Select(x => DzPy.A(x).Select(e => DzPy.Sz(e)).ToList()).ToList();
        // More than one chunk needs an explicit "parcala" in the request, otherwise the refusal
        // reports the chunk count.
        if (parcalar.Count > 1 && !DzPy.T(DzPy.G(istek, "parcala")))
            return Red("DZ-BOYUT", durumlar, gunluk, ("parcaSayisi", (JsonNode)parcalar.Count));

        var kayitlar = new JsonArray();
        var uyari = new List<string>();
        var basarisiz = new JsonArray();
        for (var indeks = 0; indeks < parcalar.Count; indeks++)
        {
            var parca1 = parcalar[indeks];
            (long, long)? hi = parcalar.Count > 1 ? (indeks + 1, parcalar.Count) : null;
            var id = IslemAdi(parca1.Select(pid => DzPy.Sz(onRow[pid]["kod"])), parca1.Count, "Duzelt", hi);
            if (mod == "HEPSI_YA_DA_HICBIRI")
            {
                // The copy taken before applying is restored on error, so a failed chunk leaves no
                // partial change in M.
                var dondur = M.Kopya();
                var (kayit, yazUyarı, hata) = ParcaUygula(M, parca1, planRow, onRow, b, id, gunluk);
                if (hata != null)
                {
                    M.Yukle(dondur);
                    // Every plan named by the error moves through UYGULA_HATA and gets a failure
                    // entry; the chunk is recorded as rolled back and the loop goes on.
                    foreach (var pid in DzPy.A(hata["planlar"]))
                    {
                        var pp = DzPy.Sz(pid);
                        onayli[pp] = DzSabit.GecisYeni(DzPy.Sz(onayli[pp]), "UYGULA_HATA");
                        basarisiz.Add(new JsonObject
                        {
                            ["planId"] = pp, ["kod"] = DzPy.K(hata["kod"]),
                            ["mesaj"] = DzPy.K(DzPy.G(hata, "mesaj")) ?? "",
                        });
                    }
                    kayitlar.Add(new JsonObject
                    {
                        ["islemAdi"] = id, ["planlar"] = DzPy.Dizi(parca1),
                        ["sonuc"] = "GERI_ALINDI", ["hata"] = DzPy.K(hata["kod"]),
                    });
                    continue;
                }
                foreach (var pid in parca1)
                    onayli[pid] = DzSabit.GecisYeni(DzPy.Sz(onayli[pid]), "UYGULA_TAMAM");
                uyari.AddRange(yazUyarı);
                // ParcaUygula's record for the whole chunk is appended to the journal only on
                // success.
                gunluk.Add(kayit);
                kayitlar.Add(new JsonObject
                {
                    ["islemAdi"] = id, ["planlar"] = DzPy.Dizi(parca1),
                    ["sonuc"] = "KAYDEDILDI", ["kayitId"] = DzPy.K(kayit["kayitId"]),
                });
                continue;
            }
            // Per-plan path: each plan gets its own copy and rollback, so one failure does not
            // undo its chunk neighbours.
            var başarılı = new List<string>();
            var kayıtlar2 = new List<JsonObject>();
            foreach (var pid in parca1)
            {
                var dondur = M.Kopya();
                // No journal is passed here; successes are merged into a single record after the
                // loop.
                var (kayit, yazUyarı, hata) = ParcaUygula(M, new List<string> { pid }, planRow, onRow, b, id, null);
                if (hata != null)
                {
                    M.Yukle(dondur);
                    onayli[pid] = DzSabit.GecisYeni(DzPy.Sz(onayli[pid]), "UYGULA_HATA");
                    basarisiz.Add(new JsonObject
                    {
                        ["planId"] = pid, ["kod"] = DzPy.K(hata["kod"]),
                        ["mesaj"] = DzPy.K(DzPy.G(hata, "mesaj")) ?? "",
                    });
                    continue;
                }
                uyari.AddRange(yazUyarı);
                kayıtlar2.Add(kayit);
                başarılı.Add(pid);
                onayli[pid] = DzSabit.GecisYeni(DzPy.Sz(onayli[pid]), "UYGULA_TAMAM");
            }
            // If no plan in the chunk succeeded, the chunk is recorded as rolled back with an
            // empty plan list.
            if (başarılı.Count > 0)
            {
                // The name is rebuilt from the successful plans only, keeping the chunk position.
                var md = IslemAdi(başarılı.Select(p => DzPy.Sz(onRow[p]["kod"])), başarılı.Count, "Duzelt", hi);
                var olusturulan = new JsonObject();
                foreach (var kayit in kayıtlar2)
                    foreach (var kv in DzPy.O(kayit["olusturulan"]))
                        olusturulan[kv.Key] = DzPy.K(kv.Value);
                // The merged record's id is "K-" plus the journal length plus one, e.g. four
                // entries give "K-5"; in merged "olusturulan", later plans overwrite equal keys.
                var md2 = new JsonObject
                {
                    ["surum"] = 1,
                    ["kayitId"] = "K-" + (gunluk.Count + 1),
                    ["tur"] = "UYGULAMA",
                    ["belge"] = DzPy.K(on["belge"]),
                    ["revitIslemAdi"] = md,
                    ["planlar"] = DzPy.Dizi(kayıtlar2.SelectMany(kyt =>
                        DzPy.A(kyt["planlar"]).Select(e => DzPy.K(e)))),
                    ["olusturulan"] = olusturulan,
                };
                gunluk.Add(md2);
                kayitlar.Add(new JsonObject
                {
                    ["islemAdi"] = md, ["planlar"] = DzPy.Dizi(başarılı),
                    ["sonuc"] = "KAYDEDILDI", ["kayitId"] = DzPy.K(md2["kayitId"]),
                });
            }
            else
                kayitlar.Add(new JsonObject
                {
                    ["islemAdi"] = id, ["planlar"] = new JsonArray(),
                    ["sonuc"] = "GERI_ALINDI",
                });
        }
        // "UYGULANDI" needs every chunk saved and no conflict or failure; otherwise "KISMI" if any
        // chunk saved, else "REDDEDILDI", with a conflict code taking precedence over the first
        // failure's code.
        var hepsi = kayitlar.All(s => DzPy.S(s!["sonuc"]) == "KAYDEDILDI") && cakisma.Count == 0 && basarisiz.Count == 0;
        return new JsonObject
        {
            ["sonuc"] = hepsi ? "UYGULANDI" : (kayitlar.Any(s => DzPy.S(s!["sonuc"]) == "KAYDEDILDI") ? "KISMI" : "REDDEDILDI"),
            ["hata"] = hepsi ? null : (cakisma.Count > 0 ? (JsonNode)"DZ-CAKISMA" : (basarisiz.Count > 0 ? DzPy.K(basarisiz[0]!["kod"]) : null)),
            ["parcalar"] = kayitlar, ["cakisma"] = cakisma, ["basarisiz"] = basarisiz,
            ["uyarilar"] = DzPy.Dizi(uyari), ["sahiplik"] = DzPy.K(sahiplik),
            ["durumlar"] = onayli, ["gunluk"] = DzPy.K(gunluk),
        };
    }
}
