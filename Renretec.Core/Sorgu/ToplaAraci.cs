/*
 * Groups model elements by one or two keys and returns an element count per group, plus sum,
 * minimum, maximum and average of a chosen measurement when one is given. Sorgula checks the
 * measurement, then Grupla parses and checks the keys, and the level filter is resolved. Rows come
 * from the element list, or from the measurement list when a measurement is given. Rows are
 * grouped on their joined key values, sorted, and paged through Liste, while the overall counts
 * and totals still cover every row. BuyukModelAraclari hands this tool out together with
 * ModelOzetiAraci.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Sorgu
{
    /// <summary>renretec_topla: Revit icinde GRUPLAMA.</summary>
    public sealed class ToplaAraci : SorguAraci
    {
        /// <summary>
        /// Keys allowed when no measurement is requested; the same list feeds the schema enum and
        /// the error message of Grupla.
        /// </summary>
        public static readonly IReadOnlyList<string> GrupAnahtarlari = new[]
            { "kategori", "kat", "aile", "tip", "mark", "etiket" };

        // aile/etiket olcuyle HESAPLANAMAZ.
        public static readonly IReadOnlyList<string> OlculuGrupAnahtarlari = new[] { "kategori", "kat", "tip", "mark" };

        public ToplaAraci(OkuyucuCalistirici c) : base(c) { }

        public override string Ad => "renretec_topla";
        public override string Aciklama =>
            "Revit icinde toplama (buyuk model): elemanlari 1-2 anahtara gore gruplar " +
            "(kategori, kat, aile, tip, mark = dolu/bos, etiket = var/yok), grup basina " +
            "SAYI doner; 'olcu' verilirse (genislik, yukseklik, uzunluk, alan, cap, " +
            "kalinlik...) grup basina toplam, en kucuk, en buyuk, ortalama ve okunamayan " +
            "sayisi. Eleman listesi donmez; gruplar azami/atla ile sayfalanir. Salt okunur.";

        /// <summary>Kategori semasina kat, grupla, olcu ve azami ozelliklerini ekler.</summary>
        protected override JsonObject TemelSema
        {
            get
            {
                // Starts from the shared category schema and adds properties to its "properties"
                // object in place, so the returned object carries both.
                var ham = KategoriSemasi("tum bilinen kategoriler (olcu verilirse kategori zorunlu).");
                var ozellikler = ham["properties"]!.AsObject();

                // DeepClone is required because a System.Text.Json node can belong to only one
                // parent, and KatOzelligi is a shared static node.
                ozellikler["kat"] = KatOzelligi.DeepClone();
                // The schema advertises only an array, but Grupla also accepts a single string.
                ozellikler["grupla"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray(GrupAnahtarlari.Select(x => (JsonNode)x).ToArray()),
                    },
                    ["description"] = "1-2 grup anahtari (varsayilan [\"kategori\"]). Olcu ile: kategori, kat, tip, mark.",
                };
                ozellikler["olcu"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray(Olculer.Select(x => (JsonNode)x).ToArray()),
                    ["description"] = "Toplanacak olcu (birim mm; alan m2).",
                };
                ozellikler["azami"] = new JsonObject
                {
                    ["type"] = "number",
                    ["description"] = "Listelenecek en fazla GRUP (varsayilan 100, en cok 500). Toplamlar her zaman tam.",
                };

                return ham;
            }
        }

        /// <summary>grupla: dize (tek anahtar) ya da dize dizisi (1-2 anahtar), ikisi de kabul.
        /// Her anahtar izinli koleksiyonda olmali (tam liste hatada donuyor),
        /// 3+ anahtar ve mukerrer anahtar reddedilir.</summary>
        private static List<string> Grupla(JsonObject p, bool olculu)
        {
            var ham = new List<string>();
            // A missing "grupla" and a JSON null both read as null here, so both fall back to
            // ["kategori"].
            if (p["grupla"] is null)
                ham.Add("kategori");
            else if (p["grupla"] is JsonValue tek && tek.TryGetValue<string>(out var dize))
                ham.Add(dize);
            else if (p["grupla"] is JsonArray dizi)
            {
                foreach (var ogeNode in dizi)
                {
                    // A number or object inside the array is rejected rather than converted, e.g.
                    // ["kat", 3] throws.
                    if (ogeNode is not JsonValue ov || !ov.TryGetValue<string>(out var oge))
                        throw new AracHatasi(-32602, "grupla yalniz dize icermeli.");
                    ham.Add(oge);
                }
            }
            else
                throw new AracHatasi(-32602, "grupla dize ya da dize dizisi olmali.");

            // With a measurement, aile and etiket are excluded because OlcuSatirDegeri has no
            // branch for them and would fall through to the mark state.
            var izinli = olculu ? OlculuGrupAnahtarlari : GrupAnahtarlari;
            // Checked after parsing, so an empty array also fails here.
            if (ham.Count is < 1 or > 2)
                throw new AracHatasi(-32602, "grupla 1-2 anahtar olmali.");
            // Ordinal comparison rejects ["kat","kat"].
            if (ham.Count != ham.Distinct(StringComparer.Ordinal).Count())
                throw new AracHatasi(-32602, "grupla ayni anahtari iki kez iceremez.");
            // E.g. ["kat","aile"] with a measurement gives "Gecersiz grup anahtari: aile (gecerli:
            // kategori, kat, tip, mark; olcu ile aile/etiket yok)".
            var gecersiz = ham.Where(x => !izinli.Contains(x, StringComparer.Ordinal)).ToList();
            if (gecersiz.Count > 0)
                throw new AracHatasi(-32602,
                    "Gecersiz grup anahtari: " + string.Join(", ", gecersiz) +
                    " (gecerli: " + string.Join(", ", izinli) +
                    (olculu ? "; olcu ile aile/etiket yok" : "") + ")");
            return ham;
        }

        public static readonly IReadOnlyList<string> Olculer = new[]
        { "genislik", "net", "yukseklik", "esik", "uzunluk", "cap", "alan", "kalinlik", "riht", "basis", "kesit" };

        protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa, IReadOnlyList<string>? kategoriler)
        {
            string? olcu = null;
            if (p["olcu"] is not null)
            {
                // The value must be a string that is in Olculer, so "Genislik" with a capital
                // letter fails.
                if (p["olcu"] is not JsonValue ov || !ov.TryGetValue<string>(out olcu!) ||
                    !Olculer.Contains(olcu, StringComparer.Ordinal))
                    throw new AracHatasi(-32602, "olcu su degerlerden biri olmali: " + string.Join(", ", Olculer));
                // Without a category, kategoriler is null and the query would cover all
                // categories, which is not allowed for a measurement.
                if (kategoriler is null)
                    throw new AracHatasi(-32602, "olcu verilince kategori zorunlu (orn. kategori \"kapi\", olcu \"genislik\").");
            }

            var anahtarlar = Grupla(p, olcu is not null);
            var katlar = KatSozlugu(o);
            var katId = KatCoz(p, katlar);

            int hesapsiz = 0;   // olcu verilince: okunamayan DEGER sayisi (grup satiri degil)
            // Deger holds the key values in anahtarlar order, Kot the level elevation used only
            // for sorting, and Olcu the measured value, or null when it could not be read.
            List<(string[] Deger, double Kot, double? Olcu)> satirlar;
            // Without a measurement, the level filter is applied here in memory. With one, katId
            // is passed to o.Olculer instead.
            if (olcu is null)
                satirlar = o.Elemanlar(kategoriler)
                    .Where(e => katId is null || e.KatId == katId)
                    .Select(e => (
                        Deger: anahtarlar.Select(a => SatirDegeri(e, a, katlar)).ToArray(),
                        Kot: anahtarlar.Contains("kat") ? KotMm(katlar, e.KatId) : 0d,
                        Olcu: (double?)null))
                    .ToList();
            else
            {
                satirlar = o.Olculer(kategoriler, katId, olcu)
                    .Select(e => (
                        Deger: anahtarlar.Select(a => OlcuSatirDegeri(e, a, katlar)).ToArray(),
                        Kot: anahtarlar.Contains("kat") ? KotMm(katlar, e.KatId) : 0d,
                        Olcu: e.Deger))
                    .ToList();
                // Rows with no value still count toward group sizes but are left out of the
                // totals.
                hesapsiz = satirlar.Count(s => s.Olcu is null);
            }

            // The key values are joined with the unit separator U+001F so that ["a b","c"] and
            // ["a","b c"] form different groups. Groups sort by size descending, then elevation
            // ascending, then key text ordinal, which gives a stable order for paging.
            var gruplar = satirlar
                .GroupBy(s => string.Join("\u001F", s.Deger))
                .Select(g => new
                {
                    Deger = g.First().Deger,
                    Kot = g.First().Kot,
                    Sayi = g.Count(),
                    V = g.Where(x => x.Olcu.HasValue).Select(x => x.Olcu!.Value).ToList(),
                })
                .OrderByDescending(g => g.Sayi)
                .ThenBy(g => g.Kot)
                .ThenBy(g => string.Join("\u001F", g.Deger), StringComparer.Ordinal)
                .ToList();

            // Areas are rounded to 2 decimals in m2, and lengths to whole mm.
            int basamak = olcu == "alan" ? 2 : 0;          // m2 icin 2, mm icin 0
            string birim = olcu == "alan" ? "m2" : "mm";

            // Liste pages the groups using sayfa, and gruplar.Count tells it how many exist in
            // total.
            var s = Liste(
                gruplar.Select(g =>
                {
                    var grup = new JsonObject();
                    for (int i = 0; i < anahtarlar.Count; i++)
                        grup[anahtarlar[i]] = g.Deger[i];
                    var satir = new JsonObject { ["grup"] = grup, ["sayi"] = g.Sayi };
                    if (olcu is not null)
                        satir["olcu"] = Ozetle(g.V, g.Sayi, basamak);
                    return (JsonNode)satir;
                }),
                gruplar.Count, sayfa);
            s["grupla"] = new JsonArray(anahtarlar.Select(x => (JsonNode)x).ToArray());
            s["kat"] = katId is null ? null : katlar[katId.Value].Ad;
            // Counts every matching element, not just those on the returned page.
            s["elemanSayisi"] = satirlar.Count;
            s["grupSayisi"] = gruplar.Count;
            if (olcu is not null)
            {
                // Values from every group, so "genel" is independent of paging.
                var tumu = satirlar.Where(x => x.Olcu.HasValue).Select(x => x.Olcu!.Value).ToList();
                s["olcu"] = olcu;
                s["birim"] = birim;
                s["genel"] = Ozetle(tumu, satirlar.Count, basamak);
                // E.g. lengths of 2500 and 3750 mm give 6250 / 1000 = 6.25 m.
                if (olcu == "uzunluk" && tumu.Count > 0)     // toplam uzunluk icin pratik birim
                    s["genelToplamM"] = Math.Round(tumu.Sum() / 1000.0, 2);
                // Set to null when every value was read, so the field is still written but empty.
                s["not"] = hesapsiz > 0
                    ? hesapsiz.ToString(CultureInfo.InvariantCulture) + " eleman icin olcu okunamadi; toplama girmedi (tahmin yok)."
                    : null;
            }
            return s;
        }

        /// <summary>
        /// Elements with no level, or with a level id not in katlar, are grouped under "(katsiz)".
        /// </summary>
        private static string KatAdi(Dictionary<long, KatBilgisi> katlar, long? id) =>
            id is long k && katlar.TryGetValue(k, out var kat) ? kat.Ad : "(katsiz)";

        /// <summary>
        /// double.MaxValue makes groups without a level sort after the others when counts are
        /// equal.
        /// </summary>
        private static double KotMm(Dictionary<long, KatBilgisi> katlar, long? id) =>
            id is long k && katlar.TryGetValue(k, out var kat) ? kat.KotMm : double.MaxValue;

        /// <summary>
        /// The default branch handles "etiket"; Grupla has already limited the keys to the allowed
        /// set.
        /// </summary>
        private static string SatirDegeri(ElemanBilgisi e, string anahtar, Dictionary<long, KatBilgisi> katlar) => anahtar switch
        {
            "kategori" => Kategoriler.AdiniVer(e.Kategori),
            "kat" => KatAdi(katlar, e.KatId),
            "aile" => e.Aile ?? "(yok)",
            "tip" => e.Tip ?? "(yok)",
            "mark" => MarkDurumu(e.Mark),
            _ => e.Etiketli ? "var" : "yok",
        };

        /// <summary>
        /// The default branch handles "mark", so any other key would be read as the mark state.
        /// </summary>
        private static string OlcuSatirDegeri(ElemanOlcusu e, string anahtar, Dictionary<long, KatBilgisi> katlar) => anahtar switch
        {
            "kategori" => Kategoriler.AdiniVer(e.Kategori),
            "kat" => KatAdi(katlar, e.KatId),
            "tip" => e.Tip ?? "(yok)",
            _ => MarkDurumu(e.Mark),
        };

        /// <summary>Olcu ozeti: toplam, en kucuk, en buyuk, ortalama, okunan ve okunamayan sayisi.</summary>
        private static JsonObject Ozetle(IReadOnlyList<double> d, int sayi, int basamak)
        {
            // When no value was read, only the counts are returned, because Min, Max and Average
            // would throw on an empty list. E.g. 4 elements with no readable values give okunan 0
            // and okunamayan 4.
            if (d.Count == 0)
                return new JsonObject { ["okunan"] = 0, ["okunamayan"] = sayi };
            return new JsonObject
            {
                ["toplam"] = Math.Round(d.Sum(), basamak),
                ["enKucuk"] = Math.Round(d.Min(), basamak),
                ["enBuyuk"] = Math.Round(d.Max(), basamak),
                ["ortalama"] = Math.Round(d.Average(), basamak),
                ["okunan"] = d.Count,
                ["okunamayan"] = sayi - d.Count,
            };
        }

        /// <summary>
        /// Null, empty and whitespace-only marks all count as "bos".
        /// </summary>
        internal static string MarkDurumu(string? m) => string.IsNullOrWhiteSpace(m) ? "bos" : "dolu";
    }

    public static class BuyukModelAraclari
    {
        /// <summary>
        /// Builds new tool instances on every call, all sharing the given runner.
        /// </summary>
        public static IReadOnlyList<IArac> Hepsi(OkuyucuCalistirici c) => new IArac[]
        {
            new ModelOzetiAraci(c), new ToplaAraci(c),
        };
    }
}
