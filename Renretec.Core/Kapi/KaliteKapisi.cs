/*
 * Checks the elements one operation created or changed against up to six quality rules and returns
 * a KapiSonucu with the violations found, notes on skipped checks, and the changed and new counts.
 * Denetle runs the rules in a fixed order. Each rule can be turned off by a flag in KapiAyarlari,
 * and a turned-off rule adds a note instead of a violation. When the count of new elements exceeds
 * the limit, the method returns at once and runs none of the other rules. EtiketIstenir and Cift
 * are the helpers for the tagging and intersection rules.
 */
using Renretec.Core.Sorgu;

namespace Renretec.Core.Kapi;

/// <summary>
/// Kalite kapisi: bir islemde olusturulan veya degistirilen elemanlari denetler.
///  1. Yeni eleman sayisi tavani (ayarlar.EnCokEleman). Asilirsa diger kurallar atlanir.
///  2. Ayni kategoride ayni Mark tekrari. En az biri bu islemde degismis olmalidir.
///  3. Etiketsiz yeni eleman (bkz. EtiketIstenir).
///  4. Yeni kesisimler. Host, bagli, uctan birlesik, birlestirilmis, dogal ve izinli ciftler haric tutulur.
///  5. Kisa boru parcalari.
///  6. Paralel boru ciftleri arasindaki bosluk.
/// </summary>
public static class KaliteKapisi
{
    /// <summary>
    /// Rule codes stored in each KapiIhlali, so a caller can tell which rule produced a violation
    /// without parsing the message text.
    /// </summary>
    public const string KuralEnCokEleman = "K01_en_cok_eleman";
    public const string KuralMarkTekrari = "K02_mark_tekrari";
    public const string KuralEtiketsiz = "K03_etiketsiz";
    public const string KuralKesisim = "K04_kesisim";
    public const string KuralKisaBoru = "K05_kisa_parca";
    public const string KuralParalelBoru = "K06_paralel_aralik";

    public static KapiSonucu Denetle(KapiGirdisi g, KapiAyarlari a,
        IReadOnlyCollection<(string, string)>? izinliCiftler = null)
    {
        var ihlaller = new List<KapiIhlali>();
        var atlanan = new List<string>();
        // This counts every changed element, new or not; the new-element count is reported
        // separately in the result.
        int toplam = g.Degisen.Count;

        // When the input gives no explicit new set, every changed element is treated as new.
        var yeniIds = g.Yeni ?? g.Degisen.Select(e => e.Id).ToHashSet();
        var yeniler = g.Degisen.Where(e => yeniIds.Contains(e.Id)).ToList();
        // Without a category list, the result only carries a note that the category coverage is
        // limited; the checks still run.
        if (a.KategoriListesi == null)
        {
            atlanan.Add("kategori kapsami KAPI-v2 (28 kategori): kablo tavasi, mobilya, ozel ekipman, mimari kolon, rampa, sprinkler, yangin alarm, esnek boru/kanal, giydirme cephe, kanal aksesuari vb. denetlenmez (ayarlar.json kapi.kategoriler ile genisletilir)");
        }

        if (yeniler.Count > a.EnCokEleman)
        {
            ihlaller.Add(new KapiIhlali(KuralEnCokEleman,
                $"ELEMAN SAYISI {yeniler.Count}>{a.EnCokEleman}: bu islem {yeniler.Count} yeni eleman olusturdu. Isi parcalara bolun.",
                yeniler.Select(e => e.Id).ToList()));
            // The early return keeps the result shape the same: the violation list, the notes, and
            // both counts are still filled in.
            atlanan.Add("diger kurallar (eleman siniri asildi)");
            return new KapiSonucu(ihlaller, atlanan, toplam, yeniler.Count);
        }

        // K02 Mark tekrari
        if (a.MarkDenetimi)
        {
            // Changed elements and the extra Mark subjects are merged and deduplicated by Id.
            // Changed elements come first, so a changed entry wins over an extra one with the same
            // Id.
            var gruplar = g.Degisen.Concat(g.EkMarkKonusu ?? Array.Empty<ElemanBilgisi>())
                .GroupBy(e => e.Id).Select(x => x.First()).ToList();
            var degisenIds = new HashSet<long>(gruplar.Select(e => e.Id));
            // Belgedeki diger elemanlar da hesaba katilir; tekrar grubunda en az bir degisen eleman olmalidir.
            foreach (var grGrup in g.Tum
                .Where(e => !degisenIds.Contains(e.Id))
                .Concat(gruplar)
                .Where(e => !string.IsNullOrEmpty(e.Mark))
                .GroupBy(e => (e.Kategori, e.Mark))
                .Where(grGrup => grGrup.Count() > 1 && grGrup.Any(e => degisenIds.Contains(e.Id)))
                .OrderBy(grGrup => grGrup.Key.Kategori, StringComparer.Ordinal)
                .ThenBy(grGrup => grGrup.Key.Mark, StringComparer.Ordinal))
            {
                // Example: a document element 5 and a changed element 9 both in category X with
                // Mark "A" form a group of two. The reported Ids are [5, 9], sorted. The ordinal
                // ordering of groups keeps the output deterministic.
                ihlaller.Add(new KapiIhlali(KuralMarkTekrari,
                    $"TEKRAR MARK {Kategoriler.AdiniVer(grGrup.Key.Kategori)}: Mark '{grGrup.Key.Mark}' {grGrup.Count()} elemanda.",
                    grGrup.Select(e => e.Id).OrderBy(i => i).ToList()));
            }
        }
        else atlanan.Add("K02_mark_tekrari (ayarla kapali)");

        // K03 Etiketsiz kacak
        if (a.EtiketDenetimi)
        {
            // Only new elements are checked. Changed elements that already existed are never
            // reported as untagged.
            var etiketsiz = yeniler.Where(e => !e.Etiketli && EtiketIstenir(e)).ToList();
            if (etiketsiz.Count > 0)
            {
                ihlaller.Add(new KapiIhlali(KuralEtiketsiz,
                    $"ETIKETSIZ: {etiketsiz.Count} yeni eleman (kapi, pencere, tasiyici kolon, ekipman, armatur, cihaz, menfez; boru yalniz |dz| < 40 mm ve >= 1500 mm).",
                    etiketsiz.Select(e => e.Id).ToList()));
            }
        }
        else atlanan.Add("K03_etiketsiz (ayarla kapali)");

        // K04 Yeni-eski kesisim
        if (a.KesisimDenetimi)
        {
            // Category lookup for intersecting Ids. Changed elements take priority, and TryAdd
            // keeps them when the extra map repeats an Id.
            var kategoriOf = g.Degisen.ToDictionary(e => e.Id, e => e.Kategori);
            if (g.KategoriOf != null)
            {
                foreach (var (id, kat) in g.KategoriOf)
                {
                    kategoriOf.TryAdd(id, kat);
                }
            }
            var izinli = a.EtkinDogalCiftler().Select(c =>
                Cift(c.Item1, c.Item2)).ToHashSet();
            var bekleyenIzinli = (izinliCiftler ?? Array.Empty<(string, string)>())
                .Select(c => Cift(c.Item1, c.Item2)).ToHashSet();
            // Each unordered pair is reported once, so 3x7 and 7x3 count as a single intersection.
            var gorulen = new HashSet<(long, long)>();
            var yeniKesisimler = new List<KesisimCifti>();
            foreach (var kc in g.Kesisimler)
            {
                // Self pairs and pairs flagged as host, connected, end-joined or joined are never
                // reported.
                if (kc.A == kc.B || kc.Host || kc.Bagli || kc.Birlesik || kc.Joined) continue;
                // If either side has no known category, the allowed-pair filters cannot apply, so
                // the pair is reported.
                if (kategoriOf.TryGetValue(kc.A, out var ka) && kategoriOf.TryGetValue(kc.B, out var kb))
                {
                    var cift = Cift(ka, kb);
                    if (izinli.Contains(cift) || bekleyenIzinli.Contains(cift)) continue;
                }
                var anahtar = (Math.Min(kc.A, kc.B), Math.Max(kc.A, kc.B));
                if (gorulen.Add(anahtar)) yeniKesisimler.Add(kc);
            }
            if (yeniKesisimler.Count > 0)
            {
                ihlaller.Add(new KapiIhlali(KuralKesisim,
                    $"KESISIM: {yeniKesisimler.Count} cift (host, bagli, uctan birlesik, birlestirilmis, dogal ve izinli ciftler haric): " +
                    string.Join(", ", yeniKesisimler.Take(10).Select(c => $"{c.A}x{c.B}")) + (yeniKesisimler.Count > 10 ? ", ..." : ""),
                    yeniKesisimler.SelectMany(c => new[] { c.A, c.B }).Distinct().ToList()));
            }
            // An empty natural-pair list only adds a note. Pairs passed in through izinliCiftler
            // are still excluded.
            if (izinli.Count == 0)
            {
                atlanan.Add("dogal cift listesi bos (ayarlar.json kapi.dogalCiftler = [])");
            }
        }
        else atlanan.Add("K04_kesisim (ayarla kapali)");

        // K05 Kisa parca
        if (a.KisaParcaDenetimi)
        {
            // The threshold depends on the diameter and the PVC flag. A part is reported only when
            // its length is strictly below that threshold.
            var kisa = (g.KisaParcalar ?? Array.Empty<KisaParcaOlcusu>())
                .Where(p => p.UzunlukMm < KapiKurallari.KisaParcaSiniriMm(p.CapMm, p.Pvc)).ToList();
            if (kisa.Count > 0)
            {
                ihlaller.Add(new KapiIhlali(KuralKisaBoru,
                    "KISA PARCA: " + string.Join(", ", kisa.Take(10).Select(p => $"{p.Id} {p.UzunlukMm:F0}<{KapiKurallari.KisaParcaSiniriMm(p.CapMm, p.Pvc):0} (D{p.CapMm:F0}{(p.Pvc ? " PVC" : "")})"))
                    + (kisa.Count > 10 ? ", ..." : ""),
                    kisa.Select(p => p.Id).ToList()));
            }
        }
        else atlanan.Add("K05_kisa_parca (ayarla kapali)");

        // K06 Paralel boru araliklari
        if (a.ParalelAralikDenetimi)
        {
            var gorulen = new HashSet<(long, long)>();
            // The seen-set is updated only after the spacing test passes, because the && chain
            // stops early. Duplicates are therefore removed among violating pairs only, and ToList
            // runs the filter exactly once.
            var para = g.ParalelBorular.Where(p => p.A != p.B
                && KapiKurallari.ParalelIhlal(p.AralikMm, p.YariAMm, p.YariBMm, a.ParalelBoslukMm)
                && gorulen.Add((Math.Min(p.A, p.B), Math.Max(p.A, p.B)))).ToList();
            if (para.Count > 0)
            {
                ihlaller.Add(new KapiIhlali(KuralParalelBoru,
                    $"ARALIK: {para.Count} paralel cift r1+r2+{a.ParalelBoslukMm:0} mm'den yakin: " +
                    string.Join(", ", para.Take(10).Select(p => $"{p.A}~{p.B} {p.AralikMm:F0}<{p.YariAMm + p.YariBMm + a.ParalelBoslukMm:F0}")),
                    para.SelectMany(p => new[] { p.A, p.B }).Distinct().ToList()));
            }
        }
        else atlanan.Add("K06_paralel_aralik (ayarla kapali)");

        // Violations come out in rule order: K02, K03, K04, K05, then K06.
        return new KapiSonucu(ihlaller, atlanan, toplam, yeniler.Count);
    }

    /// <summary>
    /// Elemanin etiket gerektirip gerektirmedigini belirler. Borularda yalniz dikey farki 40 mm'den
    /// kucuk ve uzunlugu en az 1500 mm olanlar etiket ister. Diger elemanlarda kategori,
    /// KapiKategorileri.EtiketV2 listesinde olmalidir.
    /// </summary>
    public static bool EtiketIstenir(ElemanBilgisi e)
    {
        // For pipes, both the vertical difference and the length must be present. If either is
        // missing, no tag is required. Example: a 20 mm difference with a 2000 mm length returns
        // true; with a 1200 mm length it returns false.
        if (e.Kategori == "OST_PipeCurves")
        {
            if (e.DikeyFarkMm is double df && df < 40d
                && e.UzunlukMm is double u && u >= 1500d)
            {
                return true;
            }
            return false;
        }
        return KapiKategorileri.EtiketV2.Contains(e.Kategori);
    }

    /// <summary>
    /// Orders the two categories ordinally so the pair is the same whichever way round it arrives.
    /// For example, ("Z", "A") becomes ("A", "Z"), which lets the allowed-pair sets match in either
    /// direction.
    /// </summary>
    private static (string, string) Cift(string a, string b)
        => string.CompareOrdinal(a, b) <= 0 ? (a, b) : (b, a);
}
