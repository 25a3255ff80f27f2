/*
 * Base for tools that act on the open Revit model: CalistirAsync hands a lambda to the
 * RevitCagirici, and that lambda finds the active document and passes it, with the JSON arguments,
 * to the subclass's Calistir. Helpers convert lengths between Revit internal feet and millimetres.
 */
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Renretec.Core.Sunucu;

namespace Renretec.Revit.Araclar;

/// <summary>
/// Revit'e dokunan araçların ortak yüzü — çağrı Revit bağlamında, etkin belge üzerinde çalışır.
/// </summary>
public abstract class RevitAraci : IArac
{
    protected readonly RevitCagirici Cagirici;

    protected RevitAraci(RevitCagirici c) => Cagirici = c;

    public abstract string Ad { get; }
    public abstract string Aciklama { get; }
    public abstract bool SaltOkunur { get; }
    public bool LisansGerekir => true;
    public virtual JsonObject? GirdiSemasi => null;

    public Task<JsonNode?> CalistirAsync(JsonObject p, CancellationToken iptal) =>
        Cagirici.CalistirAsync(app =>
        {
            // With no active UI document, or one without a document, the call fails with tool
            // error -32003 before Calistir runs.
            var b = app.ActiveUIDocument?.Document
                    ?? throw new AracHatasi(-32003, "Acik belge yok.");
            return Calistir(app, b, p);
        }, iptal);

    protected abstract JsonNode Calistir(UIApplication app, Document belge, JsonObject p);

    protected static double MmyeCevir(double fit) => UnitUtils.ConvertFromInternalUnits(fit, UnitTypeId.Millimeters);
    protected static double FiteCevir(double mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
}
