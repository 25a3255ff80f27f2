/*
 * Fixed category-name defaults. KapiAyarlari.EtkinKategoriler falls back to V2, and
 * EtkinDogalCiftler falls back to DogalCiftlerV2, only when the matching setting is null. All
 * names use the "OST_" prefix that KapiAyarlari.Dogrula requires of configured categories. Every
 * EtiketV2 entry is also in V2. DogalCiftlerV2 holds fourteen ordered pairs.
 */
namespace Renretec.Core.Kapi;

/// <summary>
/// KAPI-v2 arac eslemeleri: denetlenen kategoriler, etiket denetimine giren
/// kategoriler ve dogal kesisimi olan (yapismasi beklenen) kategori ciftleri.
/// </summary>
public static class KapiKategorileri
{
    /// <summary>
    /// Holds 28 names, the count that DenetlenmeyenNotu states, so the note text must change
    /// whenever this list does.
    /// </summary>
    public static readonly IReadOnlyList<string> V2 = new[]
    {
        "OST_Walls", "OST_Floors", "OST_Roofs", "OST_Ceilings",
        "OST_StructuralColumns", "OST_StructuralFraming", "OST_StructuralFoundation",
        "OST_Doors", "OST_Windows", "OST_Stairs", "OST_Casework",
        "OST_PipeCurves", "OST_PipeFitting", "OST_PipeAccessory",
        "OST_DuctCurves", "OST_DuctFitting", "OST_Conduit", "OST_ConduitFitting",
        "OST_MechanicalEquipment", "OST_PlumbingFixtures",
        "OST_LightingFixtures", "OST_LightingDevices", "OST_ElectricalFixtures",
        "OST_ElectricalEquipment", "OST_DataDevices", "OST_GenericModel",
        "OST_DuctTerminal", "OST_Railings",
    };

    /// <summary>Yalniz bu kategorilerdeki elemanlar icin etiket denetimi yapilir.</summary>
    public static readonly IReadOnlyList<string> EtiketV2 = new[]
    {
        "OST_Doors", "OST_Windows", "OST_StructuralColumns", "OST_MechanicalEquipment",
        "OST_PlumbingFixtures", "OST_ElectricalFixtures", "OST_LightingDevices",
        "OST_LightingFixtures", "OST_ElectricalEquipment", "OST_DataDevices",
        "OST_DuctTerminal",
    };

    /// <summary>
    /// A kapi.kategoriler list in the settings replaces V2 rather than being added to it, so a
    /// wider scope has to repeat the V2 names.
    /// </summary>
    public const string DenetlenmeyenNotu = "kategori kapsami KAPI-v2 (28 kategori): kablo tavasi, mobilya, ozel ekipman, mimari kolon, rampa, sprinkler, yangin alarm, esnek boru/kanal, giydirme cephe, kanal aksesuari vb. denetlenmez (ayarlar.json kapi.kategoriler ile genisletilir)";

    /// <summary>
    /// Dogal etkilesime sahip (yapismasi beklenen) (A, B) kategori ciftleri; bunlar
    /// gercek sorun degil sayilir.
    /// </summary>
    public static readonly IReadOnlyList<(string A, string B)> DogalCiftlerV2 = new[]
    {
        ("OST_Conduit", "OST_Walls"), ("OST_ConduitFitting", "OST_Walls"),
        ("OST_ElectricalFixtures", "OST_Walls"), ("OST_LightingDevices", "OST_Walls"),
        ("OST_DataDevices", "OST_Walls"), ("OST_ElectricalEquipment", "OST_Walls"),
        ("OST_Ceilings", "OST_LightingFixtures"), ("OST_DuctTerminal", "OST_Ceilings"),
        ("OST_Casework", "OST_PipeCurves"), ("OST_Casework", "OST_PipeFitting"),
        ("OST_Casework", "OST_PlumbingFixtures"), ("OST_Doors", "OST_Walls"),
        ("OST_Walls", "OST_Windows"), ("OST_GenericModel", "OST_Walls"),
    };
}
