/*
 * Gives JSON nodes the behaviour of a Python subset: truthiness, equality, membership, iteration,
 * int/float parsing, str and %d formatting, one-decimal rounding and floor division. Number
 * handling goes through BmJson and PySayi. Wrong types raise InvalidCastException, bad numeric
 * text raises FormatException, and non-finite values raise OverflowException, mirroring Python's
 * TypeError, ValueError and OverflowError. Case mapping walks strings rune by rune, using a
 * special uppercase table and a final-sigma context check. Python regex escapes and '.' are
 * rewritten into .NET patterns that also match surrogate pairs, and Ara caches each compiled Regex
 * under its original pattern.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Renretec.Core.Sorgu.BuyukModel;

namespace Renretec.Core.Pafta;

/// <summary>
/// Pafta-Py (Python alt kumesi) icin paylasilan calisma zamani yardimcilari:
/// JSON degerleri uzerinde Python anlami (dogruluk, esitlik, in, str, %d,
/// int/float cozumleme, taban bolme), Unicode buyuk/kucuk harf donusumu ve
/// Python duzenli ifadelerinin .NET'e cevrilmesi.
/// </summary>
public static class PaftaPy
{
    /// <summary>
    /// Like Python d[k]: a missing key throws KeyNotFoundException carrying the key, and a
    /// non-object throws InvalidCastException from Nesne.
    /// </summary>
    public static JsonNode Al(JsonNode? o, string k) =>
        Nesne(o).TryGetPropertyValue(k, out var v) ? v! : throw new KeyNotFoundException(k);

    /// <summary>
    /// Like dict.get(k, default): the default is returned only when the key is absent, not when it
    /// is present with any value.
    /// </summary>
    public static JsonNode Ya(JsonNode? o, string k, JsonNode varsayilan) =>
        Nesne(o).TryGetPropertyValue(k, out var v) ? v! : varsayilan;

    public static JsonObject Nesne(JsonNode? n) =>
        n as JsonObject ?? throw new InvalidCastException("JSON nesnesi bekleniyordu");

    public static JsonArray Dizi(JsonNode? n) =>
        n as JsonArray ?? throw new InvalidCastException("JSON dizisi bekleniyordu");

    /// <summary>
    /// Only a JSON string kind passes, so numbers and booleans are never converted to text here.
    /// </summary>
    public static string Metin(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>() : throw new InvalidCastException("metin bekleniyordu");

    /// <summary>
    /// On a non-string, s is set to "" and false is returned, so callers must check the result
    /// before using s.
    /// </summary>
    public static bool MetinMi(JsonNode? n, out string s)
    {
        s = n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>() : "";
        return n is JsonValue v2 && v2.GetValueKind() == System.Text.Json.JsonValueKind.String;
    }

    /// <summary>
    /// BmJson.SayiMi is tried first. JSON true and false then become integers 1 and 0, as Python
    /// bools act as ints. Null, strings and containers throw.
    /// </summary>
    public static PySayi PSayi(JsonNode? n)
    {
        if (BmJson.SayiMi(n, out PySayi s))
        {
            return s;
        }

        if (n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True)
        {
            return PySayi.Int(1);
        }

        if (n is JsonValue v2 && v2.GetValueKind() == System.Text.Json.JsonValueKind.False)
        {
            return PySayi.Int(0);
        }

        throw new InvalidCastException("sayi bekleniyordu");
    }

    public static double Sayi(JsonNode? n) => PSayi(n).Deger;

    /// <summary>
    /// Python truthiness: empty containers and strings are false, and a number is false only when
    /// it equals zero. NaN compares unequal to 0, so it counts as true. Value kinds not listed fall
    /// to true.
    /// </summary>
    public static bool Dogru(JsonNode? n) => n switch
    {
        null => false,
        JsonObject o => o.Count > 0,
        JsonArray a => a.Count > 0,
        JsonValue v => v.GetValueKind() switch {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False or System.Text.Json.JsonValueKind.Null => false,
            System.Text.Json.JsonValueKind.String => v.GetValue<string>().Length > 0,
            System.Text.Json.JsonValueKind.Number => Sayi(v) != 0,
            _ => true,
        },
        _ => true,
    };

    public static bool Esit(JsonNode? a, JsonNode? b) => BmJson.PyEsit(a, b);
    /// <summary>
    /// True only when a is a JSON string with exactly the same ordinal text, so the number 1 never
    /// equals "1".
    /// </summary>
    public static bool Esit(JsonNode? a, string b) => MetinMi(a, out var s) && s == b;
    public static string Anahtar(JsonNode? n) => BmJson.PyAnahtar(n);
    /// <summary>
    /// Deep copy lets a caller change the result without touching the source tree; null stays null.
    /// </summary>
    public static JsonNode? K(JsonNode? n) => n?.DeepClone();
    public static JsonNode M(string s) => JsonValue.Create(s)!;

    /// <summary>
    /// Each branch materialises a list, so the caller may change the source array or object while
    /// looping without breaking enumeration.
    /// </summary>
    public static IEnumerable<JsonNode> Gez(JsonNode? n)
    {
        if (n is JsonArray a)
        {
            return a.ToList();
        }

        if (n is JsonObject oo)
        {
            // Iterating an object yields its keys as string nodes, as iterating a Python dict
            // does.
            return oo.Select(kv => (JsonNode)JsonValue.Create(kv.Key)!).ToList();
        }

        if (MetinMi(n, out var s))
        {
            // Strings are split per rune, so a surrogate pair becomes one element, like one Python
            // character.
            return s.EnumerateRunes().Select(r => (JsonNode)JsonValue.Create(r.ToString())!).ToList();
        }

        throw new InvalidCastException("gezilebilir deger bekleniyordu");
    }

    public static bool Icinde(JsonNode? x, JsonNode? kap)
    {
        if (kap is JsonArray l)
        {
            // List membership uses Python equality from BmJson.PyEsit for each element.
            return l.Any(e => Esit(x, e));
        }

        if (kap is JsonObject o)
        {
            // Object membership tests keys only. A non-string x gives false rather than an error.
            return MetinMi(x, out var a) && o.ContainsKey(a);
        }

        if (MetinMi(kap, out var s))
        {
            // Substring test with ordinal comparison. A non-string needle throws, as Python's 'in
            // <str>' raises TypeError.
            return MetinMi(x, out var a2)
                ? s.Contains(a2, StringComparison.Ordinal)
                : throw new InvalidCastException("'in <str>' metin ister");
        }

        throw new InvalidCastException("kapsayici bekleniyordu");
    }

    /// <summary>
    /// Only a string x can match; any other node gives false.
    /// </summary>
    public static bool Icinde(JsonNode? x, IEnumerable<string> l) =>
        MetinMi(x, out var a) && l.Contains(a, StringComparer.Ordinal);

    /// <summary>
    /// Keeps the first argument unless the second is strictly smaller, as Python's min(a, b) does.
    /// With NaN the result therefore depends on argument order.
    /// </summary>
    public static double Min(double a, double b) => b < a ? b : a;
    public static double Max(double a, double b) => b > a ? b : a;
    public static JsonArray JDizi(IEnumerable<JsonNode?> l) => new(l.ToArray());
    public static JsonArray JMetinler(IEnumerable<string> l) => new(l.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray());

    /// <summary>
    /// Rounds half away from zero to one decimal place on the magnitude, then restores the sign.
    /// The 1e-9 nudge lets a product that lands just under .5 through binary error still round up.
    /// Example: -2.25 gives 22.5+0.5 = 23, then 2.3, then -2.3.
    /// </summary>
    public static PySayi R1(double x)
    {
        double m = Math.Floor(Math.Abs(x) * 10 + 0.5 + 1e-9);
        // Infinity or NaN input makes m non-finite, and this is reported as OverflowException
        // rather than returned.
        if (double.IsNaN(m) || double.IsInfinity(m))
        {
            throw new OverflowException("r1: sonlu olmayan deger");
        }

        m /= 10;

        m = x >= 0 ? m : -m;
        // A whole result that fits in a long comes back as an integer, so 1.04 rounds to 1.0 and
        // returns Int(1). Other results come back as floats.
        return Math.Floor(m) == m && Math.Abs(m) < 9.2e18 ? PySayi.Int((long)m) : PySayi.Float(m);
    }

    public static JsonNode R1J(double x) => BmJson.Dugum(R1(x));

    /// <summary>Python //: iki tam sayida tam taban bolme, aksi halde CPython
    /// float floordiv kurali.</summary>
    public static PySayi TabanBol(PySayi a, PySayi b)
    {
        // Checked before the integer path, so a zero float divisor also gets Python's
        // integer-division message.
        if (b.Deger == 0)
        {
            throw new DivideByZeroException("integer division or modulo by zero");
        }

        if (a.Tam && b.Tam)
        {
            return PySayi.Int(BmJson.TabanBol(a.TamDeger, b.TamDeger));
        }

        // Python floordiv: float'ta r = fmod(a,b) [isaretini operand a verir]; q
        // = (a-r)/b; r != 0 ve isaret ayrisikligi → r+=b, q-=1; sonra q'da
        // floor + (q-floor>.5 ise +1) yardim; q==0 ise sifirin isareti a/b'den alinir.
        double x = a.Deger, y = b.Deger;
        // C# % takes the dividend's sign. Example: 7.0 // -2.0 gives r = 1 and q = (7-1)/-2 = -3.
        // The signs of r and y differ, so r becomes -1 and q becomes -4, matching Python.
        double r = x % y;
        double q = (x - r) / y;
        if (r != 0 && (y < 0) != (r < 0))
        {
            r += y;
            q -= 1;
        }

        // q != 0: floor + (q - floor > 0.5 ? 1 : 0); q == 0: isaretli sifir.
        double qv = q != 0
            ? Math.Floor(q) + ((q - Math.Floor(q)) > 0.5 ? 1 : 0)
            : Math.CopySign(0, x / y);
        // Results from the float path always stay floats, even when they are whole.
        return PySayi.Float(qv);
    }

    /// <summary>
    /// Python int(): strings are parsed by TamCoz, integers pass through, and floats are truncated
    /// toward zero. A float outside the long range throws OverflowException from the checked cast.
    /// </summary>
    public static long Tam(JsonNode? n)
    {
        if (MetinMi(n, out var s))
        {
            return TamCoz(s);
        }

        var sayi = PSayi(n);
        if (sayi.Tam)
        {
            return sayi.TamDeger;
        }

        return double.IsNaN(sayi.Deger) || double.IsInfinity(sayi.Deger)
            ? throw new OverflowException("int(): sonlu olmayan")
            : checked((long)Math.Truncate(sayi.Deger));
    }

    /// <summary>Python int(str, 10) cozumlemesi: boslukla kirp, istege bagli
    /// +/-, rakamlar arasi TEK alt cizgi (onden/sondan/ardisik →
    /// FormatException = ValueError eslemesi).</summary>
    public static long TamCoz(string s)
    {
        // Python whitespace is trimmed from both ends using BoslukMu, not char.IsWhiteSpace.
        var z = Kirp(s);
        int p = 0;
        bool negatif = false;
        if (p < z.Length && (z[p] == '+' || z[p] == '-'))
        {
            negatif = z[p] == '-';
            p++;
        }

        System.Numerics.BigInteger deger = 0;
        bool rakamVar = false, sonAlt = false;
        while (p < z.Length)
        {
            if (z[p] == '_')
            {
                // An underscore must follow a digit and cannot follow another underscore. So "_1"
                // and "1__0" fail here, and "1_" fails after the loop.
                if (!rakamVar || sonAlt)
                {
                    throw new FormatException("invalid literal for int(): " + s);
                }

                sonAlt = true;
                p++;
            }
            else
            {
                var r = Rune.GetRuneAt(z, p);
                // Any Unicode decimal digit is accepted, and its digit value is used.
                int rk = OndalikRakam(r);
                if (rk < 0)
                {
                    throw new FormatException("invalid literal for int(): " + s);
                }

                // Digits accumulate in a BigInteger, so long input cannot wrap around. The final
                // explicit conversion to long throws OverflowException if the value is out of
                // range.
                deger = deger * 10 + rk;
                rakamVar = true;
                sonAlt = false;
                p += r.Utf16SequenceLength;
            }
        }

        // This rejects an empty string, a lone sign, and a trailing underscore. Example: " -1_000
        // " parses to -1000.
        if (!rakamVar || sonAlt)
        {
            throw new FormatException("invalid literal for int(): " + s);
        }

        return (long)(negatif ? -deger : deger);
    }

    public static double OndalikCoz(string s)
    {
        var z = Kirp(s);
        string l = z.ToLowerInvariant();
        // Infinity and NaN spellings are matched case-insensitively with an optional sign. The
        // sign is applied to infinity, but a signed "nan" still returns NaN.
        var inf = (l.StartsWith('+') || l.StartsWith('-')) ? l[1..] : l;
        double isaret = l.StartsWith('-') ? -1 : 1;
        bool inf1;
        if (inf != "inf" && inf != "infinity")
        {
            inf1 = false;
        }
        else
        {
            inf1 = true;
        }

        if (inf1)
        {
            return isaret * double.PositiveInfinity;
        }

        if (inf == "nan")
        {
            return double.NaN;
        }

        // Gecerli kume: ondalik rakamlar (ASCII'ye cevrilir), isaret, '.', e/E ve
        // rakamlar arasi tek alt cizgi; bicim sonra duzenli ifadeyle denetlenir.
        var o = new StringBuilder();
        int p = 0;
        while (p < z.Length)
        {
            var r = Rune.GetRuneAt(z, p);
            int rk = OndalikRakam(r);
            if (r.Value == '_')
            {
                // An underscore is valid only when the last character appended was a digit and the
                // next rune is a decimal digit. The underscore itself is dropped from the output.
                bool onde = p > 0 && char.IsAsciiDigit(o.Length > 0 ? o[^1] : 'x');
                bool arada = p + 1 < z.Length && OndalikRakam(Rune.GetRuneAt(z, p + 1)) >= 0;
                if (!onde || !arada)
                {
                    throw new FormatException("could not convert string to float: " + s);
                }
            }
            else if (rk >= 0)
            {
                // Digits from any script are written as ASCII, so double.Parse only ever sees
                // ASCII text.
                o.Append((char)('0' + rk));
            }
            else if (r.Value is '+' or '-' or '.' or 'e' or 'E')
            {
                o.Append((char)r.Value);
            }
            else
            {
                throw new FormatException("could not convert string to float: " + s);
            }

            p += r.Utf16SequenceLength;
        }

        string t = o.ToString();
        // Requires an optional sign, then digits with an optional point or a point followed by
        // digits, then an optional exponent. Example: "1_5.2e3" becomes "15.2e3", which passes and
        // parses to 15200. A lone "." fails.
        const string gecerli = @"\A[+-]?(?:[0-9]+\.?[0-9]*|\.[0-9]+)(?:[eE][+-]?[0-9]+)?\z";
        if (!Regex.IsMatch(t, gecerli, RegexOptions.CultureInvariant))
        {
            throw new FormatException("could not convert string to float: " + s);
        }

        return double.Parse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
            NumberStyles.AllowExponent, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns 0 to 9 for a rune in the decimal-digit category and -1 for anything else. Callers
    /// use the -1 result as the rejection signal.
    /// </summary>
    public static int OndalikRakam(Rune r) => Rune.GetUnicodeCategory(r) == UnicodeCategory.DecimalDigitNumber
        ? (int)Rune.GetNumericValue(r) : -1;

    /// <summary>Ondalik rakam dizisinin taban-10 degeri.</summary>
    public static BigInteger RakamDegeri(string rakamlar)
    {
        // Each rune is expected to be a decimal digit, since its OndalikRakam value is added
        // without a check. Example: "42" gives 4*10+2 = 42.
        BigInteger s = 0;
        foreach (var r in rakamlar.EnumerateRunes())
        {
            s = s * 10 + OndalikRakam(r);
        }

        return s;
    }

    /// <summary>BMP disindaki ondalik rakamlari ASCII'ye cevirir; metinde vekil
    /// cift yoksa metni oldugu gibi dondurur.</summary>
    public static string NdAscii(string s)
    {
        bool yuvarik = false;
        foreach (char c in s)
        {
            if (char.IsSurrogate(c))
            {
                yuvarik = true;
                break;
            }
        }

        // When there are no surrogates the same string instance is returned without allocating.
        if (!yuvarik)
        {
            return s;
        }

        var o = new StringBuilder(s.Length);
        foreach (var r in s.EnumerateRunes())
        {
            // Only supplementary-plane digits are rewritten. Non-ASCII digits inside the BMP are
            // left unchanged.
            int rk = r.IsBmp ? -1 : OndalikRakam(r);
            if (rk >= 0)
            {
                o.Append((char)('0' + rk));
            }
            else
            {
                o.Append(r.ToString());
            }
        }

        return o.ToString();
    }

    /// <summary>%d: tam degerler oldugu gibi, kesirliler sifira dogru kesilir;
    /// sonlu olmayan deger OverflowException verir.</summary>
    public static string YuzdeD(JsonNode? n)
    {
        var p = PSayi(n);
        if (p.Tam)
        {
            return p.TamDeger.ToString(CultureInfo.InvariantCulture);
        }

        if (double.IsNaN(p.Deger) || double.IsInfinity(p.Deger))
        {
            throw new OverflowException("%d: sonlu olmayan");
        }

        // Truncation goes through BigInteger, so large floats print every digit instead of
        // overflowing a long. Example: 1e20 gives "100000000000000000000", and -2.7 gives "-2".
        return new BigInteger(Math.Truncate(p.Deger)).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>str(deger): metin oldugu gibi, True/False/None, sayilar Python
    /// bicimiyle; liste/sozluk yazimi desteklenmez.</summary>
    public static string Str(JsonNode? n)
    {
        if (n == null)
        {
            // Both C# null (a missing node) and JSON null print as None.
            return "None";
        }

        if (MetinMi(n, out var s))
        {
            return s;
        }

        if (n is JsonValue v)
        {
            if (v.GetValueKind() == System.Text.Json.JsonValueKind.True)
            {
                return "True";
            }

            if (v.GetValueKind() == System.Text.Json.JsonValueKind.False)
            {
                return "False";
            }

            if (v.GetValueKind() == System.Text.Json.JsonValueKind.Null)
            {
                return "None";
            }

            // str(int) == repr: doubles use the shortest round-trip repr form
            // (for floats; ints print as their exact value).
            var p = PSayi(v);
            return p.Tam ? p.TamDeger.ToString(CultureInfo.InvariantCulture) : BmJson.PyRepr(p.Deger);
        }

        throw new NotSupportedException("str(): liste/sozluk yazimi tasinmadi [VARSAYILAN, RC LIC 13 ajan]");
    }

    /// <summary>
    /// Entries are separated by spaces. Each has a hex code point key, a colon, and dot-separated
    /// hex code points that are joined into the replacement text.
    /// </summary>
    const string UstOzelHam = "DF:53.53 131:49 149:2BC.4E 1F0:4A.30C 390:399.308.301 3B0:3A5.308.301 587:535.552 1E96:48.331 1E97:54.308 1E98:57.30A 1E99:59.30A 1E9A:41.2BE 1F50:3A5.313 1F52:3A5.313.300 1F54:3A5.313.301 1F56:3A5.313.342 1F80:1F08.399 1F81:1F09.399 1F82:1F0A.399 1F83:1F0B.399 1F84:1F0C.399 1F85:1F0D.399 1F86:1F0E.399 1F87:1F0F.399 1F88:1F08.399 1F89:1F09.399 1F8A:1F0A.399 1F8B:1F0B.399 1F8C:1F0C.399 1F8D:1F0D.399 1F8E:1F0E.399 1F8F:1F0F.399 1F90:1F28.399 1F91:1F29.399 1F92:1F2A.399 1F93:1F2B.399 1F94:1F2C.399 1F95:1F2D.399 1F96:1F2E.399 1F97:1F2F.399 1F98:1F28.399 1F99:1F29.399 1F9A:1F2A.399 1F9B:1F2B.399 1F9C:1F2C.399 1F9D:1F2D.399 1F9E:1F2E.399 1F9F:1F2F.399 1FA0:1F68.399 1FA1:1F69.399 1FA2:1F6A.399 1FA3:1F6B.399 1FA4:1F6C.399 1FA5:1F6D.399 1FA6:1F6E.399 1FA7:1F6F.399 1FA8:1F68.399 1FA9:1F69.399 1FAA:1F6A.399 1FAB:1F6B.399 1FAC:1F6C.399 1FAD:1F6D.399 1FAE:1F6E.399 1FAF:1F6F.399 1FB2:1FBA.399 1FB3:391.399 1FB4:386.399 1FB6:391.342 1FB7:391.342.399 1FBC:391.399 1FC2:1FCA.399 1FC3:397.399 1FC4:389.399 1FC6:397.342 1FC7:397.342.399 1FCC:397.399 1FD2:399.308.300 1FD3:399.308.301 1FD6:399.342 1FD7:399.308.342 1FE2:3A5.308.300 1FE3:3A5.308.301 1FE4:3A1.313 1FE6:3A5.342 1FE7:3A5.308.342 1FF2:1FFA.399 1FF3:3A9.399 1FF4:38F.399 1FF6:3A9.342 1FF7:3A9.342.399 1FFC:3A9.399 FB00:46.46 FB01:46.49 FB02:46.4C FB03:46.46.49 FB04:46.46.4C FB05:53.54 FB06:53.54 FB13:544.546 FB14:544.535 FB15:544.53B FB16:54E.546 FB17:544.53D";

    /// <summary>
    /// Built once at type initialisation. A repeated key would make ToDictionary throw and break
    /// the class's static initialisation.
    /// </summary>
    static readonly Dictionary<int, string> UstOzel = UstOzelHam
        .Split(' ').Select(x => x.Split(':'))
        .ToDictionary(x => int.Parse(x[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                      x => string.Concat(x[1].Split('.').Select(h => char.ConvertFromUtf32(int.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture)))));

    /// <summary>
    /// Table entries may expand one rune into several, so the output can be longer than the input.
    /// Every other rune uses invariant single-rune uppercasing.
    /// </summary>
    public static string Buyuk(string s)
    {
        var o = new StringBuilder(s.Length);
        foreach (var r in s.EnumerateRunes())
        {
            if (UstOzel.TryGetValue(r.Value, out var d))
            {
                o.Append(d);
            }
            else
            {
                o.Append(Rune.ToUpperInvariant(r));
            }
        }

        return o.ToString();
    }

    /// <summary>Unicode Case_Ignorable: Mn, Me, Cf, Lm, Sk ve yok sayilan
    /// noktalama isaretleri.</summary>
    static bool HarfDuyarsiz(Rune r)
    {
        bool b;
        switch (Rune.GetUnicodeCategory(r))
        {
        case UnicodeCategory.NonSpacingMark:
        case UnicodeCategory.EnclosingMark:
        case UnicodeCategory.ModifierLetter:
        case UnicodeCategory.Format:
        case UnicodeCategory.ModifierSymbol:
            b = true;
            break;
        default:
            b = false;
            break;
        }

        // Punctuation from YokSayilanNoktalama is checked only for BMP runes, because that list
        // holds single UTF-16 chars.
        return b || (r.IsBmp && YokSayilanNoktalama.Contains((char)r.Value, StringComparison.Ordinal));
    }

    /// <summary>
    /// Counts as cased: the uppercase, lowercase and titlecase letter categories, the two single
    /// code points 170 and 186, and five fixed inclusive code point ranges tested by the nested
    /// conditions.
    /// </summary>
    static bool HarfliMi(Rune r)
    {
        var c = Rune.GetUnicodeCategory(r);
        bool lo;
        if (c == UnicodeCategory.UppercaseLetter || c == UnicodeCategory.LowercaseLetter || c == UnicodeCategory.TitlecaseLetter)
        {
            lo = true;
        }
        else
        {
            lo = false;
        }

        bool ham = lo;
        if (!ham)
        {
            int v = r.Value;
            bool ho;
            if (v == 170 || v == 186)
            {
                ho = true;
            }
            else
            {
                ho = false;
            }

            ham = ho;
        }

        if (!ham)
        {
            if (r.Value < 8544 || r.Value > 8575)
            {
                if (r.Value < 9398 || r.Value > 9449)
                {
                    if (r.Value < 127280 || r.Value > 127305)
                    {
                        if (r.Value < 127312 || r.Value > 127337)
                        {
                            if (r.Value >= 127344 && r.Value <= 127369)
                            {
                                ham = true;
                            }
                        }
                        else
                        {
                            ham = true;
                        }
                    }
                    else
                    {
                        ham = true;
                    }
                }
                else
                {
                    ham = true;
                }
            }
            else
            {
                ham = true;
            }
        }

        return ham;
    }

    public static string Kucuk(string s)
    {
        // Runes are collected into an array first so SonSigma can look at neighbours on both sides
        // of position i.
        var rs = s.EnumerateRunes().ToArray();
        var o = new StringBuilder(s.Length);
        for (int i = 0; i < rs.Length; i++)
        {
            var r = rs[i];
            if (r.Value == 0x130)
            {
                // Code point 0x130 lowers to two chars, which Rune.ToLowerInvariant cannot produce
                // because it maps one rune to one rune.
                o.Append("i\u0307");
            }
            else if (r.Value == 0x3A3)
            {
                // Code point 0x3A3 picks between the two lowercase forms by context. Example: for
                // a final Σ after a cased letter, SonSigma is true and ς is used.
                o.Append(SonSigma(rs, i) ? 'ς' : 'σ');
            }
            else
            {
                o.Append(Rune.ToLowerInvariant(r).ToString());
            }
        }

        return o.ToString();
    }

    static string VekilSecenek(Func<Rune, bool> uyar)
    {
        var o = new StringBuilder();
        for (int v = 0xD800; v <= 0xDBFF; v++)
        {
            int bas = -1;
            // The loop runs one step past the last low surrogate, to 0xE000, where h is forced
            // false. This closes any run still open at the end.
            for (int g = 0xDC00; g <= 0xE000; g++)
            {
                bool h = g < 0xE000 && uyar(new Rune((char)v, (char)g));
                if (h && bas < 0)
                {
                    bas = g;
                }

                if (!h && bas >= 0)
                {
                    o.Append('|').Append(@"\u")
                        .Append(v.ToString("X4", CultureInfo.InvariantCulture)).Append(@"[\u")
                        .Append(bas.ToString("X4", CultureInfo.InvariantCulture)).Append(@"-\u")
                        .Append((g - 1).ToString("X4", CultureInfo.InvariantCulture)).Append(']');
                    bas = -1;
                }
            }
        }

        return o.ToString();
    }

    /// <summary>Case_Ignorable sayilan noktalama isaretleri.</summary>
    const string YokSayilanNoktalama = "'.:··՟״‘’․‧︓﹒﹕＇．：";
    /// <summary>
    /// The class covers BMP word characters, and the appended alternatives add supplementary
    /// letters and numbers as surrogate pairs. The trailing '|' items sit inside the same
    /// non-capturing group.
    /// </summary>
    static readonly Lazy<string> PyKelime = new(() => @"(?:[\p{L}\p{Nd}\p{Nl}\p{No}_]" +
        VekilSecenek(r => Rune.GetUnicodeCategory(r) is UnicodeCategory.UppercaseLetter or
            UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter or
            UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter or
            UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber or
            UnicodeCategory.OtherNumber) + ")");
    /// <summary>
    /// The .NET \d covers BMP decimal digits, and supplementary decimal digits are added as
    /// surrogate-pair alternatives.
    /// </summary>
    static readonly Lazy<string> PyRakam = new(() => @"(?:\d" +
        VekilSecenek(r => Rune.GetUnicodeCategory(r) == UnicodeCategory.DecimalDigitNumber) + ")");
    /// <summary>
    /// Used inside a character class, where an alternation cannot go, so it carries only the
    /// category escapes.
    /// </summary>
    const string PyKelimeIc = @"\p{L}\p{Nd}\p{Nl}\p{No}_";
    /// <summary>
    /// Adds 0x1C to 0x1F, which Python treats as whitespace, to .NET's \s.
    /// </summary>
    const string PyBoslukIc = @"\s\x1c-\x1f";
    /// <summary>
    /// A full surrogate pair is consumed as one unit, so '.' matches one Python character rather
    /// than half of one.
    /// </summary>
    const string PyNokta = @"(?:[\uD800-\uDBFF][\uDC00-\uDFFF]|[^\n])";

    /// <summary>Python str.isspace ile ayni bosluk karakterleri.</summary>
    public static bool BoslukMu(char c) => c is '\t' or '\n' or '\u000B' or '\u000C' or '\r'
        or '\u001C' or '\u001D' or '\u001E' or '\u001F' or ' ' or '\u0085' or '\u00A0'
        or '\u1680' or (>= '\u2000' and <= '\u200A') or '\u2028' or '\u2029' or '\u202F'
        or '\u205F' or '\u3000';

    public static string Kirp(string s)
    {
        int a = 0, b = s.Length;
        while (a < b && BoslukMu(s[a]))
        {
            a++;
        }

        while (b > a && BoslukMu(s[b - 1]))
        {
            b--;
        }

        return s[a..b];
    }

    /// <summary>Cevrilmis duzenli ifadelerin onbellegi.</summary>
    static readonly ConcurrentDictionary<string, Regex> DesenOnbellek = new(StringComparer.Ordinal);

    /// <summary>Final_Sigma kosulu: onunde (Case_Ignorable atlanarak) harfli bir
    /// karakter, ardinda (yine atlanarak) harfli olmayan ya da metin sonu.</summary>
    static bool SonSigma(Rune[] rs, int i)
    {
        // Skips case-ignorable runes leftward. Example: in "ΣΑ" the first Σ has nothing before it,
        // so l = -1 and the result is false.
        int l = i - 1;
        while (l >= 0 && HarfDuyarsiz(rs[l]))
        {
            l--;
        }

        bool harfli = l >= 0 && HarfliMi(rs[l]);
        // When Σ is the last rune, only the left-hand condition decides. Otherwise the first rune
        // on the right that is not case-ignorable must be uncased.
        if (harfli && i + 1 < rs.Length)
        {
            int r = i + 1;
            while (r < rs.Length && HarfDuyarsiz(rs[r]))
            {
                r++;
            }

            harfli = r == rs.Length || !HarfliMi(rs[r]);
        }

        return harfli;
    }

    /// <summary>
    /// A single pass that tracks whether the cursor is inside a character class. \s and \w are
    /// rewritten everywhere, while \d, \b and '.' are rewritten only outside classes. Any other
    /// escape is copied as two characters, so "\." stays a literal dot.
    /// </summary>
    public static string DesenCevir(string p)
    {
        var o = new StringBuilder(p.Length + 16);
        bool sinifici = false;
        int i = 0;
        while (i < p.Length)
        {
            char c = p[i];
            if (c == '\\' && i + 1 < p.Length)
            {
                char x = p[i + 1];
                if (x == 's')
                {
                    o.Append(sinifici ? PyBoslukIc : @"[\s\x1c-\x1f]");
                }
                else if (x == 'w')
                {
                    o.Append(sinifici ? PyKelimeIc : PyKelime.Value);
                }
                else if (x == 'd' && !sinifici)
                {
                    o.Append(PyRakam.Value);
                }
                else if (x == 'b' && !sinifici)
                {
                    o.Append(PySinir);
                }
                else
                {
                    o.Append(c).Append(x);
                }

                i += 2;
            }
            else if (!sinifici && c == '[')
            {
                sinifici = true;
                o.Append('[');
                i++;
                // A leading '^' is kept as negation. A ']' that comes right after '[' or '[^' is
                // literal in Python, so it is escaped for .NET. Example: "[^]x]" becomes "[^\]x]".
                if (i < p.Length && p[i] == '^')
                {
                    o.Append('^');
                    i++;
                }

                if (i < p.Length && p[i] == ']')
                {
                    o.Append(@"\]");
                    i++;
                }
            }
            else if (sinifici && c == ']')
            {
                sinifici = false;
                o.Append(']');
                i++;
            }
            else if (!sinifici && c == '.')
            {
                o.Append(PyNokta);
                i++;
            }
            else
            {
                // A trailing lone backslash and a '[' inside a class both reach this branch and
                // are copied unchanged.
                o.Append(c);
                i++;
            }
        }

        return o.ToString();
    }

    /// <summary>
    /// Builds the Python word boundary from lookarounds on PyKelime, so supplementary word
    /// characters count as word characters.
    /// </summary>
    static string PySinir => "(?:(?<=" + PyKelime.Value + ")(?!" + PyKelime.Value + ")" +
        "|(?<!" + PyKelime.Value + ")(?=" + PyKelime.Value + "))";

    /// <summary>
    /// Translates and compiles the pattern once per distinct pattern. IsMatch searches anywhere in
    /// the text, like re.search. A match running over two seconds throws
    /// RegexMatchTimeoutException.
    /// </summary>
    public static bool Ara(string desen, string metin) =>
        DesenOnbellek.GetOrAdd(desen, d => new Regex(DesenCevir(d), RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(2))).IsMatch(metin);
}
