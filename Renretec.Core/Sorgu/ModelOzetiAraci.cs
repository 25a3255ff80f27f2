/*
 * Builds a count-only JSON summary of a model from an IModelOkuyucu. It covers elements per
 * category and per level, unlabelled and blank-Mark counts, and warning counts grouped by type.
 * Sorgula reads levels, elements and warnings once each, groups them in memory and assembles a
 * single JsonObject. Its page and category arguments go unused. Output size follows the number of
 * categories, levels and warning types (capped), not the element count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Renretec.Core.Sorgu;

/// <summary>
/// Modelin yalniz SAYI ozeti — kategori, kat basina eleman sayisi, etiketsiz ve uyari sayilari.
/// Yanit boyu elemana degil kategori/kat SAYISINA baglidir.
/// Oncelikli arac: "bu modelde ne var, ne eksik" sorusu once bunu calistirir; bakilacak noktalar
/// ayiklandiktan sonra <c>renretec_topla</c> ile gruplu olcu toplamlarina gecilir.
/// </summary>
public sealed class ModelOzetiAraci : SorguAraci
{
    /// <summary>
    /// Caps the "enSik" list; when more warning types exist, "kesildi" becomes true so the caller
    /// can tell the list was cut.
    /// </summary>
    public const int EnCokUyariTuru = 15;

    public ModelOzetiAraci(OkuyucuCalistirici c) : base(c) { }

    public override string Ad => "renretec_model_ozeti";
    public override string Aciklama => "BUYUK MODELDE ILK CAGRI: yalniz sayilar (eleman listesi " +
        "yok). Kategori ve kat basina eleman sayisi, etiketsiz / Mark'i bos sayilari, uyari sayisi " +
        "ve en sik uyari turleri. Yanit boyu modelin buyuklugune bagli degildir. Ayrinti icin " +
        "renretec_topla (gruplu sayim/olcu toplami) ve sayfali listeleme araclari (azami + atla). " +
        "Salt okunur.";
    protected override JsonObject? TemelSema => null;   // sayfa/kategori gerekmez

    protected override JsonNode? Sorgula(
        IModelOkuyucu o, JsonObject p, Sayfa sayfa, IReadOnlyList<string> kategoriler)
    {
        // Levels are sorted by elevation and then by name, compared ordinally, so levels at the
        // same elevation come out in a fixed order that does not depend on culture.
        var katlar = o.Katlar().OrderBy(k => k.KotMm).ThenBy(k => k.Ad, StringComparer.Ordinal).ToList();
        var elemanlar = o.Elemanlar(null);
        // Elements without a level are left out of this lookup and counted separately as
        // "katsizEleman". A level with no elements gets 0 from GetValueOrDefault below.
        var katBasina = elemanlar.Where(e => e.KatId.HasValue)
            .GroupBy(e => e.KatId!.Value).ToDictionary(g => g.Key, g => g.Count());

        var kategoriSatirlari = new JsonArray();
        // Categories are ordered by element count, largest first, with ties broken by key; for
        // example, 40, 12 and 12 elements list the 40 first and then the two 12s by key.
        foreach (var kat in elemanlar.GroupBy(e => e.Kategori)
                     .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal))
            kategoriSatirlari.Add(new JsonObject {
                ["kategori"] = Kategoriler.AdiniVer(kat.Key),
                ["anahtar"] = kat.Key,
                ["sayi"] = kat.Count(),
                ["etiketsiz"] = kat.Count(e => !e.Etiketli),
                ["markBos"] = kat.Count(e => string.IsNullOrWhiteSpace(e.Mark))});

        var katSatirlari = new JsonArray();
        foreach (var k in katlar)
            katSatirlari.Add(new JsonObject { ["ad"] = k.Ad, ["kotMm"] = System.Math.Round(k.KotMm, 1),
                ["sayi"] = katBasina.GetValueOrDefault(k.Id)});

        var uyari = o.Uyarilar();
        // Warnings with a null type share one placeholder key, so they still count toward
        // "toplam", "turSayisi" and "enSik".
        var uyariTurleri = uyari.GroupBy(u => u.Tur ?? "(tur bilinmiyor)")
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).ToList();

        // "hata" counts only warnings whose Onem equals "hata" exactly, since string == is ordinal
        // and case-sensitive.
        return new JsonObject {
            ["model"] = o.Baslik,
            ["elemanSayisi"] = elemanlar.Count,
            ["katsizEleman"] = elemanlar.Count(e => !e.KatId.HasValue),
            ["kategoriSayisi"] = kategoriSatirlari.Count,
            ["kategoriler"] = kategoriSatirlari,
            ["katSayisi"] = katlar.Count,
            ["katlar"] = katSatirlari,
            ["uyarilar"] = new JsonObject {
                ["toplam"] = uyari.Count,
                ["hata"] = uyari.Count(u => u.Onem == "hata"),
                ["turSayisi"] = uyariTurleri.Count,
                ["enSik"] = new JsonArray(uyariTurleri.Take(EnCokUyariTuru).Select(g => (JsonNode)new JsonObject {
                    ["tur"] = g.Key, ["sayi"] = g.Count()}).ToArray()),
                ["kesildi"] = uyariTurleri.Count > EnCokUyariTuru},
            ["kapsam"] = "Yalniz bilinen kategoriler (" + Kategoriler.Bilinen.Count +
                ") ve acik belge; bagli modeller sayilmaz.",
            ["sonraki"] = "Gruplu sayim / olcu toplami: renretec_topla (orn. grupla [\"kat\",\"tip\"], " +
                "kategori \"kapi\"). Eleman listesi: ilgili arac + azami/atla (sonrakiAtla)."};
    }
}
