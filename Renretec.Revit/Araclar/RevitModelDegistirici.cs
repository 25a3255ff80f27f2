/*
 * Reads and writes model data in a Revit document: the Mark parameter of an element, tags placed
 * on elements in a view, regeneration, and checks on which elements a tag points at. Lookups
 * through Eleman throw AracHatasi with code -32004 when an id has no element.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

using Renretec.Core.Duzeltme;
using Renretec.Core.Sunucu;

using AracHatasi = Renretec.Core.Sunucu.AracHatasi;

namespace Renretec.Revit.Araclar;

internal sealed class RevitModelDegistirici : IModelDegistirici
{
    private readonly Document _d;
    public RevitModelDegistirici(Document d) { _d = d; }

    private Element Eleman(long id) =>
        _d.GetElement(new ElementId(id)) ??
        throw new AracHatasi(-32004, "Eleman bulunamadi: " + id);

    public void MarkYaz(long id, string mark)
    {
        Parameter p = Eleman(id).get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
        // Set is only tried on a writable parameter. A false return from Set gets its own error.
        if (p is null || p.IsReadOnly)
            throw new AracHatasi(-32004, $"{id}: Mark parametresi yok ya da salt okunur.");
        if (!p.Set(mark))
            throw new AracHatasi(-32004, $"{id}: Mark yazilamadi.");
    }

    public string MarkOku(long id)
        => Eleman(id).get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();

    public long EtiketEkle(long hedefId, long gorunusId, bool lider)
    {
        Element hedef = Eleman(hedefId);
        View gorunus = _d.GetElement(new ElementId(gorunusId)) as View
            ?? throw new AracHatasi(-32004, "Gorunus bulunamadi: " + gorunusId);
        // The box in this view is tried first, then the model box (null view).
        BoundingBoxXYZ bb = hedef.get_BoundingBox(gorunus) ?? hedef.get_BoundingBox(null);
        if (bb is null) throw new InvalidOperationException("sinir kutusu yok, etiket noktasi bulunamadi");
        // This is the midpoint of the corners. For example, Min (0,0,0) and Max (4,2,6) give
        // (2,1,3).
        XYZ nokta = (bb.Min + bb.Max) / 2;
        IndependentTag etiket = IndependentTag.Create(_d, gorunus.Id,
            new Reference(hedef), lider, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, nokta);
        return etiket.Id.Value;
    }

    public void Yenile() => _d.Regenerate();

    public bool EtiketliyorMu(long etiketId, long hedefId)
    {
        // An unknown id or a non-tag element gives false instead of an error.
        if (_d.GetElement(new ElementId(etiketId)) is not IndependentTag etiket) return false;
        return etiket.GetTaggedLocalElementIds().Any(i => i.Value == hedefId);
    }
}
