/*
 * Parses tab-separated text lines into measurement, view and coverage tables and sums them up as
 * one JsonObject. Ayristir reads the lines once. A header row replaces the active column map and
 * table class. A total row is stored by name. Other rows are kept as OlcuSatir or KapsamaSatir
 * according to the class of the last header. A second pass over the kept rows builds per-view
 * counts, category and reference-type tallies and coverage ratios, and adds findings to an
 * OlcuBulgular. Cells are found through the Sutun aliases, and numbers are read with Sayi.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Renretec.Core.Olculendirme;

/// <summary>
/// Sekmeyle ayrilmis olcu, gorunus ve kapsama tablolarini okuyup
/// gorunus basina ozet ve bulgular uretir.
/// </summary>
public static class OlcuSnowdon
{
    /// <summary>
    /// Pairs the active header's column-to-index map with the current row's fields, so that Hucre
    /// can look up a cell by its logical column name.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct SatirBaglami
    {
        public Dictionary<string, int> Sutunlar;
        public List<string> Alanlar;
    }

    /// <summary>
    /// One data row of a measurement table. Each list holds one cell split into pieces by
    /// HucreListesi.
    /// </summary>
    private sealed class OlcuSatir
    {
        public string Gorunus = "";
        /// <summary>
        /// One entry per segment piece; a piece that Sayi cannot parse stays as null and is not
        /// counted as a segment.
        /// </summary>
        public List<double?> Seg = new();
        public List<string> RefId = new();
        public List<string> RefKat = new();
        public List<string> RefTur = new();
    }

    /// <summary>
    /// One data row of a coverage table. Its category is stored lowercased so that it matches the
    /// AksKat and AcikKat sets.
    /// </summary>
    private sealed class KapsamaSatir
    {
        /// <summary>
        /// Flag and value from YaDaSifir: the flag is true when the cell was empty, not numeric or
        /// zero, and the value is then 0.
        /// </summary>
        public (bool, double) Toplam;
        public (bool, double) Olculu;
        public string Gorunus = "";
        public string Kategori = "";
    }

    /// <summary>Metni sayiya cevirir; noktasiz virgul ondalik ayirici
    /// sayilir. Sayi degilse null doner.</summary>
    public static double? Sayi(string s)
    {
        s = OlcuPy.PyStrip(s);
        // The comma becomes the decimal point only when there is no dot: "3,5" turns into "3.5",
        // while "1.234,5" goes to PyFloat unchanged.
        if (s.Contains(',', StringComparison.Ordinal)
            && !s.Contains('.', StringComparison.Ordinal))
            s = s.Replace(",", ".", StringComparison.Ordinal);
        return OlcuPy.PyFloat(s);
    }

    /// <summary>
    /// Null and zero both map to (true, 0.0); 5 maps to (false, 5.0).
    /// </summary>
    private static (bool, double) YaDaSifir(double? v)
        => v is null || v == 0.0 ? (true, 0.0) : (false, (double)v);

    public static JsonObject Ayristir(List<string> satirlar)
    {
        var a = new OlcuBulgular();
        var tablolar = new Dictionary<string, int> {
            ["OLCU"] = 0, ["GORUNUS"] = 0, ["KAPSAMA"] = 0, ["BILINMEYEN"] = 0};
        var toplamSirasi = new List<string>();
        var toplamlar = new Dictionary<string,
            (double? Sayi, string Metin)>(StringComparer.Ordinal);
        Dictionary<string, int>? aktifSutunlar = null;
        string? aktClass = null;

        var olcu = new List<OlcuSatir>();
        var kapsama = new List<KapsamaSatir>();

        foreach (var hamSatir in satirlar)
        {
            // Removes a leading byte-order mark and trailing CR/LF. Blank lines and lines whose
            // text starts with '#' after leading whitespace are skipped.
            var u = hamSatir.TrimStart('\uFEFF').TrimEnd('\r', '\n');
            var trimmedHead = OlcuPy.PyStrip(u);
            if (trimmedHead.Length == 0 || OlcuPy.PyLStrip(u).StartsWith('#'))
                continue;

            var f = u.Split('\t', StringSplitOptions.None).Select(OlcuPy.PyStrip).ToList();
            var fr = f.Select(OlcuPy.PyLower).ToList();

            var kol = new Dictionary<string, int>(StringComparer.Ordinal);
            // Header cells are compared in lowercase against each alias list. For each logical
            // column, the first field index that matches wins.
            for (int i = 0; i < fr.Count; i++)
                foreach (var (ad, es) in Sutun)
                    if (es.Contains(fr[i]) && !kol.ContainsKey(ad))
                        kol[ad] = i;

            // en az iki tanidik sutun adi olan ve sayi icermeyen satir basliktir
            if (kol.Count >= 2 && f.Where(x => x.Length > 0)
                    .All(x => !Sayi(x).HasValue))
            {
                aktifSutunlar = kol;
                // The class is picked by priority. A header with seg or refid is a measurement
                // table even if it also has olculu or olcusayisi columns.
                if (kol.ContainsKey("seg") || kol.ContainsKey("refid"))
                    aktClass = "OLCU";
                else if (kol.ContainsKey("olculu"))
                    aktClass = "KAPSAMA";
                else if (kol.ContainsKey("olcusayisi")
                    || kol.ContainsKey("viewtype"))
                    aktClass = "GORUNUS";
                else
                    aktClass = "BILINMEYEN";
                continue;
            }

            // A total line is handled before the header check on aktifSutunlar, so totals count even before
            // any table header. They never add to a table's row count.
            if (OlcuPy.BuyukOnek(f[0], "TOPLAM")
                || OlcuPy.BuyukOnek(f[0], "TOTAL"))
            {
                // Example: for "TOTAL\tolcu\t12", f[0] has nothing after the prefix, so pr is
                // ["olcu", "12"], the name is olcu and the value is 12.
                var pr = f.Skip(1).Where(x => x != "").ToList();
                // The slice drops exactly the prefix length, 6 for TOPLAM and 5 for TOTAL.
                // Whatever follows it in the same cell, such as ": olcu=5", becomes the first
                // candidate.
                string kal = OlcuPy.BuyukOnek(f[0], "TOPLAM")
                    ? f[0][6..] : f[0][5..];
                var kal2 = OlcuPy.Strip(kal, " :=");
                if (kal2.Length > 0)
                    pr.Insert(0, kal2);
                string ad;
                string deger;
                if (pr.Count >= 2)
                {
                    ad = pr[0];
                    deger = pr[1];
                }
                else if (pr.Count == 1
                    && (pr[0].Contains('=', StringComparison.Ordinal)
                    || pr[0].Contains(':', StringComparison.Ordinal)))
                {
                    // When a single cell holds both separators, '=' is used. "olcu=5" is split
                    // into the name olcu and the value 5.
                    var ilkAyir = pr[0].Contains('=', StringComparison.Ordinal)
                        ? '=' : ':';
                    var p = pr[0].Split(ilkAyir, 2)
                        .Select(OlcuPy.PyStrip).ToList();
                    if (p.Count != 2)
                        throw new InvalidOperationException("ayirma");
                    ad = p[0];
                    deger = p[1];
                }
                else
                    continue;
                var sayiDeger = Sayi(deger);
                // A repeated total name keeps the position where it first appeared, but its value
                // is overwritten by the last occurrence.
                if (!toplamlar.ContainsKey(ad))
                    toplamSirasi.Add(ad);
                toplamlar[ad] = (sayiDeger, deger);
                continue;
            }

            // Data rows that come before any header are only counted as BILINMEYEN and are not
            // stored.
            if (aktifSutunlar is null)
            {
                tablolar["BILINMEYEN"] += 1;
                continue;
            }
            // Every data row counts toward its table class, but only OLCU and KAPSAMA rows are
            // kept for the summary.
            tablolar[aktClass!] += 1;
            var v = new SatirBaglami { Sutunlar = aktifSutunlar, Alanlar = f };

            if (aktClass == "OLCU")
            {
                olcu.Add(new OlcuSatir
                {
                    Gorunus = Hucre("gorunus", ref v),
                    Seg = HucreListesi("seg", ref v).Select(Sayi).ToList(),
                    RefId = HucreListesi("refid", ref v),
                    RefKat = HucreListesi("refkat", ref v),
                    RefTur = HucreListesi("reftur", ref v),
                });
            }
            else if (aktClass == "KAPSAMA")
            {
                kapsama.Add(new KapsamaSatir
                {
                    Gorunus = Hucre("gorunus", ref v),
                    Kategori = OlcuPy.PyLower(Hucre("kategori", ref v)),
                    Toplam = YaDaSifir(Sayi(Hucre("toplam", ref v))),
                    Olculu = YaDaSifir(Sayi(Hucre("olculu", ref v))),
                });
            }
        }

        var gorunusler = new JsonObject();
        var katlar = new JsonObject();
        var reftur = new JsonObject();
        var gorulenCiftler =
            new HashSet<(string, string, string)>();
        bool refBulunamadiTumSatirda = false;

        foreach (var olcuSatiri in olcu)
        {
            // Views are keyed by the raw view cell, so rows without a view column are grouped
            // under the empty string.
            if (!gorunusler.ContainsKey(olcuSatiri.Gorunus))
                gorunusler[olcuSatiri.Gorunus] = new JsonObject {
                    ["olcu"] = 0, ["segment"] = 0, ["tekrar"] = 0};

            var gorunusSayaci = (JsonObject)gorunusler[olcuSatiri.Gorunus]!;
            gorunusSayaci["olcu"] = (int)gorunusSayaci["olcu"]! + 1;
            gorunusSayaci["segment"] = (int)gorunusSayaci["segment"]! + olcuSatiri.Seg.Count(s => s != null);

            foreach (var k in olcuSatiri.RefKat)
                katlar[k] = (katlar.ContainsKey(k) ? (int)katlar[k]! : 0) + 1;
            foreach (var t in olcuSatiri.RefTur)
                reftur[t] = (reftur.ContainsKey(t) ? (int)reftur[t]! : 0) + 1;

            // A single measurement row with no reference ids is enough to raise the refid
            // SUTUN_YOK finding, and the finding is added only once.
            if (olcuSatiri.RefId.Count == 0)
                refBulunamadiTumSatirda = true;

            // Adjacent reference ids form pairs. OlcuSnowdon orders each pair with OlcuPy.SK so
            // that (A,B) and (B,A) give one key per view. For RefId [A,B,A], the second pair
            // repeats the first, so tekrar goes up by 1. Repeats across rows of the same view
            // count too.
            for (int i = 0; i < olcuSatiri.RefId.Count - 1; i++)
            {
                var x = olcuSatiri.RefId[i];
                var y = olcuSatiri.RefId[i + 1];
                var key = OlcuPy.SK(x, y) <= 0
                    ? (olcuSatiri.Gorunus, x, y)
                    : (olcuSatiri.Gorunus, y, x);
                if (gorulenCiftler.Contains(key))
                    gorunusSayaci["tekrar"] = (int)gorunusSayaci["tekrar"]! + 1;
                gorulenCiftler.Add(key);
            }
        }

        if (olcu.Count > 0 && refBulunamadiTumSatirda)
            a.Ekle("SUTUN_YOK", "refid");

        var kapsamaJson = new JsonObject();
        foreach (var gv in OlcuPy.Sirali(kapsama.Select(k => k.Gorunus).Distinct(StringComparer.Ordinal), OlcuPy.SK))
        {
            // The coverage ratio sums olculu over the summed toplam for the matching categories,
            // then passes the result through OlcuPy.R3. Grid rows with toplam 10 and olculu 7 give
            // 0.7. A zero toplam sum gives null instead of dividing.
            var alt = kapsama.Where(k => k.Gorunus == gv).ToList();
            var aksSatirlari = alt.Where(k => AksKat.Contains(k.Kategori)).ToList();
            var aciklikSatirlari = alt.Where(k => AcikKat.Contains(k.Kategori)).ToList();
            var aksToplami = OlcuPy.ToplaKarisik(aksSatirlari.Select(k => k.Toplam));
            var aciklikToplami = OlcuPy.ToplaKarisik(aciklikSatirlari.Select(k => k.Toplam));
            kapsamaJson[gv] = new JsonObject {
                ["aks"] = aksToplami.Item2 != 0
                    ? OlcuPy.R3(OlcuPy.ToplaKarisik(aksSatirlari.Select(k => k.Olculu)).Item2 / aksToplami.Item2)
                    : null,
                ["aciklik"] = aciklikToplami.Item2 != 0
                    ? OlcuPy.R3(OlcuPy.ToplaKarisik(aciklikSatirlari.Select(k => k.Olculu)).Item2 / aciklikToplami.Item2)
                    : null,
            };
        }

        var toplamJson = new JsonObject();
        foreach (var kv in toplamSirasi)
        {
            var (sayi, metin) = toplamlar[kv];
            // A total is written as a number when Sayi parsed it, and as its original text
            // otherwise.
            toplamJson[kv] = sayi is { } sv ? sv : (JsonNode)metin;
            // The name is lowercased and its spaces removed before the lookup, so "Dimension
            // Count" matches "dimensioncount". Only numeric totals are checked.
            if (ToplamAnahtar.Contains(OlcuPy.PyLower(kv).Replace(" ", "", StringComparison.Ordinal))
                && sayi is { } toplamDeger)
            {
                // The count check runs only when there are fewer than 3000 measurement rows. With
                // 12 rows, a total of 12.9 truncates to 12 and raises no finding.
                if (olcu.Count < 3000)
                {
                    double toplam = toplamDeger;
                    if (!double.IsFinite(toplam))
                        throw new InvalidOperationException($"int({toplam})");
                    if (Math.Truncate(toplam) != olcu.Count)
                        a.Ekle("TOPLAM_UYUSMAZ", kv);
                }
            }
        }

        var tablolarJson = new JsonObject();
        foreach (var kv in tablolar)
            tablolarJson[kv.Key] = kv.Value;

        return new JsonObject(new Dictionary<string, JsonNode?> {
            ["durum"] = "SNOWDON",
            ["tablolar"] = tablolarJson,
            ["toplamlar"] = toplamJson,
            ["gorunusler"] = gorunusler,
            ["kategoriler"] = katlar,
            ["refTurleri"] = reftur,
            ["kapsama"] = kapsamaJson,
            ["bulgular"] = OlcuPy.Dizi(a.Liste())
        });
    }

    /// <summary>
    /// Maps each logical column name to the lowercase header spellings that identify it. A header
    /// needs at least two of these matches to be recognized.
    /// </summary>
    private static readonly (string, string[])[] Sutun = {
        ("id", new[] { "olcuid", "dimid", "dimensionid", "id" }),
        ("gorunus", new[] { "gorunusid", "viewid", "view" }),
        ("seg", new[] { "segmentler_mm", "segments_mm", "segmentler",
            "segments", "degerler_mm", "values_mm", "value_mm", "deger_mm" }),
        ("refid", new[] { "refidler", "refids", "referanslar", "references" }),
        ("refkat", new[] { "refkategoriler", "refcategories",
            "kategoriler", "categories" }),
        ("reftur", new[] { "refturleri", "reftypes",
            "elementreferencetype", "referencetypes" }),
        ("gorunusadi", new[] { "gorunusadi", "viewname" }),
        ("viewtype", new[] { "viewtype", "gorunusturu" }),
        ("olcek", new[] { "olcek", "scale" }),
        ("olcusayisi", new[] { "olcusayisi", "dimcount", "dimensioncount" }),
        ("kategori", new[] { "kategori", "category" }),
        ("toplam", new[] { "toplam", "total", "count" }),
        ("olculu", new[] { "olculu", "dimensioned", "referenced" }),
    };
    /// <summary>
    /// Coverage categories are compared after lowercasing. AksKat collects grid rows and AcikKat
    /// collects door and window rows for the two ratios.
    /// </summary>
    private static readonly HashSet<string> AksKat = new(StringComparer.Ordinal) {
        "grids", "aks", "akslar"
    };
    private static readonly HashSet<string> AcikKat = new(StringComparer.Ordinal) {
        "doors", "windows", "kapilar", "pencereler", "kapi", "pencere"
    };
    /// <summary>
    /// Normalized total names that are compared with the number of measurement rows.
    /// </summary>
    private static readonly HashSet<string> ToplamAnahtar = new(StringComparer.Ordinal) {
        "olcu", "olcusayisi", "dimension", "dimensions", "dimensioncount", "toplamolcu"
    };

    /// <summary>
    /// Returns an empty string when the column is not in the header or the row is shorter than the
    /// header.
    /// </summary>
    private static string Hucre(string k, ref SatirBaglami a)
        => a.Sutunlar.TryGetValue(k, out var pos) && pos < a.Alanlar.Count ? a.Alanlar[pos] : "";

    private static List<string> HucreListesi(string k, ref SatirBaglami a)
    {
        var ham = Hucre(k, ref a);
        if (ham.Length == 0)
            return new();
        // The separator is ';' when present, otherwise '|'. Otherwise the whole cell is one piece.
        // "a; b;;c" becomes ["a", "b", "c"] because empty pieces are dropped after stripping.
        var sp = ham.Contains(';', StringComparison.Ordinal)
            ? ";"
            : ham.Contains('|', StringComparison.Ordinal) ? "|" : null;
        var parcalar = (sp != null ? ham.Split(sp, StringSplitOptions.None) : new[] { ham });
        return parcalar.Select(OlcuPy.PyStrip).Where(x => x.Length > 0).ToList();
    }
}
