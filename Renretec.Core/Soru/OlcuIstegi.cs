/*
 * Holds one parsed measurement question: its kind, measure, operator, limit, unit, categories,
 * floor, spelling corrections and requested totals.
 */
namespace Renretec.Core.Soru;

public sealed record OlcuIstegi(
    OlcuSoruTuru Tur,
    string? Olcu,
    string? Islec,
    double? Deger,
    string? Birim,
    IReadOnlyList<string> Kategoriler,      // cözümlenen kategoriler
    long? KatId,
    string? KatAdi,
    IReadOnlyList<string> Duzeltmeler,
    IReadOnlyList<string> Istenenler,
    string? SoruMetni)                      // Soru icin sorulacak metin
{
    /// <summary>
    /// Null corrections become an empty list, so callers can read Duzeltmeler.Count without a null
    /// check.
    /// </summary>
    public static OlcuIstegi SoruDon(string metin, IReadOnlyList<string>? duzeltmeler = null) =>
        new(OlcuSoruTuru.Soru, null, null, null, null, [], null, null, duzeltmeler ?? [], [], metin);
}
