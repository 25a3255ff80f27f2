/*
 * Turns a finding `b` into proposals for a duplicate-element group (`ReceteD14`) or a wrong level
 * (`ReceteSev`), and also builds notes, merges settings and exports the model. Each recipe reads
 * its limits from `ayar` merged through `DzSabit.Birlestir`. It returns a one-item list. That item
 * is either a `Rapor` report, when automatic action is refused, or an `Aday` candidate whose rows
 * (`PARAM_ATA`, `SIL`, `ETIKET_EKLE`, `SEVIYE_ATA`) say what to change.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Duzeltme.Plan;

public sealed partial class DuzeltmePlani
{
    // ------------------------------------------------------------------
    // reçete_D14
    // ------------------------------------------------------------------
    public static List<JsonObject> ReceteD14(DzModel M, JsonObject b, JsonObject ayar)
    {
        var overrides = DzSabit.Birlestir(ayar);
        var E = M.E;
        // Sorting by numeric `id` fixes the order that later tie-breaks, parameter transfers and
        // deletions follow; the first uid always has the smallest id.
        var uids = DzPy.A(b["uidler"]).Select(DzPy.Sz)
            .OrderBy(u => E[u]!["id"]!.GetValue<double>()).ToList();
        // A group larger than `d14EnCokGrup` gets only a report and no deletion: with a limit of
        // 5, a group of 6 stops here.
        if (uids.Count > DzPy.D(overrides["d14EnCokGrup"]))
            return new List<JsonObject>
            {
                Rapor(1, $"Kopya eleman ({uids.Count})",
                     $"grup çok büyük ({uids.Count} > {DzPy.PyStr(overrides["d14EnCokGrup"])} [VARSAYILAN]); " +
                     "denetim anahtarı bu kategori için kaba olabilir [ÇIKARIM]; otomatik silme önerilmez"),
            };

        // Korkuluk alt elemanlarında karar üst korkuluklar üzerinden verilir.
        if (uids.Any(u => E[u]!["tip"]?.GetValue<string>() == "HY"))
        {
            // If any member is `HY`, the whole group is judged through each member's upper
            // element; one unreadable upper element blocks the decision.
            var ustSn = uids.Select(u => DzCiftYerlesim.UstDikmeUid(M, u)).ToList();
            if (ustSn.Any(s => s is null))
                return new List<JsonObject>
                {
                    Rapor(1, "Korkuluk alt elemanı",
                         "üst korkuluk okunamadı; alt eleman tek başına silinmez"),
                };
            var uniq = ustSn.Select(DzPy.Sz).Distinct().ToList();
            // When all members share one upper element, they are parts of the same railing, so
            // nothing is deleted.
            if (uniq.Count == 1)
                return new List<JsonObject>
                {
                    Rapor(1, "Korkuluk alt elemanı",
                         $"aynı korkuluğun alt elemanları üst üste ({uniq[0]}): korkuluk tipinin dikme/baluster " +
                         "yerleşimi düzeltilmeli; alt eleman silinmez (Revit yeniden üretir) [ÇIKARIM]"),
                };
            // The upper elements must agree on both `k` and `m`; otherwise they are treated as
            // distinct railings that share a part.
            var ustList = uniq.OrderBy(s => M.El(s)["id"]!.GetValue<double>()).ToList();
            var ilk = M.El(ustList[0]);
            bool ayniKategori = ustList.All(s => M.El(s)["k"]!.GetValue<string>() == ilk["k"]!.GetValue<string>());
            bool ayniMetot = ustList.All(s => M.El(s)["m"]!.GetValue<string>() == ilk["m"]!.GetValue<string>());
            if (!(ayniKategori && ayniMetot))
                return new List<JsonObject>
                {
                    Rapor(1, "Korkuluk alt elemanı",
                         $"farklı korkulukların ortak dikmesi ({string.Join(", ", ustList)}): birleşim/uç dikmesi " +
                         "korkuluk düzenlemesinde ayarlanmalı; alt eleman silinmez"),
                };
            // alt elemanlar korkuluk silinince kendiliğinden gider
            var alt = ReceteD14(M,
                new JsonObject { ["uidler"] = DzPy.Dizi(ustList) }, ayar);
            // The recursive call runs the full duplicate logic on the upper elements, then
            // prefixes its titles and appends the member uids to its reasons.
            foreach (var r in alt)
            {
                r["baslik"] = $"Kopya korkuluk: {DzPy.Sz(r["baslik"])}";
                r["gerekce"] = $"{DzPy.Sz(r["gerekce"])}; alt elemanlar ({string.Join(", ", uids)}) korkulukla birlikte gider";
            }
            return alt;
        }

        // Tag and hosted-element lists are computed once per uid and reused for the importance
        // test and for the tag transfer below.
        var etk = uids.ToDictionary(u => u, u => UygulananEtiketler(M, u));
        var barindir = uids.ToDictionary(u => u, u => BarindirilanElemanlar(M, u));
        // An element counts as locked when it has a non-null `gr` or `sabitli` is true; if two are
        // locked, at most one could survive, so the decision is left to the user.
        var kilitli = uids.Where(u => E[u]!["gr"] is not null || E[u]!["sabitli"]?.GetValue<bool>() == true).ToList();
        // An element is important when it carries tags or hosted elements, or has a non-empty
        // `closureOut`.
        var onemli = uids.Where(u => etk[u].Count > 0 || barindir[u].Count > 0 || (E[u]!["closureOut"]?.AsArray().Count ?? 0) > 0).ToList();
        if (kilitli.Count > 1)
            return new List<JsonObject>
            {
                Rapor(1, "Kopya eleman",
                     "birden çok kopya silinemez (grup üyesi ya da sabitlenmiş); hangisinin kalacağı kullanıcı kararı"),
            };
        var korunacak = uids.Where(u => onemli.Contains(u)).OrderBy(u => E[u]!["id"]!.GetValue<double>()).ToList();
        string gerekceKoru;
        string koru;
        // Two or more important copies cannot be merged automatically; the wording changes
        // depending on whether any of them has `closureOut` links.
        if (korunacak.Count > 1)
            return new List<JsonObject>
            {
                Rapor(1, "Kopya eleman",
                     !korunacak.Any(u => E[u]!["closureOut"]?.AsArray().Count > 0)
                         ? "birden çok kopya etiket/bağlantı taşıyor; hangisinin kalacağı kullanıcı kararı"
                         : "birden çok kopya bağlantı/barındırılan eleman/kilit taşıyor; hangisinin kalacağı kullanıcı kararı"),
            };
        if (korunacak.Count > 0)
        {
            koru = korunacak[0];
            gerekceKoru = "etiket/bağlantı taşıyan korunur";
        }
        else
        {
            // With no important copy, the copy with the highest `DolDegerSayisi` is kept; ties go
            // to the earliest in id order.
            int enCok = uids.Max(u => DolDegerSayisi(M, u));
            if (enCok > 0)
            {
                koru = uids.First(u => DolDegerSayisi(M, u) == enCok);
                gerekceKoru = "etiket/bağlantı taşıyan korunur";
            }
            else
            {
                // As a last resort, `ParamDanismaniAgirligi` decides. Example: ids 5, 9 and 12
                // with equal weight keep 5 and give the reason "en küçük kimlik korunur".
                int dm = uids.Max(u => ParamDanismaniAgirligi(E[u]));
                koru = uids.First(u => ParamDanismaniAgirligi(E[u]) == dm);
                gerekceKoru = koru == uids[0] ? "en küçük kimlik korunur" : "en çok dolu parametreli kopya korunur";
            }
        }
        // korunan dışındakiler silinir
        var silList = uids.Where(u => u != koru).ToList();

        var korunan = M.El(koru);
        var prmK = DzPy.O(korunan["p"]);
        var aktarP = new List<JsonObject>();
        var atlananP = new List<string>();
        var aktarE = new List<JsonObject>();
        var aktarG = new List<string>();
        foreach (var silUid in silList)
        {
            // Parameters of every deleted copy are walked in key order. Empty values are ignored,
            // so an empty field never overwrites anything.
            foreach (var kv in DzPy.O(M.El(silUid)["p"]).OrderBy(kv => kv.Key, DzPy.Sira))
            {
                string adp = kv.Key;
                var deger = kv.Value;
                if (DzPy.BosVeyaBosDize(deger)) continue;
                var korundakiDeger = DzPy.G(prmK, adp);
                // A value moves only to a parameter the kept element already has and that is not
                // listed in its `saltOkunurP`.
                if (!prmK.ContainsKey(adp) || DzPy.Icinde(adp, korunan["saltOkunurP"])) continue;
                if (DzPy.BosVeyaBosDize(korundakiDeger))
                {
                    // Only the first value found for a parameter is transferred. With several
                    // deleted copies, the one earliest in id order wins.
                    if (!aktarP.Any(x => DzPy.S(x["param"]) == adp))
                        aktarP.Add(new JsonObject { ["tur"] = "PARAM_ATA", ["hedef"] = koru, ["param"] = adp,
                                                     ["yeni"] = DzPy.K(deger), ["eski"] = DzPy.K(korundakiDeger) });
                }
                else if (!DzPy.Esit(korundakiDeger, deger))
                    aktarG.Add($"{adp} '{DzPy.PyStr(korundakiDeger)}' ({koru}) / '{DzPy.PyStr(deger)}' ({silUid})");
            }
            foreach (var kim in etk[silUid])
            {
                var et = M.El(kim);
                var gorunusler = DzPy.Ad(et["gorunusler"]);
                JsonNode? gor = gorunusler.Count > 0 ? gorunusler[0] : null;
                // A tag can be recreated only if it has a first view, `kutu2d` and `konum`, and
                // that view is also one of the kept element's views.
                if (!DzPy.T(gor) || !DzPy.T(DzPy.G(et, "kutu2d")) || !DzPy.T(DzPy.G(et, "konum"))
                    || !DzPy.Icinde(DzPy.Sz(gor), korunan["gorunusler"]))
                {
                    atlananP.Add(kim);
                    continue;
                }
                // Temporary ids run `yeni:1`, `yeni:2`, … across all deleted copies. The new tag
                // is placed at the first two `konum` coordinates without a leader.
                aktarE.Add(new JsonObject
                {
                    ["tur"] = "ETIKET_EKLE",
                    ["gecici"] = $"yeni:{aktarE.Count + 1}",
                    ["hedef"] = koru,
                    ["gorunus"] = DzPy.K(gor),
                    ["etiketTipi"] = DzPy.K(et["tip"]),
                    ["nokta"] = DzPy.Dizi(DzPy.K(et["konum"][0]), DzPy.K(et["konum"][1])),
                    ["lider"] = false,
                    ["kutu2d"] = DzPy.K(et["kutu2d"]),
                });
            }
        }
        // etiket aktarılamıyorsa silme üretilmez.
        if (atlananP.Count > 0)
        {
            // A single untransferable tag cancels the whole proposal and returns a report with a
            // note listing the skipped tags.
            var r = Rapor(1, "Kopya eleman",
                         korunacak.Count > 0
                             ? "birden çok kopya etiket/bağlantı taşıyor; hangisinin kalacağı kullanıcı kararı"
                             : $"etiket aktarılamıyor (görünüş/konum bilgisi yok): {string.Join(", ", atlananP)}");
            r["notlar"] = DzPy.Dizi(Not("BILGI", "ETIKET-AKTARIM", $"aktarılamayan etiket (görünüş/konum yok): {string.Join(", ", atlananP)}"));
            return new List<JsonObject> { r };
        }

        // Rows are ordered as parameter assignments, then one `SIL` per deleted copy, then the new
        // tags.
        var satirlar = DzPy.Dizi(aktarP.Cast<JsonNode>().Concat(silList.Select(u => (JsonNode)new JsonObject
        {
            ["tur"] = "SIL", ["hedef"] = u,
        })).Concat(aktarE));

        var toplar = new List<string>();
        if (aktarP.Count > 0) toplar.Add($"parametre {aktarP.Count}");
        if (aktarE.Count > 0) toplar.Add($"etiket {aktarE.Count}");

        // Example title: "Kopyayı sil (2); korunan X + aktarım: parametre 1, etiket 3"; the suffix
        // appears only when something is transferred.
        var baslik = $"Kopyayı sil ({silList.Count}); korunan {koru}" + (toplar.Count > 0 ? $" + aktarım: {string.Join(", ", toplar)}" : "");
        var gerekce = gerekceKoru + (toplar.Count > 0 ? $"; aktarılır: {string.Join(", ", aktarP.Select(x => DzPy.Sz(x["param"])).Concat(silList.SelectMany(u => BarindirilanElemanlar(M, u))))}" : "");
        // Collected conflicts become the candidate's question; with none, it is null.
        string? neden = aktarG.Count > 0 ? $"Kopyalarda farklı değer: {string.Join("; ", aktarG)}. Hangisi kalsın?" : null;
        var aday = Aday(1, "ONERILI", baslik, satirlar, gerekce, neden);
        // Deleting a copy that has `tasiyici` true flags the candidate for engineer approval and
        // attaches a warning note.
        if (silList.Any(u => E[u]!["tasiyici"]?.GetValue<bool>() == true))
        {
            aday["muhendisOnayi"] = true;
            aday["notlar"] = DzPy.Dizi(Not("UYARI", "TASIYICI", "Taşıyıcı elemanın kopyası siliniyor: metraj ve analitik model değişir; mühendis onayı gerekir."));
        }
        return new List<JsonObject> { aday };
    }

    // ------------------------------------------------------------------
    // seviye reçetesi
    // ------------------------------------------------------------------
    public static List<JsonObject> ReceteSev(DzModel M, JsonObject b, JsonObject ayar)
    {
        var overrides = DzSabit.Birlestir(ayar);
        string uid = DzPy.Sz(b["uid"]);
        var e = M.El(uid);
        // An explicit `olcu.altKot` in the finding takes priority; otherwise the bottom comes from
        // `kutu[2]`, then `konum[2]`, and stays null if neither is present.
        var alt = DzPy.G(DzPy.Or(DzPy.G(b, "olcu"), new JsonObject()), "altKot");
        double? altKot =
            DzPy.Bos(alt) ? (DzPy.T(DzPy.G(e, "kutu")) ? DzPy.D(e["kutu"]![2]) : (DzPy.T(DzPy.G(e, "konum")) ? DzPy.D(e["konum"]![2]) : null))
            : DzPy.D(alt);
        // Levels are sorted by elevation, then by uid, so the last match below is the highest one.
        var seviyeler = M.Dizi("seviyeler").Select(s => DzPy.O(s))
            .OrderBy(s => DzPy.D(s["kot"])).ThenBy(s => DzPy.Sz(s["uid"]), DzPy.Sira).ToList();
        var seviyeAd = new Dictionary<string, string>();
        foreach (var sev in seviyeler)
            seviyeAd[DzPy.Sz(sev["uid"])] = DzPy.Sz(sev["ad"]);
        if (altKot is null) return new List<JsonObject> { Rapor(1, "Seviye", "elemanın kotu okunamadı") };
        double altK = altKot.Value;
        double tol = DzPy.D(overrides["seviyeToleransMm"]);
        // The chosen level is the highest one at or below bottom + tolerance; the `1e-9` absorbs
        // floating-point error at the exact boundary. Example: bottom 3020, tolerance 50 and
        // levels at 0, 3000 and 3060 pick 3060.
        var altta = seviyeler.Where(s => DzPy.D(s["kot"]) <= altK + tol + 1e-9).ToList();
        if (altta.Count == 0) return new List<JsonObject> { Rapor(1, "Seviye", $"elemanın altında seviye yok (alt kot {DzPy.TrSayi(altK)} mm)") };
        var yeni = altta[^1];
        // The already-correct check comes before the host and group checks, so a correct element
        // reports that even if it is hosted or grouped.
        if (DzPy.Esit(yeni["uid"], e["seviye"])) return new List<JsonObject> { Rapor(1, "Seviye", $"seviye zaten doğru ({DzPy.Sz(yeni["ad"])})") };
        if (DzPy.T(DzPy.G(e["iliski"], "host")) || DzPy.T(DzPy.G(e, "hostlu")))
            return new List<JsonObject> { Rapor(1, "Seviye: host'lu eleman", "seviyesi host'tan gelir; host'un seviyesi düzeltilmeli") };
        if (DzPy.T(e["grupta"])) return new List<JsonObject> { Rapor(1, "Seviye: grup üyesi", "grup üyesi eleman değiştirilmez (DZ-GRUP)") };
        // The old level is shown by name when its uid is in the level table; otherwise its raw
        // value is printed.
        string eski = DzPy.S(e["seviye"]) is { } sv && seviyeAd.TryGetValue(sv, out var a) ? a : DzPy.PyStr(e["seviye"]);
        var aday = Aday(1, "ONERILI", $"Seviye: {eski} → {DzPy.Sz(yeni["ad"])} (konum aynı kalır)",
                       DzPy.Dizi(new JsonObject { ["tur"] = "SEVIYE_ATA", ["hedef"] = uid, ["yeniSeviye"] = DzPy.K(yeni["uid"]) }),
                       $"alt kot {DzPy.TrSayi(altK)} mm; altındaki en yakın seviye " +
                       $"{DzPy.Sz(yeni["ad"])} ({DzPy.TrSayi(yeni["kot"])} mm, tolerans {DzPy.TrSayi(tol)} mm [VARSAYILAN]); " +
                       "seviye bağı bilerek seçilmiş olabilir");
        // A tagged element gets a warning, because its tags stay in views of the old level.
        if (Etiketli(M, uid))
            aday["notlar"] = DzPy.Dizi(Not("UYARI", "ETIKET", "Elemanın etiketleri eski seviyenin " +
                                          "görünüşlerinde; eleman o görünüşte görünmezse etiket yetim kalabilir [ÇIKARIM]."));
        return new List<JsonObject> { aday };
    }

    // ------------------------------------------------------------------
    // not / ayar / model dışa aktarımı
    // ------------------------------------------------------------------
    public static JsonObject Not(string seviye, string kod, string metin, string? kuralId = null)
    {
        var o = new JsonObject { ["seviye"] = seviye, ["kod"] = kod, ["metin"] = metin };
        // The `kural` key is written only when a non-empty rule id is given.
        if (!string.IsNullOrEmpty(kuralId)) o["kural"] = kuralId;
        return o;
    }

    private static JsonObject Ayar(JsonObject? a, JsonObject? b)
    {
        var d = new JsonObject();
        // `b` is copied after `a`, so a key present in both takes `b`'s value.
        if (a is not null) foreach (var kv in a) d[kv.Key] = DzPy.K(kv.Value);
        if (b is not null) foreach (var kv in b) d[kv.Key] = DzPy.K(kv.Value);
        return d;
    }

    public static JsonObject ModelDisa(DzModel M)
    {
        var elemanlar = new JsonObject();
        // Uids are ordered once by `DzPy.Sirali`, and that same order is used both for the
        // `elemanlar` keys and for the `uidler` array.
        var sirali = DzPy.Sirali(M.E.Select(kv => kv.Key));
        foreach (var s in sirali)
            elemanlar[s] = Duz(M, s);
        return new JsonObject { ["elemanlar"] = elemanlar, ["uidler"] = DzPy.Dizi(sirali) };
    }
}
