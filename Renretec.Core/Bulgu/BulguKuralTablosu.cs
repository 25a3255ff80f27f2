using System.Globalization;
using System.Text.RegularExpressions;

namespace Renretec.Core.Bulgu;

/// <summary>
/// DOGRULANMIS_KURALLAR.md kural tablosu: "## " bölüm başlıkları altındaki yedi sütunlu satırlar
/// (id | madde | revit | parametre | kosul | onKosul | seviye). Bölümün "Kaynak: " satırı url,
/// tablonun "Sürüm: " satırı sürümdür.
/// </summary>
public sealed class BulguKuralTablosu
{
    /// <summary>Bir kuralın satırı; kosul sayısal değilse işlem, değer ve birim null.</summary>
    public sealed record Satir(string Bolum, string Madde, string Kosul, string Seviye,
        string? Url, string? Islem, double? Deger, string? Birim);

    private const string SurumOnEki = "Sürüm: ";
    private const string KaynakOnEki = "Kaynak: ";

    // The same condition form as DuzeltmePlani.KosulRe: operator, number (dot or comma), unit.
    private static readonly Regex KosulRe = new(@"^(>=|<=|>|<|=)[\s\x1c-\x1f]*([0-9]+(?:[.,][0-9]+)?)[\s\x1c-\x1f]*(\S+)?", RegexOptions.CultureInvariant);

    private BulguKuralTablosu(string? surum, Dictionary<string, Satir> kurallar)
    {
        Surum = surum;
        Kurallar = kurallar;
    }

    public string? Surum { get; }

    public IReadOnlyDictionary<string, Satir> Kurallar { get; }

    public Satir? Al(string id) => Kurallar.TryGetValue(id, out var s) ? s : null;

    /// <summary>
    /// Rows are read as RuhsatOnKontrol.TabloTam reads them: only "| " lines under a "## " heading,
    /// header and separator rows skipped, fewer than seven cells ignored, a repeated id overwrites.
    /// </summary>
    public static BulguKuralTablosu Oku(string kuralTablosuMd)
    {
        var kurallar = new Dictionary<string, Satir>(StringComparer.Ordinal);
        string? surum = null, bolum = null, url = null;
        foreach (var satir in kuralTablosuMd.Split('\n'))
        {
            var s = satir.TrimEnd('\r');
            if (s.StartsWith("## ", StringComparison.Ordinal)) { bolum = s[3..].Trim(); url = null; continue; }
            if (s.StartsWith(SurumOnEki, StringComparison.Ordinal)) { surum ??= s[SurumOnEki.Length..].Trim(); continue; }
            if (bolum is not null && s.StartsWith(KaynakOnEki, StringComparison.Ordinal)) { url = s[KaynakOnEki.Length..].Trim(); continue; }
            if (bolum is null || !s.StartsWith("| ", StringComparison.Ordinal)
                || s.StartsWith("| id", StringComparison.Ordinal)
                || s.StartsWith("|---", StringComparison.Ordinal)) continue;
            var f = s.Split('|');
            var h = f.Skip(1).Take(f.Length - 2).Select(x => x.Trim()).ToArray();
            if (h.Length < 7) continue;
            var m = KosulRe.Match(h[4]);
            kurallar[h[0]] = new Satir(bolum, h[1], h[4], h[6], url,
                m.Success ? m.Groups[1].Value : null,
                m.Success ? double.Parse(m.Groups[2].Value.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture) : null,
                m.Success && m.Groups[3].Success ? m.Groups[3].Value : null);
        }
        return new BulguKuralTablosu(surum, kurallar);
    }
}
