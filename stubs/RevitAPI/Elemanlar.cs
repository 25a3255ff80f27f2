// Elemanlar.cs — stand-in for the Autodesk Revit API, written for this project (not Autodesk code): Element and
// the element classes Renretec.Revit reads, with their stored data. What an API call may change (name, type,
// level, location, box, parameters, visibility, sheet number) lives in ElemanDurumu, which a transaction
// snapshot copies and a rollback restores.
using System.Collections;

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.Architecture;
    using RevitHata = Autodesk.Revit.Exceptions;

    /// <summary>
    /// Models Revit elements as plain data. Each Element keeps fixed identity fields and an
    /// ElemanDurumu D; Name, ChangeTypeId and MoveElement call Doc.Degistirildi before they change
    /// D. Built-in parameters are stored under "B:" keys and named ones under "N:" keys. Geometry
    /// is reduced to boxes: Kati builds a box Solid from D.Kutu, or, for a wall, from its location
    /// chord, thickness and offsets. Faces, family references, side faces and the join check all
    /// work from those boxes.
    /// </summary>
    internal sealed class ElemanDurumu
    {
        public string? Ad;
        public long TipId = -1, SeviyeId = -1;
        public Location? Konum;
        public BoundingBoxXYZ? Kutu;
        public XYZ Kayma = XYZ.Zero;                 // total MoveElement translation (moves connectors)
        public Dictionary<string, ParamDeger> Parametreler = new(StringComparer.Ordinal);
        public HashSet<long> Gorunusler = new();
        public string? PaftaNo;
        public ElemanDurumu Kopya()
        {
            var k = (ElemanDurumu)MemberwiseClone();
            k.Parametreler = Parametreler.ToDictionary(p => p.Key, p => p.Value.Kopya(), StringComparer.Ordinal);
            k.Gorunusler = new HashSet<long>(Gorunusler);
            return k;
        }
    }

    public class Category
    {
        static readonly Dictionary<BuiltInCategory, Category> Onbellek = new();
        readonly string _ad;
        Category(BuiltInCategory b, string ad) { BuiltInCategory = b; _ad = ad; Id = new ElementId(b); }
        internal static Category Al(BuiltInCategory b)
        {
            lock (Onbellek)
                return Onbellek.TryGetValue(b, out var k) ? k : Onbellek[b] = new Category(b, Ad(b));
        }

        /// <summary>OST_PlumbingFixtures → "Plumbing Fixtures".</summary>
        static string Ad(BuiltInCategory b)
        {
            // Names come from the enum identifier, so a run of capitals stays joined
            // (OST_MEPSpaces gives "MEPSpaces"). In Revit, Category.Name is the localized display
            // name instead.
            var s = b.ToString().Replace("OST_", "");
            return string.Concat(s.Select((c, i) => i > 0 && char.IsUpper(c) && !char.IsUpper(s[i - 1]) ? " " + c : c.ToString()));
        }
        public string Name => _ad;
        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }
    }

    public class Element
    {
        internal Document Doc = null!;
        internal long IdNo;
        internal string Uid = "";
        internal BuiltInCategory? Kat;
        internal long SahipGorunus = -1, GrupId = -1, HostNo = -1;
        internal bool Sabit, KatiYok;
        internal List<long> Birlesik = new();
        internal List<long>[] Uclar = { new(), new() };   // elements joined at the location curve's ends
        internal ElemanDurumu D = new();

        public ElementId Id => new(IdNo);
        public string UniqueId => Uid;
        public virtual string Name
        {
            get => D.Ad ?? "";
            set
            {
                Doc.Degistirildi(this);
                D.Ad = value;
            }
        }
        public Category? Category => Kat is { } k ? Category.Al(k) : null;
        public Location? Location => D.Konum;
        public ElementId LevelId => new(D.SeviyeId);
        public bool ViewSpecific => SahipGorunus > 0;
        public ElementId OwnerViewId => new(SahipGorunus);
        /// <summary>
        /// Read-only in this stub; in Revit, Element.Pinned can also be set.
        /// </summary>
        public bool Pinned => Sabit;
        public ElementId GroupId => new(GrupId);
        public ElementId GetTypeId() => new(D.TipId);

        public ElementId ChangeTypeId(ElementId typeId)
        {
            if (Doc.GetElement(typeId) is not ElementType t || (t.Kat != null && Kat != null && t.Kat != Kat))
                throw new RevitHata.ArgumentException("typeId is not a valid type for this element.");
            Doc.Degistirildi(this);
            D.TipId = typeId.Value;
            return Id;
        }

        public Parameter? get_Parameter(BuiltInParameter parameterId) =>
            D.Parametreler.ContainsKey("B:" + parameterId) ? new Parameter(this, "B:" + parameterId) : null;

        /// <summary>A named parameter first, then a built-in one with that display name.</summary>
        public Parameter? LookupParameter(string name)
        {
            if (D.Parametreler.ContainsKey("N:" + name)) return new Parameter(this, "N:" + name);
            var k = D.Parametreler.FirstOrDefault(p => p.Value.Ad == name || (p.Value.Ad == null && p.Value.Bip is { } b && ParamDeger.YerlesikAd(b) == name)).Key;
            return k is null ? null : new Parameter(this, k);
        }

        /// <summary>The element's box; the stand-in keeps one box for every view.</summary>
        public BoundingBoxXYZ? get_BoundingBox(View? view) => D.Kutu;

        /// <summary>One box solid for elements with a box of non-zero volume, an empty GeometryElement otherwise.</summary>
        public GeometryElement get_Geometry(Options options) => new(Kati() is { } s ? new[] { Geometri(s) } : Array.Empty<GeometryObject>());

        public GeometryObject? GetGeometryObjectFromReference(Reference reference) =>
            reference.Eleman == this || reference.Eleman.IdNo == IdNo ? reference.Yuz : null;

        // ---------------- stand-in internals ----------------

        internal virtual Solid? Kati() =>
            KatiYok || D.Kutu is not { HacimliMi: true } k ? null
            : new Solid(new Transform(k.Min, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ), k.Max - k.Min, this);

        internal virtual GeometryObject Geometri(Solid s) => s;

        /// <summary>Whether this element goes when the element with id <paramref name="silinen"/> is deleted.</summary>
        internal virtual bool Bagimli(long silinen) => HostNo == silinen || SahipGorunus == silinen;

        internal virtual void Tasi(XYZ v)
        {
            D.Konum = D.Konum switch
            {
                LocationPoint p => new LocationPoint(p.Point + v),
                LocationCurve c => new LocationCurve(this, c.Curve.Tasi(v)),
                var x => x,
            };
            D.Kutu = D.Kutu?.Tasi(v);
            D.Kayma += v;
        }

        internal static bool SeviyeParametresi(BuiltInParameter b) => b is BuiltInParameter.LEVEL_PARAM or BuiltInParameter.FAMILY_LEVEL_PARAM
            or BuiltInParameter.FAMILY_BASE_LEVEL_PARAM or BuiltInParameter.SCHEDULE_LEVEL_PARAM or BuiltInParameter.SCHEDULE_BASE_LEVEL_PARAM
            or BuiltInParameter.RBS_START_LEVEL_PARAM or BuiltInParameter.STAIRS_BASE_LEVEL_PARAM or BuiltInParameter.WALL_BASE_CONSTRAINT
            or BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM or BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM
            or BuiltInParameter.FACEHOST_HOST_LEVEL_PARAM or BuiltInParameter.STAIRS_RAILING_BASE_LEVEL_PARAM;

        /// <summary>Revit warns when two elements of one category share a Mark.</summary>
        internal void MarkCakismasi(string mark)
        {
            var digerleri = Doc.Tablo.Values.Where(e => e != this && e is not ElementType && e.Kat == Kat
                && e.D.Parametreler.TryGetValue("B:" + BuiltInParameter.ALL_MODEL_MARK, out var p) && p.Deger as string == mark).ToList();
            if (digerleri.Count == 0) return;
            Doc.Bildir(new FailureMessageAccessor(BuiltInFailures.GeneralFailures.DuplicateValue,
                "Elements have duplicate \"Mark\" values.", FailureSeverity.Warning,
                new[] { Id }.Concat(digerleri.Select(e => e.Id))));
        }
    }

    // ---------------- types ----------------

    public class ElementType : Element
    {
        internal string Aile = "";
        internal bool VarsayilanTip;
        public string FamilyName => Aile;
    }
    public class FamilySymbol : ElementType { }
    public class HostObjAttributes : ElementType
    {
        internal List<double> Katmanlar = new();
        internal int CekirdekIlk, CekirdekSon = -1;
        public CompoundStructure? GetCompoundStructure() => Katmanlar.Count == 0 ? null : new CompoundStructure(this);
        internal double Genislik => Katmanlar.Sum();
    }
    public class CompoundStructure
    {
        readonly HostObjAttributes _t;
        internal CompoundStructure(HostObjAttributes t) => _t = t;
        public int GetFirstCoreLayerIndex() => _t.CekirdekIlk;
        public int GetLastCoreLayerIndex() => _t.CekirdekSon < 0 ? _t.Katmanlar.Count - 1 : _t.CekirdekSon;
        public IList<CompoundStructureLayer> GetLayers() => _t.Katmanlar.Select(w => new CompoundStructureLayer(w)).ToList();
    }
    public class CompoundStructureLayer
    {
        internal CompoundStructureLayer(double w) => Width = w;
        public double Width { get; }
    }
    public class WallType : HostObjAttributes
    {
        internal WallKind Tur = WallKind.Basic;
        internal WallFunction? Islev;
        public WallKind Kind => Tur;
        public WallFunction Function => Islev ?? throw new RevitHata.InvalidOperationException("The wall type has no function.");
    }
    public class FloorType : HostObjAttributes { }

    // ---------------- elements ----------------

    public class ProjectInfo : Element { }

    public class Level : Element
    {
        internal double Kot, ProjeKot;
        /// <summary>
        /// Read-only in this stub; in Revit, Level.Elevation can also be set.
        /// </summary>
        public double Elevation => Kot;
        public double ProjectElevation => ProjeKot;
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Doc.Tablo.Values.OfType<Level>().Any(l => l != this && l.Name == value))
                    throw new RevitHata.ArgumentException("The name is already in use by another level.");
                base.Name = value;
            }
        }
        public static Level Create(Document document, double elevation)
        {
            var l = new Level { Kot = elevation, ProjeKot = elevation, Kat = BuiltInCategory.OST_Levels };
            document.Ekle(l);
            int n = document.Tablo.Values.OfType<Level>().Count();
            while (document.Tablo.Values.OfType<Level>().Any(x => x.Name == "Level " + n)) n++;
            l.D.Ad = "Level " + n;
            return l;
        }
    }

    public class HostObject : Element { }

    public class Wall : HostObject
    {
        internal double Kalinlik;
        internal XYZ? Yon;
        internal double AltOfs, UstOfs;                // solid's vertical extent relative to the curve's Z
        public double Width => Kalinlik;
        public WallType? WallType => Doc.GetElement(GetTypeId()) as WallType;
        /// <summary>The exterior side (by default the curve direction turned clockwise).</summary>
        public XYZ Orientation => Yon ?? (Location is LocationCurve c ? Saga(c.Curve) : XYZ.BasisY);

        static XYZ Saga(Curve c)
        {
            var d = c is Line l ? l.Direction : (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
            return new XYZ(d.Y, -d.X, 0).Normalize();
        }

        /// <summary>Distance from the location line to the exterior face, by WALL_KEY_REF_PARAM.</summary>
        internal double DisYuzUzakligi()
        {
            int kod = get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM)?.AsInteger() ?? 0;
            double w = Kalinlik, cIlk = 0, cSon = w;
            if (WallType is { Katmanlar.Count: > 0 } t && Math.Abs(t.Genislik - w) < 1e-6)
            {
                var cs = t.GetCompoundStructure()!;
                cIlk = t.Katmanlar.Take(cs.GetFirstCoreLayerIndex()).Sum();
                cSon = t.Katmanlar.Take(cs.GetLastCoreLayerIndex() + 1).Sum();
            }
            return kod switch { 1 => (cIlk + cSon) / 2, 2 => 0, 3 => w, 4 => cIlk, 5 => cSon, _ => w / 2 };
        }

        /// <summary>
        /// The wall as a box along its location curve's chord: X along the wall, Y toward the exterior, Z up;
        /// its +Y face is the exterior face.
        /// </summary>
        internal override Solid? Kati()
        {
            if (KatiYok || Location is not LocationCurve lc || Kalinlik <= 0 || UstOfs - AltOfs <= 0) return null;
            XYZ p0 = lc.Curve.GetEndPoint(0), p1 = lc.Curve.GetEndPoint(1);
            var u = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0);
            if (u.Uzunluk < 1e-9) return null;
            var o = Orientation;
            var koken = p0 + o * (DisYuzUzakligi() - Kalinlik) + XYZ.BasisZ * AltOfs;
            return new Solid(new Transform(koken, u.Normalize(), o, XYZ.BasisZ), new XYZ(u.Uzunluk, Kalinlik, UstOfs - AltOfs), this);
        }
    }

    public class Floor : HostObject
    {
        public FloorType? FloorType => Doc.GetElement(GetTypeId()) as FloorType;
    }

    public class Grid : Element
    {
        public Curve? Curve => (Location as LocationCurve)?.Curve;
        public bool IsCurved => Curve is not Line;
    }

    public class FamilyInstance : Element
    {
        internal XYZ El = XYZ.BasisX, Yuz = XYZ.BasisY;
        internal long UstBilesen = -1, OdaNo = -1;
        internal Autodesk.Revit.DB.Structure.StructuralMaterialType Malzeme = Autodesk.Revit.DB.Structure.StructuralMaterialType.Undefined;
        internal bool Baglanti;                          // MEPModel is a MechanicalFitting
        internal List<BaglantiTanimi> Baglantilar = new();

        public override string Name { get => D.Ad ?? Symbol?.Name ?? ""; set => base.Name = value; }
        public FamilySymbol? Symbol => Doc.GetElement(GetTypeId()) as FamilySymbol;
        public Element? Host => Doc.GetElement(new ElementId(HostNo));
        public Element? SuperComponent => Doc.GetElement(new ElementId(UstBilesen));
        public MEPModel? MEPModel => Baglanti ? new MechanicalFitting(this) : Baglantilar.Count > 0 ? new MEPModel(this) : null;
        public XYZ HandOrientation => El;
        public XYZ FacingOrientation => Yuz;
        public Room? Room => OdaNo > 0 ? Doc.GetElement(new ElementId(OdaNo)) as Room
            : Location is LocationPoint p ? Doc.GetRoomAtPoint(p.Point) : null;
        public Autodesk.Revit.DB.Structure.StructuralMaterialType StructuralMaterialType => Malzeme;

        /// <summary>Origin at the location point, X = hand, Y = facing.</summary>
        public Transform GetTransform() =>
            new(Konum(), El.Normalize(), Yuz.Normalize(), El.Normalize().CrossProduct(Yuz.Normalize()));

        XYZ Konum() => Location switch
        {
            LocationPoint p => p.Point,
            LocationCurve c => c.Curve.GetEndPoint(0),
            _ => D.Kutu is { } k ? (k.Min + k.Max) / 2 : XYZ.Zero,
        };

        /// <summary>
        /// Reference planes: Left / Right through the box's extremes along the hand direction (Left at the low
        /// end), Front / Back along the facing direction (Front at the low end), the centre ones through the
        /// location point. A family without such an extent has no reference of that kind.
        /// </summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType)
        {
            var k = D.Kutu;
            XYZ o = Konum(), h = El.Normalize(), f = Yuz.Normalize();
            Reference? Duzlem(XYZ yon, bool alt)
            {
                if (k is null) return null;
                var koseler = new[] { k.Min, k.Max, new XYZ(k.Min.X, k.Max.Y, k.Min.Z), new XYZ(k.Max.X, k.Min.Y, k.Min.Z) }
                    .Select(c => (c - o).DotProduct(yon)).ToList();
                double a = koseler.Min(), b = koseler.Max();
                return b - a < 1e-9 ? null : new Reference(this, o + yon * (alt ? a : b), yon);
            }
            var r = referenceType switch
            {
                FamilyInstanceReferenceType.Left => Duzlem(h, true),
                FamilyInstanceReferenceType.Right => Duzlem(h, false),
                FamilyInstanceReferenceType.Front => Duzlem(f, true),
                FamilyInstanceReferenceType.Back => Duzlem(f, false),
                FamilyInstanceReferenceType.CenterLeftRight => new Reference(this, o, h),
                FamilyInstanceReferenceType.CenterFrontBack => new Reference(this, o, f),
                _ => null,
            };
            return r is null ? new List<Reference>() : new List<Reference> { r };
        }

        internal override bool Bagimli(long silinen) => base.Bagimli(silinen) || UstBilesen == silinen;

        /// <summary>Family geometry comes as a GeometryInstance; its symbol geometry is the box in the instance's frame.</summary>
        internal override GeometryObject Geometri(Solid s)
        {
            var t = GetTransform();
            var yerel = s.Koseler().Select(t.Yerel).ToList();
            XYZ min = yerel.Aggregate(XYZ.EnKucuk), max = yerel.Aggregate(XYZ.EnBuyuk);
            return new GeometryInstance(s, new Solid(new Transform(min, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ), max - min, Symbol));
        }
    }

    public class RevitLinkInstance : Element { }

    public class SpatialElement : Element
    {
        internal List<List<XYZ>> Sinir = new();
        internal double? Alan;
        public double Area => Alan ?? Sinir.Select((d, i) => (i == 0 ? 1 : -1) * Math.Abs(PoligonAlani(d))).Sum();
        public Level? Level => Doc.GetElement(LevelId) as Level;
        /// <summary>
        /// The options are ignored, and each segment is a straight line between consecutive stored
        /// points. In Revit, SpatialElementBoundaryLocation selects finish or centre boundaries,
        /// and segments can be curved.
        /// </summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
            Sinir.Select(d => (IList<BoundarySegment>)d.Select((p, i) => new BoundarySegment(new Line(p, d[(i + 1) % d.Count]))).ToList()).ToList();

        static double PoligonAlani(List<XYZ> d) =>
            d.Select((p, i) => p.X * d[(i + 1) % d.Count].Y - d[(i + 1) % d.Count].X * p.Y).Sum() / 2;

        internal bool IcindeMi(XYZ p)
        {
            if (Sinir.Count == 0 || D.Kutu is not { } k || p.Z < k.Min.Z - 1e-9 || p.Z > k.Max.Z + 1e-9) return false;
            return Icinde(Sinir[0], p) && !Sinir.Skip(1).Any(d => Icinde(d, p));
        }

        static bool Icinde(List<XYZ> d, XYZ p)
        {
            bool ic = false;
            for (int i = 0, j = d.Count - 1; i < d.Count; j = i++)
                if ((d[i].Y > p.Y) != (d[j].Y > p.Y) && p.X < (d[j].X - d[i].X) * (p.Y - d[i].Y) / (d[j].Y - d[i].Y) + d[i].X)
                    ic = !ic;
            return ic;
        }

        internal override void Tasi(XYZ v)
        {
            base.Tasi(v);
            Sinir = Sinir.Select(d => d.Select(p => p + v).ToList()).ToList();
        }
    }
    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
    }
    public class BoundarySegment
    {
        readonly Curve _c;
        internal BoundarySegment(Curve c) => _c = c;
        public Curve GetCurve() => _c;
    }

    // ---------------- locations ----------------

    public class Location { }
    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ p) => Point = p;
        public XYZ Point { get; }
    }
    public class LocationCurve : Location
    {
        readonly Element _e;
        internal LocationCurve(Element e, Curve c) { _e = e; Curve = c; }
        public Curve Curve { get; }
        /// <summary>The elements joined at end 0 or 1 ("joins" in the model file).</summary>
        public ElementArray get_ElementsAtJoin(int end) =>
            new(end is 0 or 1 ? _e.Uclar[end].Select(i => _e.Doc.GetElement(new ElementId(i))).OfType<Element>() : Enumerable.Empty<Element>());
    }
    public class ElementArray : IEnumerable
    {
        readonly List<Element> _l;
        internal ElementArray(IEnumerable<Element> l) => _l = l.ToList();
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }

    // ---------------- utilities ----------------

    public static class HostObjectUtils
    {
        /// <summary>The exterior (+Orientation) or interior side face of a wall.</summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType)
        {
            if (hostObject is not Wall w || w.Kati() is not { } s)
                throw new RevitHata.ArgumentException("The host object has no side faces.");
            var yon = shellLayerType == ShellLayerType.Exterior ? w.Orientation : -w.Orientation;
            return s.Faces.Cast<Face>().OfType<PlanarFace>().Where(f => f.FaceNormal.DotProduct(yon) > 0.999)
                .Select(f => f.Reference!).ToList();
        }
    }

    public static class JoinGeometryUtils
    {
        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement)
        {
            if (firstElement.Kati() is null || secondElement.Kati() is null)
                throw new RevitHata.ArgumentException("The elements have no solid geometry to join.");
            return firstElement.Birlesik.Contains(secondElement.IdNo) || secondElement.Birlesik.Contains(firstElement.IdNo)
                || firstElement.Uclar.Any(u => u.Contains(secondElement.IdNo))
                || secondElement.Uclar.Any(u => u.Contains(firstElement.IdNo));
        }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            var e = document.GetElement(elementToMove) ?? throw new RevitHata.ArgumentException("The element does not exist in the document.");
            if (e is ElementType or View) throw new RevitHata.ArgumentException("The element cannot be moved.");
            document.Degistirildi(e);
            e.Tasi(translation);
        }
    }

    public static class WorksharingUtils
    {
        /// <summary>
        /// Ignores the document and element and always reports NotOwned with an empty owner. Revit
        /// reports the element's actual worksharing ownership.
        /// </summary>
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner)
        {
            owner = "";
            return CheckoutStatus.NotOwned;
        }
        /// <summary>
        /// Returns a fixed value for any element. Revit compares the element with the central
        /// model.
        /// </summary>
        public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId elementId) => ModelUpdatesStatus.CurrentWithCentral;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    using Autodesk.Revit.DB;
    using RevitHata = Autodesk.Revit.Exceptions;

    public class Room : SpatialElement { }

    public class Stairs : Element
    {
        internal double? Riht, Basis;
        internal int? RihtSayisi;
        internal List<long> Kollar = new();
        static T Var<T>(T? v) where T : struct => v ?? throw new RevitHata.InvalidOperationException("The stairs value is not available.");
        public double ActualRiserHeight => Var(Riht);
        public double ActualTreadDepth => Var(Basis);
        public int ActualRisersNumber => Var(RihtSayisi);
        public ICollection<ElementId> GetStairsRuns() => Kollar.Select(i => new ElementId(i)).ToList();
    }
    public class StairsRun : Element
    {
        internal double KolGenisligi;
        internal int RihtSayisi;
        public double ActualRunWidth => KolGenisligi;
        public int ActualRisersNumber => RihtSayisi;
    }
    public class Railing : Element
    {
        public bool HasHost => HostNo > 0;
        public ElementId HostId => new(HostNo);
    }
    public class RailingType : ElementType
    {
        internal double UstKupeste;
        public double TopRailHeight => UstKupeste;
    }
}
