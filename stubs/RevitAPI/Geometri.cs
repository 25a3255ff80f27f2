// Geometri.cs — stand-in for the Autodesk Revit API, written for this project (not Autodesk code): vectors,
// curves, boxes, transforms and simple box solids, in Revit's internal unit (feet).
using System.Collections;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Vectors, frames, lines, three-point arcs and box solids in feet. A Solid builds its six
    /// planar faces and twelve edges from eight corners computed through its frame. Each face
    /// carries a Reference to the owning element when one is given, and those references supply the
    /// point and normal that dimensions measure to. GeometryElement merges the world boxes of its
    /// solids and instances into one bounding box.
    /// </summary>
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ BasisX { get; } = new(1, 0, 0);
        public static XYZ BasisZ { get; } = new(0, 0, 1);
        internal static XYZ BasisY { get; } = new(0, 1, 0);
        internal static XYZ Zero { get; } = new(0, 0, 0);
        internal double Uzunluk => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { var u = Uzunluk; return u < 1e-12 ? Zero : this / u; }
        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
        public XYZ CrossProduct(XYZ source) => new(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        public double DistanceTo(XYZ source) => (this - source).Uzunluk;
        public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double v) => new(a.X * v, a.Y * v, a.Z * v);
        public static XYZ operator /(XYZ a, double v) => new(a.X / v, a.Y / v, a.Z / v);
        internal static XYZ EnKucuk(XYZ a, XYZ b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
        internal static XYZ EnBuyuk(XYZ a, XYZ b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
    }

    public class UV
    {
        internal UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class BoundingBoxXYZ
    {
        internal BoundingBoxXYZ(XYZ min, XYZ max, Transform? transform = null)
        { Min = min; Max = max; Transform = transform ?? Transform.Identity; }
        public XYZ Min { get; }
        public XYZ Max { get; }
        public Transform Transform { get; }
        internal BoundingBoxXYZ Tasi(XYZ v) => new(Min + v, Max + v, Transform);
        internal bool HacimliMi => Max.X - Min.X > 1e-9 && Max.Y - Min.Y > 1e-9 && Max.Z - Min.Z > 1e-9;
    }

    public class BoundingBoxUV
    {
        internal BoundingBoxUV(UV min, UV max) { Min = min; Max = max; }
        public UV Min { get; }
        public UV Max { get; }
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; }
        public XYZ MaximumPoint { get; }
    }

    public class Transform
    {
        internal Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ) { Origin = origin; BasisX = basisX; BasisY = basisY; BasisZ = basisZ; }
        internal static Transform Identity { get; } = new(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        internal XYZ Origin { get; }
        public XYZ BasisX { get; }
        public XYZ BasisY { get; }
        internal XYZ BasisZ { get; }
        public XYZ OfPoint(XYZ point) => Origin + BasisX * point.X + BasisY * point.Y + BasisZ * point.Z;
        /// <summary>Model point to this frame's coordinates (orthonormal bases).</summary>
        internal XYZ Yerel(XYZ p) { var d = p - Origin; return new XYZ(d.DotProduct(BasisX), d.DotProduct(BasisY), d.DotProduct(BasisZ)); }
    }

    public class GeometryObject { }

    public abstract class Curve : GeometryObject
    {
        public abstract double Length { get; }
        public abstract XYZ GetEndPoint(int index);
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract IList<XYZ> Tessellate();
        internal abstract Curve Tasi(XYZ v);
    }

    public class Line : Curve
    {
        readonly XYZ _p0, _p1;
        internal Line(XYZ p0, XYZ p1) { _p0 = p0; _p1 = p1; }
        /// <summary>Revit refuses lines shorter than its short-curve tolerance (about 0.8 mm).</summary>
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) =>
            endpoint1.DistanceTo(endpoint2) < 0.00256
                ? throw new Autodesk.Revit.Exceptions.ArgumentException("Curve length is too small for Revit's tolerance.")
                : new Line(endpoint1, endpoint2);
        public XYZ Direction => (_p1 - _p0).Normalize();
        public XYZ Origin => _p0;
        public override double Length => _p0.DistanceTo(_p1);
        public override XYZ GetEndPoint(int index) => index switch
        {
            0 => _p0, 1 => _p1,
            _ => throw new Autodesk.Revit.Exceptions.ArgumentException("index must be 0 or 1"),
        };
        public override XYZ Evaluate(double parameter, bool normalized) =>
            normalized ? _p0 + (_p1 - _p0) * parameter : _p0 + Direction * parameter;
        public override IList<XYZ> Tessellate() => new List<XYZ> { _p0, _p1 };
        internal override Curve Tasi(XYZ v) => new Line(_p0 + v, _p1 + v);
    }

    /// <summary>A circular arc through three points (start, a point on it, end).</summary>
    public class Arc : Curve
    {
        readonly XYZ _bas, _orta, _son, _x, _y;
        readonly double _aci;
        internal Arc(XYZ bas, XYZ orta, XYZ son)
        {
            _bas = bas; _orta = orta; _son = son;
            XYZ a = orta - bas, b = son - bas, n = a.CrossProduct(b);
            if (n.Uzunluk < 1e-12) throw new Autodesk.Revit.Exceptions.ArgumentException("arc points are collinear");
            // Circumcentre of the triangle (bas, orta, son).
            Center = bas + (n.CrossProduct(a) * b.DotProduct(b) + b.CrossProduct(n) * a.DotProduct(a)) / (2 * n.DotProduct(n));
            Radius = bas.DistanceTo(Center);
            _x = (bas - Center).Normalize();
            _y = n.Normalize().CrossProduct(_x);
            _aci = Aci(son);
        }
        double Aci(XYZ p) { var d = p - Center; var t = Math.Atan2(d.DotProduct(_y), d.DotProduct(_x)); return t < 0 ? t + 2 * Math.PI : t; }
        public XYZ Center { get; }
        public double Radius { get; }
        public override double Length => Radius * _aci;
        public override XYZ GetEndPoint(int index) => index switch
        {
            0 => _bas, 1 => _son,
            _ => throw new Autodesk.Revit.Exceptions.ArgumentException("index must be 0 or 1"),
        };
        public override XYZ Evaluate(double parameter, bool normalized)
        {
            var t = normalized ? parameter * _aci : parameter;
            return Center + _x * (Radius * Math.Cos(t)) + _y * (Radius * Math.Sin(t));
        }
        public override IList<XYZ> Tessellate()
        {
            // Tessellation here always uses fixed 5-degree steps with at least two segments, so a
            // 90° arc gives ceil((π/2)/(π/36)) = 18 segments and 19 points. Revit picks the point
            // count from its own tolerance instead.
            int n = Math.Max(2, (int)Math.Ceiling(_aci / (Math.PI / 36)));
            return Enumerable.Range(0, n + 1).Select(i => i == n ? _son : Evaluate((double)i / n, true)).ToList();
        }
        internal override Curve Tasi(XYZ v) => new Arc(_bas + v, _orta + v, _son + v);
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> _ogeler;
        internal GeometryElement(IEnumerable<GeometryObject> ogeler) => _ogeler = ogeler.ToList();
        public BoundingBoxXYZ? GetBoundingBox()
        {
            var kutular = _ogeler.Select(o => o switch
            {
                Solid s => s.DunyaKutusu(),
                GeometryInstance g => g.GetInstanceGeometry().GetBoundingBox(),
                _ => null,
            }).Where(k => k != null).ToList();
            return kutular.Count == 0 ? null
                : new BoundingBoxXYZ(kutular.Select(k => k!.Min).Aggregate(XYZ.EnKucuk), kutular.Select(k => k!.Max).Aggregate(XYZ.EnBuyuk));
        }
        public IEnumerator<GeometryObject> GetEnumerator() => _ogeler.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A family instance's geometry: the symbol's solid placed by the instance transform.</summary>
    public class GeometryInstance : GeometryObject
    {
        readonly Solid _model, _sembol;
        internal GeometryInstance(Solid model, Solid sembol) { _model = model; _sembol = sembol; }
        public GeometryElement GetInstanceGeometry() => new(new[] { _model });
        public GeometryElement GetSymbolGeometry() => new(new[] { _sembol });
    }

    /// <summary>A box solid: a frame (origin at the box's min corner, orthonormal axes) and the extents along the axes.</summary>
    public class Solid : GeometryObject
    {
        readonly Transform _cerceve;
        readonly XYZ _boy;
        readonly Element? _sahip;
        internal Solid(Transform cerceve, XYZ boy, Element? sahip)
        {
            _cerceve = cerceve; _boy = boy; _sahip = sahip;
            var k = Koseler();
            XYZ K(int i, int j, int l) => k[i + 2 * j + 4 * l];
            var yuzler = new List<Face>();
            // Six faces: -X, +X, -Y, +Y, -Z, +Z in the frame.
            yuzler.Add(Yuz(-cerceve.BasisX, K(0, 0, 0), K(0, 1, 0), K(0, 1, 1), K(0, 0, 1)));
            yuzler.Add(Yuz(cerceve.BasisX, K(1, 0, 0), K(1, 1, 0), K(1, 1, 1), K(1, 0, 1)));
            yuzler.Add(Yuz(-cerceve.BasisY, K(0, 0, 0), K(1, 0, 0), K(1, 0, 1), K(0, 0, 1)));
            yuzler.Add(Yuz(cerceve.BasisY, K(0, 1, 0), K(1, 1, 0), K(1, 1, 1), K(0, 1, 1)));
            yuzler.Add(Yuz(-cerceve.BasisZ, K(0, 0, 0), K(1, 0, 0), K(1, 1, 0), K(0, 1, 0)));
            yuzler.Add(Yuz(cerceve.BasisZ, K(0, 0, 1), K(1, 0, 1), K(1, 1, 1), K(0, 1, 1)));
            Faces = new FaceArray(yuzler);
            var kenarlar = new List<Edge>();
            for (int j = 0; j < 2; j++) for (int l = 0; l < 2; l++) kenarlar.Add(new Edge(K(0, j, l), K(1, j, l)));
            for (int i = 0; i < 2; i++) for (int l = 0; l < 2; l++) kenarlar.Add(new Edge(K(i, 0, l), K(i, 1, l)));
            for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++) kenarlar.Add(new Edge(K(i, j, 0), K(i, j, 1)));
            Edges = new EdgeArray(kenarlar);
        }
        PlanarFace Yuz(XYZ normal, XYZ a, XYZ b, XYZ c, XYZ d) => new(normal, a, new[] { a, b, c, d }, _sahip);
        /// <summary>Corner i + 2j + 4l = origin + i·X·boy.X + j·Y·boy.Y + l·Z·boy.Z.</summary>
        internal XYZ[] Koseler()
        {
            var k = new XYZ[8];
            for (int l = 0; l < 2; l++) for (int j = 0; j < 2; j++) for (int i = 0; i < 2; i++)
                k[i + 2 * j + 4 * l] = _cerceve.OfPoint(new XYZ(i * _boy.X, j * _boy.Y, l * _boy.Z));
            return k;
        }
        internal BoundingBoxXYZ DunyaKutusu() { var k = Koseler(); return new(k.Aggregate(XYZ.EnKucuk), k.Aggregate(XYZ.EnBuyuk)); }
        public double Volume => _boy.X * _boy.Y * _boy.Z;
        public FaceArray Faces { get; }
        public EdgeArray Edges { get; }
        /// <summary>The box in the solid's own frame; Transform maps it to the model.</summary>
        public BoundingBoxXYZ GetBoundingBox() => new(XYZ.Zero, _boy, _cerceve);
    }

    public abstract class Face : GeometryObject
    {
        public abstract double Area { get; }
        public abstract Reference? Reference { get; }
        public abstract EdgeArrayArray EdgeLoops { get; }
    }

    public class PlanarFace : Face
    {
        readonly XYZ[] _koseler;
        internal PlanarFace(XYZ normal, XYZ origin, XYZ[] koseler, Element? sahip)
        {
            FaceNormal = normal; Origin = origin; _koseler = koseler;
            Reference = sahip is null ? null : new Reference(sahip, this);
        }
        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public override Reference? Reference { get; }
        public override double Area
        {
            get
            {
                var t = XYZ.Zero;
                for (int i = 1; i + 1 < _koseler.Length; i++) t += (_koseler[i] - _koseler[0]).CrossProduct(_koseler[i + 1] - _koseler[0]);
                return t.Uzunluk / 2;
            }
        }
        public override EdgeArrayArray EdgeLoops =>
            new(new[] { new EdgeArray(_koseler.Select((k, i) => new Edge(k, _koseler[(i + 1) % _koseler.Length]))) });
    }

    /// <summary>Exists for type tests only; the stand-in's solids are boxes and have no cylindrical faces.</summary>
    public class CylindricalFace : Face
    {
        internal CylindricalFace() { }
        /// <summary>
        /// Axis is always BasisZ and Area is always 0 in this stub, whereas Revit returns the
        /// cylinder's actual axis direction and surface area.
        /// </summary>
        public XYZ Axis => XYZ.BasisZ;
        public override double Area => 0;
        public override Reference? Reference => null;
        public override EdgeArrayArray EdgeLoops => new(Array.Empty<EdgeArray>());
    }

    public class Edge : GeometryObject
    {
        readonly XYZ _a, _b;
        internal Edge(XYZ a, XYZ b) { _a = a; _b = b; }
        public double ApproximateLength => _a.DistanceTo(_b);
        public Curve AsCurve() => new Line(_a, _b);
        public IList<XYZ> Tessellate() => new List<XYZ> { _a, _b };
    }

    public class FaceArray : IEnumerable
    {
        readonly List<Face> _l;
        internal FaceArray(IEnumerable<Face> l) => _l = l.ToList();
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }
    public class EdgeArray : IEnumerable
    {
        readonly List<Edge> _l;
        internal EdgeArray(IEnumerable<Edge> l) => _l = l.ToList();
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }
    public class EdgeArrayArray : IEnumerable
    {
        readonly List<EdgeArray> _l;
        internal EdgeArrayArray(IEnumerable<EdgeArray> l) => _l = l.ToList();
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }

    /// <summary>
    /// A reference to an element, or to one of its planar faces / reference planes. The stand-in keeps the
    /// plane (a point and a normal) a dimension measures to.
    /// </summary>
    public class Reference
    {
        public Reference(Element element) { Eleman = element; }
        internal Reference(Element element, PlanarFace yuz) { Eleman = element; Yuz = yuz; Nokta = yuz.Origin; Normal = yuz.FaceNormal; }
        internal Reference(Element element, XYZ nokta, XYZ normal) { Eleman = element; Nokta = nokta; Normal = normal; }
        internal Element Eleman { get; }
        internal PlanarFace? Yuz { get; }
        internal XYZ? Nokta { get; }
        internal XYZ? Normal { get; }
        public ElementId ElementId => Eleman.Id;
    }

    public class ReferenceArray : IEnumerable
    {
        internal readonly List<Reference> Liste = new();
        public ReferenceArray() { }
        public void Append(Reference reference) => Liste.Add(reference);
        public IEnumerator GetEnumerator() => Liste.GetEnumerator();
    }
}
