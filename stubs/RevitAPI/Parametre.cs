// Parametre.cs — stand-in for the Autodesk Revit API, written for this project (not Autodesk code): parameters
// stored per element (by BuiltInParameter and / or display name) in internal units; Set goes through the
// running transaction and is undone by rollback.
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>One stored parameter value (part of an element's snapshot state).</summary>
    internal sealed class ParamDeger
    {
        public BuiltInParameter? Bip;
        public string? Ad;
        public StorageType Tur;
        public object? Deger;          // string, double, int or long (ElementId value); null = no value
        public bool SaltOkunur;
        public string? Gosterim;
        public ForgeTypeId? VeriTuru;
        public ParamDeger Kopya() => (ParamDeger)MemberwiseClone();

        /// <summary>Display names Revit also finds built-in parameters by (LookupParameter).</summary>
        internal static string? YerlesikAd(BuiltInParameter b) => b switch
        {
            BuiltInParameter.ALL_MODEL_MARK => "Mark",
            BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS => "Comments",
            BuiltInParameter.WINDOW_WIDTH or BuiltInParameter.DOOR_WIDTH or BuiltInParameter.FAMILY_WIDTH_PARAM => "Width",
            BuiltInParameter.DOOR_HEIGHT => "Height",
            _ => null,
        };
    }

    public class Parameter
    {
        readonly Element _e;
        readonly string _anahtar;
        internal Parameter(Element e, string anahtar) { _e = e; _anahtar = anahtar; }
        ParamDeger P => _e.D.Parametreler[_anahtar];

        public StorageType StorageType => P.Tur;
        public bool HasValue => P.Deger != null;
        public bool IsReadOnly => P.SaltOkunur;
        public Definition Definition => new(P);
        public string? AsString() => P.Tur == StorageType.String ? P.Deger as string : null;
        public double AsDouble() => P.Tur == StorageType.Double && P.Deger is double d ? d : 0;
        public int AsInteger() => P.Tur == StorageType.Integer && P.Deger is int i ? i : 0;
        public ElementId AsElementId() => P.Tur == StorageType.ElementId && P.Deger is long l ? new ElementId(l) : ElementId.InvalidElementId;

        /// <summary>The value as Revit would display it: lengths in mm, areas in m², ids as the element's name.</summary>
        public string? AsValueString()
        {
            var p = P;
            if (p.Gosterim != null) return p.Gosterim;
            return p.Deger switch
            {
                null => null,
                string s => s,
                int i => i.ToString(CultureInfo.InvariantCulture),
                long id => _e.Doc.GetElement(new ElementId(id))?.Name ?? (id < 0 ? "None" : ""),
                double d when p.VeriTuru == SpecTypeId.Area => Math.Round(d * 0.09290304, 2).ToString(CultureInfo.InvariantCulture) + " m²",
                double d when p.VeriTuru == SpecTypeId.Length => Math.Round(d * UnitUtils.FeetMm, 1).ToString(CultureInfo.InvariantCulture),
                double d => d.ToString(CultureInfo.InvariantCulture),
                _ => p.Deger.ToString(),
            };
        }

        public bool Set(string value) => Yaz(StorageType.String, value);
        public bool Set(double value) => Yaz(StorageType.Double, value);
        public bool Set(ElementId value) => Yaz(StorageType.ElementId, value?.Value ?? -1L);

        /// <summary>A read-only parameter or a value of the wrong storage type is refused (false).</summary>
        bool Yaz(StorageType tur, object deger)
        {
            var p = P;
            if (p.SaltOkunur || p.Tur != tur) return false;
            _e.Doc.Degistirildi(_e);
            // The state may have been copied by a snapshot since P was read: write into the current one.
            P.Deger = deger;
            if (p.Bip is { } b && tur == StorageType.ElementId && Element.SeviyeParametresi(b)) _e.D.SeviyeId = (long)deger;
            if (p.Bip == BuiltInParameter.ALL_MODEL_MARK && deger is string m && m.Length > 0) _e.MarkCakismasi(m);
            return true;
        }
    }

    /// <summary>The definition of a parameter; only its data type is used.</summary>
    public class Definition
    {
        readonly ParamDeger _p;
        internal Definition(ParamDeger p) => _p = p;
        public ForgeTypeId GetDataType() => _p.VeriTuru ?? _p.Tur switch
        {
            StorageType.String => SpecTypeId.Text,
            StorageType.Double => SpecTypeId.Length,
            _ => SpecTypeId.Number,
        };
    }
}
