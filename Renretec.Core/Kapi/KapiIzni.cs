/*
 * Reads the optional kapiIzin argument as a list of category pairs. A null node means the argument
 * is absent and yields null. Any other value must be an array of at most 20 items, each a two-item
 * array of strings that begin with "OST_"; anything else fails with -32602.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Kapi;

/// <summary>
/// Kapi çağrılarında söz konusu kategori çiftleri (kapiIzin:
/// [["OST_DuctCurves","OST_FabricationDuctwork"], ...]) — en çok 20 çift, her öğe iki 'OST_' kategori adı.
/// </summary>
public static class KapiIzni
{
    public static IReadOnlyCollection<(string Ana, string Alt)>? Oku(JsonNode? n)
    {
        if (n == null) return null;
        if (n is not JsonArray dizi || dizi.Count > 20)
            throw new Sunucu.AracHatasi(-32602, "kapiIzin en cok 20 ciftten olusan dizi olmali.");
        var liste = new List<(string, string)>();
        foreach (var oge in dizi)
        {
            // Example: ["OST_DuctCurves","Duct"] fails on the prefix, and a three-item array fails
            // on its count.
            if (oge is not JsonArray { Count: 2 } cift || cift.Any(t => t is not JsonValue v || !v.TryGetValue(out string? s)
                                                        || !s!.StartsWith("OST_", StringComparison.Ordinal)))
                throw new Sunucu.AracHatasi(-32602, "kapiIzin ogeleri iki 'OST_' kategori adindan olusan dizi olmali.");
            // Pairs keep their input order, and duplicates are kept.
            liste.Add((cift[0]!.GetValue<string>(), cift[1]!.GetValue<string>()));
        }
        return liste;
    }
}
