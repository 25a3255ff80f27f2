using System.Globalization;
using System.Text.RegularExpressions;

namespace Renretec.Core.Sorgu;

/// <summary>Tip etiketlerinden sayı okur ("0.10-0.12" gibi);
/// başlangıçtaki sayı, ardından binlik/ondalık ayracı ("1.000", "0,10").</summary>
public static class SayiMetni
{
  public static double? Oku(string m)
  {
    if (string.IsNullOrWhiteSpace(m))
      return null;
    var bp = Regex.Match(m, @"^\s*([0-9][0-9.,]*)");
    if (!bp.Success)
      return null;
    // Trailing separators are trimmed, so "12." and "12," both read as 12.
    var s = bp.Groups[1].Value.TrimEnd('.', ',');
    var nokta = s.LastIndexOf('.');
    var virgul = s.LastIndexOf(',');
    // When both separators appear, the last one is the decimal mark: "1.234,5" reads as 1234.5 and
    // "1,234.5" as 1234.5.
    if (nokta >= 0 && virgul >= 0) // ikisi de varsa son olan ondalıktır
      s = virgul > nokta ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
    else if (virgul >= 0)
      // tek virgül ve 3 hane sonraysa binlik ("1,000"), değilse ondalık ("0,10")
      s = s.Count(c => c == ',') == 1 && s.Length - virgul - 1 != 3
        ? s.Replace(',', '.')
        : s.Replace(",", "");
    else if (s.Count(c => c == '.') > 1 || (nokta >= 0 && s.Length - nokta - 1 == 3))
      // birden çok nokta ya da tek nokta ve 3 hane: binlik ("1.000")
      s = s.Replace(".", "");
    // Parsing uses the invariant culture, so the result does not depend on the machine's locale.
    return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
  }
}
