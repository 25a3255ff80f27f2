/*
 * Holds the combined outcome of checking a change set: violations, unchecked items and counts,
 * where passing means the violation list is empty. Json turns that outcome into a JsonObject,
 * trimming each violation's element list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Renretec.Core.Kapi;

/// <summary>Bir değişiklik kümesi için KAPI denetçisinin birleşik hükmü.</summary>
public sealed record KapiSonucu(
    IReadOnlyList<KapiIhlali> Ihlaller,
    IReadOnlyList<string> Denetlenmeyen,
    int DegisenSayisi,
    int YeniSayisi = -1)
{
    /// <summary>Hiç ihlal yoksa denetçi GEÇTİ.</summary>
    public bool Gecti => Ihlaller.Count == 0;

    /// <summary>Hükmü JSON nesnesi olarak döndürür.</summary>
    public JsonObject Json()
    {
        var ihlaller = new JsonArray();
        foreach (var i in Ihlaller)
        {
            // Only the first 50 elements are written, while elemanSayisi keeps the full count, so
            // a violation with 120 elements yields 50 entries and 120.
            ihlaller.Add(new JsonObject
            {
                ["kural"] = i.Kural,
                ["aciklama"] = i.Aciklama,
                ["elemanlar"] = new JsonArray(i.Elemanlar.Take(50).Select(e => JsonValue.Create(e)).ToArray()),
                ["elemanSayisi"] = i.Elemanlar.Count
            });
        }
        // yeniSayisi is written as given, so it shows -1 when the caller left the default.
        return new JsonObject
        {
            ["gecti"] = Gecti,
            ["surum"] = "KAPI-v2 (RC LIC 05)",
            ["degisenSayisi"] = DegisenSayisi,
            ["yeniSayisi"] = YeniSayisi,
            ["ihlaller"] = ihlaller,
            ["denetlenmeyen"] = new JsonArray(Denetlenmeyen.Select(d => JsonValue.Create(d)).ToArray())
        };
    }
}
