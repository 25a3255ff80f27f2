/*
 * Approves or rejects plan steps from a request and says when a copy of the model should be tried
 * first. KopyaOnerisi only looks at approvable plans. Onayla resolves the request's sequence
 * selections with SiraCoz, checks each plan against its current state from Durum, and returns
 * either the full error list or a new state map. The caller's state object is never modified;
 * changes go to a deep clone. Red and SecilenAday shape rejection results and pick the chosen
 * candidate.
 */
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace Renretec.Core.Duzeltme.Plan;

/// <summary>
/// Plan okuma, önerilen onay kapsamı, seçim/aday kontratları ve onay
/// komutu.
/// </summary>
public sealed partial class DuzeltmePlani
{
    /// <summary>
    /// Plan bloğundan kopya-önerisi üretir.
    /// </summary>
    public static JsonObject KopyaOnerisi(JsonObject on, JsonObject ayar)
    {
        // The merged settings supply the GEOMETRI threshold. Any single SILME plan triggers the
        // suggestion. For geometry, the count must exceed the threshold: with a threshold of 2,
        // three GEOMETRI plans trigger it but two do not.
        var a = DzSabit.Birlestir(ayar);
        var plan = DzPy.A(on["planlar"]).Where(r => DzPy.T(r!["onaylanabilir"])).ToList();
        bool silme = plan.Any(r => DzPy.S(r!["risk"]) == "SILME");
        var geo = plan.Count(r => DzPy.S(r!["risk"]) == "GEOMETRI");
        bool oneri = silme || geo > DzPy.D(a["kopyaGeometriEsigi"]);
        return new JsonObject
        {
            ["oneri"] = oneri,
            ["metin"] = oneri ? "Öneri: geometri/silme içeren bu düzeltmeleri önce modelin bir kopyasında deneyin (Renretec modeli kaydetmez)." : null,
        };
    }

    /// <summary>
    /// Turns a list of integers and range strings into one set of sequence numbers, so duplicates
    /// collapse. A range is inclusive: groups 3 and 5 add 3, 4 and 5. Groups 5 and 3, or any string
    /// that doesn't match AralikRe, throw DzHata with the code DZ-ONAY-SECIM and the offending
    /// text.
    /// </summary>
    public static HashSet<long> SiraCoz(JsonNode? l)
    {
        var r = new HashSet<long>();
        foreach (var t in DzPy.Ad(l))
        {
            if (DzPy.TamMi(t, out var n)) r.Add(n);
            else
            {
                var s = DzPy.PyStr(t);
                var m = AralikRe.Match(s);
                if (!m.Success || !long.TryParse(m.Groups[1].Value, out var a)
                    || !long.TryParse(m.Groups[2].Value, out var b) || a > b)
                    throw new DzHata("DZ-ONAY-SECIM", s);
                for (var k = a; k <= b; k++) r.Add(k);
            }
        }
        return r;
    }

    /// <summary>
    /// A plan with no recorded state counts as the given default.
    /// </summary>
    private static string Durum(JsonObject durumlar, string pid, string varsayilan)
        => DzPy.S(DzPy.G(durumlar, pid)) ?? varsayilan;

    public static JsonObject Onayla(JsonObject on, JsonObject durumlar, JsonObject istek)
    {
        var plan = DzPy.A(on["planlar"]).Select(x => DzPy.O(x)).ToList();
        var bySira = new Dictionary<long, JsonObject>();
        // If two plans share a sequence number, the later one wins in this lookup.
        foreach (var p in plan) bySira[(long)DzPy.D(p["sira"])] = p;

        if (!DzPy.Esit(DzPy.G(istek, "onayKodu"), on["onayKodu"]))
            return new JsonObject { ["kabul"] = false, ["hata"] = "DZ-ONAY-KOD", ["durumlar"] = DzPy.K(durumlar) };
        // An absent kapsam becomes an empty object. A string kapsam such as HEPSI then skips the
        // sira/kodlar lookups.
        var kapsamNode = istek.ContainsKey("kapsam") ? istek["kapsam"] : new JsonObject();
        HashSet<long> sOnay, sTek, sRed, sMuh;
        HashSet<string> sKod;
        // A bad entry in any of the four selection lists rejects the whole request with that
        // entry's code.
        try
        {
            var kap = kapsamNode as JsonObject;
            sOnay = kap is not null ? SiraCoz(DzPy.G(kap, "sira")) : new HashSet<long>();
            sTek = SiraCoz(DzPy.G(istek, "tekTekOnay"));
            sRed = SiraCoz(DzPy.G(istek, "reddet"));
            sMuh = SiraCoz(DzPy.G(istek, "muhendisOnayi"));
        }
        catch (DzHata he)
        {
            return new JsonObject { ["kabul"] = false, ["hata"] = he.Kod, ["durumlar"] = DzPy.K(durumlar) };
        }
        var kap2 = kapsamNode as JsonObject;
        sKod = kap2 is not null ? new HashSet<string>(DzPy.Ad(DzPy.G(kap2, "kodlar")).Select(x => DzPy.Sz(x)!)) : new HashSet<string>();
        var hepsi = DzPy.S(kapsamNode) == "HEPSI";

        var hatalar = new List<JsonObject>();
        var onaylanan = new List<string>();
        var atlanan = new List<JsonObject>();
        // SECIM and CELISKI errors are added before any per-plan errors. The response's single
        // hata code is taken from the first error, so these codes take precedence.
        foreach (var sira in sOnay.Union(sTek).Union(sRed).OrderBy(x => x).ToList())
            if (!bySira.ContainsKey(sira))
                hatalar.Add(new JsonObject { ["sira"] = sira, ["kod"] = "DZ-ONAY-SECIM" });
        foreach (var sira in sOnay.Intersect(sRed).OrderBy(x => x).ToList())
            hatalar.Add(new JsonObject { ["sira"] = sira, ["kod"] = "DZ-ONAY-CELISKI" });
        foreach (var p in plan)
        {
            bool acikca;
            var sira = (long)DzPy.D(p["sira"]);
            var pid = DzPy.Sz(p["planId"])!;
            // A plan the user named by sequence number yields an error. A plan picked only by code
            // or HEPSI is just skipped with the reason.
            void Ret(string bl)
            {
                if (acikca) hatalar.Add(new JsonObject { ["sira"] = sira, ["kod"] = bl });
                else atlanan.Add(new JsonObject { ["planId"] = pid, ["neden"] = bl });
            }
            // Rejected plans are handled after the loop through the REDDET transition, never
            // approved here, even if also listed in tekTekOnay.
            if (sRed.Contains(sira)) continue;
            acikca = sOnay.Contains(sira) || sTek.Contains(sira);
            bool kodlu = sKod.Contains(DzPy.Sz(p["kod"])!);
            if (!(acikca || kodlu || hepsi)) continue;
            if (!DzPy.T(p["onaylanabilir"]))
            {
                string hb = DzPy.S(p["tur"]) == "YALNIZ_RAPOR" ? "DZ-ONAY-RAPOR"
                          : (DzPy.S(p["neden"]) is { } ad && OnayNedenleri.Contains(ad) ? ad : "DZ-ONAY-ONKOSUL");
                Ret(hb); continue;
            }
            if (Durum(durumlar, pid, "ONIZLENDI") != "ONIZLENDI") { Ret("DZ-GECIS"); continue; }
            if (DzPy.T(DzPy.G(p, "muhendisOnayi"))
                && !sMuh.Contains(sira)) { Ret("DZ-ONAY-MUHENDIS"); continue; }
            // Such plans are approved only through tekTekOnay. A plain sira selection is an error,
            // and a code/HEPSI selection is skipped.
            if (DzPy.T(p["tekTekOnay"]))
            {
                if (sTek.Contains(sira)) onaylanan.Add(pid);
                else if (sOnay.Contains(sira)) hatalar.Add(new JsonObject
                {
                    ["sira"] = sira,
                    ["kod"] = DzPy.S(p["risk"]) == "SILME" ? "DZ-ONAY-SILME" : "DZ-ONAY-GERIALINAMAZ",
                });
                else atlanan.Add(new JsonObject { ["planId"] = pid, ["neden"] = "DZ-ONAY-TEKTEK" });
                continue;
            }
            // When HEPSI is the only reason for selection, only OTOMATIK plans are approved.
            if (!acikca && !kodlu && DzPy.S(p["tur"]) != "OTOMATIK")
            { atlanan.Add(new JsonObject { ["planId"] = pid, ["neden"] = "DZ-ONAY-ONERILI" }); continue; }
            onaylanan.Add(pid);
        }
        if (hatalar.Count > 0)
            return new JsonObject
            {
                ["kabul"] = false, ["hata"] = DzPy.K(hatalar[0]["kod"]),
                ["hatalar"] = DzPy.Dizi(hatalar), ["durumlar"] = DzPy.K(durumlar),
            };
        // The original durumlar stays untouched, so every rejection below can return it unchanged.
        var yd = (JsonObject)durumlar.DeepClone();
        foreach (var pid in onaylanan)
            yd[pid] = "ONAYLANDI";
        // Reddedilenler GECIS(REDDET)'tir; geçiş yasaksa istek DZ-GECIS
        // ile reddedilir.
        var reddedilen = new List<string>();
        foreach (var sira in sRed.OrderBy(x => x).ToList())
        {
            var pid = DzPy.Sz(bySira[sira]["planId"])!;
            // Rejection starts from the state after approvals. One forbidden transition discards
            // all approvals and rejections.
            var gc = DzSabit.Gecis(Durum(yd, pid, "ONIZLENDI"), "REDDET");
            if (gc.ContainsKey("hata"))
                return new JsonObject { ["kabul"] = false, ["hata"] = "DZ-GECIS", ["durumlar"] = DzPy.K(durumlar) };
            yd[pid] = DzPy.K(gc["yeni"]);
            reddedilen.Add(pid);
        }
        return new JsonObject
        {
            ["kabul"] = true,
            ["onaylanan"] = DzPy.Dizi(DzPy.Sirali(onaylanan)),
            ["reddedilen"] = DzPy.Dizi(DzPy.Sirali(reddedilen)),
            ["atlanan"] = DzPy.Dizi(atlanan.OrderBy(x => DzPy.Sz(x["planId"]), DzPy.Sira)),
            ["durumlar"] = yd,
        };
    }

    /// <summary>
    /// Extra fields are written after sonuc/hata, so they can replace those. durumlar and gunluk
    /// come last and always hold copies of the given objects.
    /// </summary>
    private static JsonObject Red(string hata, JsonObject durumlar, JsonArray gunluk,
        params (string k, JsonNode? v)[] ek)
    {
        var a = new JsonObject { ["sonuc"] = "REDDEDILDI", ["hata"] = hata };
        foreach (var (k, v) in ek) a[k] = v;
        a["durumlar"] = DzPy.K(durumlar);
        a["gunluk"] = DzPy.K(gunluk);
        return a;
    }

    /// <summary>
    /// Uses First, so a selection number matching no candidate throws InvalidOperationException.
    /// </summary>
    private static JsonObject SecilenAday(JsonObject plan, JsonNode? secilenAday)
        => DzPy.A(plan["adaylar"]).Select(x => DzPy.O(x))
            .First(x => DzPy.Esit(x["adayNo"], secilenAday));
}
