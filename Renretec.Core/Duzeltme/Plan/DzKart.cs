using System.Text.Json.Nodes;

namespace Renretec.Core.Duzeltme.Plan;

/// <summary>Eleman karnesi: elemanın kayıtlı seviyesine göre fiziksel yeri.</summary>
public static class DzKart
{
    /// <summary>
    /// Eleman fiziksel olarak bağlı olduğu seviyenin bir üstündeki zeminde mi: alt kotu (kutu, yoksa
    /// konum) bir sonraki seviyenin kotuna ulaşıyor. Seviyesi ya da kotu okunamazsa false.
    /// </summary>
    public static bool UstZeminFiziksel(DzModel M, string uid)
    {
        var e = M.El(uid);
        var kotlar = M.Dizi("seviyeler").ToDictionary(s => DzPy.Anahtar(s!["uid"]), s => DzPy.D(s!["kot"]));
        if (!kotlar.TryGetValue(DzPy.Anahtar(e["seviye"]), out var kendi)) return false;
        var ust = kotlar.Values.Where(k => k > kendi).DefaultIfEmpty(double.NaN).Min();
        JsonNode? z = DzPy.T(DzPy.G(e, "kutu")) ? e["kutu"]![2] : DzPy.T(DzPy.G(e, "konum")) ? e["konum"]![2] : null;
        return !double.IsNaN(ust) && z is not null && DzPy.D(z) >= ust - 1e-9;
    }
}
