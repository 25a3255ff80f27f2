/*
 * Converts arbitrary objects, including Revit elements, ids and points, into System.Text.Json
 * nodes. Donustur starts a node counter and calls the recursive Cevir, which dispatches on runtime
 * type: primitives become values, dictionaries and sequences recurse, and other objects are
 * reflected property by property. The one counter, passed by ref, caps the whole tree.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;

namespace Renretec.Revit.Araclar;

public static class JsonDonusturucu
{
    private const int EnCokDugum = 20000;

    public static JsonNode? Donustur(object o)
    {
        int sayac = 0;
        return Cevir(o, 0, ref sayac);
    }

    private static JsonNode? Cevir(object o, int derinlik, ref int sayac)
    {
        // Counting happens before the null and depth checks, so every visited value, null
        // included, uses a slot; past the limit every call returns the marker.
        if (++sayac > EnCokDugum)
            return JsonValue.Create("...(kesildi: 20.000 dugum)");
        if (o == null) return null;
        // The root is depth 0, so values nested nine levels down become the marker.
        if (derinlik > 8) return JsonValue.Create("...(kesildi: derinlik)");
        // Cloned so a node that may already have a parent can be attached here.
        if (o is JsonNode n) return n.DeepClone();

        switch (o)
        {
            case string s: return JsonValue.Create(s);
            case bool b: return JsonValue.Create(b);
            case int or long or short or byte or uint or ulong or ushort or sbyte:
                return JsonValue.Create(Convert.ToInt64(o, CultureInfo.InvariantCulture));
            case double d:
                // "NaN"/"Infinity" JsonNumber olarak yazilamaz; metin olarak ver.
                if (!double.IsFinite(d))
                    return JsonValue.Create(d.ToString(CultureInfo.InvariantCulture));
                return JsonValue.Create(d);
            case float f:
                {
                    return JsonValue.Create((double)f);
                }
            case decimal m: return JsonValue.Create(m);
            case Enum e: return JsonValue.Create(e.ToString());
            case ElementId e: return JsonValue.Create(e.Value);
            // Internal units are converted to millimetres and rounded to three decimals, e.g. X =
            // 1 foot gives 304.8.
            case XYZ p:
                return new JsonArray(
                    Math.Round(UnitUtils.ConvertFromInternalUnits(p.X, UnitTypeId.Millimeters), 3),
                    Math.Round(UnitUtils.ConvertFromInternalUnits(p.Y, UnitTypeId.Millimeters), 3),
                    Math.Round(UnitUtils.ConvertFromInternalUnits(p.Z, UnitTypeId.Millimeters), 3));
            case Element e:
                return new JsonObject
                {
                    ["id"] = e.Id.Value,
                    ["ad"] = e.Name,
                    ["kategori"] = e.Category?.Name
                };
            // Must precede the IEnumerable case because dictionaries also enumerate; a null key
            // becomes "" and keys equal as strings overwrite each other.
            case System.Collections.IDictionary dict:
                var obj = new JsonObject();
                foreach (System.Collections.DictionaryEntry entry in dict)
                {
                    obj[Convert.ToString(entry.Key, CultureInfo.InvariantCulture) ?? ""] =
                        Cevir(entry.Value, derinlik + 1, ref sayac);
                    if (sayac > EnCokDugum) break;
                }
                return obj;
            // Strings were matched earlier, so they are never split into characters.
            case System.Collections.IEnumerable en:
                var dizi = new JsonArray();
                foreach (var x in en)
                {
                    dizi.Add(Cevir(x, derinlik + 1, ref sayac));
                    // Stops early but keeps the items already added.
                    if (sayac > EnCokDugum) break;
                }
                return dizi;
        }

        var tip = o.GetType();
        if (tip.Namespace?.StartsWith("Autodesk.", StringComparison.Ordinal) == true)
            return JsonValue.Create(o.ToString());
        var nesne = new JsonObject();
        foreach (var pi in tip.GetProperties(System.Reflection.BindingFlags.Public |
                                             System.Reflection.BindingFlags.Instance))
        {
            // Indexers need arguments, so they are skipped.
            if (pi.GetIndexParameters().Length != 0) continue;
            object? deger;
            try { deger = pi.GetValue(o); }
            catch (Exception) { deger = "(okunamadi)"; }
            nesne[pi.Name] = Cevir(deger, derinlik + 1, ref sayac);
        }
        return nesne;
    }
}
