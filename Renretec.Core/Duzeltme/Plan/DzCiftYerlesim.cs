using System.Text.Json.Nodes;

namespace Renretec.Core.Duzeltme.Plan;

/// <summary>Üst üste yerleşmiş (kopya) alt elemanların üst elemanı.</summary>
public static class DzCiftYerlesim
{
    /// <summary>
    /// Korkuluk alt elemanının (dikme, küpeşte) bağlı olduğu üst korkuluğun uid'i: iliski.host,
    /// modelde varsa; okunamazsa null.
    /// </summary>
    public static JsonNode? UstDikmeUid(DzModel M, string uid)
        => DzPy.S(DzPy.G(M.El(uid)["iliski"], "host")) is { } h && M.Has(h) ? DzPy.Str(h) : null;
}
