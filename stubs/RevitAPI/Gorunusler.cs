// Gorunusler.cs — stand-in for the Autodesk Revit API, written for this project (not Autodesk code): views,
// sheets, viewports, revisions, independent tags and dimensions, with the creation calls Renretec.Revit makes
// (ViewSheet.Create, Viewport.Create, IndependentTag.Create, Creation.Document.NewDimension).
using System.Collections;

namespace Autodesk.Revit.DB
{
    using RevitHata = Autodesk.Revit.Exceptions;

    /// <summary>
    /// Views, sheets, viewports, revisions, tags and dimensions keep their state in internal fields
    /// that the static creation calls fill. Each creation call checks its inputs, builds the
    /// element and registers it with Document.Ekle. Viewports and tags store the ids of the view or
    /// elements they point at. A dimension works out its values once, through Olc, at the moment
    /// NewDimension creates it.
    /// </summary>
    public class View : Element
    {
        internal ViewType Tur = ViewType.FloorPlan;
        internal bool Sablon, SeviyeGoster, KirpmaEtkin;
        internal int Olcek = 100;
        internal XYZ Sag = XYZ.BasisX, Yukari = XYZ.BasisY, Bakis = XYZ.BasisZ;
        internal long UretimSeviyesi = -1;
        internal BoundingBoxXYZ? Kirpma;
        internal BoundingBoxUV? Cerceve;
        internal ViewDiscipline? Disiplin;

        public ViewType ViewType => Tur;
        public bool IsTemplate => Sablon;
        public int Scale => Olcek;
        public XYZ RightDirection => Sag;
        public XYZ UpDirection => Yukari;
        public XYZ ViewDirection => Bakis;
        public Level? GenLevel => Doc.GetElement(new ElementId(UretimSeviyesi)) as Level;
        public bool CropBoxActive => KirpmaEtkin;
        public BoundingBoxXYZ CropBox => Kirpma ?? throw new RevitHata.InvalidOperationException("The view has no crop box.");
        public BoundingBoxUV Outline => Cerceve ?? throw new RevitHata.InvalidOperationException("The view outline is not available.");
        public ViewDiscipline Discipline => Disiplin ?? throw new RevitHata.InvalidOperationException("The view has no discipline.");
        public bool HasViewDiscipline() => Disiplin != null;

        /// <summary>
        /// Visible in this view: elements it owns, elements listing it in their views, and — with
        /// "showLevelElements" — the model elements on its level.
        /// </summary>
        internal bool Gorunur(Element e) =>
            e.SahipGorunus == IdNo || e.D.Gorunusler.Contains(IdNo)
            || (SeviyeGoster && !e.ViewSpecific && e is not ElementType && e is not View && UretimSeviyesi > 0 && e.D.SeviyeId == UretimSeviyesi);
    }

    public class View3D : View
    {
        internal bool Kilitli, Perspektif;
        public bool IsLocked => Kilitli;
        public bool IsPerspective => Perspektif;
    }

    public class ViewPlan : View { }

    public class ViewSheet : View
    {
        internal bool YerTutucu;
        internal List<long> Revizyonlar = new();

        /// <summary>A new sheet with a title block of the given type (none for InvalidElementId).</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            FamilySymbol? antet = null;
            if (titleBlockTypeId != ElementId.InvalidElementId
                && (antet = document.GetElement(titleBlockTypeId) as FamilySymbol) is not { Kat: BuiltInCategory.OST_TitleBlocks })
                throw new RevitHata.ArgumentException("titleBlockTypeId is not a title block type.");
            var s = document.Ekle(new ViewSheet { Tur = ViewType.DrawingSheet, Olcek = 1, Kat = BuiltInCategory.OST_Sheets });
            int n = 101;
            while (Paftalar(document).Any(x => x.D.PaftaNo == "A" + n)) n++;
            s.D.PaftaNo = "A" + n;
            s.D.Ad = "Unnamed";
            if (antet != null)
            {
                double w = antet.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() ?? 0;
                double h = antet.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() ?? 0;
                var fi = new FamilyInstance { Kat = BuiltInCategory.OST_TitleBlocks, SahipGorunus = s.IdNo };
                fi.D.TipId = antet.IdNo;
                fi.D.Konum = new LocationPoint(XYZ.Zero);
                fi.D.Kutu = new BoundingBoxXYZ(XYZ.Zero, new XYZ(w, h, 0));
                document.Ekle(fi);
            }
            return s;
        }

        static IEnumerable<ViewSheet> Paftalar(Document d) => d.Tablo.Values.OfType<ViewSheet>();

        /// <summary>Setting a number another sheet has makes Revit throw.</summary>
        public string SheetNumber
        {
            get => D.PaftaNo ?? "";
            set
            {
                if (string.IsNullOrEmpty(value)) throw new RevitHata.ArgumentException("The sheet number cannot be empty.");
                if (Paftalar(Doc).Any(s => s != this && s.D.PaftaNo == value))
                    throw new RevitHata.ArgumentException("Sheet number \"" + value + "\" is already in use.");
                Doc.Degistirildi(this);
                D.PaftaNo = value;
            }
        }
        public bool IsPlaceholder => YerTutucu;
        public ISet<ElementId> GetAllViewports() =>
            new HashSet<ElementId>(Doc.Tablo.Values.OfType<Viewport>().Where(v => v.SahipGorunus == IdNo).Select(v => v.Id));
        public IList<ElementId> GetAllRevisionIds() => Revizyonlar.Select(i => new ElementId(i)).ToList();
    }

    public class Viewport : Element
    {
        internal long GorunusNo = -1;
        internal Outline? Kutu;

        /// <summary>A view can go on a sheet once, unless it is a legend or a schedule; sheets and templates cannot.</summary>
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            if (document.GetElement(viewSheetId) is not ViewSheet || document.GetElement(viewId) is not View v) return false;
            if (v is ViewSheet || v.Sablon || v.Tur is ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal or ViewType.Undefined) return false;
            return v.Tur is ViewType.Legend or ViewType.Schedule
                || !document.Tablo.Values.OfType<Viewport>().Any(p => p.GorunusNo == v.IdNo);
        }

        /// <summary>Places the view centred at the point; the box is the view's outline (100 mm square without one).</summary>
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new RevitHata.ArgumentException("The view cannot be added to the sheet.");
            var v = (View)document.GetElement(viewId)!;
            double yw = 50 / UnitUtils.FeetMm, yh = yw;
            if (v.Cerceve is { } c) { yw = (c.Max.U - c.Min.U) / 2; yh = (c.Max.V - c.Min.V) / 2; }
            var vp = new Viewport { Kat = BuiltInCategory.OST_Viewports, SahipGorunus = viewSheetId.Value, GorunusNo = viewId.Value, Kutu = new Outline(new XYZ(point.X - yw, point.Y - yh, 0), new XYZ(point.X + yw, point.Y + yh, 0)) };
            vp.D.Konum = new LocationPoint(point);
            return document.Ekle(vp);
        }
        public ElementId ViewId => new(GorunusNo);
        public Outline? GetBoxOutline() => Kutu;
        internal override bool Bagimli(long silinen) => base.Bagimli(silinen) || GorunusNo == silinen;
        internal override void Tasi(XYZ v)
        {
            base.Tasi(v);
            if (Kutu is { } k) Kutu = new Outline(k.MinimumPoint + v, k.MaximumPoint + v);
        }
    }

    public class Revision : Element
    {
        internal int Sira;
        internal string? No, Tarih, Aciklama;
        internal bool Yayinlandi;
        public static IList<ElementId> GetAllRevisionIds(Document document) =>
            document.Tablo.Values.OfType<Revision>().OrderBy(r => r.Sira).Select(r => r.Id).ToList();
        public int SequenceNumber => Sira;
        public string? RevisionNumber => No;
        public string? RevisionDate => Tarih;
        public string? Description => Aciklama;
        public bool Issued => Yayinlandi;
    }

    public class IndependentTag : Element
    {
        internal List<long> Etiketlenen = new();

        /// <summary>Tags by category: the type is the document's default (or first) tag type of the element's tag category.</summary>
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            // This overload ignores addLeader, tagMode and tagOrientation, so it never adds a
            // leader and always tags by category. Revit uses these arguments to add a leader, to
            // choose category, multi-category or material tagging, and to orient the tag.
            var hedef = referenceToTag.Eleman;
            var ek = hedef.Kat is { } k ? EtiketKategorisi(k) : null;
            var tip = ek is null ? null
                : document.GetElement(document.GetDefaultFamilyTypeId(new ElementId(ek.Value))) as ElementType
                  ?? document.Tablo.Values.OfType<ElementType>().FirstOrDefault(t => t.Kat == ek);
            if (tip is null) throw new RevitHata.InvalidOperationException("No tag type is loaded for the category of the element.");
            return Olustur(document, tip, ownerDBViewId, hedef, pnt);
        }

        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            // The only check here is that symbolId is an element type of any kind. Revit also
            // rejects a tag type that does not fit the referenced element. This overload also
            // ignores addLeader and tagOrientation.
            if (document.GetElement(symbolId) is not ElementType tip) throw new RevitHata.ArgumentException("symbolId is not a tag type.");
            return Olustur(document, tip, ownerDBViewId, referenceToTag.Eleman, pnt);
        }

        static IndependentTag Olustur(Document d, ElementType tip, ElementId gorunus, Element hedef, XYZ nokta)
        {
            if (d.GetElement(gorunus) is not View v || v is ViewSheet) throw new RevitHata.ArgumentException("ownerDBViewId is not a view that can hold tags.");
            if (d.GetElement(hedef.Id) is null) throw new RevitHata.ArgumentException("The referenced element is not in the document.");
            var t = new IndependentTag { Kat = tip.Kat, SahipGorunus = v.IdNo, Etiketlenen = { hedef.IdNo } };
            t.D.TipId = tip.IdNo;
            t.D.Konum = new LocationPoint(nokta);
            // The tag's box has zero size and sits at the insertion point, whereas a Revit tag's
            // extents cover its text and head.
            t.D.Kutu = new BoundingBoxXYZ(nokta, nokta);
            return d.Ekle(t);
        }

        /// <summary>Revit's tag category names: OST_PipeCurves → OST_PipeTags, OST_Doors → OST_DoorTags, OST_DuctTerminal → OST_DuctTerminalTags.</summary>
        static BuiltInCategory? EtiketKategorisi(BuiltInCategory b)
        {
            var ad = b.ToString();
            foreach (var aday in new[] { ad.EndsWith("Curves") ? ad[..^6] + "Tags" : null, ad.EndsWith('s') ? ad[..^1] + "Tags" : null, ad + "Tags" })
                if (aday != null && Enum.TryParse(aday, out BuiltInCategory c) && c != b) return c;
            return null;
        }

        public ISet<ElementId> GetTaggedLocalElementIds() => new HashSet<ElementId>(Etiketlenen.Select(i => new ElementId(i)));
        internal override bool Bagimli(long silinen) => base.Bagimli(silinen) || Etiketlenen.Contains(silinen);
    }

    public class Dimension : Element
    {
        internal Line? Cizgi;
        internal double? Deger;
        internal XYZ? Orijin;
        internal List<DimensionSegment> Parcalar = new();
        internal List<Reference> Referanslar = new();

        public int NumberOfSegments => Parcalar.Count;
        public double? Value => Parcalar.Count == 0 ? Deger : null;
        public DimensionSegmentArray Segments => new(Parcalar);
        public Curve? Curve => Cizgi;
        /// <summary>
        /// The shape is always Linear in this stub, whereas Revit reports each dimension's actual
        /// shape, such as radial or angular.
        /// </summary>
        public DimensionShape DimensionShape => DimensionShape.Linear;
        public XYZ? Origin => Orijin;
        public ReferenceArray References { get { var r = new ReferenceArray(); Referanslar.ForEach(r.Append); return r; } }

        /// <summary>
        /// Measures along the line over the references, in their order. Each reference measures at its plane (a
        /// face, a family reference plane, a grid line, otherwise the element's location); planes must be
        /// perpendicular to the line. Two references give Value, more give one segment per gap.
        /// </summary>
        internal void Olc()
        {
            if (Referanslar.Count < 2) throw new RevitHata.ArgumentException("A dimension needs at least two references.");
            var line = Cizgi!;
            var yon = line.Direction;
            var konumlar = new List<double>();
            foreach (var r in Referanslar)
            {
                var (nokta, normal) = Duzlem(r);
                if (nokta is null) throw new RevitHata.ArgumentException("The reference has no geometry a dimension can measure.");
                if (normal is not null && Math.Abs(normal.Normalize().DotProduct(yon)) < 0.999)
                    throw new RevitHata.ArgumentException("The references are not perpendicular to the dimension line.");
                konumlar.Add(nokta.DotProduct(yon));
            }
            double o = line.Origin.DotProduct(yon);
            XYZ Nokta(double t) => line.Origin + yon * (t - o);
            Parcalar = new();
            if (konumlar.Count == 2) Deger = Math.Abs(konumlar[1] - konumlar[0]);
            else
                for (int i = 0; i + 1 < konumlar.Count; i++)
                    Parcalar.Add(new DimensionSegment(Math.Abs(konumlar[i + 1] - konumlar[i]), Nokta((konumlar[i] + konumlar[i + 1]) / 2)));
            Orijin = Nokta((konumlar.Min() + konumlar.Max()) / 2);
            var uclar = new[] { Nokta(konumlar.Min()), Nokta(konumlar.Max()) };
            D.Kutu = new BoundingBoxXYZ(uclar.Aggregate(XYZ.EnKucuk), uclar.Aggregate(XYZ.EnBuyuk));
        }

        static (XYZ? Nokta, XYZ? Normal) Duzlem(Reference r)
        {
            if (r.Nokta is not null) return (r.Nokta, r.Normal);
            var e = r.Eleman;
            if (e is Grid { Curve: Line g })
                return (g.GetEndPoint(0), new XYZ(-g.Direction.Y, g.Direction.X, 0));
            if (e.Location is LocationPoint p) return (p.Point, null);
            if (e.D.Kutu is { } k) return ((k.Min + k.Max) / 2, null);
            return (null, null);
        }
    }

    public class DimensionSegment
    {
        internal DimensionSegment(double? deger, XYZ? orijin) { Value = deger; Origin = orijin; }
        public double? Value { get; }
        public XYZ? Origin { get; }
    }

    public class DimensionSegmentArray : IEnumerable
    {
        readonly List<DimensionSegment> _l;
        internal DimensionSegmentArray(IEnumerable<DimensionSegment> l) => _l = l.ToList();
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using RevitHata = Autodesk.Revit.Exceptions;

    public class Document
    {
        readonly Autodesk.Revit.DB.Document _d;
        internal Document(Autodesk.Revit.DB.Document d) => _d = d;

        /// <summary>
        /// A linear dimension along the line over the references, in the order given. Each reference measures at
        /// its plane (a face, a family reference plane, a grid line, otherwise the element's location); planes must
        /// be perpendicular to the line. Two references give Value, more give one segment per gap.
        /// </summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            if (_d.GetElement(view.Id) is not View) throw new RevitHata.ArgumentException("The view is not in the document.");
            var dim = new Dimension { Kat = BuiltInCategory.OST_Dimensions, SahipGorunus = view.Id.Value, Cizgi = line, Referanslar = references.Liste.ToList() };
            dim.Olc();
            return _d.Ekle(dim);
        }
    }
}
