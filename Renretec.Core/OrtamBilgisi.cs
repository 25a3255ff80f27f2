using System.Runtime.Loader;
using System.Text.Json.Nodes;

namespace Renretec.Core;

/// <summary>
/// Saglik/durum yaniti: eklentinin derlendigi Revit yili ile calisan Revit'in yili
/// karsilastirilir. Uyumsuzlukta eklenti, bagli olunan Revit'in yilina uymaz demektir.
/// </summary>
public static class OrtamBilgisi
{
    /// <param name="derlemeYili">Eklentinin derlendigi Revit yili.</param>
    /// <param name="revitYili">Calisan Revit'in yili; bos olabilir (uyumluluk bilinmez).</param>
    /// <param name="baglam">Eklentinin yuklendigi baglam; null olabilir.</param>
    public static JsonObject Olustur(string derlemeYili, string revitYili, string revitAltSurum, Version dotnet, AssemblyLoadContext baglam)
    {
        // Null means the running year is unknown, so the report shows no verdict. The years are
        // compared as exact strings, so "2024" and " 2024" count as a mismatch.
        bool? uyumlu = string.IsNullOrEmpty(revitYili) ? null
            : string.Equals(derlemeYili, revitYili, StringComparison.Ordinal);

        // Each key is always present, even when its value is null, so clients can rely on a fixed
        // shape.
        var d = new JsonObject
        {
            ["derlemeYili"] = derlemeYili,
            ["revitYili"] = revitYili,
            ["revitAltSurum"] = revitAltSurum,
            ["dotnet"] = dotnet.ToString(),
            ["yuklemeBaglami"] = baglam == null ? null
                : (baglam == AssemblyLoadContext.Default ? "Default" : baglam.Name),
            ["yilUyumlu"] = uyumlu,
        };

        // The warning is only added on a definite mismatch. An unknown year (null) adds no
        // warning.
        if (uyumlu == false)
            d["uyari"] = $"Bu eklenti Revit {derlemeYili} icin derlendi ama Revit {revitYili} icinde calisiyor. " +
                         $"Dogru dosyalar Addins\\{revitYili}\\ klasorune kurulmali.";
        return d;
    }

    /// Eklentinin ekran formu: uyumsuzluk aciklamasi — uyumluysa ya da yil bilinmiyorsa null.
    public static string? UyumsuzlukAciklamasi(string derlemeYili, string revitYili)
        => string.IsNullOrEmpty(revitYili) || string.Equals(derlemeYili, revitYili, StringComparison.Ordinal)
            ? null
            : $"Eklenti Revit {derlemeYili} icin derlendi, Revit {revitYili} icinde calisiyor (yanlis Addins klasoru).";
}
