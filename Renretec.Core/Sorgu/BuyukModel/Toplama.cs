/*
 * Filters a list of JSON rows by exact field matches, groups them by up to three permitted fields
 * and computes sum, average, min and max over numeric fields for each group. Topla applies the
 * filter and hands the remaining rows to ToplaSatirlar. ToplaSatirlar validates the grouping,
 * measures, group limit and sort spec before it reads any row. It then walks the rows in id order
 * and feeds each one into its group's Birikim through Ekle. Groups are sorted and the first k are
 * emitted, the rest are merged into one "diger" summary, and a final count check confirms that
 * every row was counted exactly once.
 */
namespace Renretec.Core.Sorgu.BuyukModel;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Toplama: tek geçişte filtreleme, gruplama ve toplayıcılar.</summary>
public static class Toplama
{
    /// <summary>
    /// The operation names accepted in measures and in the "olcu:field:op" sort spec. OlcuOzeti's
    /// switch treats any name other than the first three as "maks".
    /// </summary>
    public static readonly string[] Islemler = ["toplam", "ort", "min", "maks"];

    public static JsonObject Topla(
        IReadOnlyList<JsonObject> satirlar,
        JsonObject? suzgec,
        JsonNode? grupla,
        JsonNode? olcumler,
        IReadOnlyCollection<string> izinli,
        JsonNode? K,
        JsonNode? sirala,
        int basamak = 1)
    {
        // filtre
        IEnumerable<JsonObject> secili = satirlar;
        if (suzgec is not null)
        {
            // Each filter entry narrows the previous result, so all conditions must hold (AND).
            // ToList evaluates each step immediately instead of stacking deferred Where calls.
            foreach (var (alan, izgara) in suzgec)
            {
                var iz = izgara;
                var a = alan;
                secili = secili.Where(x => BmJson.PyEsit(BmJson.Al(x, a), iz)).ToList();
            }
        }
        var liste = secili.ToList();
        // A null grouping becomes an empty array, which puts every row in a single group with an
        // empty key. A null measure list becomes an empty array, which means no measures are
        // computed.
        return ToplaSatirlar(liste, grupla ?? new JsonArray(), olcumler ?? new JsonArray(), izinli, K, sirala, basamak);
    }

    public static JsonObject ToplaSatirlar(
        IReadOnlyList<JsonObject> satirlar, JsonNode grupla, JsonNode olcumler,
        IReadOnlyCollection<string> izinli, JsonNode? kGirdi, JsonNode? siralaGirdi, int basamak)
    {
        // At most three grouping fields are allowed, and each must be a string in izinli.
        // Duplicate fields are rejected at the Distinct check below.
        if (grupla is not JsonArray gr || gr.Count > 3) throw BmHata.Parametre("grupla_gecersiz");
        var alanlar = new List<string>();
        foreach (var alN in gr)
        {
            if (alN is not JsonValue v || !v.TryGetValue<string>(out var al) || !izinli.Contains(al))
                throw BmHata.Parametre("alan_bilinmiyor");
            alanlar.Add(al);
        }
        if (alanlar.Distinct(StringComparer.Ordinal).Count() != alanlar.Count) throw BmHata.Parametre("grupla_gecersiz");
        if (olcumler is not JsonArray ol) throw BmHata.Parametre("olcumler_gecersiz");
        var olcumIstekleri = new List<(string, string)>();
        foreach (var oN in ol)
        {
            // Each measure must be an object with a permitted "alan" string and an "islem" string
            // from Islemler. Anything else throws before any row is touched.
            string? alan = oN is JsonObject oo && oo["alan"] is JsonValue vv && vv.TryGetValue<string>(out var aGot) ? aGot : null;
            if (alan is null || !izinli.Contains(alan)) throw BmHata.Parametre("alan_bilinmiyor");
            string? islem = oN!["islem"] is JsonValue iv && iv.TryGetValue<string>(out var islGot) ? islGot : null;
            if (islem is null || !Islemler.Contains(islem)) throw BmHata.Parametre("islem_gecersiz");
            olcumIstekleri.Add((alan, islem));
        }
        var k = (int)BmJson.TamSayi(kGirdi, "enCokGrup", 1, 200, 20);
        var sirala = siralaGirdi switch { null => "sayi", JsonValue sv when sv.TryGetValue<string>(out var sg) => sg, _ => throw BmHata.Parametre("sirala_gecersiz") };
        string? olcuSirala = null;
        // The sort spec must be "olcu:field:op" and must name a measure that was actually
        // requested. For example, "olcu:fiyat:ort" becomes the key "fiyat.ort", which is the key
        // OlcuOzeti writes. A field name containing ':' splits into more than three parts and is
        // rejected.
        if (sirala.StartsWith("olcu:", StringComparison.Ordinal))
        {
            var parca = sirala.Split(':');
            if (parca.Length != 3 || !olcumIstekleri.Any(o => o.Item1 == parca[1] && o.Item2 == parca[2]))
                throw BmHata.Parametre("sirala_gecersiz");
            olcuSirala = parca[1] + "." + parca[2];
        }
        else if (sirala != "sayi" && sirala != "anahtar")
        {
            throw BmHata.Parametre("sirala_gecersiz");
        }

        // Holds the distinct measure fields in first-seen order. A field requested with two
        // operations is therefore accumulated only once.
        var olcuAlanlari = new List<string>();
        foreach (var o in olcumIstekleri)
        {
            if (!olcuAlanlari.Contains(o.Item1)) olcuAlanlari.Add(o.Item1);
        }

        // gruplama (sırayla, ilk görülme sırasıyla)
        var grupDizini = new Dictionary<string, int>(StringComparer.Ordinal);
        var birikimler = new List<(List<JsonNode> anahtar, Birikim b)>();
        // satırlar id sırasıyla işlenir.
        foreach (var s in satirlar.OrderBy(x => BmJson.Al(x, "id"), SiraKarsilastirici))
        {
            var anahtar = alanlar.Select(a => BmJson.Al(s, a)).ToList();
            // Each key value's PyAnahtar text is prefixed with its length and the parts are joined
            // with NUL. Keys "1" and "2" give "1:1\01:2". The length prefix keeps different keys
            // apart even when a value's text contains NUL or ':'.
            var ayirt = string.Join("\0", anahtar.Select(x => { var p = BmJson.PyAnahtar(x); return p.Length + ":" + p; }));
            if (!grupDizini.TryGetValue(ayirt, out var idx))
            {
                // A new group takes the current list count as its index, so birikimler stays in
                // first-seen order under the id ordering.
                idx = birikimler.Count; grupDizini[ayirt] = idx;
                birikimler.Add((anahtar, new Birikim(olcuAlanlari)));
            }
            Ekle(birikimler[idx].b, s, olcuAlanlari);
        }

        // sıralama (kararlı)
        IOrderedEnumerable<(List<JsonNode> anahtar, Birikim b)> sirali =
            sirala switch
            {
                "sayi" => birikimler.OrderBy(x => -x.b.Sayi).ThenBy(x => x, Comparer<(List<JsonNode>, Birikim)>.Create(Karsilastir)),
                "anahtar" => birikimler.OrderBy(x => x, Comparer<(List<JsonNode>, Birikim)>.Create(Karsilastir)),
                _ => birikimler.OrderBy(x => x, Comparer<(List<JsonNode>, Birikim)>.Create((x, y) =>
                {
                    // Groups whose measure is null, meaning no numeric values, sort last. The
                    // others sort descending through negation, so 5 and 3 compare as -5 against -3
                    // and 5 comes first. Ties fall back to key order. The compared values are the
                    // rounded ones from OlcuOzeti.
                    var a = OlcuDegeri(OlcuOzeti(x.Item2), olcuSirala!); var b = OlcuDegeri(OlcuOzeti(y.Item2), olcuSirala!);
                    var c = (a is null ? 1 : 0).CompareTo(b is null ? 1 : 0);
                    if (c == 0 && a is not null) c = (-a.Value).CompareTo(-b!.Value);
                    return c == 0 ? Karsilastir(x, y) : c;
                })),
            };
        var sirali2 = sirali.ToList();

        // Builds "field.op" entries rounded to basamak. Sum and average are null when the field
        // had no numeric value. For values 2, 3 and one non-number: Dolu is 2, toplam is 5, ort is
        // 2.5 and Bos is 1.
        JsonObject OlcuOzeti(Birikim b)
        {
            var o = new JsonObject();
            foreach (var (alan, islem) in olcumIstekleri)
            {
                var d = b.Degerler[alan];
                var sonuc = islem switch
                {
                    "toplam" => d.Dolu > 0 ? (double?)d.Toplam : null,
                    "ort" => d.Dolu > 0 ? d.Toplam / d.Dolu : null,
                    "min" => d.Min,
                    _ => d.Maks,
                };
                o[alan + "." + islem] = sonuc is null ? null : BmJson.Dugum(BmJson.Yuvarla(sonuc.Value, basamak));
            }
            return o;
        }

        var gruplar = new JsonArray();
        foreach (var (anahtar, b) in sirali2.Take(k))
        {
            var anh = new JsonObject();
            // Key and id nodes go through Kopya before being attached, because a System.Text.Json
            // node that already has a parent cannot be added to another one.
            for (var i = 0; i < alanlar.Count; i++) anh[alanlar[i]] = BmJson.Kopya(anahtar[i]);
            var g = new JsonObject { ["anahtar"] = anh, ["sayi"] = b.Sayi,
                ["ornekIdler"] = new JsonArray(b.Idler.OrderBy(x => x, SiraKarsilastirici).Take(3).Select(x => BmJson.Kopya(x)).ToArray()) };
            if (olcumIstekleri.Count > 0)
            {
                g["olcu"] = OlcuOzeti(b);
                var bos = new JsonObject();
                // Only fields with missing or non-numeric values are listed. The "bos" object is
                // omitted entirely when there are none.
                foreach (var a in olcuAlanlari) if (b.Degerler[a].Bos > 0) bos[a] = b.Degerler[a].Bos;
                if (bos.Count > 0) g["bos"] = bos;
            }
            gruplar.Add(g);
        }
        var kalan = sirali2.Skip(k).ToList();
        JsonObject? diger = null;
        if (kalan.Count > 0)
        {
            // Groups beyond k are merged by adding sums and counts and combining min and max. The
            // merged average is therefore total sum over total numeric count, not an average of
            // group averages.
            var alt = new Birikim(olcuAlanlari);
            foreach (var (_, b) in kalan)
            {
                alt.Sayi += b.Sayi;
                foreach (var a in olcuAlanlari)
                {
                    var d = alt.Degerler[a]; var e = b.Degerler[a];
                    d.Toplam += e.Toplam; d.Dolu += e.Dolu; d.Bos += e.Bos;
                    if (e.Min is not null) d.Min = d.Min is null ? e.Min : Math.Min(d.Min.Value, e.Min.Value);
                    if (e.Maks is not null) d.Maks = d.Maks is null ? e.Maks : Math.Max(d.Maks.Value, e.Maks.Value);
                }
            }
            diger = new JsonObject { ["grupSayisi"] = kalan.Count, ["sayi"] = alt.Sayi };
            if (olcumIstekleri.Count > 0) diger["olcu"] = OlcuOzeti(alt);
        }
        // The counts of the emitted groups plus the leftover groups must equal the number of input
        // rows.
        if (sirali2.Take(k).Sum(x => x.b.Sayi) + (kalan.Count > 0 ? kalan.Sum(x => x.b.Sayi) : 0L) != satirlar.Count)
            throw new InvalidOperationException("toplama degismezi bozuldu");
        // toplamOge is the row count after filtering. grupSayisi counts every group, including
        // those folded into diger. diger is null when there are no more than k groups.
        return new JsonObject { ["toplamOge"] = satirlar.Count, ["grupSayisi"] = birikimler.Count, ["gruplar"] = gruplar, ["diger"] = diger };
    }

    /// <summary>
    /// Holds one field's running statistics: Dolu counts numeric values and Bos counts missing or
    /// non-numeric ones.
    /// </summary>
    private sealed class Deger
    {
        public double Toplam; public long Dolu; public long Bos; public double? Min; public double? Maks;
    }
    /// <summary>
    /// Holds one group's state: the row count, every row id, and one Deger per measure field.
    /// </summary>
    private sealed class Birikim
    {
        public long Sayi;
        public readonly List<JsonNode?> Idler = new();
        public readonly Dictionary<string, Deger> Degerler = new(StringComparer.Ordinal);
        public Birikim(IEnumerable<string> alanlar) { foreach (var a in alanlar) Degerler[a] = new Deger(); }
    }

    private static readonly Comparer<JsonNode?> SiraKarsilastirici = Comparer<JsonNode?>.Create(BmJson.SiraKarsilastir);
    private static int Karsilastir((List<JsonNode> anahtar, Birikim) x, (List<JsonNode> anahtar, Birikim) y)
        => BmJson.SiraListeKarsilastir(x.anahtar, y.anahtar);
    /// <summary>
    /// Returns null when the summary entry is not a number, for example a null average.
    /// </summary>
    private static double? OlcuDegeri(JsonObject o, string anahtar) => BmJson.SayiMi(o[anahtar], out double v) ? v : null;
    private static void Ekle(Birikim b, JsonObject s, List<string> alanlar)
    {
        // Every row raises Sayi, even when it has no numeric measure values.
        b.Sayi++; b.Idler.Add(BmJson.Al(s, "id"));
        foreach (var a in alanlar)
        {
            var d = b.Degerler[a];
            // A non-numeric value only raises Bos and leaves the sum, min and max unchanged.
            if (!BmJson.SayiMi(BmJson.Al(s, a), out double v)) { d.Bos++; continue; }
            d.Toplam += v; d.Dolu++;
            if (d.Min is null || v < d.Min) d.Min = v;
            if (d.Maks is null || v > d.Maks) d.Maks = v;
        }
    }
}
