using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renretec.Core.Yonetmelik.Denetimler;

/// <summary>
/// TS runtime'inin JS çalışma zamanı çekirdeği. TS runtime bu semantiği JS'ten doğal olarak alıyordu; C#'ta
/// karşılığı yoksa elle kurulur — yoksa 'altyol >= yüzMm' yüzMm undefined iken false, needsAttention'a bağlı
/// balkon skorunu kestiriyordu. Form kuralı: çift yedeği olan alanlarda yedek fonksiyonu çağrılır (?? yalnız
/// null/undefined içindir; NaN'da yedek devreye girmez).
/// </summary>
internal static class JsDeger
{
    public const RegexOptions E = RegexOptions.CultureInvariant | RegexOptions.ECMAScript;

    /// <summary>TS'teki güvenli sayısal okuma (JSON semasından gelen Number(...) olasılığı).</summary>
    public static double? Sayi(DenetimKurali.Olcu o, string k) =>
        o.A.TryGetValue(k, out var v) && v is double d && double.IsFinite(d) ? d : null;

    /// <summary>
    /// JS'e özgü String(v): undefined/null → "undefined"; gerçek boolean 'true'/'false', yer tutucu checkbox
    /// '1'/'0'; tam sayılar ondalıksız ('6') — Dictionary kararları anahtara bu biçimle bakar.
    /// </summary>
    public static string Dize(DenetimKurali.Olcu o, string k) => o.Metin(k) ?? "undefined";

    /// <summary>JS tam eşitlik; undefined ya da tip uyuşmazlığı false.</summary>
    public static bool Esit(DenetimKurali.Olcu o, string k, string s)
    {
        // A stored number never equals a string, even "6" against 6, which matches JS strict
        // equality.
        return o.A.TryGetValue(k, out var v) && v is string d && d == s;
    }

    public static bool Esit(DenetimKurali.Olcu o, string k, double n)
    {
        // NaN never equals itself here, as in JS.
        return o.A.TryGetValue(k, out var v) && v is double d && d == n;
    }

    /// <summary>
    /// JS `A || F` — tanımsız/boş metin/0 düşer; SAYI DEĞERİ Number→String ile METNE çevrilir ('6').
    /// </summary>
    public static string DizeYa(DenetimKurali.Olcu o, string k, string yedek) =>
        !o.A.TryGetValue(k, out var v) ? yedek
        : v is string d ? (d.Length > 0 ? d : yedek)
        : (double)v == 0 ? yedek
        : DenetimKurali.JsSayi((double)v);

    /// <summary>
    /// JS Number(string): boş 0; değilse katı dönüşüm ('12abc' NaN, 'Infinity' ∞).
    /// </summary>
    public static double Sayiya(DenetimKurali.Olcu o, string k)
    {
        // A missing key yields NaN, unlike an empty string, which yields 0.
        if (!o.A.TryGetValue(k, out var ham)) return double.NaN;
        // Stored numbers pass through unchanged, including NaN and infinities.
        if (ham is double gercek) return gercek;
        var b = Kirp((string)ham);
        if (b.Length == 0) return 0;
        // The strict parser handles every ordinary number. The lines below only decide between
        // infinity and NaN.
        if (DenetimKurali.JsSayiyaCevir(b) is double d) return d;
        // The sign is read before it is stripped, so "-Infinity" gives negative infinity.
        var i = (b[0] == '-') ? -1 : 1;
        var r = b[0] is '+' or '-' ? b[1..] : b;
        // A plain decimal that still failed to parse is treated as too large, so it becomes signed
        // infinity. Any other text, such as "12abc", becomes NaN.
        return (r == "Infinity" || Ondalik.IsMatch(r)) ? i * double.PositiveInfinity : double.NaN;
    }

    /// <summary>JsonNode → metin; yalın string düğüm kendi değerini, diğerleri JSON metnini verir.</summary>
    public static string? Dize(JsonNode? n) =>
        n is null ? null
        : n is JsonValue v && v.TryGetValue<string>(out var s) ? s
        : n.ToJsonString();

    /// <summary>
    /// Returns null when either the rule id or its limit is not found.
    /// </summary>
    public static double? KuralDegeri(string? id) =>
        DenetimKurali.Kural(id) is { } k && DenetimKurali.Sinir(k) is { } s ? s.Deger : null;

    /// <summary>
    /// Only a JSON string value can match. A numeric value with the same text does not match.
    /// </summary>
    public static bool BinaEsit(JsonObject bina, string alan, string s) =>
        bina[alan] is JsonValue v && v.TryGetValue<string>(out var d) && d == s;

    private static readonly Regex Ondalik = new(
        @"^(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?$", RegexOptions.CultureInvariant | RegexOptions.ECMAScript);

    public static double SayiOku(string s)
    {
        return double.Parse(s, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>JS `\s` — WhiteSpace + LineTerminator.</summary>
    private static bool Bosluk(char c) =>
        c is '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or '\u00a0' or '\u1680' or '\u2028' or '\u2029'
            or '\u202f' or '\u205f' or '\u3000' or '\ufeff' || (c >= '\u2000' && c <= '\u200a');

    /// <summary>JS trim(); karakter bazlı.</summary>
    public static string Kirp(string s)
    {
        // Only the two ends are trimmed, so inner whitespace stays. A string that is all
        // whitespace becomes empty.
        int a = 0, b = s.Length;
        while (a < b && Bosluk(s[a])) a++;
        while (b > a && Bosluk(s[b - 1])) b--;
        return s[a..b];
    }

    /// <summary>
    /// TS'teki katla(): Türkçe harfleri ASCII karşılığına, büyük harfleri küçüğe çevirir; harf/rakam dışı
    /// dizileri tek boşluğa indirir — yalnız ASCII kalır.
    /// </summary>
    public static string Katla(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        bool bosluk = false;
        foreach (var orijinal in s)
        {
            char c = orijinal switch
            {
                'İ' or 'I' or 'ı' or 'Î' or 'î' => 'i',
                'Ş' or 'ş' => 's', 'Ğ' or 'ğ' => 'g', 'Ü' or 'ü' or 'Û' or 'û' => 'u',
                'Ö' or 'ö' => 'o', 'Ç' or 'ç' => 'c', 'Â' or 'â' => 'a', '\u212A' => 'k',
                >= 'A' and <= 'Z' => (char)(orijinal + 32),
                _ => orijinal,
            };
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
            {
                // A space is written only before the next kept character, so separators at the
                // start and end vanish. For example, " Kat-Yüksekliği! " becomes "kat yuksekligi".
                if (bosluk && sb.Length > 0) sb.Append(' ');
                bosluk = false;
                sb.Append(c);
            }
            else
            {
                // A run of several separators still produces a single space.
                bosluk = true;
            }
        }
        return sb.ToString();
    }

}
