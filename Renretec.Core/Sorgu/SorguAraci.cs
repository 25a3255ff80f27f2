/*
 * Base for the read-only query tools. CalistirAsync parses azami, atla and kategori, then runs the
 * subclass's Sorgula on the reader through the OkuyucuCalistirici delegate and trims the result to
 * the response budget. A single Sayfa is shared through the call: Liste records list totals during
 * Sorgula, and Denetle checks atla against them right after. The input schema gains an atla
 * property whenever it declares azami. KatListesiAraci is a subclass that lists levels without
 * paging.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Renretec.Core.Kapi;
using Renretec.Core.Sorgu.BuyukModel;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Sorgu;

/// <summary>
/// Salt okunur Revit sorgu aracinin ortak davranisi: okuyucu Revit is parcaciginda calistirilir,
/// sayfa denetlenir ve yanit butceye sigdirilir.
/// </summary>
public abstract class SorguAraci : IArac
{
    public const int VarsayilanAzami = 100;
    public const int EnCokAzami = 500;

    /// <summary>Ortak atla semasi: listesi olan tum araclarda ayni betimleme.</summary>
    public const int EnCokAtla = 10_000_000;
    public const string AtlaAciklamasi = "Bastan atlanacak oge sayisi (varsayilan 0). Sonraki sayfa icin " +
                                         "yanittaki 'sonrakiAtla' degerini verin; son sayfada sonrakiAtla null.";

    private readonly OkuyucuCalistirici _calistir;

    public abstract string Ad { get; }
    public abstract string Aciklama { get; }

    /// <summary>
    /// Liste donduren arac sonucu Liste ile kurar (sayfa kaydedilir); Sayfa.Denetle() bu cagridan
    /// sonra calisir.
    /// </summary>
    protected abstract JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa,
                                        IReadOnlyList<string>? kategoriler);

    /// <param name="c">Revit is parcacigi girisleri (RevitAraclar.Boru).</param>
    protected SorguAraci(OkuyucuCalistirici c)
    {
        _calistir = c;
    }

    public bool SaltOkunur => true;
    public bool LisansGerekir => true;
    /// <summary>
    /// Rebuilt on every access; AtlaEkle adds the shared atla property to the subclass's base
    /// schema.
    /// </summary>
    public JsonObject GirdiSemasi => AtlaEkle(TemelSema);

    protected virtual JsonObject? TemelSema => Sema.Nesne(
        ("azami", "number", "Listelenecek en fazla eleman (varsayilan 100, en cok 500). Sayilar her zaman tam.", false));

    /// <summary>'azami' tiplenmisse 'atla' da tiplenir; liste dondurmeyen arac sema'yi null verir.</summary>
    private static JsonObject AtlaEkle(JsonObject? s)
    {
        // atla is added only when azami is declared and atla is not already present. A null schema
        // stays null, because `s!` only silences the nullable warning.
        if (s?["properties"] is JsonObject opt && opt.ContainsKey("azami") && !opt.ContainsKey("atla"))
            opt["atla"] = new JsonObject { ["type"] = "number", ["description"] = AtlaAciklamasi };
        return s!;
    }

    public async Task<JsonNode> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        // azami and atla are validated before the reader runs, so bad values fail without touching
        // the model.
        var sayfa = new Sayfa(Azami(p), Atla(p));
        var kategoriler = KategoriParametresi(p);
        // Sayfa denetimi okuyucunun icinde, sonuc gecerli sayilmadan once yapilir.
        var sonuc = await _calistir(o =>
        {
            var r = Sorgula(o, p, sayfa, kategoriler);
            // Must follow Sorgula, because the totals Denetle checks are recorded by Liste inside
            // it. For example, atla 150 when the longest list holds 120 items throws an error.
            sayfa.Denetle();
            return r;
        }, iptal).ConfigureAwait(false);
        // The budget is applied after the reader delegate has returned, to the finished result.
        YanitButcesi.Sigdir(sonuc, YanitButcesi.Butce(p));
        return sonuc;
    }

    protected static int Azami(JsonObject p)
    {
        if (p["azami"] == null) return VarsayilanAzami;
        // Numbers arrive as doubles and must be whole and in range: 3.0 gives 3, while 2.5, 0 and
        // 501 throw.
        if (p["azami"] is JsonValue v && v.TryGetValue<double>(out double d) && d is >= 1 and <= 500 && d == System.Math.Floor(d))
            return (int)d;
        throw new AracHatasi(-32602, $"azami 1-{EnCokAzami} arasinda tam sayi olmali.", null);
    }

    protected static int Atla(JsonObject p)
    {
        if (p["atla"] == null) return 0;
        // The upper bound of 10,000,000 keeps the cast to int from overflowing.
        if (p["atla"] is JsonValue v && v.TryGetValue<double>(out double d) && d is >= 0 and <= EnCokAtla && d == System.Math.Floor(d))
            return (int)d;
        throw new AracHatasi(-32602, $"atla 0-{EnCokAtla} arasinda tam sayi olmali.", null);
    }
    /// <summary>kategori parametresi: dize, dize dizisi ya da yok. Bilinmeyen adda 32602 + bilinenler.</summary>

    protected static IReadOnlyList<string>? KategoriParametresi(JsonObject p)
    {
        var n = p["kategori"];
        if (n == null) return null;
        var adlar = new List<string>();
        // A single string and an array of strings both end up in the same name list; any other
        // shape throws.
        if (n is JsonValue tek && tek.TryGetValue<string>(out var as1)) adlar.Add(as1);
        else if (n is JsonArray dizi)
            foreach (var x in dizi)
                if (x is JsonValue dv && dv.TryGetValue<string>(out var as2)) adlar.Add(as2);
                else throw new AracHatasi(-32602, "kategori dizisi yalniz dize icermeli.", null);
        else throw new AracHatasi(-32602, "kategori dize ya da dize dizisi olmali.", null);
        // Checked after collecting, so an empty array or more than 40 names is rejected.
        if (adlar.Count is < 1 or > 40) throw new AracHatasi(-32602, "kategori 1-40 deger olmali.", null);

        var anahtarlar = new List<string>();
        var bilinmeyen = new List<string>();
        foreach (var ad in adlar)
        {
            var k = Kategoriler.Bul(ad);
            if (k is null) { bilinmeyen.Add(ad); continue; }
            // Names that resolve to the same Anahtar produce one entry, with first-seen order
            // kept.
            if (!anahtarlar.Contains(k.Anahtar)) anahtarlar.Add(k.Anahtar);
        }
        // Runs after the loop, so every unknown name is reported in one error along with the full
        // list of known categories.
        if (bilinmeyen.Count > 0)
            throw new AracHatasi(-32602, "Bilinmeyen kategori: " + string.Join(", ", bilinmeyen),
                new JsonObject
                {
                    ["bilinenler"] = new JsonArray(Kategoriler.Bilinen.Select(x => (JsonNode)JsonValue.Create(x.Ad)!).ToArray()),
                });
        return anahtarlar;
    }

    /// <summary>Tek eleman bilgisi: id/kategori/aile/tip, kat varsa adiyla, boyut varsa.</summary>
    protected static JsonObject Eleman(ElemanBilgisi e, IReadOnlyDictionary<long, KatBilgisi> katlar)
    {
        var r = new JsonObject
        {
            ["id"] = e.Id,
            ["kategori"] = Kategoriler.AdiniVer(e.Kategori),
            ["aile"] = e.Aile,
            ["tip"] = e.Tip,
            ["kat"] = e.KatId is long k && katlar.TryGetValue(k, out var kat) ? kat.Ad : null,
            ["mark"] = e.Mark,
        };
        // Length is rounded to whole millimetres, e.g. 1234.6 becomes 1235; the field is left out
        // when there is no length.
        if (e.UzunlukMm is double u) r["uzunlukMm"] = System.Math.Round(u, 0);
        return r;
    }

    /// <summary>Liste cevabi: toplam/atla/listelenen/kesildi/sonrakiAtla/liste. Sayfa kaydedilir (atla denetimi).</summary>
    protected static JsonObject Liste(IEnumerable<JsonNode?> ogeler, int toplam, Sayfa sayfa)
    {
        // Kaydet keeps the largest total, so when a tool builds several lists, atla is checked
        // against the longest one.
        sayfa.Kaydet(toplam);
        var sayfadaki = new JsonArray(sayfa.Al(ogeler).ToArray());
        // With toplam 250 and azami 100: atla 0 lists 100 and gives sonrakiAtla 100. Atla 200
        // lists 50, making sonraki 250, so daha is false and sonrakiAtla is null.
        int sonraki = sayfa.Atla + sayfadaki.Count;
        bool daha = toplam > sonraki;
        return new JsonObject
        {
            ["toplam"] = toplam,
            ["atla"] = sayfa.Atla,
            ["listelenen"] = sayfadaki.Count,
            ["kesildi"] = daha,
            // Son ogeyi gecmemis tam ya da fazla 'atla' ile okuyan istemci sonsuz donguye girer:
            // daha yoksa alan bos (null) doner — ayni 'kesildi':false'lu sayfayi tekrarlayan
            // dongu imkansiz.
            ["sonrakiAtla"] = daha ? sonraki : null,
            ["liste"] = sayfadaki,
        };
    }

    /// <summary>Kat kimligi → kat bilgisi.</summary>
    protected static Dictionary<long, KatBilgisi> KatSozlugu(IModelOkuyucu o) =>
        o.Katlar().ToDictionary(k => k.Id);

    /// <summary>Ad → kat kimligi; ad verilmis ve bulunamamissa 32602 (katlar listesiyle).</summary>
    protected static long? KatCoz(JsonObject p, Dictionary<long, KatBilgisi> katlar)
    {
        // A missing, non-string or blank kat means no level filter (null).
        if (p["kat"] is not JsonValue v || !v.TryGetValue<string>(out var ad) || string.IsNullOrWhiteSpace(ad))
            return null;
        var n = Kategoriler.Normallestir(ad);
        // Names are compared after Kategoriler.Normallestir, so several levels can match one name;
        // that case is rejected below.
        var eslesen = katlar.Values.Where(k => Kategoriler.Normallestir(k.Ad) == n).ToList();
        if (eslesen.Count == 0)
            throw new AracHatasi(-32602, "Kat bulunamadi: " + ad,
                new JsonObject
                {
                    ["katlar"] = new JsonArray(katlar.Values.OrderBy(k => k.KotMm)
                        .Select(k => (JsonNode)JsonValue.Create(k.Ad)!).ToArray()),
                });
        if (eslesen.Count > 1) throw new AracHatasi(-32602, "Bu adla birden cok kat var: " + ad, null);
        return eslesen[0].Id;
    }

    /// <summary>Kategori+azami semasi.</summary>
    protected static JsonObject KategoriSemasi(string varsayilanAciklama) =>
        Sema.Nesne(
            ("kategori", "string",
                "Kategori: Turkce ad (kapi, pencere, boru...) ya da OST_ adi; birden cok icin dizi. " +
                $"Bos: {varsayilanAciklama}", false),
            ("azami", "number", "Listelenecek en fazla eleman (varsayilan 100, en cok 500). Sayilar her zaman tam.", false));

    protected static readonly JsonObject KatOzelligi = new()
    {
        ["type"] = "string",
        ["description"] = "Kat (kot) adi, buyuk/kucuk harf duyarsiz. Bos: tum katlar.",
    };
}

/// <summary>Katlar (kotlar): ad, kot, kattaki eleman sayisi.</summary>
public sealed class KatListesiAraci(OkuyucuCalistirici c) : SorguAraci(c)
{
    public override string Ad => "renretec_kat_listesi";
    public override string Aciklama => "Kotlar (katlar): ad, kot (mm), kattaki eleman sayisi (bilinen kategoriler). Salt okunur.";
    /// <summary>
    /// With no base schema, GirdiSemasi is null and no atla property is offered.
    /// </summary>
    protected override JsonObject? TemelSema => null;

    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa,
                                        IReadOnlyList<string>? kategoriler)
    {
        // Levels at the same elevation are ordered by ordinal name comparison, so the output order
        // stays fixed.
        var katlar = o.Katlar().OrderBy(k => k.KotMm).ThenBy(k => k.Ad, System.StringComparer.Ordinal).ToList();
        // Elements with no level are left out of the counts.
        var sayim = o.Elemanlar(null)
            .Where(e => e.KatId != null)
            .GroupBy(e => (long)e.KatId!)
            .ToDictionary(g => g.Key, g => g.Count());

        var liste = new JsonArray();
        foreach (var k in katlar)
            liste.Add(new JsonObject
            {
                ["id"] = k.Id,
                ["ad"] = k.Ad,
                ["kotMm"] = System.Math.Round(k.KotMm, 1),
                ["elemanSayisi"] = sayim.GetValueOrDefault(k.Id),
            });
        // The result is not built with Liste, so nothing is recorded in Sayfa, and any non-zero
        // atla makes Denetle reject the call.
        return new JsonObject
        {
            ["model"] = o.Baslik,
            ["katSayisi"] = katlar.Count,
            ["katlar"] = liste,
        };
    }
}
