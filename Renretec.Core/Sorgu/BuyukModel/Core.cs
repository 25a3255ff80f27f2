/*
 * Trims oversized JSON tool responses to a byte budget, computes soft time limits and chunk
 * stopping points, and generates deterministic synthetic records. YanitButcesi walks a response to
 * find paged lists and warning-summary arrays. It binary-searches the largest per-list item count
 * that fits, measuring trimmed deep clones. It then cuts the original in place and rewrites each
 * list's paging fields together. Zaman and SentetikModel are independent pure helpers whose output
 * depends only on their arguments.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renretec.Core.Sorgu.BuyukModel;

/// <summary>ARAÇ uç çerçevesi: yanıt bütçesi. Listeleri kısaltır, hiçbir şema/adı değiştirmez;
/// toplam sayılar korunur.</summary>
public static class YanitButcesi
{
    private static readonly JsonSerializerOptions Kompakt = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping // Türkçe karakterlerin kaçışını önle (boyutu şişirir)
    };

    /// <summary>
    /// Sigdir searches against butce minus this reserve, so a 15000-byte budget leaves 14600 bytes
    /// for the trimmed body.
    /// </summary>
    public const int Pay = 400; // zarf+not payı

    /// <summary>
    /// Counts the UTF-8 bytes of the compact serialization; a null node is measured as the literal
    /// null, which is 4 bytes.
    /// </summary>
    public static long Olc(JsonNode? n) => Encoding.UTF8.GetByteCount(n?.ToJsonString(Kompakt) ?? "null");

    /// <summary>"azami" verilmişse 62500, yoksa 15000 bayt.</summary>
    public static long Butce(JsonObject p) => p["azami"] is not null ? 62500L : 15000L;

    // Sayfalı liste ve uyarı özeti çerçevelerini tanır.
    private static bool ListeMi(JsonObject o) =>
        o["liste"] is JsonArray && o.ContainsKey("toplam") && o.ContainsKey("atla")
        && o.ContainsKey("listelenen") && o.ContainsKey("sonrakiAtla");

    private static bool UyariOzetiMi(JsonObject o) =>
        o["gruplar"] is JsonArray && o.ContainsKey("grupSayisi") && o.ContainsKey("uyariSayisi")
        && o.ContainsKey("atla") && o.ContainsKey("sonrakiAtla") && o.ContainsKey("filtre");

    /// <summary>
    /// O holds the array under key Dizi, and Toplam and Atla are the full count and offset. Kesildi
    /// names the flag key to write, and Listelenen says whether a listelenen count is written.
    /// </summary>
    private sealed record Hedef(JsonObject O, string Dizi, long Toplam, long Atla, string Kesildi, bool Listelenen);

    private static void Listeler(JsonNode? n, List<Hedef> l)
    {
        switch (n)
        {
            case JsonObject o:
                {
                    if (UyariOzetiMi(o))
                    {
                        var atla = Uzun(o["atla"]);
                        var gruplar = o["gruplar"]!.AsArray();
                        // Without a filter the group array itself is trimmed against grupSayisi.
                        // With a filter, each qualifying group's idler array is trimmed, and all
                        // of them share the summary's atla. In both cases nothing below the
                        // summary is searched further.
                        if (o["filtre"] is null)
                        {
                            l.Add(new Hedef(o, "gruplar", Uzun(o["grupSayisi"]), atla, "gruplarKesildi", false));
                            break;
                        }
                        foreach (var grup in gruplar)
                            if (grup is JsonObject g && g["idler"] is JsonArray && g.ContainsKey("elemanSayisi"))
                                l.Add(new Hedef(g, "idler", Uzun(g["elemanSayisi"]), atla, "kesildi", false));
                        break;
                    }
                    var listeMi = ListeMi(o);
                    // A page list's own items are not searched, so lists nested inside them are
                    // never trimmed; every other key is recursed into.
                    if (listeMi)
                        l.Add(new Hedef(o, "liste", Uzun(o["toplam"]), Uzun(o["atla"]), "kesildi", true));
                    foreach (var kv in o)
                        if (!listeMi || kv.Key != "liste")
                            Listeler(kv.Value, l);
                    break;
                }
            case JsonArray a:
                foreach (var e in a)
                    Listeler(e, l);
                break;
        }
    }

    /// <summary>
    /// A number in any of these forms is truncated to long, and a non-numeric or missing node
    /// yields 0.
    /// </summary>
    private static long Uzun(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<double>(out var d) ? (long)d
        : n is JsonValue v2 && v2.TryGetValue<int>(out var i) ? i
        : n is JsonValue v3 && v3.TryGetValue<long>(out var l) ? l : 0;

    // Aynı sayfa hedeflerinin listelenen/kesildi/sonrakiAtla üçlüsünü BİRLİKTE uygular: tek dizi
    // kesilince toplam kalırsa sonrakiAtla yanlış yerde başlar ve kesilen kayıtlar zincirde atlanırdı.
    private static void Uygula(List<Hedef> hedefler, int n)
    {
        foreach (var h in hedefler)
        {
            var d = h.O[h.Dizi]!.AsArray();
            while (d.Count > n) d.RemoveAt(d.Count - 1);
            // Example: Toplam 500, Atla 100, kept 50 gives kesildi true and sonrakiAtla 150. When
            // nothing remains, sonrakiAtla becomes null. These fields are rewritten even for
            // arrays already at or below n.
            var kesildi = h.Toplam > h.Atla + d.Count;
            if (h.Listelenen) h.O["listelenen"] = d.Count;
            h.O[h.Kesildi] = kesildi;
            h.O["sonrakiAtla"] = kesildi ? (int)(h.Atla + d.Count) : null;
        }
    }

    // ikili arama için yanıtı kopyalayıp n öğeye kısaltılmış hâlini ölçer.
    private static long KesikOlcu(JsonNode yanit, int n)
    {
        // Probes run on a clone, and targets are re-collected there because Hedef records point
        // into the original tree.
        var k = yanit.DeepClone();
        var hedefler = new List<Hedef>();
        Listeler(k, hedefler);
        Uygula(hedefler, n);
        return Olc(k);
    }

    /// <summary>
    /// Returns null and leaves yanit untouched when it is null, already fits, or has no target list
    /// longer than 1. Otherwise it mutates yanit and returns the chosen item count.
    /// </summary>
    public static int? Sigdir(JsonNode? yanit, long butce)
    {
        if (yanit is null) return null;
        var ilk = Olc(yanit);
        if (ilk <= butce) return null;

        var hedefler = new List<Hedef>();
        Listeler(yanit, hedefler);
        var cap = hedefler.Count == 0 ? 0 : hedefler.Max(x => x.O[x.Dizi]!.AsArray().Count);
        if (cap <= 1) return null;

        // Bütçeye sığan en büyük n ikili aramayla bulunur, sonra orijinale uygulanır.
        var pay = butce - Pay;
        // The search assumes size grows with n. If even one item per list exceeds the reserve, n
        // stays 1. Example: cap 200 probes 100 first.
        var sol = 1; var sag = cap - 1; var n = 1;
        while (sol <= sag)
        {
            var ort = (sol + sag) / 2;
            if (KesikOlcu(yanit, ort) <= pay) { n = ort; sol = ort + 1; }
            else sag = ort - 1;
        }

        // The cut is applied to the targets gathered before the search. Metadata is attached only
        // when the root is an object, but n is returned either way.
        Uygula(hedefler, n);
        if (yanit is JsonObject k)
        {
            var son = Olc(yanit);
            k["yanitButcesi"] = new JsonObject
            {
                ["butceBayt"] = butce,
                ["ilkBayt"] = ilk,
                ["bayt"] = son,
                ["tahminiJeton"] = BmJson.JetonTahmini(son),
                ["azami"] = n,
                ["butceAsildi"] = son > butce, // azami 1'e inerse gövde yine sınırı aşabilir, dürüst bildir
                ["not"] = $"Yanit butceyi astigi icin listeler {n} ogeye kisaltildi (sayilar tam). Sonraki sayfa: sonrakiAtla. Daha az veri icin: kategori/kat suzgeci, renretec_topla ya da renretec_model_ozeti."
            };
        }
        return n;
    }
}

/// <summary>Yumuşak süre sınırı ve parça sınırlarının deterministik hesabı.</summary>
public static class Zaman
{
    public static long? YumusakSinir(JsonNode? sertGirdi, JsonNode? yumusakGirdi)
    {
        var sert = BmJson.TamSayi(sertGirdi, "aracZamanAsimiSn", 5, 600, 120);
        // With no soft input, the default is min(45, sert−15): 120 gives 45, 30 gives 15, and 10
        // gives −5, which returns null. An explicit soft value must leave at least 15 seconds
        // before sert.
        if (yumusakGirdi is null) return Math.Min(45, sert - 15) >= 1 ? Math.Min(45, sert - 15) : null;
        var y = BmJson.TamSayi(yumusakGirdi, "yumusakSn", 1, 600, null);
        if (y > sert - 15) throw BmHata.Parametre("yumusak_sinir_cok_yakin");
        return y;
    }

    /// <summary>Parça bir yumuşak eşiği geçince (N maddeden sonra) durur; gelecek maliyetler dahil edilmez.</summary>
    public static (int yeniKonum, double toplam) ParcaCalis(IReadOnlyList<double> maliyet, int konum, int N, double yumusakMs, double baslangicMs)
    {
        // Stops only after each N-th item counted from konum, and only when items remain and the
        // running total has reached yumusakMs. Example: costs 10,10,10,10 with konum 0, N 2 and
        // limit 15 returns (2, 20).
        var n = maliyet.Count; var t = baslangicMs; var i = konum;
        while (i < n)
        {
            t += maliyet[i]; i++;
            if ((i - konum) % N == 0 && i < n && t >= yumusakMs) break;
        }
        return (i, t);
    }
}

/// <summary>Yerel sentetik veri seti: tohumdan belirlenimci kayıtlar üretir.</summary>
public static class SentetikModel
{
    public static readonly string[] Kategori = { "Boru", "Duvar", "Döşeme", "Kanal", "Kapı", "Kolon", "Korkuluk", "Merdiven", "Pencere", "Vitrifiye" };
    public static readonly string[] Kat = Enumerable.Range(0, 12).Select(i => "Kat " + i.ToString("00", System.Globalization.CultureInfo.InvariantCulture)).ToArray();
    public static readonly string[] Izinli = { "id", "kategori", "kat", "tip", "mark", "uzunlukMm" };
    /// <summary>
    /// Indexes into Kategori; only these categories get a uzunlukMm value.
    /// </summary>
    private static readonly HashSet<int> Uzunluklu = new() { 0, 1, 3 }; // Boru/Duvar/Kanal

    // 32-bit LCG
    public static List<JsonObject> Uret(long tohum, int N)
    {
        // Uses only the seed's low 32 bits; the uint cast keeps each step modulo 2^32.
        uint c = (uint)(tohum & 0xFFFFFFFF);
        var kayitlar = new List<JsonObject>(N);

        for (int i = 0; i < N; i++)
        {
            c = (uint)(1664525UL * c + 1013904223UL);
            uint r = c;

            // Categories cycle every record, and floors advance every 10 records and wrap after
            // 120. Example: i=13 gives Kanal, Kat 01, id 1026 and a length between 500 and 10000.
            int kid = i % 10;
            kayitlar.Add(new JsonObject
            {
                ["id"] = 1000L + 2 * i,
                ["kategori"] = Kategori[kid],
                ["kat"] = Kat[(i / 10) % 12],
                ["tip"] = "T" + (r % 7),
                ["mark"] = (r >> 4) % 10 == 0 ? null : (JsonNode)("M" + i),
                ["uzunlukMm"] = Uzunluklu.Contains(kid) ? (JsonNode)((r >> 8) % 9501 + 500L) : null
            });
        }
        // The same seed and N always yield an identical list.
        return kayitlar;
    }
}
