/*
 * Provides System.Text.Json helpers that follow Python rules for truthiness, equality, str/repr
 * and round, plus a canonical JSON writer whose SHA-256 prefix is used as a fingerprint. Most
 * numeric paths go through BmJson.SayiMi, which yields a PySayi carrying an integer flag, an
 * integer value and a double value. Booleans are handled separately as 1 and 0 in D, TamMi and the
 * methods built on them. Kanonik sorts object keys with the shared comparer Sira, writes numbers
 * through SayiMetni and escapes every non-ASCII char, and Ozet hashes that text, so changing any
 * of these steps changes every fingerprint. The class also holds regex fragments, case-insensitive
 * letter classes, natural sort keys for codes such as "AB12", and a stable sort.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Renretec.Core.Sorgu.BuyukModel;

namespace Renretec.Core.Duzeltme.Plan;

/// <summary>
/// Python çalışma zamanı primitifleri — özellikle kanonik JSON (json.dumps
/// kuralı) — ve JSON doküman biçim yardımcıları. Özet parmak izleri bu kanonik biçime bağlıdır.
/// </summary>
public static class DzPy
{

    /// <summary>
    /// Regex class for one word character: any Unicode letter, any Unicode number, or underscore.
    /// </summary>
    public const string PySozcuk = @"[\p{L}\p{N}_]";
    /// <summary>
    /// Whitespace class that also covers the separator controls 0x1C to 0x1F, the same set that
    /// Strip removes.
    /// </summary>
    public const string PyBosluk = @"[\s\x1c-\x1f]";

    /// <summary>
    /// Shared comparer for Sirali, canonical key order and KodKarsilastir; replacing it reorders
    /// Kanonik output and so changes every Ozet.
    /// </summary>
    public static readonly KodNoktasiKarsilastirici Sira = KodNoktasiKarsilastirici.Ornek;


    /// <summary>Python: o.get(k) — anahtar yoksa null.</summary>
    public static JsonNode? G(JsonNode? o, string k) => o is JsonObject b && b.TryGetPropertyValue(k, out var v) ? v : null;

    /// <summary>Python: k in o (nesne).</summary>
    public static bool Var(JsonNode? o, string k) => o is JsonObject b && b.ContainsKey(k);

    /// <summary>Python: dict — değilse hata.</summary>
    public static JsonObject O(JsonNode? n) => n is JsonObject o ? o : throw new InvalidOperationException("nesne bekleniyordu: " + (n?.ToJsonString() ?? "null"));

    /// <summary>Python: list — değilse hata.</summary>
    public static JsonArray A(JsonNode? n) => n is JsonArray a ? a : throw new InvalidOperationException("dizi bekleniyordu: " + (n?.ToJsonString() ?? "null"));

    /// <summary>Python: (n or []) tipik dizi okuması — dizi değilse boş dizi.</summary>
    public static JsonArray Ad(JsonNode? n) => n is JsonArray a ? a : new JsonArray();

    /// <summary>Python: str değer, değilse null.</summary>
    public static string? S(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>Python: dize olması beklenen (zorunlu) okuma — değilse hata.</summary>
    public static string Sz(JsonNode? n) => S(n) ?? throw new InvalidOperationException("dize bekleniyordu: " + (n?.ToJsonString() ?? "null"));

    /// <summary>
    /// True both for a missing node and for an explicit JSON null value; PyStr and PyRepr print
    /// both as None.
    /// </summary>
    public static bool Bos(JsonNode? n) => n is null || (n is JsonValue v && v.GetValueKind() == JsonValueKind.Null);

    /// <summary>Python truthiness — boş/sıfır/boş dizi/boş nesne/false/null → false; diğerleri true.</summary>
    public static bool T(JsonNode? n) => n switch
    {
        null => false,
        JsonObject o => o.Count > 0,
        JsonArray a => a.Count > 0,
        JsonValue v => v.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False or JsonValueKind.Null => false,
            JsonValueKind.String => v.GetValue<string>().Length > 0,
            JsonValueKind.Number => D(v) != 0,
            _ => true,
        },
        _ => true,
    };

    /// <summary>Python: a or b — yalnız a Python-false'sa b; referans ataması (derin kopya YOK).</summary>
    public static JsonNode? Or(JsonNode? a, JsonNode? b) => T(a) ? a : b;

    /// <summary>
    /// The BmJson number check runs first, and booleans are accepted only after it, as 1 and 0.
    /// Strings, arrays, objects and null throw. T relies on this for its Number branch.
    /// </summary>
    public static double D(JsonNode? n)
    {
        // bool sayı olarak (True=1)
        if (BmJson.SayiMi(n, out double pySayi)) return pySayi;
        if (n is JsonValue v)
        {
            var bk = v.GetValueKind();
            if (bk == JsonValueKind.True) return 1;
            if (bk == JsonValueKind.False) return 0;
        }
        throw new InvalidOperationException("sayi bekleniyordu: " + (n?.ToJsonString() ?? "null"));
    }




    /// <summary>
    /// Only the success flag of the BmJson check is returned; booleans give false here, even though
    /// D accepts them.
    /// </summary>
    public static bool SayiMi(JsonNode? n) => BmJson.SayiMi(n, out double _);

    /// <summary>
    /// Succeeds for integral numbers and for booleans. A non-integral number such as 2.5 returns
    /// false with l left at 0. Topla uses this result to choose between integer and double
    /// addition.
    /// </summary>
    public static bool TamMi(JsonNode? n, out long l)
    {
        l = 0;
        if (BmJson.SayiMi(n, out PySayi s))
        {
            if (s.Tam) { l = s.TamDeger; return true; }
            return false;
        }
        if (n is JsonValue v)
        {
            var bk = v.GetValueKind();
            if (bk == JsonValueKind.True) { l = 1; return true; }
            if (bk == JsonValueKind.False) { l = 0; return true; }
        }
        return false;
    }

    /// <summary>
    /// Only a literal JSON true gives true; unlike T, a non-empty string or a nonzero number gives
    /// false.
    /// </summary>
    public static bool Bool(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.True;

    /// <summary>
    /// Or and the other readers hand back shared references, so copy a node with this before
    /// changing it or attaching it under another parent.
    /// </summary>
    public static JsonNode? K(JsonNode? n) => n?.DeepClone();

    public static JsonValue N(double d) => JsonValue.Create(d)!;

    public static JsonValue I(long l) => JsonValue.Create(l)!;

    public static JsonValue Str(string s) => JsonValue.Create(s)!;


    /// <summary>
    /// A null string yields a missing node rather than a JSON null value.
    /// </summary>
    public static JsonValue? StrN(string? s) => s is null ? null : JsonValue.Create(s)!;

    public static JsonArray Dizi(IEnumerable<JsonNode?> l) => [.. l];

    public static JsonArray Dizi(IEnumerable<string> l) => [.. l.Select(x => (JsonNode?)JsonValue.Create(x))];

    public static JsonArray Dizi(IEnumerable<double> l) => [.. l.Select(x => (JsonNode?)JsonValue.Create(x))];

    public static JsonArray Dizi(params JsonNode?[] l) => new(l);

    /// <summary>
    /// Every element must be a number or a boolean, because each one goes through D; a non-array
    /// input throws from A.
    /// </summary>
    public static double[] Vek(JsonNode? n) => [.. A(n).Select(D)];

    /// <summary>
    /// Keeps the integer flag: 3 becomes the long -3 and 2.5 becomes the double -2.5. Booleans fail
    /// the number check and go through D, so true becomes -1.0 as a double.
    /// </summary>
    public static JsonNode? Eksi(JsonNode? n)
    {
        // tam/ondalık korunur
        if (!BmJson.SayiMi(n, out PySayi s)) return N(-D(n));
        return s.Tam ? I(-s.TamDeger) : N(-s.Deger);
    }

    public static JsonNode? Topla(JsonNode? a, JsonNode? b)
    {
        // When both sides are integral, including booleans, the sum is a long, so 2 + true gives
        // 3. Otherwise it is a double, so 2 + 0.5 gives 2.5.
        if (TamMi(a, out var x) && TamMi(b, out var y)) return I(x + y);
        return N(D(a) + D(b));
    }


    /// <summary>Python ==: sayılar karışık tam/ondalık == değer karşılaştırması; diğerleri yapısal.</summary>
    public static bool Esit(JsonNode? a, JsonNode? b)
        => BmJson.PyEsit(a, b);

    /// <summary>x in l — Python karışık tam sayı/ondalık == ile.</summary>
    public static bool Icinde(JsonNode? x, JsonArray l)
        => l.Any(y => Esit(x, y));

    /// <summary>x in l — yalnız dize elemanlar eşitlenir.</summary>
    public static bool Icinde(string? x, JsonNode l)
        => x is not null && l is JsonArray a && a.Any(y => S(y) == x);

    /// <summary>
    /// Whitespace-only strings are not treated as empty here.
    /// </summary>
    public static bool BosVeyaBosDize(JsonNode? v)
        => Bos(v) || S(v) == "";




    /// <summary>Python sıra anahtarı metni.</summary>
    public static string Anahtar(JsonNode? n) => BmJson.PyAnahtar(n);

    /// <summary>Kod noktası sırasına göre küçükten büyüğe sıra.</summary>
    public static List<string> Sirali(IEnumerable<string> l)
        => l.OrderBy(x => x, Sira).ToList();

    /// <summary>Python str(v): tam sayı olduğu gibi, ondalık repr,
    /// dize→ham içerik, bool/None→True/False/None.</summary>
    public static string PyStr(JsonNode? n)
    {
        // Checks run in order: None, then numbers, then strings and booleans; arrays and objects
        // fall through to PyRepr.
        if (Bos(n)) return "None";
        if (BmJson.SayiMi(n, out PySayi s))
            return s.Tam ? s.TamDeger.ToString(CultureInfo.InvariantCulture) : BmJson.PyRepr(s.Deger);
        if (n is JsonValue v)
        {
            var bk = v.GetValueKind();
            if (bk == JsonValueKind.String) return v.GetValue<string>();
            if (bk == JsonValueKind.True) return "True";
            if (bk == JsonValueKind.False) return "False";
        }
        return PyRepr(n);
    }

    /// <summary>Python repr(): dize tırnaklı, dizi/nesne özyinelemeli.</summary>
    public static string PyRepr(JsonNode? n)
    {
        if (Bos(n)) return "None";
        if (n is JsonArray a) return "[" + string.Join(", ", a.Select(PyRepr)) + "]";
        // Object entries keep insertion order here, unlike Kanonik, which sorts keys.
        if (n is JsonObject o) return "{" + string.Join(", ", o.Select(kv => DizeRepr(kv.Key) + ": " + PyRepr(kv.Value))) + "}";
        if (S(n) is { } t) return DizeRepr(t);
        return PyStr(n);
    }

    private static string DizeRepr(string s)
    {
        // Double quotes are used only when the text contains a single quote and no double quote,
        // e.g. it's becomes "it's"; otherwise single quotes are used.
        string q = s.Contains('\'') && !s.Contains('"') ? "\"" : "'";
        var sb = new StringBuilder(q);
        foreach (char ch in s)
        {
            if (ch == '\\') sb.Append("\\\\");
            else if (ch.ToString() == q) sb.Append('\\').Append(ch); // yalnız seçilen tırnak kaçar
            else if (ch == '\n') sb.Append("\\n");
            else if (ch == '\r') sb.Append("\\r");
            else if (ch == '\t') sb.Append("\\t");
            else if (ch < 0x20 || ch == 0x7f) sb.Append("\\x").Append(((int)ch).ToString("x2", CultureInfo.InvariantCulture));
            else sb.Append(ch);
        }
        return sb.Append(q).ToString();
    }

    /// <summary>Python float repr: en kısa gidiş-dönüş dizesi.</summary>
    public static string FloatRepr(double d) => BmJson.PyRepr(d);

    /// <summary>Python round(v, basamak).</summary>
    public static double Yuvarla(double v, int basamak) => BmJson.Yuvarla(v, basamak).Deger;

    /// <summary>
    /// One-decimal rounding, used by TrSayi.
    /// </summary>
    public static double Y1(double v) => Yuvarla(v, 1);

    /// <summary>Python round(x, n): çift değerin tam ikili açılımı üzerinden half-even yuvarlama.</summary>
    public static double PyRound(double x, int n)
    {
        // NaN, both infinities and both zeros are returned unchanged.
        if (double.IsNaN(x) || double.IsInfinity(x) || x == 0.0) return x;
        long bits = BitConverter.DoubleToInt64Bits(x);
        bool neg = bits < 0;
        // Splits the IEEE 754 bits so that the magnitude equals M·2^E exactly. Subnormals, whose
        // exponent field is 0, use field 1 without the hidden bit. 1075 is the 1023 bias plus the
        // 52 fraction bits.
        int E = (int)((bits >> 52) & 0x7FF);
        long M = bits & 0xFFFFFFFFFFFFFL;
        if (E == 0) E = 1; else M |= 1L << 52;
        E -= 1075;
        BigInteger num, den;
        // Builds x·10^n as the exact fraction num/den. n must not be negative, because
        // BigInteger.Pow rejects negative exponents.
        if (E >= 0) { num = (BigInteger)M << E; den = BigInteger.One; }
        else { num = M; den = BigInteger.One << -E; }
        num *= BigInteger.Pow(10, n);
        var q = BigInteger.DivRem(num, den, out var rem);
        var r2 = rem * 2;
        // Half-even rounding: q goes up when the remainder is above one half, or exactly one half
        // with q odd. For 2.5 with n=0, num/den is 5/2, so q=2 and rem=1; r2 equals den and q is
        // even, so the result stays 2.
        if (r2 > den || (r2 == den && !q.IsEven)) q += 1;
        // Parses q·10^-n from decimal text so the nearest double is chosen; the sign comes from
        // neg because q is a magnitude.
        var r = double.Parse(((neg ? "-" : "") + q.ToString(CultureInfo.InvariantCulture)) + "E-" + n.ToString(CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture);
        // Keeps the sign when a negative value rounds to zero, e.g. -0.001 with n=2 gives -0.0.
        return r == 0.0 && neg ? -0.0 : r;
    }

    /// <summary>
    /// Formats a number with a decimal comma after rounding to one decimal, e.g. 3.14 becomes 3.1
    /// and is written "3,1".
    /// </summary>
    public static string TrSayi(double v)
    {
        v = Y1(v);
        // Whole values are printed through BigInteger, so large magnitudes come out with all their
        // digits rather than in exponent form.
        if (v == Math.Truncate(v)) return new BigInteger(v).ToString(CultureInfo.InvariantCulture);
        // ondalık ayırıcı virgül
        return BmJson.PyRepr(v).Replace(".", ",");
    }

    public static string TrSayi(JsonNode? v) => TrSayi(D(v));

    /// <summary>Kanonik JSON'a özgü sayı metni: tam sayı olduğu gibi, ondalık 6 basamağa yuvarlanıp sondaki sıfırları atılmış.</summary>
    public static string SayiMetni(PySayi s)
    {
        if (s.Tam) return s.TamDeger.ToString(CultureInfo.InvariantCulture);
        // A non-integer goes through its round-trip text, is parsed as a decimal, and is rounded
        // to 6 places with halves away from zero; 0.1234565 gives 0.123457. Values beyond
        // decimal's range make decimal.Parse throw OverflowException.
        decimal d = Math.Round(decimal.Parse(s.Deger.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture), 6, MidpointRounding.AwayFromZero);
        string y = d.ToString(CultureInfo.InvariantCulture);
        // Trailing zeros and a bare point are trimmed: 2.500000 becomes "2.5", and 0.0000001
        // rounds to 0.000000 and ends as "0".
        if (y.Contains('.')) y = y.TrimEnd('0').TrimEnd('.');
        // A "-0" or empty result is normalized to "0".
        return y is "-0" or "" ? "0" : y;
    }

    public static string Kanonik(JsonNode? n)
    {
        var sb = new StringBuilder();
        Yaz(sb, n);
        return sb.ToString();
    }

    /// <summary>
    /// Writes compact JSON with no whitespace between tokens.
    /// </summary>
    private static void Yaz(StringBuilder sb, JsonNode? n)
    {
        switch (n)
        {
            case null:
                sb.Append("null");
                break;
            case JsonObject o:
                sb.Append('{');
                bool ilk = true;
                // Keys are written in Sira order; JsonObject keys are unique, so no two keys tie.
                foreach (var k in o.Select(kv => kv.Key).OrderBy(x => x, Sira))
                {
                    if (!ilk) sb.Append(',');
                    ilk = false;
                    Dize(sb, k);
                    sb.Append(':');
                    Yaz(sb, o[k]);
                }
                sb.Append('}');
                break;
            case JsonArray a:
                sb.Append('[');
                for (int i = 0; i < a.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Yaz(sb, a[i]);
                }
                sb.Append(']');
                break;
            case JsonValue v:
                // Numbers are written as JSON strings, so 1, 1.0 and "1" all produce "1" in quotes
                // and share a fingerprint.
                if (BmJson.SayiMi(v, out PySayi s)) { Dize(sb, SayiMetni(s)); break; }
                switch (v.GetValueKind())
                {
                    case JsonValueKind.String: Dize(sb, v.GetValue<string>()); break;
                    case JsonValueKind.True: sb.Append("true"); break;
                    case JsonValueKind.False: sb.Append("false"); break;
                    case JsonValueKind.Null: sb.Append("null"); break;
                    // Any other value kind stops canonicalization with an exception.
                    default: throw new InvalidOperationException("kanonik: bilinmeyen deger");
                }
                break;
        }
    }

    private static void Dize(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (ch < 0x20 || ch > 0x7e) sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(ch);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>
    /// Lowercase hex SHA-256 over the UTF-8 bytes of the text.
    /// </summary>
    public static string Sha256Hex(string metin)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(metin))).ToLowerInvariant();

    /// <summary>Python Ozet: 16 haneli hex.</summary>
    public static string Ozet(JsonNode? n) => Sha256Hex(Kanonik(n))[..16];

    /// <summary>Harf uyumlu kalıp — Türkçe i/ı/s/k ile Latin ı ve ſ varyantlarını tek tabanda toplar.</summary>
    public static string PyHarf(char c)
    {
        // Lowercases with invariant rules first, so I, İ, i and ı all map to the same four-letter
        // class.
        char k = char.ToLowerInvariant(c);
        return k switch
        {
            'i' or 'ı' => "[iIİı]",
            's' => "[sSſ]",
            'k' => "[kKK]", // Kelvin işareti (K, U+212A) de kapsanır
            _ => char.ToUpperInvariant(k) != k
                ? "[" + k + char.ToUpperInvariant(k) + "]"
                : Regex.Escape(c.ToString()),
        };
    }

    /// <summary>Python str.strip() + strip('\x1c\x1d\x1e\x1f').</summary>
    public static string Strip(string s)
        => s.Trim().Trim('\x1c', '\x1d', '\x1e', '\x1f').Trim();

    /// <summary>Python str.upper(): ß→SS dahil.</summary>
    public static string Upper(string s) => s.ToUpperInvariant().Replace("ß", "SS");

    /// <summary>
    /// \d here matches any Unicode decimal digit, because ECMAScript mode is not set; that is why
    /// digits are converted with char.GetNumericValue below.
    /// </summary>
    private static readonly Regex KodRe = new(@"^([A-Z]+)(\d+)$", RegexOptions.CultureInvariant);

    /// <summary>Belirteç kodu için doğal sıra anahtarı: harf öneki ve sayısal son ek.</summary>
    public static (string P, long S) KodAnahtar(string kod)
    {
        // long sınırını aşan sayısal son ekte kodun tamamı anahtar olur
        var m = KodRe.Match(kod ?? "");
        if (m.Success)
        {
            long v = 0; bool tasti = false;
            foreach (char c in m.Groups[2].Value)
            {
                int d = (int)char.GetNumericValue(c);
                // Stops before v*10+d would pass long.MaxValue, so a digit run longer than
                // 9223372036854775807 falls back to the whole-code key.
                if (v > (long.MaxValue - d) / 10) { tasti = true; break; }
                v = v * 10 + d;
            }
            if (!tasti) return (m.Groups[1].Value, v);
        }
        // When the pattern does not match, the number overflows or the input is null, the prefix
        // is the whole code (empty for null) and the number is 0, so such codes sort by text
        // alone.
        return (kod ?? "", 0);
    }

    public static int KodKarsilastir(string a, string b)
    {
        var (pa, sa) = KodAnahtar(a);
        var (pb, sb) = KodAnahtar(b);
        // Prefixes are compared with Sira and then the numbers as integers: A9 comes before A10
        // because 9 < 10, and A10 comes before AB1 because prefix A sorts before AB.
        int c = Sira.Compare(pa, pb);
        return c != 0 ? c : sa.CompareTo(sb);
    }

    /// <summary>
    /// Python list.sort birebir: kararlı (orijinal indeks son ölçüt — List.Sort C#'ta kararsız).
    /// k(p)==0 (eşdeğer) → orijinal sıra korunur.
    /// </summary>
    public static List<T> KararliSirala<T>(IEnumerable<T> l, Comparison<T> k)
    {
        // Pairs each item with its input index, which breaks ties so equal items keep their input
        // order even though List.Sort is not stable.
        var d = l.Select((x, i) => (x, i)).ToList();
        d.Sort((a, b) => { int c = k(a.x, b.x); return c != 0 ? c : a.i.CompareTo(b.i); });
        return d.Select(x => x.x).ToList();
    }
}
