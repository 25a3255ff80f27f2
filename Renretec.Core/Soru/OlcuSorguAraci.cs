/*
 * Answers a Turkish measurement question against the model without changing it. OlcuSorgusu.Coz
 * parses the text using the model's floors. If the parse is of the Soru kind, the reply carries
 * only its follow-up question. Otherwise the tool reads measure values for the parsed categories
 * and floor, and reports what was understood along with the min and max. A condition question
 * lists the elements that pass the operator test, and a value question lists sorted values and a
 * distribution, plus a total or average when asked.
 */
namespace Renretec.Core.Soru;

using System.Text.Json.Nodes;
using Renretec.Core.Sorgu;
using Renretec.Core.Sunucu;

/// <summary>
/// Türkçe ölçü sorusu: koşul ("90 cm'den dar kapılar", "çapı 50 mm'den büyük
/// borular", "2. kattaki pencerelerin genişliği 90 cm'den az") ya da değer
/// ("kapıların genişliği nedir", "ortalama boru çapı kaç"). Salt okunur.
/// </summary>
public sealed class OlcuSorguAraci(OkuyucuCalistirici c) : SorguAraci(c)
{
    public override string Ad => "renretec_olcu_sorgu";
    public override string Aciklama =>
        "Turkce olcu sorusu: kosul (\"90 cm'den dar kapilar\", \"capi 50 mm'den buyuk borular\", " +
        "\"2. katta esigi 90 cm'den alcak pencereler\") ya da deger (\"kapilarin genisligi nedir\", " +
        "\"mahallerin alani toplam ne kadar\"). Olculer: genislik, net genislik, yukseklik, esik, " +
        "uzunluk, cap, alan, kalinlik, riht, basis, kesit. Birimsiz olcu, bilinmeyen kat ya da " +
        "kategori tahmin edilmez: yanitta 'soru' doner. Salt okunur.";

    protected override JsonObject TemelSema => Sema.Nesne(
        ("soru", "string", "Turkce soru (orn. \"90 cm'den dar kapilar\").", true),
        ("azami", "number", "Listelenecek en fazla eleman (varsayilan 100, en cok 500). Sayilar her zaman tam.", false));

    protected override JsonNode? Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa,
        IReadOnlyList<string> kategoriler)
    {
        // Rejects a missing, non-string, blank or over-long question (longer than EnCokAzami) with
        // error code -32602.
        if (p["soru"] is not JsonValue jd || !jd.TryGetValue<string>(out var soru)
            || string.IsNullOrWhiteSpace(soru) || soru.Length > EnCokAzami)
        {
            throw new AracHatasi(-32602, "soru 1-500 karakter dize olmali.");
        }

        // The floor dictionary is keyed by floor id. Its values let the parser recognise floor
        // names, and the same dictionary later names each listed element's floor.
        var katlar = KatSozlugu(o);
        var ist = OlcuSorgusu.Coz(soru, [.. katlar.Values]);

        var sonuc = new JsonObject { ["soru"] = soru };
        // Spelling corrections are added before the Soru branch, so they appear even when the
        // question is not understood.
        if (ist.Duzeltmeler.Count > 0)
            sonuc["yazimDuzeltmesi"] = new JsonArray(ist.Duzeltmeler.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());

        if (ist.Tur == OlcuSoruTuru.Soru) // tahmin yok: baglam isteriz
        {
            sonuc["anlasildi"] = false;
            sonuc["sorulacak"] = ist.SoruMetni!;
            return sonuc;
        }

        var olcu = ist.Olcu!;
        var alan = olcu == "alan";
        // Area keeps two decimals and every other measure keeps one, so 89.96 becomes 90.0 and
        // 12.3456 m2 becomes 12.35.
        double Yuvarla(double d) => System.Math.Round(d, alan ? 2 : 1);
        sonuc["anlasildi"] = true;
        sonuc["anlasilan"] = new JsonObject
        {
            ["tur"] = ist.Tur == OlcuSoruTuru.Kosul ? "kosul" : "deger",
            ["olcu"] = OlcuSorgusu.OlcuAdi(olcu),
            ["islec"] = ist.Islec,
            [alan ? "degerM2" : "degerMm"] = ist.Deger is { } dd ? System.Math.Round(dd, 3) : null,
            ["birim"] = ist.Birim,
            ["kategoriler"] = new JsonArray(ist.Kategoriler.Select(k =>
                (JsonNode?)JsonValue.Create(Renretec.Core.Sorgu.Kategoriler.AdiniVer(k))).ToArray()),
            ["kat"] = ist.KatAdi
        };

        // Sorting by Id fixes the order of the condition listing and breaks ties in the value
        // listing.
        var tum = o.Olculer(ist.Kategoriler, ist.KatId, olcu).OrderBy(e => e.Id).ToList();
        // Elements with a null value count only toward incelenen and okunamayan; every later
        // figure uses okunan.
        var okunan = tum.Where(e => e.Deger is not null).ToList();
        sonuc["incelenen"] = tum.Count;
        sonuc["okunamayan"] = tum.Count - okunan.Count;

        // Only called on okunan, so Deger is present; a floor id missing from katlar gives a null
        // kat.
        JsonNode Eleman(ElemanOlcusu e) => new JsonObject
        {
            ["id"] = e.Id,
            ["kategori"] = Renretec.Core.Sorgu.Kategoriler.AdiniVer(e.Kategori),
            ["kat"] = e.KatId is { } kid && katlar.TryGetValue(kid, out var kat) ? kat.Ad : null,
            ["mark"] = e.Mark,
            ["tip"] = e.Tip,
            [alan ? "degerM2" : "degerMm"] = Yuvarla(e.Deger!.Value)
        };

        var anahtar = alan ? "degerM2" : "degerMm";
        // With no readable value, enKucuk and enBuyuk are left out.
        if (okunan.Count > 0)
        {
            sonuc["enKucuk"] = Yuvarla(okunan.Min(e => e.Deger!.Value));
            sonuc["enBuyuk"] = Yuvarla(okunan.Max(e => e.Deger!.Value));
        }

        if (ist.Tur == OlcuSoruTuru.Kosul)
        {
            // Values are rounded with Yuvarla before comparing, so an element of 89.96 mm counts as
            // 90.0 and is not below a limit of 90; the limit itself is compared unrounded.
            var sinir = ist.Deger!.Value;
            // Any operator other than these four throws instead of matching nothing.
            var eslesen = okunan.Where(e => ist.Islec switch
            {
                "<" => Yuvarla(e.Deger!.Value) < sinir,
                ">" => Yuvarla(e.Deger!.Value) > sinir,
                ">=" => Yuvarla(e.Deger!.Value) >= sinir,
                "<=" => Yuvarla(e.Deger!.Value) <= sinir,
                _ => throw new InvalidOperationException("islec " + ist.Islec)
            }).ToList();
            sonuc["eslesen"] = Liste(eslesen.Select(Eleman), eslesen.Count, sayfa);
            sonuc["eslesmeyen"] = okunan.Count - eslesen.Count;
        }
        else
        {
            // Sorted by raw value, so values that round to the same number keep their true order,
            // with Id breaking exact ties.
            var deger = okunan.OrderBy(e => e.Deger).ThenBy(e => e.Id).ToList();
            sonuc["degerler"] = Liste(deger.Select(Eleman), deger.Count, sayfa);

            // Groups by rounded value, most frequent first and the smaller value first on equal
            // counts; 900.04, 899.98 and 800 give 900.0 twice and 800.0 once.
            var dagilim = okunan.GroupBy(e => Yuvarla(e.Deger!.Value)).OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key).Select(g => (JsonNode)new JsonObject
                {
                    [anahtar] = g.Key, ["adet"] = g.Count()
                }).ToList();
            sonuc["dagilim"] = Liste(dagilim, dagilim.Count, sayfa);

            // Each aggregate needs both a request and at least one readable value, since Average
            // throws on an empty sequence.
            if (ist.Istenenler.Contains("toplam") && okunan.Count > 0)
                sonuc["toplam"] = Yuvarla(okunan.Sum(e => e.Deger!.Value));
            if (ist.Istenenler.Contains("ortalama") && okunan.Count > 0)
                sonuc["ortalama"] = Yuvarla(okunan.Average(e => e.Deger!.Value));
        }

        // Aciklayici not: kapi genisligi nominaldir; net gecis genisligi
        // "net" kelimesiyle sorulur.
        if (olcu == "genislik" && ist.Kategoriler.Contains("OST_Doors"))
        {
            sonuc["not"] = "Kapi genisligi nominaldir (DOOR_WIDTH); net gecis genisligi icin soruya 'net' ekleyin.";
        }

        return sonuc;
    }
}
