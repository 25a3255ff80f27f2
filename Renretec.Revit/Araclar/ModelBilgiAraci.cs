/*
 * Reports read-only facts about the open Revit document as one JSON object. The facts are title,
 * path, modified and workshared flags, whether the configuration marks the path as protected, the
 * active view, the element count, every level and the number of linked-model instances. Calistir
 * only queries the document and makes no changes.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Renretec.Core;

namespace Renretec.Revit.Araclar;

/// <summary>
/// Açık belgenin genel bilgisi (salt okunur): ad, yol, değişiklik durumu,
/// etkin görünüm, kotlar, eleman sayısı.
/// </summary>
public sealed class ModelBilgiAraci : RevitAraci
{
    private readonly Yapilandirma _ayar;

    public ModelBilgiAraci(RevitCagirici c, Yapilandirma ayar) : base(c) => _ayar = ayar;

    public override string Ad => "renretec_model_bilgi";
    public override string Aciklama =>
        "Acik belgenin adi, yolu, degisiklik durumu, etkin gorunus, eleman sayisi " +
        "ve kotlar (salt okunur).";
    public override bool SaltOkunur => true;

    protected override JsonNode Calistir(UIApplication app, Document belge, JsonObject p)
    {
        var kotlar = new JsonArray();
        // Levels are listed from the lowest elevation to the highest. Each height is converted
        // with MmyeCevir and rounded to one decimal place, so only one decimal of precision is
        // reported.
        foreach (var level in new FilteredElementCollector(belge).OfClass(typeof(Level)).Cast<Level>()
                     .OrderBy(l => l.Elevation))
        {
            kotlar.Add(new JsonObject
            {
                ["id"] = level.Id.Value,
                ["ad"] = level.Name,
                ["kotMm"] = Math.Round(MmyeCevir(level.Elevation), 1),
            });
        }

        // Counts only non-type elements, so type definitions are not included in elemanSayisi.
        var elemanSayisi = new FilteredElementCollector(belge).WhereElementIsNotElementType()
            .GetElementCount();
        // Is null when there is no active UI document. In that case etkinGorunus is written as
        // JSON null instead of an object.
        var etkin = app.ActiveUIDocument?.ActiveView;

        return new JsonObject
        {
            ["baslik"] = belge.Title,
            ["yol"] = belge.PathName,
            ["degisti"] = belge.IsModified,
            ["korumali"] = _ayar.KorumaliMi(belge.PathName),
            ["aileBelgesi"] = belge.IsFamilyDocument,
            ["etkinGorunus"] = etkin is null
                ? null
                : new JsonObject { ["id"] = etkin.Id.Value, ["ad"] = etkin.Name,
                    ["tur"] = etkin.ViewType.ToString() },
            ["elemanSayisi"] = elemanSayisi,
            ["kotlar"] = kotlar,
            ["paylasimli"] = belge.IsWorkshared,
            // Tüm sorgu/denetim araçları bu belgenin elemanlarını okur;
            // bağlı modellerin (RVT link) elemanları burada sayılmaz.
            ["bagliModelSayisi"] = new FilteredElementCollector(belge)
                .OfClass(typeof(RevitLinkInstance)).GetElementCount(),
            ["not"] = "Sorgu ve denetim araclari yalniz bu belgenin elemanlarini okur; " +
                      "bagli modellerin (RVT link) elemanlari sayilmaz.",
        };
    }
}
