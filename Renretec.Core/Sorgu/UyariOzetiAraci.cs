/*
 * Summarises model warnings grouped by type, text and severity, with a Turkish description and
 * sorted distinct element ids. Without a type filter, paging applies to groups and each group
 * shows at most 20 ids. With a type, only matching warnings are kept, at most azami groups are
 * shown, and paging applies to the ids inside each group. TurEsleri lets callers name a type with
 * a short term instead of the Revit name.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Sorgu;

/// <summary>Model uyarılarının özeti: tür, Türkçe açıklama, örnek kimlikler.</summary>
public sealed class UyariOzetiAraci : SorguAraci
{
    /// <summary>Grup başına varsayılan örnek kimlik.</summary>
    public const int OzetOrnekKimlik = 20;

    public UyariOzetiAraci(OkuyucuCalistirici c) : base(c) { }
    public override string Ad => "renretec_uyari_ozeti";
    public override string Aciklama =>
        "Modeldeki Revit uyarilari turune gore gruplu, Turkce aciklamali (kopya eleman, ust uste duvar, kapali olmayan mahal...). " +
        "Parametre: tur (istege bagli, orn. 'kopya'). Salt okunur.";

    protected override JsonObject TemelSema => Sema.Nesne(
        ("tur", "string", "Yalniz bu tur: 'kopya' ya da BuiltInFailures adi (orn. OverlapFailures.WallsOverlap). Bos: hepsi.", false),
        ("azami", "number", "En fazla grup sayisi ve (tur verilince) grup basina kimlik (varsayilan 100, en cok 500). Tur verilmezse grup basina en cok 20 ornek kimlik.", false),
        ("atla", "number", "Tur verilmezse bastan atlanacak GRUP sayisi; tur verilince her grupta atlanacak KIMLIK sayisi (o turun tum kimlikleri sayfa sayfa). Sonraki sayfa: yanittaki sonrakiAtla.", false));

    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa, IReadOnlyList<string> kategoriler)
    {
        string? tur = null;
        // The term is normalised and looked up in TurEsleri. If no entry matches, the trimmed
        // input is used as the type name, so "kopya" becomes OverlapFailures.DuplicateInstances.
        if (p["tur"] is JsonValue v && v.TryGetValue<string>(out var t) && !string.IsNullOrWhiteSpace(t))
            tur = TurEsleri.TryGetValue(Kategoriler.Normallestir(t), out var ad) ? ad : t.Trim();

        // Filtering on RoomNotEnclosed also keeps the RoomNotEnclosedRooms variant.
        var uyarilar = o.Uyarilar().Where(u => tur is null || u.Tur == tur
            || (tur == "RoomFailures.RoomNotEnclosed" && u.Tur == "RoomFailures.RoomNotEnclosedRooms")).ToList();
        var gruplar = new JsonArray();
        // Groups with the most warnings come first, and ties are broken by ordinal text order so
        // pages stay stable.
        var grup = uyarilar.GroupBy(u => (u.Tur, u.Metin, u.Onem))
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key.Metin, StringComparer.Ordinal)
            .ToList();
        // With azami 100, an unfiltered call shows 20 ids per group, while a filtered call shows
        // up to 100.
        int a = sayfa.Azami, ornekAzami = tur is null ? Math.Min(a, OzetOrnekKimlik) : a;
        int atla = tur is null ? 0 : sayfa.Atla;
        if (tur is null)
            sayfa.Kaydet(grup.Count);
        int? sonrakiGrup = null;
        // For example, with 250 groups, atla 100 and azami 100 the next page starts at 200; with
        // 150 groups it stays null.
        if (tur is null && grup.Count > sayfa.Atla + a)
            sonrakiGrup = sayfa.Atla + a;
        foreach (var g in tur is null ? sayfa.Al(grup) : grup.Take(a))
        {
            var tumIdler = g.SelectMany(u => u.Elemanlar).Distinct().OrderBy(x => x).ToList();
            // With a filter, Kaydet receives each group's distinct id count instead of the group
            // count.
            if (tur is not null)
                sayfa.Kaydet(tumIdler.Count);
            var idler = tumIdler.Skip(atla).Take(ornekAzami).ToList();
            // For example, 130 ids with atla 100 take 30 ids, leaving nothing, so kesildi is false
            // and sonrakiAtla is null.
            bool kesildi = tumIdler.Count > atla + idler.Count;
            gruplar.Add(new JsonObject
            {
                ["tur"] = g.Key.Tur,
                ["onem"] = g.Key.Onem,
                ["adet"] = g.Count(),
                ["turkce"] = UyariSozlugu.Cevir(g.Key.Tur),
                ["revitMetni"] = g.Key.Metin,
                ["elemanSayisi"] = tumIdler.Count,
                ["idler"] = new JsonArray(idler.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray()),
                ["kesildi"] = kesildi,
                ["sonrakiAtla"] = (tur is not null && kesildi) ? atla + idler.Count : null,
            });
        }
        return new JsonObject
        {
            ["filtre"] = tur,
            ["uyariSayisi"] = uyarilar.Count,
            ["grupSayisi"] = grup.Count,
            ["atla"] = sayfa.Atla,
            ["gruplarKesildi"] = sonrakiGrup.HasValue || (tur is not null && grup.Count > gruplar.Count),
            ["sonrakiAtla"] = sonrakiGrup,
            ["gruplar"] = gruplar,
        };
    }

    /// <summary>Denetim terimi → Revit uyarı adı eşleri (kaynak: Revit.Failures).</summary>
    public static readonly IReadOnlyDictionary<string, string> TurEsleri = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["kopya"] = "OverlapFailures.DuplicateInstances",
        ["ust uste duvar"] = "OverlapFailures.WallsOverlap",
        ["mark tekrari"] = "GeneralFailures.DuplicateValue",
        ["kapali olmayan mahal"] = "RoomFailures.RoomNotEnclosed",
    };
}
