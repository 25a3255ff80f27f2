/*
 * Builds compact JSON summaries of a row list, sized against a byte budget. Uret picks a mode:
 * "otomatik" becomes "tam" when the row count is within esik and the summed row bytes plus
 * separators and zarf stay within 15000, otherwise "ozet". "tam" returns all ids, and "sayfa"
 * returns the ids that Butce.SayfaDoldur fits. "ozet" adds a Kirilim breakdown for each field of
 * KirilimAlanlari that any row contains, plus a first page of ids sized after the breakdown bytes.
 * Row byte sizes are computed once and reused by every mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Renretec.Core.Sorgu.BuyukModel;

/// <summary>Büyük sonuç kümeleri için sıkıştırılmış özet (MCP'de bm.ozet)</summary>
public static class Ozet
{
    /// <summary>Sık değer dağılımı: MCP Kirilim. Sıralama: sayı azalan, eşitlikte değer sırası</summary>
    public static JsonObject Kirilim(IReadOnlyList<JsonObject> satirlar, string alan, int K)
    {
        // Groups keep first-seen order, and dizin maps each key string to its group index so a
        // repeat value increments that group's count in place.
        var gruplar = new List<(JsonNode Deger, int Sayi)>();
        var dizin = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var s in satirlar)
        {
            var deger = BmJson.Al(s, alan);
            var anahtar = BmJson.PyAnahtar(deger);
            if (dizin.TryGetValue(anahtar, out var i))
                gruplar[i] = (gruplar[i].Deger, gruplar[i].Sayi + 1);
            else
            {
                dizin[anahtar] = gruplar.Count;
                gruplar.Add((deger, 1));
            }
        }

        // Counts sort descending and ties fall to SiraKarsilastir; for counts a:3, b:1, c:3 the
        // order is a and c by the comparer, then b.
        gruplar = gruplar.OrderBy(x => -x.Sayi)
            .ThenBy(x => x.Deger, Comparer<JsonNode?>.Create(BmJson.SiraKarsilastir!))
            .ToList();

        var ilk = new JsonArray();
        foreach (var (deger, sayi) in gruplar.Take(K))
            ilk.Add(new JsonObject { ["anahtar"] = BmJson.Kopya(deger), ["sayi"] = sayi });

        // With 12 groups and K=10, diger holds grupSayisi 2 and their counts summed as long; it is
        // null when K covers every group.
        var kalan = gruplar.Skip(K).ToList();
        JsonObject? diger = kalan.Count > 0
            ? new JsonObject { ["grupSayisi"] = kalan.Count, ["sayi"] = kalan.Sum(x => (long)x.Sayi) }
            : null;

        return new JsonObject
        {
            ["grupSayisi"] = gruplar.Count,
            ["gruplar"] = ilk,
            ["diger"] = diger
        };
    }

    public static readonly string[] KirilimAlanlari = { "kategori", "kat", "tip" };

    /// <summary>MCP'deki bm.ozet: tüm sonuç bizde → önerilen boyut+kırılım. kip: otomatik|ozet|sayfa</summary>
    public static JsonObject Uret(IReadOnlyList<JsonObject> satirlar, string? kip = null, int esik = 50,
        int ilkN = 20, int K = 10, long zarf = 300, JsonNode? azami = null)
    {
        kip ??= "otomatik";
        if (kip != "otomatik" && kip != "ozet" && kip != "sayfa")
            throw BmHata.Parametre("kip_gecersiz");

        var toplam = satirlar.Count;
        var b = satirlar.Select(s => BmJson.Bayt(s)).ToList(); // tek geçiş
        // The suggestion samples only the first 50 row sizes but uses the full total.
        var oneri = Butce.OnerilenAzami(b.Take(50).ToList(), toplam, zarf);

        // MCP: satır baytları + ayraçlar; zarf ile birlikte <=15000 ise tam, aksi özet
        if (kip == "otomatik")
        {
            if (toplam <= esik)
            {
                // One separator between rows; Max keeps an empty list at 0. Three rows of 100
                // bytes give 302, plus zarf 300 is 602, so "tam".
                long tS = b.Sum() + Math.Max(toplam - 1, 0);
                kip = zarf + tS <= 15000 ? "tam" : "ozet";
            }
            else kip = "ozet";
        }

        if (kip == "tam")
            return new JsonObject
            {
                ["kip"] = "tam", ["toplam"] = toplam,
                ["idler"] = Idler(satirlar, toplam), ["sonrakiKonum"] = null,
                ["oneri"] = toplam == 0 ? "bos" : "tamam"
            };
        if (kip == "sayfa")
        {
            // sonrakiKonum is the index of the first unlisted row, null when every row fit.
            var m = Butce.SayfaDoldur(b, zarf, azami).Listelenen;
            return new JsonObject
            {
                ["kip"] = "sayfa", ["toplam"] = toplam,
                ["idler"] = Idler(satirlar, m), ["sonrakiKonum"] = m < toplam ? m : null
            };
        }

        // ozet — MCP-uyum: zarf + kirilim baytlarıyla sayfalama
        var kirilim = new JsonObject();
        foreach (var k in KirilimAlanlari)
            if (satirlar.Any(s => s.ContainsKey(k))) kirilim[k] = Kirilim(satirlar, k, K);
        // Only the first ilkN rows are candidates, and the breakdown bytes join zarf so the ids
        // fit the remaining budget.
        var ilkN2 = Butce.SayfaDoldur(b.Take(ilkN).ToList(), zarf + BmJson.Bayt(kirilim), null).Listelenen;
        var sayfa = oneri.TahminiSayfaSayisi;
        // One page gives "tamam", two to five "sayfala", more "daralt_ya_da_topla".
        var oneriMetin = toplam == 0 ? "bos" : sayfa <= 1 ? "tamam" : sayfa <= 5 ? "sayfala" : "daralt_ya_da_topla";
        return new JsonObject
        {
            ["kip"] = "ozet", ["toplam"] = toplam, ["kirilim"] = kirilim,
            ["ilkIdler"] = Idler(satirlar, ilkN2),
            ["sonrakiKonum"] = ilkN2 < toplam ? ilkN2 : null,
            ["onerilenAzami"] = oneri.OnerilenAzami,
            ["tahminiSayfaSayisi"] = sayfa,
            ["tahminiToplamJeton"] = oneri.TahminiToplamJeton,
            ["oneri"] = oneriMetin
        };
    }

    /// <summary>
    /// An n above the row count yields every id.
    /// </summary>
    private static JsonArray Idler(IReadOnlyList<JsonObject> satirlar, int n) =>
        new JsonArray(satirlar.Take(n).Select(s => BmJson.Kopya(s["id"])).ToArray());
}
