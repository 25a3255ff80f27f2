// Tesisat.cs — stand-in for the Autodesk Revit API, written for this project (not Autodesk code): MEP curves,
// systems and connectors as stored in the model file (connections are the file's "connectedTo" pairs, both ways).
using System.Collections;

namespace Autodesk.Revit.DB
{
    using RevitHata = Autodesk.Revit.Exceptions;

    /// <summary>A connector as the model file gives it; positions follow the owner's moves.</summary>
    internal sealed class BaglantiTanimi
    {
        public int No;
        public XYZ Konum = XYZ.Zero;
        public ConnectorType Tur = ConnectorType.End;
        public Domain Alan = Domain.DomainUndefined;
        public long SistemNo = -1;
        public List<(long Eleman, int Baglanti)> Bagli = new();
    }

    internal static class Baglantilar
    {
        internal static List<BaglantiTanimi> Al(Element e) => e switch
        {
            MEPCurve m => m.Baglantilar,
            FamilyInstance f => f.Baglantilar,
            _ => new(),
        };
    }

    public class MEPCurve : Element
    {
        internal double? Cap, En, Boy;
        internal long SistemNo = -1, ReferansSeviye = -1;
        internal List<BaglantiTanimi> Baglantilar = new();
        static double Var(double? v, string ad) => v ?? throw new RevitHata.InvalidOperationException($"The curve has no {ad} (wrong profile).");
        public double Diameter => Var(Cap, "diameter");
        public double Width => Var(En, "width");
        public double Height => Var(Boy, "height");
        public ConnectorManager ConnectorManager => new(this);
        public Level? ReferenceLevel => Doc.GetElement(new ElementId(ReferansSeviye > 0 ? ReferansSeviye : D.SeviyeId)) as Level;
        public MEPSystem? MEPSystem => Doc.GetElement(new ElementId(SistemNo)) as MEPSystem;

        /// <summary>A straight curve as a box along it, its section the diameter (or width × height) square.</summary>
        internal override Solid? Kati()
        {
            if (KatiYok || Location is not LocationCurve { Curve: Line l }) return null;
            double en = Cap ?? En ?? 0, boy = Cap ?? Boy ?? 0;
            if (en <= 0 || boy <= 0) return base.Kati();
            var u = l.Direction;
            var y = XYZ.BasisZ.CrossProduct(u) is { Uzunluk: > 1e-9 } yy ? yy.Normalize() : XYZ.BasisY;
            var z = u.CrossProduct(y).Normalize();
            return new Solid(new Transform(l.Origin - y * (en / 2) - z * (boy / 2), u, y, z), new XYZ(l.Length, en, boy), this);
        }
    }

    public class MEPModel
    {
        internal readonly FamilyInstance Sahip;
        internal MEPModel(FamilyInstance sahip) => Sahip = sahip;
        public ConnectorManager ConnectorManager => new(Sahip);
    }
    public class MechanicalFitting : MEPModel { internal MechanicalFitting(FamilyInstance sahip) : base(sahip) { } }
    public class MEPSystem : Element { }

    public class ConnectorManager
    {
        readonly Element _sahip;
        internal ConnectorManager(Element sahip) => _sahip = sahip;
        public ConnectorSet Connectors => new(Baglantilar.Al(_sahip).Select(t => new Connector(_sahip, t)));
    }

    public class ConnectorSet : IEnumerable
    {
        readonly List<Connector> _l;
        internal ConnectorSet(IEnumerable<Connector> l) => _l = l.ToList();
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }

    public class Connector
    {
        readonly Element _sahip;
        readonly BaglantiTanimi _t;
        internal Connector(Element sahip, BaglantiTanimi t) { _sahip = sahip; _t = t; }
        public int Id => _t.No;
        public XYZ Origin => _t.Konum + _sahip.D.Kayma;
        public ConnectorType ConnectorType => _t.Tur;
        public Element Owner => _sahip;
        public Domain Domain => _t.Alan;
        public MEPSystem? MEPSystem => _sahip.Doc.GetElement(new ElementId(_t.SistemNo > 0 ? _t.SistemNo : (_sahip as MEPCurve)?.SistemNo ?? -1)) as MEPSystem;
        /// <summary>The connectors this one is joined to (their Owner is the neighbour element).</summary>
        public ConnectorSet AllRefs => new(_t.Bagli
            .Select(b => (E: _sahip.Doc.GetElement(new ElementId(b.Eleman)), b.Baglanti))
            .Where(b => b.E != null)
            .SelectMany(b => Baglantilar.Al(b.E!).Where(t => t.No == b.Baglanti).Select(t => new Connector(b.E!, t))));
        public bool IsConnected => AllRefs.Cast<Connector>().Any();
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class CableTray : Autodesk.Revit.DB.MEPCurve { }
}

namespace Autodesk.Revit.DB.Mechanical
{
    /// <summary>Renretec.Revit imports this namespace without naming a type from it; a duct is a plain MEP curve here.</summary>
    public class Duct : Autodesk.Revit.DB.MEPCurve { }
}
