using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Renretec.Core.Sorgu.BuyukModel;

namespace Renretec.Core.Olculendirme;

/// <summary>Python yardimci/perakendeci.py karsiligi.</summary>
public static class OlcuPy
{
    public static readonly IComparer<string> KN = KodNoktasiKarsilastirici.Ornek;

    private const double DBL_MIN = 2.2250738585072014e-308;

    // ---- Liste / sayisal ----
    public static int SK(string a, string b) => KodNoktasiKarsilastirici.Ornek.Compare(a, b);

    /// <summary>Python sorted: kararlı sıralama; c(a,b)&lt;0 ⇒ a önce.</summary>
    public static List<T> Sirali<T>(IEnumerable<T> x, Comparison<T> c)
        => x.OrderBy(t => t, Comparer<T>.Create(c)).ToList();

    /// <summary>Python max(): eşitlikte ilk maks.</summary>
    public static T EnBuyuk<T>(IEnumerable<T> x, Comparison<T> c)
    {
        var ilk = false;
        T en = default!;
        foreach (var e in x)
        {
            if (!ilk || c(e, en) > 0)
            {
                en = e;
                ilk = true;
            }
        }
        if (!ilk) throw new InvalidOperationException("max() arg is an empty sequence");
        return en;
    }

    public static T EnKucuk<T>(IEnumerable<T> x, Comparison<T> c)
    {
        var ilk = false;
        T en = default!;
        foreach (var e in x)
        {
            if (!ilk || c(e, en) < 0)
            {
                en = e;
                ilk = true;
            }
        }
        if (!ilk) throw new InvalidOperationException("min() arg is an empty sequence");
        return en;
    }

    public static double Max(double a, double b) => b > a ? b : a;
    public static double Min(double a, double b) => b < a ? b : a;
    public static double Max(IEnumerable<double> x) => EnBuyuk(x, DK);
    public static double Min(IEnumerable<double> x) => EnKucuk(x, DK);
    public static int DK(double a, double b) => a < b ? -1 : a > b ? 1 : 0;

    /// <summary>Python abs(): None verilirse Python gibi hata verir (TypeError yerine InvalidOperationException).</summary>
    public static double Abs(double? x) => Math.Abs(x!.Value);

    /// <summary>Toleranslı a ≤ b: kayan nokta gürültüsü (1e-9) eşit sayılır.</summary>
    public static bool Te(double a, double b) => a <= b + 1e-9;

    /// <summary>
    /// Python math.hypot(x, y) — CPython 3.12 vector_norm ile aynı sonuç (özellikle ULP).
    /// </summary>
    public static double Hypot(double x, double y)
    {
        x = Math.Abs(x);
        y = Math.Abs(y);
        var nan = double.IsNaN(x) || double.IsNaN(y);
        var max = 0.0;
        if (x > max) max = x;
        if (y > max) max = y;
        return VektorNorm(x, y, max, nan);
    }

    private static double VektorNorm(double x, double y, double max, bool nan)
    {
        // Infinity wins over NaN, so Hypot(inf, NaN) is inf; the checks must stay in this order.
        if (double.IsInfinity(max)) return max;
        if (nan) return double.NaN;
        if (max == 0.0) return max;

        // The scale exponent is one more than the binary exponent of max, so max times the scale
        // lands in [0.5, 1); an exponent below -1023 means max is subnormal and the scale would
        // not be representable, so everything is first lifted by DBL_MIN and the result scaled
        // back.
        var maxExp = Math.ILogB(max) + 1;
        if (maxExp < -1023)
            return DBL_MIN * VektorNorm(x / DBL_MIN, y / DBL_MIN, max / DBL_MIN, false);

        var sobekterim = Math.ScaleB(1.0, -maxExp);
        // norm starts at 1.0 and 1.0 is subtracted later, which keeps the running sum in a fixed
        // binade so the TwoSum errors stay small and comparable.
        var norm = 1.0;
        double e = 0.0, t = 0.0;
        foreach (var v in new[] { x, y })
        {
            var p = v * sobekterim;
            var pp = p * p;
            // The fused multiply-add recovers the rounding error of p*p exactly; it is collected
            // in e so squares of nearly equal inputs keep their low bits.
            var pc = Math.FusedMultiplyAdd(p, p, -pp);
            // TwoSum: tem and tm give the exact error of norm + pp without needing to know which
            // operand is larger; the error accumulates in t.
            var toplam = norm + pp;          // TwoSum
            var tem = toplam - norm;
            var tm = pp - tem;
            norm = toplam;
            e += pc;
            t += tm;
        }

        // First estimate of the square root; the steps below compute the residual norm - sonuc²
        // with the same exact error tracking and apply one Newton correction.
        var sonuc = Math.Sqrt(norm - 1.0 + (e + t));
        // correction = norm - (correction**2 + e + t)
        var kare = -sonuc * sonuc;
        var ce = Math.FusedMultiplyAdd(-sonuc, sonuc, -kare);
        var toplam2 = norm + kare;           // TwoSum norm + kare
        var tem2 = kare - (toplam2 - norm);
        norm = toplam2;
        e += ce;
        t += tem2;
        var correction = norm - 1.0 + (e + t);
        // One Newton step, sonuc += residual / (2·sonuc), brings the estimate to the correctly
        // rounded value in nearly all cases.
        sonuc += correction / (2.0 * sonuc);
        // Dividing by the scale undoes the power-of-two scaling exactly, since only the exponent
        // changes.
        return sonuc / sobekterim;
    }

    // ---- Python fsum: bütünlük toplamı; PyFloat ile gelen GERÇEK float'u korur ----

    public static double Topla(IEnumerable<double> x)
    {
        var ilk = true;
        double partial = 0, artan = 0;
        foreach (var f in x)
        {
            if (ilk)
            {
                // Adding 0.0 turns a leading -0.0 into 0.0, so a sum of only -0.0 values returns
                // 0.0.
                partial = 0.0 + f;
                ilk = false;
                continue;
            }
            var toplam = partial + f;
            // The error of partial + f is taken from the larger operand's side, so the
            // compensation stays exact whatever the order of magnitudes.
            if (Math.Abs(partial) >= Math.Abs(f))
                artan += partial - toplam + f;
            else
                artan += f - toplam + partial;
            partial = toplam;
        }
        // An overflowing or NaN error term is dropped so an infinite sum is not turned into NaN by
        // the correction.
        if (artan != 0.0 && double.IsFinite(artan))
            partial += artan;
        return partial;
    }

    /// <summary>Int değerleri Python double'a çevrilmeden tam toplar (sahte int doğruluğu).</summary>
    public static (bool intmi, double deger) ToplaKarisik(IEnumerable<(bool intmi, double f)> x)
    {
        long ti = 0;
        var tibit = false;
        double partial = 0, artan = 0;
        foreach (var (intMi, f) in x)
        {
            // Integer entries are summed exactly in a long until the first float appears; from
            // then on everything goes through the compensated float sum.
            if (!tibit)
            {
                if (intMi)
                    ti += (long)f;
                else
                {
                    partial = ti + f;                 // int kısmı + float kısmı → Python float
                    tibit = true;
                }
                continue;
            }
            // After the switch to float an integer is added directly without error compensation.
            if (intMi) { partial += f; continue; }
            var toplam = partial + f;
            if (Math.Abs(partial) >= Math.Abs(f))
                artan += partial - toplam + f;
            else
                artan += f - toplam + partial;
            partial = toplam;
        }
        // If no float was seen the result stays integral, e.g. 2 + 3 gives (true, 5).
        if (!tibit) return (true, ti);
        if (artan != 0.0 && double.IsFinite(artan))
            partial += artan;
        return (false, partial);
    }

    /// <summary>Python % (float için).</summary>
    public static double Mod(double a, double b)
    {
        var r = a % b;
        if (r != 0)
        {
            // The remainder takes the sign of the divisor as in Python, e.g. Mod(-1, 3) is 2
            // rather than -1.
            if ((b < 0) != (r < 0)) r += b;
        }
        else
            r = b < 0 ? -0.0 : 0.0;
        return r;
    }

    /// <summary>
    /// CPython round(x, n): ikili float'ın TAM ondalık değeri üzerinden yuvarlar,
    /// tam ortada en yakın çifte gider (AwayFromZero DEĞİL).
    /// </summary>
    public static double Yuvarla(double x, int n)
    {
        if (x == 0.0 || !double.IsFinite(x)) return x;
        // x = m * 2^(üs); (m · 10^n) / 2^(-üs) kesinlikte (x · 10^n ara taşımasız)
        var bits = BitConverter.DoubleToInt64Bits(x);
        var negatif = bits < 0;
        // The bits are split into sign, biased exponent and 52-bit mantissa; subnormals use
        // exponent 1 and no hidden bit, normals get the hidden 53rd bit.
        var ustBiased = (int)((bits >> 52) & 0x7FF);
        long mantis = bits & 0xFFFFFFFFFFFFFL;
        if (ustBiased == 0) ustBiased = 1; else mantis |= 0x10000000000000L;
        // 1075 is the bias 1023 plus 52, so x equals mantis · 2^us exactly.
        var us = ustBiased - 1075; // 52 mantissa bitine normalize
        // Scaling by 10^n on the exact integer avoids the rounding of x·10^n in floating point;
        // e.g. 2.675 is stored just below 2.675, so round(2.675, 2) gives 2.67.
        var pay = new BigInteger(mantis) * BigInteger.Pow(10, Math.Max(n, 0));
        var payda = BigInteger.Pow(10, Math.Max(-n, 0));
        if (us >= 0)
            pay <<= us;
        else
            payda <<= -us;
        var bolum = BigInteger.DivRem(pay, payda, out var kalan);
        // Doubling the remainder compares it with half the divisor without fractions; a tie rounds
        // up only when the quotient is odd.
        var karsilastir = (kalan * 2).CompareTo(payda);
        if (karsilastir > 0 || (karsilastir == 0 && !bolum.IsEven))
            bolum += 1; // half-to-even (CPython round — AwayFromZero DEĞİL)
        // Building "digits e-n" and parsing it gives the nearest double to the decimal result; a
        // negative n gives a positive exponent.
        var r = double.Parse(
            bolum.ToString(CultureInfo.InvariantCulture) + "e" + (-n).ToString(CultureInfo.InvariantCulture),
            NumberStyles.Float, CultureInfo.InvariantCulture);
        return negatif ? -r : r;
    }

    /// <summary>double'ın kısa ("R") gösteriminden decimal kopyası.</summary>
    private static decimal Ondalik(double x) => decimal.Parse(x.ToString("R", CultureInfo.InvariantCulture),
        NumberStyles.Float, CultureInfo.InvariantCulture);

    public static double R1(double x)
    {
        var r = BmJson.Yuvarla(x, 1).Deger;
        // Comparing with 0 maps -0.0 to 0.0 as well as 0.0.
        return r == 0 ? 0.0 : r; // -0.0 → 0.0
    }

    // Oturma mesafe(2 nokta): r(hypot,3) — AwayFromZero (Python round half-even DEĞİL)
    public static double R3(double x)
    {
        // Rounding goes through the shortest round-trip decimal text, so 1.0005 rounds to 1.001
        // here even though its binary value lies below the midpoint.
        var d = Math.Round(Ondalik(x), 3, MidpointRounding.AwayFromZero);
        var f = double.Parse(d.ToString(CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture);
        // Keeps the sign of zero when a negative input rounds to zero, e.g. -0.0004 gives -0.0.
        return d == 0 && (x < 0 || (x == 0 && double.IsNegative(x))) ? -0.0 : f;
    }

    // round(polar) — int() öncesi tam yuvarlama (AwayFromZero)
    public static long TamYuvarla(double x) =>
        (long)Math.Round(Ondalik(x), 0, MidpointRounding.AwayFromZero);

    // Olcecm(olc,1): round(…/10,1) AwayFromZero; tamsa int metni, değilse ondalık virgüllü metin
    public static string CmMetin(double s)
    {
        // A whole result is printed without a fraction, e.g. 120 gives "12", and 125 gives "12,5"
        // with a comma separator.
        var d = Math.Round(Ondalik(s) / 10, 1, MidpointRounding.AwayFromZero);
        return d == decimal.Truncate(d)
            ? ((long)d).ToString(CultureInfo.InvariantCulture)
            : d.ToString(CultureInfo.InvariantCulture).Replace(".", ",", StringComparison.Ordinal);
    }

    public static string KotMetin(double k)
    {
        var d = Math.Round(Ondalik(k) / 1000, 2, MidpointRounding.AwayFromZero);
        // Zero, including values that round to zero, is written with ± rather than a sign.
        if (d == 0) return "±0.00";
        return (d > 0 ? "+" : "-") + Math.Abs(d).ToString("F2", CultureInfo.InvariantCulture);
    }

    /// <summary>Python int()/float() ile sayı metni (gövdedeki str(n) çağrıları).</summary>
    public static string FmtSayi(double x)
    {
        // The value is rounded to one decimal before formatting, so whole-number output can only
        // come from values within 0.05 of an integer.
        x = R1(x);
        if (Math.Floor(x) != x) return BmJson.PyRepr(x);
        // BigInteger keeps large whole values exact where a cast to long could overflow.
        return new BigInteger(x).ToString(CultureInfo.InvariantCulture);
    }

    // ---- JSON düğüm yardımcıları (Python listeleri/dict'leri) ----

    /// <summary>o.get(k) — yoksa null (Python None); değer JSON null ise de null.</summary>
    public static JsonNode? Al(JsonObject? o, string k)
        => o != null && o.TryGetPropertyValue(k, out var v) ? v : null;

    /// <summary>'k' in o.</summary>
    public static bool Var(JsonObject? o, string k) => o != null && o.ContainsKey(k);

    public static bool BoolMu(JsonNode? n) => n is JsonValue v &&
                                              (v.GetValueKind() == JsonValueKind.True || v.GetValueKind() == JsonValueKind.False);

    // Python isinstance(x, (int,float)): bool de sayı sayılır (True + 1 = 2).
    public static bool SayiMi(JsonNode? n) => BmJson.SayiMi(n, out PySayi _) || BoolMu(n);

    /// <summary>Python isinstance(x, int) — bool da int.</summary>
    public static bool IntMi(JsonNode? n) => BmJson.SayiMi(n, out PySayi s) && s.Tam || BoolMu(n);

    public static double F(JsonNode? n)
    {
        if (BmJson.SayiMi(n, out PySayi s)) return s.Deger;
        // JSON booleans count as 1 and 0, matching Python where bool is an int.
        if (n is JsonValue v && v.GetValueKind() == JsonValueKind.True) return 1;
        if (n is JsonValue v2 && v2.GetValueKind() == JsonValueKind.False) return 0;
        throw new InvalidOperationException("sayi bekleniyordu: " + (n?.ToJsonString() ?? "None"));
    }

    public static string? Dize(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    public static bool DizeEsit(JsonNode? n, string s) => Dize(n) == s;

    public static JsonNode? Sayi(double? x) => x == null ? null : JsonValue.Create(x.Value);

    public static JsonArray Dizi(IEnumerable<string> x) => new(x.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray());
    public static JsonArray Dizi(IEnumerable<double> x) => new(x.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray());

    // Python if node: None/False/0/""/0.0/[]/{} → False
    public static bool Dogru(JsonNode? n) => n switch
    {
        null => false,
        JsonObject o => o.Count > 0,
        JsonArray a => a.Count > 0,
        JsonValue v => v.GetValueKind() switch
        {
            JsonValueKind.False or JsonValueKind.Null => false,
            JsonValueKind.True => true,
            JsonValueKind.String => v.GetValue<string>().Length > 0,
            JsonValueKind.Number => F(v) != 0,
            _ => true
        },
        _ => true
    };

    // ---- nokta(n): [x, y] çiftindeki iki sayı ----
    public static bool NoktaMi(JsonNode? n) => n is JsonArray a && a.Count == 2 && a.All(SayiMi);
    public static N2 Nokta(JsonNode? n) => new(F(n![0]), F(n[1]));

    // ---- Python str(x) / repr(x): nx.to_dict() değerleri DÜZ JSON değil ----
    // (ham JsonNode.ToString() ile "True"/None/ondalık sayı/anahtarlar farklılaşıyordu)

    public static string PyStr(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String
        ? v.GetValue<string>()
        : PyRepr(n);

    public static string PyRepr(JsonNode? n) => n switch
    {
        null => "None",
        JsonArray a => "[" + string.Join(", ", a.Select(PyRepr)) + "]",
        JsonObject o => "{" + string.Join(", ", o.Select(kv => DizeRepr(kv.Key) + ": " + PyRepr(kv.Value))) + "}",
        JsonValue v => v.GetValueKind() switch
        {
            JsonValueKind.String => DizeRepr(v.GetValue<string>()),
            JsonValueKind.True => "True",
            JsonValueKind.False => "False",
            JsonValueKind.Null => "None",
            _ => SayiRepr(v)
        }
        ,_ => n.ToJsonString()
    };

    private static string SayiRepr(JsonValue v)
    {
        BmJson.SayiMi(v, out PySayi s);
        return s.Tam ? s.TamDeger.ToString(CultureInfo.InvariantCulture) : BmJson.PyRepr(s.Deger);
    }

    /// <summary>CPython unicode_repr: tek tırnak tercih, ters eğik çizgi/tırnak kaçışı, \t \n \r \xNN.</summary>
    public static string DizeRepr(string s)
    {
        // Double quotes are used only when the text has a single quote and no double quote, as
        // Python's repr does.
        var q = s.Contains('\'') && !s.Contains('"') ? '"' : '\'';
        var sb = new StringBuilder();
        sb.Append(q);
        foreach (var c in s)
        {
            if (c == q || c == '\\') sb.Append('\\').Append(c);
            else if (c == '\n') sb.Append("\\n");
            else if (c == '\r') sb.Append("\\r");
            else if (c == '\t') sb.Append("\\t");
            else if (c < 0x20 || c == 0x7F) sb.Append("\\x").Append(((int)c).ToString("x2", CultureInfo.InvariantCulture));
            else sb.Append(c);
        }
        sb.Append(q);
        return sb.ToString();
    }

    // ---- Python str metodları (kod noktası bazlı) ----

    // CPython unicodedata `White_Space` özelliği — C#'taki char.IsWhiteSpace farklı kümedir
    // (NEL U+0085 Python'da boşluk; `122B Boşluk` bu yüzden 0 dönüyordu).
    public static bool PyBosluk(char c) => c is '\t' or '\n' or '\v' or '\f' or '\r'
        or '\x1C' or '\x1D' or '\x1E' or '\x1F' or ' ' or '\x85' or '\xA0' or '\u1680' or >= '\u2000' and <= '\u200A'
        or '\u2028' or '\u2029' or '\u202F' or '\u205F' or '\u3000';

    public static string PyStrip(string s)
    {
        var b = 0;
        var e = s.Length;
        while (b < s.Length && PyBosluk(s[b])) b++;
        while (e > b && PyBosluk(s[e - 1])) e--;
        return s[b..e];
    }

    public static string PyLStrip(string s)
    {
        var b = 0;
        while (b < s.Length && PyBosluk(s[b])) b++;
        return s[b..];
    }

    public static string Strip(string s, string kars)
    {
        var b = 0;
        var e = s.Length;
        while (b < s.Length && kars.Contains(s[b])) b++;
        while (e > b && kars.Contains(s[e - 1])) e--;
        return s[b..e];
    }

    /// <summary>
    /// Python str.lower(): İ (U+0130) → "i̇" (i + birleştirici nokta),
    /// Σ (U+03A3) kelime sonundaysa ς, değilse σ; geri kalanı ToLowerInvariant.
    /// </summary>
    public static string PyLower(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // U+0130 lowercases to two characters, so the output can be longer than the input.
            if (c == '\u0130') { sb.Append("i\u0307"); continue; }
            if (c == '\u03A3') { sb.Append(SonSigma(s, i) ? 'ς' : 'σ'); continue; }
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Σ kelime sonu mu: yok sayılan karakterler atlanarak önünde bir harf var,
    /// arkasında harf yok.
    /// </summary>
    private static bool SonSigma(string s, int i)
    {
        var j = i - 1;
        while (j >= 0 && YokSayilir(s[j])) j--;
        if (j < 0 || !char.IsLetter(s[j])) return false;
        var k = i + 1;
        while (k < s.Length && YokSayilir(s[k])) k++;
        // The end of text or a non-letter after the sigma counts as a word end.
        return k >= s.Length || !char.IsLetter(s[k]);
    }

    private static bool YokSayilir(char c) =>
        char.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark
            or UnicodeCategory.Format or UnicodeCategory.ModifierLetter or UnicodeCategory.ModifierSymbol
        || c is '\'' or '.' or ':' or '^' or '`' or '\u00AD' or '\u2019'; // MidLetter/MidNumLet/Single_Quote/Sk ek istisnalar

    /// <summary>Python str.upper().startswith(prefix) — prefix yalnız ASCII harfli sabit.</summary>
    public static bool BuyukOnek(string s, string onek)
    {
        if (s.Length < onek.Length) return false;
        for (var i = 0; i < onek.Length; i++)
        {
            var c = s[i];
            // Only ASCII lowercase is uppercased, which is enough because the prefix holds only
            // ASCII letters.
            var b = c is >= 'a' and <= 'z' ? (char)(c - 32) : c;
            if (b != onek[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// Python <c>float(str)</c> (yalnız nx.py'nin düz sayı dalı: önce strip, coerce yok):
    /// boşluk/±, _ (yalnız rakamlar arasında), Unicode ondalık rakamlar,
    /// inf/Infinity/nan, e/E üssü; geçersizse null.
    /// </summary>
    public static double? PyFloat(string s)
    {
        s = PyStrip(s);
        if (s.Length == 0) return null; // float("") → ValueError

        // Unicode ondalık rakamlar ASCII'ye çevrilir; başta en fazla bir işaret kabul edilir
        var tum = new StringBuilder();
        foreach (var r in s.EnumerateRunes())
            if (Rune.IsDigit(r) && r.Value > 127)
                tum.Append((char)(48 + Rune.GetNumericValue(r)));
            else if (r.Value > 127)
                return null; // sayı dışı ondalık olmayan Unicode (²½...) parse edilmez
            else tum.Append((char)r.Value);
        var ham = tum.ToString();
        var g = ham.TrimStart('+', '-');
        // More than one leading sign, such as "+-1", is rejected.
        if (ham.Length - g.Length > 1) return null; // '+-' → ValueError
        var isaret = ham.StartsWith('-');

        switch (g.ToLowerInvariant())
        {
            case "inf" or "infinity": return isaret ? -double.PositiveInfinity : double.PositiveInfinity;
            case "nan": return double.NaN;
        }

        var j = 0;
        // rakam dizisi (rakamlar arasında tek '_' serbest)
        bool RakamDizisi()
        {
            var basl = j;
            if (j >= g.Length || !char.IsAsciiDigit(g[j])) return false;
            while (j < g.Length)
                if (char.IsAsciiDigit(g[j])) j++;
                else if (g[j] == '_' && j + 1 < g.Length && char.IsAsciiDigit(g[j + 1]) && j > basl) j++;
                else break;
            return true;
        }
        var varTam = RakamDizisi();
        var varOndalik = false;
        if (j < g.Length && g[j] == '.') { j++; varOndalik = RakamDizisi(); }
        // At least one digit is needed on one side of the point: "5." and ".5" parse but "." does
        // not.
        if (!varTam && !varOndalik) return null;
        if (j < g.Length && (g[j] == 'e' || g[j] == 'E'))
        {
            j++;
            if (j < g.Length && (g[j] == '+' || g[j] == '-')) j++;
            if (!RakamDizisi()) return null;
        }
        // Any leftover character makes the whole text invalid rather than parsing a prefix.
        if (j != g.Length) return null;
        return double.Parse(ham.Replace("_", "", StringComparison.Ordinal),
            NumberStyles.Float, CultureInfo.InvariantCulture);
    }

}
