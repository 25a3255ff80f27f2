// Toplayici.cs — stand-in for the Autodesk Revit API, written for this project (not Autodesk code): the
// FilteredElementCollector and the element filters Renretec.Revit uses, evaluated over the in-memory element table.
using System.Collections;

namespace Autodesk.Revit.DB
{
    using RevitHata = Autodesk.Revit.Exceptions;

    public abstract class ElementFilter
    {
        internal abstract bool Gecer(Element e);
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        readonly HashSet<BuiltInCategory> _k;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) => _k = new(categories);
        internal override bool Gecer(Element e) => e.Kat is { } k && _k.Contains(k);
    }

    /// <summary>Elements whose box meets the outline (touching counts).</summary>
    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        readonly Outline _o;
        public BoundingBoxIntersectsFilter(Outline outline) => _o = outline;
        internal override bool Gecer(Element e) => e.D.Kutu is { } k
            && k.Min.X <= _o.MaximumPoint.X && k.Max.X >= _o.MinimumPoint.X
            && k.Min.Y <= _o.MaximumPoint.Y && k.Max.Y >= _o.MinimumPoint.Y
            && k.Min.Z <= _o.MaximumPoint.Z && k.Max.Z >= _o.MinimumPoint.Z;
    }

    /// <summary>
    /// Elements whose solid overlaps the given element's solid with some volume; the stand-in compares the solids'
    /// model boxes. The element itself does not pass. Elements without a solid cannot be used (Revit ArgumentException).
    /// </summary>
    public class ElementIntersectsElementFilter : ElementFilter
    {
        readonly Element _e;
        readonly BoundingBoxXYZ _k;
        public ElementIntersectsElementFilter(Element element)
        {
            _e = element;
            _k = element.Kati()?.DunyaKutusu() ?? throw new RevitHata.ArgumentException("The element has no solid geometry to intersect.");
        }
        internal override bool Gecer(Element e)
        {
            if (e.IdNo == _e.IdNo || e.Kati()?.DunyaKutusu() is not { } k) return false;
            const double t = 1e-9;
            return k.Min.X < _k.Max.X - t && k.Max.X > _k.Min.X + t
                && k.Min.Y < _k.Max.Y - t && k.Max.Y > _k.Min.Y + t
                && k.Min.Z < _k.Max.Z - t && k.Max.Z > _k.Min.Z + t;
        }
    }

    public class ElementIdSetFilter : ElementFilter
    {
        readonly HashSet<long> _k;
        public ElementIdSetFilter(ICollection<ElementId> ids) => _k = new(ids.Select(i => i.Value));
        internal override bool Gecer(Element e) => _k.Contains(e.IdNo);
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document _d;
        readonly List<Func<Element, bool>> _suzgecler = new();

        public FilteredElementCollector(Document document) => _d = document;

        /// <summary>Only the elements visible in the view (for a sheet: what is placed on it, e.g. its title block).</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _d = document;
            var v = document.GetElement(viewId) as View ?? throw new RevitHata.ArgumentException("viewId is not a view of the document.");
            _suzgecler.Add(v.Gorunur);
        }

        FilteredElementCollector Ekle(Func<Element, bool> s) { _suzgecler.Add(s); return this; }
        public FilteredElementCollector OfClass(Type type) => Ekle(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Ekle(e => e.Kat == category);
        public FilteredElementCollector WhereElementIsNotElementType() => Ekle(e => e is not ElementType);
        public FilteredElementCollector WhereElementIsElementType() => Ekle(e => e is ElementType);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Ekle(filter.Gecer);
        public FilteredElementCollector Excluding(ICollection<ElementId> idsToExclude)
        {
            var k = new HashSet<long>(idsToExclude.Select(i => i.Value));
            return Ekle(e => !k.Contains(e.IdNo));
        }
        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
        public IList<Element> ToElements() => this.ToList();
        public int GetElementCount() => this.Count();
        public IEnumerator<Element> GetEnumerator() =>
            _d.Tablo.Values.ToList().Where(e => _suzgecler.All(s => s(e))).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
