using Autodesk.Revit.DB;

namespace Renretec.Revit;

public sealed partial class RevitModelOkuyucu
{
    /// <summary>Revit'in iç alan birimi (ft²) başına m².</summary>
    private const double FitKareM2 = 0.09290304;

    /// <summary>
    /// Elemanın istenen ölçüsü: mm, "alan" için m². Önce yerleşik parametreler, sonra adlı
    /// parametreler; her biri önce elemanda, sonra tipinde aranır. Okunamazsa ya da ölçü
    /// bilinmiyorsa null (tahmin yok).
    /// </summary>
    private static double? OlcuOku(Element e, Element? tip, string? olcu) => olcu switch
    {
        "genislik" => IlkCiftMm(new[] { BuiltInParameter.DOOR_WIDTH, BuiltInParameter.WINDOW_WIDTH,
                          BuiltInParameter.FAMILY_WIDTH_PARAM }, e, tip)
                      ?? IlkCiftMm(new[] { "Width" }, e, tip),
        // Net geçiş genişliği yalnız ailenin taşıdığı parametreden; nominal genişlikten çıkarılmaz.
        "net" => IlkCiftMm(new[] { "Net Gecis Genisligi" }, e, tip),
        "yukseklik" => IlkCiftMm(new[] { BuiltInParameter.DOOR_HEIGHT, BuiltInParameter.WALL_USER_HEIGHT_PARAM }, e, tip)
                       ?? IlkCiftMm(new[] { "Height" }, e, tip),
        "esik" => IlkCiftMm(new[] { BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, BuiltInParameter.WINDOW_SILL_HEIGHT }, e, tip),
        "uzunluk" => IlkCiftMm(new[] { BuiltInParameter.CURVE_ELEM_LENGTH }, e, tip)
                     ?? IlkCiftMm(new[] { "Length" }, e, tip),
        "cap" => IlkCiftMm(new[] { BuiltInParameter.RBS_PIPE_DIAMETER_PARAM }, e, tip)
                 ?? IlkCiftMm(new[] { "Diameter", "Cap" }, e, tip),
        "kalinlik" => IlkCiftMm(new[] { BuiltInParameter.WALL_ATTR_WIDTH_PARAM, BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM }, e, tip)
                      ?? IlkCiftMm(new[] { "Thickness" }, e, tip),
        "riht" => IlkCiftMm(new[] { BuiltInParameter.STAIRS_ACTUAL_RISER_HEIGHT }, e, tip),
        "basis" => IlkCiftMm(new[] { BuiltInParameter.STAIRS_ACTUAL_TREAD_DEPTH }, e, tip),
        // Kesit: dikdörtgen kolonun küçük kenarı (kolon kesit denetiminin varsayılan ad çiftleri).
        "kesit" => KucukCiftMm("Width", "Depth", e, tip) ?? KucukCiftMm("b", "h", e, tip),
        "alan" => e is SpatialElement oda ? oda.Area * FitKareM2
                  : e.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED) is { HasValue: true, StorageType: StorageType.Double } p
                      ? p.AsDouble() * FitKareM2 : null,
        _ => null,
    };
}
