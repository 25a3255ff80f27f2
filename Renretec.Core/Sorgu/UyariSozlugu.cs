/*
 * Maps Revit warning type names to Turkish explanations. The warning summary uses these texts for
 * its "turkce" field.
 */
namespace Renretec.Core.Sorgu;

/// <summary>Revit uyarı türleri için Türkçe karşılıklar.</summary>
public static class UyariSozlugu
{
    /// <summary>
    /// The null check is needed because a Dictionary lookup throws on a null key. Unknown types
    /// return null, so the summary field is null for them.
    /// </summary>
    public static string? Cevir(string tur) => tur != null && Turkce.TryGetValue(tur, out var s) ? s : null;

    /// <summary>
    /// Keys match exactly and case-sensitively. Both room-not-enclosed variants share one text, in
    /// line with the summary tool treating them as one filter.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Turkce = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["OverlapFailures.DuplicateInstances"] = "Aynı yerde birebir aynı örnekler var (kopya). Metrajlarda iki kez sayılır.",
        ["OverlapFailures.WallsOverlap"] = "Duvarlar üst üste biniyor. Revit mahal sınırını bulurken birini yok sayabilir; birini diğerinin içine Cut Geometry (Geometriyi Kes) ile gömün.",
        ["OverlapFailures.FloorsOverlap"] = "Döşemeler üst üste biniyor.",
        ["OverlapFailures.RoomSeparationLinesOverlap"] = "Mahal ayırma çizgileri üst üste biniyor; birini silin.",
        ["RoomFailures.RoomNotEnclosed"] = "Mahal kapalı bir alanın içinde değil.",
        ["RoomFailures.RoomNotEnclosedRooms"] = "Mahal kapalı bir alanın içinde değil.",
        ["RoomFailures.RoomsInSameRegionRooms"] = "Aynı kapalı alanda birden çok mahal var. Alan ve çevre yalnız birine verilir, diğerleri \"gereksiz mahal\" görünür.",
        ["GeneralFailures.DuplicateValue"] = "Elemanlarda aynı değer tekrarlanıyor (çoğunlukla Mark / numara).",
        ["JoinElementsFailures.JoiningDisjointWarn"] = "Elemanlar birleştirilmiş ama birbirine değmiyor.",
        ["InaccurateFailures.InaccurateLine"] = "Çizgi eksenden çok az sapmış; ölçü hatalarına yol açabilir.",
        ["InaccurateFailures.InaccurateBeamOrBrace"] = "Kiriş ya da çapraz eksenden çok az sapmış; ölçü hatalarına yol açabilir.",
        ["ColumnInsideWallFailures.ColumnInsideWall"] = "Bir eleman tamamen başka bir elemanın içinde.",
        ["GenericMEPFailures.SegmentIsTooShort"] = "Tesisat parçası çok kısa.",
        ["DimensionFailures.RegenConstraintUnsatisfiedWarn"] = "Kısıtlar sağlanmıyor.",
    };
}
