/*
 * Finds elements standing in front of windows. For each window on the optional level, OnBolge
 * supplies the opening's height range and a zone box, and the reader returns elements of the D10
 * categories inside that box. Nested components and anything that is not a family instance are
 * ignored, and exempt elements are only counted. All findings are collected first and paged at the
 * end, so the total covers every window.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Renretec.Core.Kapi;
using Renretec.Core.Sorgu.BuyukModel;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Sorgu;

/// <summary>
/// renretec_pencere_onu: pencerenin iki yaninda duvar yuzunden per_boy derinlikte,
/// pencere genisligi boyunca, aciklik yuksekliginde (taban = kat + INSTANCE_SILL_HEIGHT_PARAM, ust =
/// kat + INSTANCE_HEAD_HEIGHT_PARAM) kalan vitrifiye/ekipman/pano/dolap/mobilya; esigin altindakiler
/// sayilmaz, uyari seviyesi.
/// </summary>
public sealed class PencereOnuAraci : OnBolgeAraciTemeli
{
    public PencereOnuAraci(OkuyucuCalistirici c) : base(c) { }

    public override string Ad => "renretec_pencere_onu";

    public override string Aciklama =>
        "Pencere onu engel: pencerenin iki yaninda duvar yuzunden 300 mm derinlige kadar, pencere " +
        "genisligi boyunca ve aciklik yuksekliginde (esik..baslik) kalan vitrifiye, ekipman, pano, dolap, " +
        "mobilya ve ozel ekipman. Esigin altindakiler sayilmaz. Seviye UYARI. Salt okunur.";

    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa, IReadOnlyList<string> kategoriler)
    {
        HashSet<long> istisna = DuvaraGirenAraci.IstisnaOku(p);
        Dictionary<long, KatBilgisi> katlar = KatSozlugu(o);
        long? kat = KatCoz(p, katlar);
        var pencereler = o.Acikliklar("OST_Windows", kat, out int duvarSiz);

        var bulgular = new List<JsonNode>();
        int kabulSayisi = 0;
        int atlanan = 0;

        // Ordering windows and elements by id keeps the finding order, and therefore paging, the
        // same between calls.
        foreach (var w in pencereler.OrderBy(x => x.Id))
        {
            // `is not > 0` is also true when the width is null, so windows with no width or no
            // bounding box are skipped and counted.
            if (w.GenislikMm is not > 0 || w.KutuMin == null || w.KutuMax == null) { atlanan++; continue; }
            var (alt, ust) = OnBolge.D10Kotlar(w);
            var (solAlt, sagUst) = OnBolge.D10Kutu(w);

            foreach (var e in o.KutuyaGirenler(OnBolge.D10Kategoriler, solAlt, sagUst).OrderBy(x => x.Id))
            {
                if (!e.AileOrnegi || e.IcIce) continue;
                // An exempt element is counted once for each window it stands in front of.
                if (istisna.Contains(e.Id)) { kabulSayisi++; continue; }
                bulgular.Add(new JsonObject
                {
                    ["seviye"] = "uyari",
                    ["eleman"] = Isim(e.Mark, e.Aile ?? Kategoriler.AdiniVer(e.Kategori)) + "#" + e.Id,
                    ["elemanId"] = e.Id,
                    ["kategori"] = Kategoriler.AdiniVer(e.Kategori),
                    ["pencere"] = w.Mark + "#" + w.Id,
                    ["pencereId"] = w.Id,
                    ["zMm"] = ZAraligi(e.Min.Z, e.Max.Z),
                    ["aciklikMm"] = ZAraligi(alt, ust),
                });
            }
        }

        JsonObject sonuc = Liste(bulgular, bulgular.Count, sayfa);
        sonuc["kural"] =
            "D10 pencere onu (RC DEV kutuphane/denetim/D10_pencere_onu.cs): duvar yuzunden 300 mm (iki yan), " +
            "pencere genisligi boyunca, aciklik = kat + INSTANCE_SILL_HEIGHT_PARAM ... kat + INSTANCE_HEAD_HEIGHT_PARAM " +
            "(yoksa pencere sinir kutusu), 10 mm iceriden. Yalniz aile ornekleri, ic ice bilesenler atlanir.";
        sonuc["pencereSayisi"] = pencereler.Count;
        // Adds the windows the reader reported without a wall to the windows skipped in the loop.
        sonuc["atlanan"] = duvarSiz + atlanan;
        sonuc["kabul"] = kabulSayisi;
        sonuc["kat"] = kat == null ? null : katlar[(long)kat].Ad;
        return sonuc;
    }
}
