// BuyukModel — kod-noktası sırası, Python-sayı semantiği (PySayi), taban bölme/tavan/jeton
// tahmini, Python repr sayı gösterimi ve JSON yardımcıları.

using System.Buffers;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renretec.Core.Sorgu.BuyukModel;

/// <summary>Kod noktası sırası ile karşılaştırıcı.</summary>
public sealed class KodNoktasiKarsilastirici : IComparer<string>
{
    public static readonly KodNoktasiKarsilastirici Ornek = new();

    /// <summary>
    /// Dizeleri UTF-16 kod birimi değil, kod noktası (rune) sırasıyla kıyaslar; ilk farkta durur.
    /// Geçersiz vekil karakterler değiştirme karakteri olarak sayılır.
    /// </summary>
    public int Compare(string? a, string? b)
    {
        // Two null strings, or the same instance, compare equal here. A null string sorts before
        // any non-null string.
        if (ReferenceEquals(a, b)) { return 0; }
        if (a is null) { return -1; }
        if (b is null) { return 1; }

        var ae = a.EnumerateRunes().GetEnumerator();
        var be = b.EnumerateRunes().GetEnumerator();
        while (true)
        {
            var aVar = ae.MoveNext();
            var bVar = be.MoveNext();
            switch (aVar, bVar)
            {
                case (false, false):
                    return 0;
                // The shorter string sorts first when it is a prefix of the longer one.
                case (false, true):
                    return -1;   // a öneki
                case (true, false):
                    return 1;
            }

            // Comparing rune values, not UTF-16 units, puts characters above U+FFFF after
            // U+E000–U+FFFF, which matches code point order.
            var c = ae.Current.Value.CompareTo(be.Current.Value);
            if (c != 0)
            {
                return c;
            }
        }
    }
}

/// <summary>
/// Python sayısı: tam sayı (int) veya gerçek (float) ayrımı ile gerçek değer.
/// </summary>
public readonly record struct PySayi(bool Tam, long TamDeger, double Deger)
{
    public static PySayi Int(long v) => new(true, v, v);
    public static PySayi Float(double v) => new(false, 0L, v);
}

/// <summary>JSON yardımcıları.</summary>
public static class BmJson
{
    /// <summary>
    /// Düğüm JSON sayısı mı; sayıysa <c>s</c>'ye tam/gerçek ayrımıyla yazılır. Nokta ya da üs
    /// içermeyen ve long'a sığan ham metin tam sayı, öbürleri gerçek sayı sayılır.
    /// </summary>
    public static bool SayiMi(JsonNode? n, out PySayi s)
    {
        s = default;
        if (n is not JsonValue v)
        {
            return false;
        }

        if (v.TryGetValue<JsonElement>(out var el))
        {
            if (el.ValueKind != JsonValueKind.Number)
            {
                return false;
            }
            var metin = el.GetRawText();
            // Only raw text with no point or exponent that also fits in a long counts as int. So
            // "1.0" is float, and an integer that overflows long also falls through to float.
            s = metin.IndexOfAny(['.', 'e', 'E']) < 0 && long.TryParse(metin, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var lo)
                ? PySayi.Int(lo)
                : PySayi.Float(el.GetDouble());
            return true;
        }
        // Nodes built from CLR values carry no raw text, so the boxed type alone decides between
        // int and float.
        object? ham = v.GetValue<object?>();
        switch (ham)
        {
            case long a:
                s = PySayi.Int(a);
                return true;
            case int a:
                s = PySayi.Int(a);
                return true;
            case uint a:
                s = PySayi.Int(a);
                return true;
            case short a:
                s = PySayi.Int(a);
                return true;
            case double a:
                s = PySayi.Float(a);
                return true;
            case float a:
                s = PySayi.Float(a);
                return true;
            // A decimal is treated as a float here, even when it is whole.
            case decimal a:
                s = PySayi.Float((double)a);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Düğüm JSON sayısı mı; sayıysa <c>d</c>'ye gerçek değeri yazılır. bool sayı sayılmaz.
    /// </summary>
    public static bool SayiMi(JsonNode? n, out double d)
    {
        // The bool overload of SayiMi is not involved, so true and false give false here and d
        // stays 0.0.
        var s = SayiMi(n, out PySayi puan) ? (PySayi?)puan : null;
        d = s?.Deger ?? 0.0;
        return s.HasValue;
    }

    /// <summary>
    /// Parametreyi [alt, ust] aralığında tam sayı olarak okur; düğüm yoksa varsayılanı döndürür.
    /// Bütün olmayan, sonlu olmayan ya da aralık dışı değerlerde <c>ad + "_gecersiz"</c> hatası atılır.
    /// </summary>
    public static long? TamSayi(JsonNode? deger, string ad, long alt, long ust, long? varsayilan)
    {
        if (deger is null)
        {
            return varsayilan;
        }
        if (!SayiMi(deger, out PySayi s))
        {
            throw BmHata.Parametre(ad + "_gecersiz");
        }
        if (s.Tam)
        {
            if (s.TamDeger < alt || s.TamDeger > ust)
            {
                throw BmHata.Parametre(ad + "_gecersiz");
            }
            return s.TamDeger;
        }
        var d = s.Deger;
        // A float parameter is accepted only when it is finite and whole, so 3.0 passes and 3.5 is
        // rejected.
        if (double.IsNaN(d) || double.IsInfinity(d) || Math.Floor(d) != d)
        {
            throw BmHata.Parametre(ad + "_gecersiz");
        }
        // The range is checked on the double, before the cast to long, so the cast cannot take an
        // out-of-range value.
        if (d < alt || d > ust)
        {
            throw BmHata.Parametre(ad + "_gecersiz");
        }
        return (long)d;
    }

    /// <summary>
    /// This overload never returns the missing case, because the default is always passed through
    /// as a value.
    /// </summary>
    public static long TamSayi(JsonNode? deger, string ad, long alt, long ust, long varsayilan) =>
        TamSayi(deger, ad, alt, ust, (long?)varsayilan).Value;

    /// <summary>Taban bölme.</summary>
    public static long TabanBol(long a, long b) => FloorDiv(a, b);

    /// <summary>Python <c>//</c>: matematiksel taban (sıfıra doğru değil).</summary>
    static long FloorDiv(long a, long b)
    {
        var q = a / b;
        // C# division truncates toward zero. When there is a remainder and the signs differ, the
        // result is stepped down by one. For example, -7 / 2 truncates to -3 and becomes -4.
        return a % b != 0 && ((a < 0) != (b < 0)) ? q - 1 : q;
    }

    /// <summary>Tavan bölme (-(-a // b)).</summary>
    public static long Tavan(long a, long b) => -FloorDiv(-a, b);

    /// <summary>Bayt sayısından jeton tahmini: tavan(2·b / 5).</summary>
    public static long JetonTahmini(long b) => FloorDiv(2 * b + 5 - 1, 5);

    /// <summary>
    /// x'i verilen basamağa (negatifse onun katlarına) yarıyı sıfırdan uzağa yuvarlar.
    /// </summary>
    public static PySayi Yuvarla(double x, int basamak)
    {
        // Parsing the shortest round-trip text as a decimal makes the midpoint decision on the
        // digits shown, not on the binary value. So 2.675 rounds to 2.68.
        var d = decimal.Parse(x.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture);
        decimal r;
        if (basamak >= 0)
        {
            // The digit count is capped at 28, the largest scale decimal.Round accepts.
            r = decimal.Round(d, Math.Min(basamak, 28), MidpointRounding.AwayFromZero);
        }
        else
        {
            var birim = decimal.One;
            // For a negative digit count, the value is divided by 10 to that power, rounded to a
            // whole number, and multiplied back. For example, 1250 with -2 becomes 1300.
            for (var i = 0; i < -basamak; i++) { birim *= 10; }
            r = decimal.Round(d / birim, 0, MidpointRounding.AwayFromZero) * birim;
        }
        var sonuc = double.Parse(r.ToString(CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture);
        // Bütün ve long aralığındaki sonuç tam sayı olarak döner.
        return Math.Floor(sonuc) == sonuc && Math.Abs(sonuc) < 9.2e18 ? PySayi.Int((long)sonuc) : PySayi.Float(sonuc);
    }

    public static JsonNode? Dugum(PySayi s)
    {
        return s.Tam ? JsonValue.Create(s.TamDeger) : JsonValue.Create(s.Deger);
    }

    public static JsonNode? Dugum(PySayi? s) => s.HasValue ? Dugum(s.Value) : null;

    /// <summary>
    /// Python <c>repr(float)</c> biçimli dizge: en kısa geri dönen basamaklar, ondalık üs -4'ten
    /// küçük ya da 16'dan büyükse bilimsel gösterim, aksi hâlde <c>.0</c> ile biten ondalık.
    /// NaN/Infinity kabul edilmez.
    /// </summary>
    public static string PyRepr(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d))
        {
            throw new ArgumentException("NaN/Infinity JSON'da yazilmaz");
        }
        if (d == 0.0)
        {
            // Zero compares equal to negative zero, so the sign bit decides whether "-0.0" is
            // written, as Python does.
            return BitConverter.DoubleToInt64Bits(d) >= 0 ? "0.0" : "-0.0";
        }

        // The sign is dropped here and added back below, so the digit work only ever sees a
        // positive "R" string.
        var metin = Math.Abs(d).ToString("R", CultureInfo.InvariantCulture);
        var govde = metin;
        var us = 0;
        var e = metin.IndexOfAny(['E', 'e']);
        if (e >= 0)
        {
            govde = metin.Substring(0, e);
            us = int.Parse(metin.Substring(e + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }
        var nokta = govde.IndexOf('.');
        var basamaklar = nokta >= 0 ? govde.Remove(nokta, 1) : govde;
        var tamUzunluk = nokta >= 0 ? nokta : govde.Length;
        var bastakiSifir = 0;
        // The loop stops one short of the end, so a lone "0" digit is never stripped away
        // completely.
        while (bastakiSifir < basamaklar.Length - 1 && basamaklar[bastakiSifir] == '0')
        {
            bastakiSifir++;
        }
        // This is the decimal point position relative to the significant digits. For example,
        // "1.5E-05" gives a whole-part length of 1 and an exponent of -5, so the position is -4
        // and the output is "1.5e-05".
        var ondalikUs = tamUzunluk + us - bastakiSifir;
        basamaklar = basamaklar.Substring(bastakiSifir).TrimEnd('0');
        if (basamaklar.Length == 0)
        {
            basamaklar = "0";
        }

        var sb = new StringBuilder();
        if (d < 0)
        {
            sb.Append('-');
        }
        // This applies the thresholds from the summary. A position of -4 or below means 0.0001 or
        // smaller, and above 16 means 1e16 or larger. Both switch to exponent form.
        if (ondalikUs <= -4 || ondalikUs > 16)
        {
            var ussel = ondalikUs - 1;
            sb.Append(basamaklar[0]);
            if (basamaklar.Length > 1)
            {
                sb.Append('.').Append(basamaklar, 1, basamaklar.Length - 1);
            }
            // Python writes at least two exponent digits with an explicit sign, as in "1e+16" and
            // "1.5e-05".
            sb.Append('e').Append(ussel < 0 ? '-' : '+').Append(Math.Abs(ussel).ToString("00", CultureInfo.InvariantCulture));
        }
        else if (ondalikUs <= 0)
        {
            sb.Append("0.").Append('0', -ondalikUs).Append(basamaklar);
        }
        else if (ondalikUs >= basamaklar.Length)
        {
            // A whole value gets zero padding and then ".0". For example, 1200 has the digits "12"
            // at position 4 and becomes "1200.0".
            sb.Append(basamaklar).Append('0', ondalikUs - basamaklar.Length).Append(".0");
        }
        else
        {
            sb.Append(basamaklar, 0, ondalikUs).Append('.').Append(basamaklar, ondalikUs, basamaklar.Length - ondalikUs);
        }
        return sb.ToString();
    }

    /// <summary>Anahtar sırası korunarak kompakt JSON.</summary>
    public static string Kompakt(JsonNode? n)
    {
        var sb = new StringBuilder();
        Yaz(sb, n, false);
        return sb.ToString();
    }

    /// <summary>Kompakt JSON'un UTF-8 bayt uzunluğu.</summary>
    public static long Bayt(JsonNode? n) => Encoding.UTF8.GetByteCount(Kompakt(n));

    /// <summary>
    /// Kanonik kompakt JSON: anahtarlar kod noktası sırasıyla (<see cref="KodNoktasiKarsilastirici"/>).
    /// Tamsayı değerler aynen, bütün gerçek sayılar tam sayı olarak, öbür gerçek sayılar <see cref="PyRepr"/> ile.
    /// </summary>
    public static string Kanonik(JsonNode? n)
    {
        var sb = new StringBuilder();
        Yaz(sb, n, true);
        return sb.ToString();
    }

    private static void Yaz(StringBuilder sb, JsonNode? n, bool kanonik)
    {
        switch (n)
        {
            case null:
                sb.Append("null");
                return;
            case JsonObject obj:
                sb.Append('{');
                bool ilk = true;
                // Only canonical output sorts keys, and it sorts by code point. Compact output
                // keeps insertion order.
                IEnumerable<string> anahtarlar = kanonik ? obj.Select(kv => kv.Key).Order(KodNoktasiKarsilastirici.Ornek) : obj.Select(kv => kv.Key);
                foreach (var anahtar in anahtarlar)
                {
                    if (!ilk) { sb.Append(','); }
                    ilk = false;
                    Dize(sb, anahtar);
                    sb.Append(':');
                    Yaz(sb, obj[anahtar], kanonik);
                }
                sb.Append('}');
                return;
            case JsonArray arr:
                sb.Append('[');
                for (var i = 0; i < arr.Count; i++)
                {
                    if (i > 0) { sb.Append(','); }
                    Yaz(sb, arr[i], kanonik);
                }
                sb.Append(']');
                return;
            case JsonValue val:
                if (SayiMi(val, out PySayi s))
                {
                    if (s.Tam)
                    {
                        sb.Append(s.TamDeger.ToString(CultureInfo.InvariantCulture));
                    }
                    else if (kanonik && Math.Floor(s.Deger) == s.Deger && !Double.IsInfinity(s.Deger))
                    {
                        // Kanonik biçimde bütün gerçek sayı tam sayı basamaklarıyla yazılır.
                        sb.Append(new BigInteger(s.Deger).ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(PyRepr(s.Deger));
                    }
                    return;
                }
                var kv = val.GetValueKind();
                switch (kv)
                {
                    case JsonValueKind.String:
                        Dize(sb, val.GetValue<string>());
                        return;
                    case JsonValueKind.True:
                        sb.Append("true");
                        return;
                    case JsonValueKind.False:
                        sb.Append("false");
                        return;
                    case JsonValueKind.Null:
                        sb.Append("null");
                        return;
                }
                // A value that is neither a number, string, bool nor null cannot be written and
                // throws.
                throw new InvalidOperationException($"yazilamayan JSON degeri: {val.GetValueKind()}");
            default:
                throw new InvalidOperationException("bilinmeyen JSON dugumu");
        }
    }

    public static void Dize(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"':
                    sb.Append("\\\"");
                    continue;
                case '\\':
                    sb.Append("\\\\");
                    continue;
                case '\n':
                    sb.Append("\\n");
                    continue;
                case '\r':
                    sb.Append("\\r");
                    continue;
                case '\t':
                    sb.Append("\\t");
                    continue;
                case '\b':
                    sb.Append("\\b");
                    continue;
                case '\f':
                    sb.Append("\\f");
                    continue;
            }
            // Only control characters below 0x20 are escaped. Non-ASCII characters are written as
            // they are, and surrogate halves are copied one UTF-16 unit at a time.
            if (c < 0x20)
            {
                sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append(c);
            }
        }
        sb.Append('"');
    }

    /// <summary>UTF-8 metnin küçük harfli SHA-256 onaltılık özeti.</summary>
    public static string Sha256Hex(string metin) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(metin))).ToLowerInvariant();

    /// <summary>
    /// Python'daki gibi JSON düğümlerinde <c>==</c>: sayı/bool karşılaştırması değere göre (1 == True == 1.0),
    /// string ve null tür sıkı, dizi ve nesne özyinelemeli.
    /// </summary>
    public static bool PyEsit(JsonNode? a, JsonNode? b)
    {
        bool aBos = Bos(a), bBos = Bos(b);
        if (aBos || bBos)
        {
            // JSON null and a missing node are equal to each other and to nothing else.
            return aBos && bBos;
        }

        var sayiVa = SayiVeyaBool(a!, out var sayiA);
        var sayiVb = SayiVeyaBool(b!, out var sayiB);
        if (sayiVa || sayiVb)
        {
            // Numbers and bools are compared as doubles. So true equals 1 and 1.0, and a number
            // never equals a string.
            return sayiVa && sayiVb && sayiA == sayiB;
        }

        switch (a)
        {
            case JsonObject oa when b is JsonObject ob:
                // Object equality ignores key order but requires the same key set. The Count check
                // prevents extra keys in b from passing.
                return oa.Count == ob.Count && oa.All(kv => ob.ContainsKey(kv.Key) && PyEsit(kv.Value, ob[kv.Key]));
            case JsonArray aa when b is JsonArray ab:
                return aa.Count == ab.Count && aa.Zip(ab).All(x => PyEsit(x.First, x.Second));
            case JsonValue va when b is JsonValue vb:
            {
                var k = va.GetValueKind();
                if (k != vb.GetValueKind()) { return false; }
                return k switch
                {
                    JsonValueKind.String => va.GetValue<string>() == vb.GetValue<string>(),
                    JsonValueKind.Null => true,
                    _ => false,
                };
            }
        }
        return false;
    }

    static bool Bos(JsonNode? n) => n is null || (n is JsonValue v && v.GetValueKind() == JsonValueKind.Null);

    /// <summary>Düğüm sayı mı ya da bool mu? bool 1/0 değerini alır.</summary>
    static bool SayiVeyaBool(JsonNode n, out double d)
    {
        if (SayiMi(n, out d))
        {
            return true;
        }
        if (n is JsonValue v)
        {
            var k = v.GetValueKind();
            if (k == JsonValueKind.True) { d = 1.0; return true; }
            if (k == JsonValueKind.False) { d = 0.0; return true; }
        }
        return false;
    }

    /// <summary>
    /// Python <c>==</c> ile uyumlu küme anahtarı: null <c>"N"</c>, sayı/bool değerine göre <c>"S"</c>,
    /// metin <c>"T"</c>, öbürleri kanonik gösterimiyle <c>"D"</c>.
    /// </summary>
    public static string PyAnahtar(JsonNode? n)
    {
        if (Bos(n)) { return "N"; }
        if (SayiVeyaBool(n!, out var s))
        {
            // The key is built from the "R" text of the double, so 1, 1.0 and true all share "S1",
            // matching Python set behaviour.
            return "S" + s.ToString("R", CultureInfo.InvariantCulture);
        }
        if (n is JsonValue v && v.GetValueKind() == JsonValueKind.String)
        {
            return "T" + v.GetValue<string>();
        }
        // Objects and arrays use canonical text, so objects that differ only in key order get the
        // same key.
        return "D" + Kanonik(n);
    }

    /// <summary>
    /// Sıralama karşılaştırması: önce sayılar (değere göre), sonra metinler ve öbür değerler
    /// (kod noktası sırasıyla), en sonda null.
    /// </summary>
    public static int SiraKarsilastir(JsonNode? a, JsonNode? b)
    {
        // The rank is 0 for numbers, 1 for strings, bools and structures, and 2 for null. Rank
        // decides first.
        var (ta, da, sa) = SiraParca(a);
        var (tb, db, sb2) = SiraParca(b);
        if (ta != tb)
        {
            return ta.CompareTo(tb);
        }
        if (ta == 0)
        {
            return da.CompareTo(db);
        }
        if (ta == 1)
        {
            return KodNoktasiKarsilastirici.Ornek.Compare(sa, sb2);
        }
        // Two nulls compare equal.
        return 0;
    }

    private static (int, double, string?) SiraParca(JsonNode? n)
    {
        if (Bos(n))
        {
            return (2, 0.0, "");
        }
        // This is the double overload, so a bool is not a number here. A bool ranks with the
        // strings as "True" or "False".
        if (SayiMi(n!, out double s))
        {
            return (0, s, "");
        }
        if (n is JsonValue v)
        {
            var k = v.GetValueKind();
            if (k == JsonValueKind.String)
            {
                return (1, 0.0, v.GetValue<string>());
            }
            if (k == JsonValueKind.True)
            {
                return (1, 0.0, "True");
            }
            if (k == JsonValueKind.False)
            {
                return (1, 0.0, "False");
            }
        }
        // Arrays and objects compare by their compact text, and that text keeps insertion order.
        return (1, 0.0, Kompakt(n));
    }

    /// <summary>Listeleri öğe öğe <see cref="SiraKarsilastir"/> ile, eşitse uzunluğa göre karşılaştırır.</summary>
    public static int SiraListeKarsilastir(IReadOnlyList<JsonNode?> a, IReadOnlyList<JsonNode?> b)
    {
        var n = Math.Min(a.Count, b.Count);
        for (var i = 0; i < n; i++)
        {
            var c = SiraKarsilastir(a[i], b[i]);
            if (c != 0)
            {
                return c;
            }
        }
        // When all shared items are equal, the shorter list comes first.
        return a.Count.CompareTo(b.Count);
    }

    /// <summary>Yapısal değer kopyası.</summary>
    public static JsonNode? Kopya(JsonNode? n) => n?.DeepClone();

    /// <summary>Nesneden anahtarlı değer (<c>o.get(ad)</c>); yoksa <c>null</c>.</summary>
    public static JsonNode? Al(JsonObject o, string alan) => o.TryGetPropertyValue(alan, out var v) ? v : null;
}

/// <summary>
/// Sayfalı listeleme sonucu: listelenen sayısı, ilk/son konum, kesilme bilgisi ve sonraki atlama.
/// </summary>
public sealed record SayfaEskiSonuc(long Listelenen, long? Ilk, long? Son, bool Kesildi, long? SonrakiAtla)
{
    public JsonObject Json() =>
        new()
        {
            ["listelenen"] = Listelenen,
            ["ilk"] = Ilk,
            ["son"] = Son,
            ["kesildi"] = Kesildi,
            ["sonrakiAtla"] = SonrakiAtla,
        };
}
