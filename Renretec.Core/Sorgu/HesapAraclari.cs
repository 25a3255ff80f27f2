/*
 * Five read-only query tools answer questions about model elements: counts by category and level,
 * untagged elements, empty or repeated Mark values, elements with no system, and open connector
 * ends. Each tool's Sorgula receives a model reader, the parameter object, a Sayfa and a category
 * list that may be null. It builds a level lookup with KatSozlugu, filters and sorts elements, and
 * returns a JsonObject. Sorting by ordinal category and then Id keeps the output order stable
 * between calls. SayimNesnesi builds per-category counts and is shared by three of the tools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Renretec.Core.Sorgu;

/// <summary>Kategoriye ve kata göre eleman sayımı.</summary>
public sealed class ElemanSayAraci : SorguAraci
{
    public ElemanSayAraci(OkuyucuCalistirici calistirici) : base(calistirici) { }

    public override string Ad => "renretec_eleman_say";
    public override string Aciklama =>
        "Kategoriye ve kata gore eleman sayisi (orn. 'zemin katta kac kapi var'). " +
        "Parametreler: kategori (istege bagli), kat (kat adi, istege bagli). Salt okunur.";

    protected override JsonObject TemelSema
    {
        get
        {
            var s = KategoriSemasi("tum bilinen kategoriler.");
            // DeepClone is needed because a System.Text.Json node can have only one parent, so
            // attaching the shared KatOzelligi directly would fail once a second schema tried to
            // use it.
            s["properties"]!.AsObject()["kat"] = KatOzelligi.DeepClone();
            return s;
        }
    }

    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa, IReadOnlyList<string> kategoriler)
    {
        var katlar = KatSozlugu(o);
        // A null katId means no level filter, so every element read passes the Where below.
        var katId = KatCoz(p, katlar);
        var secilen = o.Elemanlar(kategoriler).Where(e => !katId.HasValue || e.KatId == katId).ToList();

        var dizi = new JsonArray();
        // Category groups are ordered by size, largest first, and ties are broken by ordinal key.
        // For example, 12 doors come before 5 windows, which come before 5 walls.
        foreach (var grup in secilen.GroupBy(e => e.Kategori).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal))
        {
            var katlara = new JsonObject();
            // Level groups are ordered by KotMm elevation. An element with no level, or with a
            // KatId missing from katlar, gets double.MaxValue, sorts last and is reported under
            // "(katsiz)".
            foreach (var kg in grup.GroupBy(e => e.KatId).OrderBy(x => x.Key.HasValue && katlar.TryGetValue(x.Key!.Value, out var kb) ? kb.KotMm : double.MaxValue))
                katlara[kg.Key.HasValue && katlar.TryGetValue(kg.Key.Value, out var kat) ? kat.Ad : "(katsiz)"] = kg.Count();
            dizi.Add(new JsonObject
            {
                ["kategori"] = Kategoriler.AdiniVer(grup.Key),
                ["anahtar"] = grup.Key,
                ["sayi"] = grup.Count(),
                ["katlaraGore"] = katlara
            });
        }

        return new JsonObject
        {
            ["kat"] = katId.HasValue ? katlar[katId.Value].Ad : null,
            ["toplam"] = secilen.Count,
            ["kategoriler"] = dizi
        };
    }
}

/// <summary>Hiçbir görünümde etiketi olmayan elemanlar.</summary>
public sealed class EtiketsizAraci : SorguAraci
{
    public EtiketsizAraci(OkuyucuCalistirici calistirici) : base(calistirici) { }

    public override string Ad => "renretec_etiketsiz";
    public override string Aciklama =>
        "Hicbir gorunuste etiketi olmayan elemanlar. Varsayilan: kapi, pencere, kolon, ekipman, " +
        "vitrifiye, armatur, priz, anahtar ve 1,5 m'den uzun yatay borular. Salt okunur.";

    protected override JsonObject TemelSema =>
        KategoriSemasi("etiket istenen varsayilan kategoriler.");

    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa, IReadOnlyList<string> kategoriler)
    {
        var katlar = KatSozlugu(o);
        // When the caller passes no categories, the tool falls back to the categories that are
        // expected to carry tags.
        var istenen = kategoriler ?? Kategoriler.EtiketIstenen;
        var liste = o.Elemanlar(istenen)
            .Where(e => !e.Etiketli)
            .Where(e => e.Kategori != "OST_PipeCurves" || (e.Yatay && e.UzunlukMm >= 1500d))
            .OrderBy(e => e.Kategori, StringComparer.Ordinal).ThenBy(e => e.Id).ToList();

        // The full match count is passed separately from the projected elements, so the total
        // covers every match and not just one page.
        var sonuc = Liste(liste.Select(e => (JsonNode)Eleman(e, katlar)), liste.Count, sayfa);
        sonuc["kategoriyeGore"] = SayimNesnesi(liste);
        sonuc["kural"] = "Boru yalniz yatay ve >= 1500 mm ise sayilir.";
        return sonuc;
    }

    /// <summary>
    /// Keys are display names from AdiniVer, ordered by count descending and then by ordinal key,
    /// in the same way as the count tool.
    /// </summary>
    internal static JsonObject SayimNesnesi(IEnumerable<ElemanBilgisi> e)
    {
        var n = new JsonObject();
        foreach (var grup in e.GroupBy(x => x.Kategori).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal))
            n[Kategoriler.AdiniVer(grup.Key)] = grup.Count();
        return n;
    }
}

/// <summary>Mark eksik ve mükerrer elemanlar.</summary>
public sealed class MarkDenetimiAraci : SorguAraci
{
    public MarkDenetimiAraci(OkuyucuCalistirici calistirici) : base(calistirici) { }

    public override string Ad => "renretec_mark_denetimi";
    public override string Aciklama =>
        "Mark (numara) bos olan elemanlar ve ayni kategori icinde tekrarlanan Mark degerleri. " +
        "Varsayilan: etiket istenen kategoriler. Salt okunur.";

    protected override JsonObject TemelSema => KategoriSemasi("etiket istenen varsayilan kategoriler.");

    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa, IReadOnlyList<string> kategoriler)
    {
        var katlar = KatSozlugu(o);
        var secilen = o.Elemanlar(kategoriler ?? Kategoriler.EtiketIstenen).ToList();

        // A Mark that is null, empty or whitespace-only counts as empty.
        var markBos = secilen.Where(e => string.IsNullOrWhiteSpace(e.Mark))
            .OrderBy(e => e.Kategori, StringComparer.Ordinal).ThenBy(e => e.Id).ToList();

        // Marks are trimmed before grouping, so "A1" and " A1 " collide. Grouping on the
        // (category, mark) pair means the same Mark on a door and on a window is not a duplicate.
        // String equality here is ordinal and case-sensitive.
        var tekrarlayan = secilen.Where(e => !string.IsNullOrWhiteSpace(e.Mark))
            .GroupBy(e => (e.Kategori, Mark: e.Mark!.Trim()))
            .Where(g => g.Count() > 1)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Kategori, StringComparer.Ordinal).ThenBy(g => g.Key.Mark, StringComparer.Ordinal)
            .ToList();

        // Paging applies to duplicate groups, not to elements, so the count passed is the number
        // of groups.
        var markTekrarlayan = Liste(tekrarlayan.Select(g => (JsonNode)new JsonObject
        {
            ["kategori"] = Kategoriler.AdiniVer(g.Key.Kategori),
            ["mark"] = g.Key.Mark,
            ["adet"] = g.Count(),
            ["idler"] = new JsonArray(g.Select(e => (JsonNode)JsonValue.Create(e.Id)!).ToArray())
        }), tekrarlayan.Count, sayfa);
        // Sums across every group regardless of paging. For example, groups of 3 and 2 give 5.
        markTekrarlayan["tekrarlananElemanSayisi"] = tekrarlayan.Sum(g => g.Count());

        // The same sayfa pages both the empty-Mark list and the duplicate list.
        var markBosDoc = Liste(markBos.Select(e => (JsonNode)Eleman(e, katlar)), markBos.Count, sayfa);
        markBosDoc["kategoriyeGore"] = EtiketsizAraci.SayimNesnesi(markBos);

        return new JsonObject
        {
            ["incelenen"] = secilen.Count,
            ["markBos"] = markBosDoc,
            ["markTekrar"] = markTekrarlayan
        };
    }
}

/// <summary>Tesisat kategorilerinde hiçbir sisteme bağlı olmayan elemanlar.</summary>
public sealed class SistemsizAraci : SorguAraci
{
    public SistemsizAraci(OkuyucuCalistirici calistirici) : base(calistirici) { }

    public override string Ad => "renretec_sistemsiz";
    public override string Aciklama =>
        "Boru/kanal baglantisi olup hicbir tesisat sistemine bagli olmayan elemanlar " +
        "(boru, kanal, armatur, ekipman...). Salt okunur.";

    protected override JsonObject TemelSema => KategoriSemasi("tum tesisat kategorileri.");

    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa, IReadOnlyList<string> kategoriler)
    {
        var katlar = KatSozlugu(o);
        var liste = o.Elemanlar(kategoriler ?? Kategoriler.Tesisat)
            .Where(e => e.SistemVar == false)
            .OrderBy(e => e.Kategori, StringComparer.Ordinal).ThenBy(e => e.Id).ToList();

        var sonuc = Liste(liste.Select(e => (JsonNode)Eleman(e, katlar)), liste.Count, sayfa);
        sonuc["kategoriyeGore"] = EtiketsizAraci.SayimNesnesi(liste);
        return sonuc;
    }
}

/// <summary>Açık uçlu (bağlanmamış) boru ve tesisat parçaları.</summary>
public sealed class AcikUcAraci : SorguAraci
{
    public AcikUcAraci(OkuyucuCalistirici calistirici) : base(calistirici) { }

    public override string Ad => "renretec_acik_uc";
    public override string Aciklama =>
        "Ucu bosta kalan boru, kanal, kablo tavasi ve baglanti parcalari (bagli olmayan uc baglantisi). " +
        "Elektrik baglantilari sayilmaz. Salt okunur.";

    protected override JsonObject TemelSema => KategoriSemasi("tum tesisat kategorileri.");

    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa, IReadOnlyList<string> kategoriler)
    {
        var katlar = KatSozlugu(o);
        var liste = o.Elemanlar(kategoriler ?? Kategoriler.Tesisat)
            .Where(e => e.BostaUc > 0)
            .OrderByDescending(e => e.BostaUc).ThenBy(e => e.Kategori, StringComparer.Ordinal).ThenBy(e => e.Id)
            .ToList();

        var sonuc = Liste(liste.Select(e =>
        {
            var d = Eleman(e, katlar);
            // Adds each element's open-end count to its standard element object.
            d["bostaUc"] = e.BostaUc;
            return (JsonNode)d;
        }), liste.Count, sayfa);
        // Totals the open ends over all matches rather than the current page. For example,
        // elements with 2, 1 and 1 open ends give 4.
        sonuc["bostaUcToplam"] = liste.Sum(e => e.BostaUc);
        sonuc["kategoriyeGore"] = EtiketsizAraci.SayimNesnesi(liste);
        return sonuc;
    }
}
