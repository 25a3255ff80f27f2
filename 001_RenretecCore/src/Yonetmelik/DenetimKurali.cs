using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Renretec.Core.Soru;

namespace Renretec.Core.Yonetmelik;

/// <summary>
/// DOGRULANMIS_KURALLAR.md tablosundaki kurallara (id ile) göre ölçü denetimi yapar.
///
/// "kosul_on" alanı OnKosulDegerlendirici ile cümleciklere bölünür (bolVeya/bol),
/// normalize edilir (kucuk/parantezsiz) ve durum (KESIN / BILINMIYOR / UYGULANMAZ) belirlenir;
/// elemanKabul/elemanFn ölçülen elemanın kendi cümleciklerini ayırır.
///
/// "deger_formul" alanı olan kuralda sınır sağlanırsa `SAYISAL_DEGIL` döner;
/// aykırılıkta formül bulguya eklenir ve tablodaki `deger` yalnız taban sayılır.
/// </summary>
public static class DenetimKurali
{
    public const string KESIN = "KESIN";

    public const string BILINMIYOR = "BILINMIYOR";

    public const string UYGULANMAZ = "UYGULANMAZ";

    public const string OLCU_SIFIR = "OLCU_SIFIR";

    private const RegexOptions E = RegexOptions.ECMAScript | RegexOptions.CultureInvariant;

    private static readonly Regex VeyaVar = new("\\bveya\\b", RegexOptions.ECMAScript);

    private static readonly Regex IcParantez = new("\\([^()]*\\)", E);

    private static readonly Regex Bosluk = new("\\s+");

    public static readonly IReadOnlySet<string> SifirOlcusuz = new HashSet<string>(["mm", "cm", "m", "mm2", "m2", "m3", "m2K/W", "1:x"]);

    private static readonly Regex Rakam = new("\\d+(?:\\.\\d+)?", E);

    private static readonly Regex RakamMm = new("\\d+(?:\\.\\d+)?(?= mm)", E);

    private static readonly HashSet<string> Islemler = new([">=", "<=", ">", "<", "="]);

    private static readonly Lazy<Dictionary<string, JsonObject>> _kurallar = new(delegate
    {
        Dictionary<string, JsonObject> dictionary = new(StringComparer.Ordinal);
        foreach (JsonObject kurallar in KuralSozlugu.Kurallar)
        {
            dictionary.TryAdd(kurallar["id"].GetValue<string>(), kurallar);
        }

        return dictionary;
    });

    public static string Kucuk(string s)
    {
        return OnKosulDegerlendirici.Kucuk(s);
    }

    public static string Parantezsiz(string s)
    {
        string value = s;
        string value2;
        do
        {
            value2 = value;
            value = IcParantez.Replace(value, " ");
        }
        while (value != value2);
        return Bosluk.Replace(value, " ").Trim();
    }

    public static List<string> Cumlecikler(string s)
    {
        return OnKosulDegerlendirici.Bol(s);
    }

    public static JsonObject? Kural(string id)
    {
        if (!_kurallar.Value.TryGetValue(id, out var value))
        {
            return null;
        }

        return value;
    }

    public static (string Islem, double Deger, string Birim)? Sinir(JsonObject k)
    {
        string value;
        JsonValue jsonValue = k["islem"] as JsonValue;
        value = (jsonValue != null && jsonValue.TryGetValue<string>(out string value2)) ? value2 : null;
        double? num = OnKosulDegerlendirici.SayiOku(k["deger"]);
        if (value == null || !Islemler.Contains(value) || !num.HasValue)
        {
            return null;
        }

        string value3;
        JsonValue jsonValue2 = k["birim"] as JsonValue;
        string value4;
        string item;
        if (jsonValue2 == null || !jsonValue2.TryGetValue<string>(out value4))
        {
            item = "";
        }
        else
        {
            item = value4 ?? "";
        }

        value3 = item;
        return (value, num.Value, value3);
    }

    public static string SinirMetni((string Islem, double Deger, string Birim) s)
    {
        return s.Islem + " " + JsSayi(s.Deger) + ((s.Birim.Length > 0) ? (" " + s.Birim) : "");
    }

    /// <summary>
    /// Formats a double the way JavaScript's Number-to-string does, so report text matches JS
    /// output: e.g. 0.5 -&gt; "0.5", 1e21 -&gt; "1e+21", 0.0000001 -&gt; "1e-7", 100 -&gt; "100".
    /// </summary>
    public static string JsSayi(double v)
    {
        if (v == 0.0)
        {
            return "0";
        }

        if (double.IsNaN(v))
        {
            return "NaN";
        }

        if (double.IsInfinity(v))
        {
            return ((v > 0.0) ? "" : "-") + "Infinity";
        }

        // Works on the magnitude; the sign is re-added at the end. "R" gives a round-trippable
        // digit string that may carry an exponent, which is split off here.
        double d = Math.Abs(v);
        string text = d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        int num = text.IndexOfAny(['E', 'e']);
        string s = ((num < 0) ? text : text[..num]);
        int value = ((num < 0) ? 0 : int.Parse(text[(num + 1)..], System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture));
        int num2 = s.IndexOf('.');
        if (num2 < 0)
        {
            num2 = s.Length;
        }

        string text2 = s.Replace(".", "");
        // Leading zeros are counted before trimming so the decimal-point position stays right,
        // e.g. "0.05" -> digits "005", 2 leading zeros, point at 1, giving exponent -1 and digits
        // "5".
        int num3 = text2.Length - text2.TrimStart('0').Length;
        text2 = text2.TrimStart('0').TrimEnd('0');
        // num4 is the position of the decimal point relative to the significant digits; 1234.5
        // gives digits "12345" and num4 = 4, so it falls into the "123" + "." + "45" style branch.
        int num4 = num2 + value - num3;
        int length = text2.Length;
        string str;
        // Plain integer form up to 21 integer digits, padding zeros on the right, e.g. 1500 ->
        // digits "15", num4 4 -> "1500".
        if (length <= num4 && num4 <= 21)
        {
            str = text2 + new string('0', num4 - length);
        }
        else if (0 < num4 && num4 <= 21)
        {
            str = text2[..num4] + "." + text2[num4..];
        }
        else if (-6 < num4 && num4 <= 0)
        {
            str = "0." + new string('0', -num4) + text2;
        }
        else
        {
            // Exponent form: one digit before the point, e.g. digits "15", num4 = 23 -> "1.5e+22".
            int num5 = num4 - 1;
            string obj = ((length != 1) ? (text2[..1] + "." + text2[1..]) : text2);
            string obj2 = "e";
            string text3 = ((num5 >= 0) ? "+" : "-");
            int num6 = Math.Abs(num5);
            str = obj + obj2 + text3 + num6.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return ((v < 0.0) ? "-" : "") + str;
    }

    /// <summary>
    /// JavaScript Math.round: halves always round up, so -2.5 -&gt; -2 and 2.5 -&gt; 3, unlike
    /// Math.Round's banker's rounding.
    /// </summary>
    public static double JsYuvarla(double x)
    {
        double num = Math.Floor(x);
        if (!(x - num >= 0.5))
        {
            return num;
        }

        return num + 1.0;
    }

    /// <summary>
    /// One decimal place, e.g. 12.35 -&gt; 123.5 rounded to 124 -&gt; 12.4 (subject to binary
    /// representation of the input).
    /// </summary>
    public static double Yuvarla1(double v)
    {
        return JsYuvarla(v * 10.0) / 10.0;
    }

    /// <summary>
    /// Mimics JavaScript Number(string): empty returns null, whitespace-only returns 0, 0x/0o/0b
    /// prefixes are read as integers, anything else must be a plain decimal; null means "not a
    /// number" and the caller keeps the text.
    /// </summary>
    public static double? JsSayiyaCevir(string v)
    {
        // Checked before trimming so that "" becomes null while "  " becomes 0, as in JS.
        if (v.Length == 0)
        {
            return null;
        }

        string text = JsTrim(v);
        if (text.Length == 0)
        {
            return 0.0;
        }

        if (text.Length > 2 && text[0] == '0' && (text[1] is 'x' or 'X' or 'o' or 'O' or 'b' or 'B'))
        {
            int taban = (text[1] is 'x' or 'X') ? 16 : ((text[1] is 'o' or 'O') ? 8 : 2);
            double toplam = 0.0;
            foreach (char c in text[2..])
            {
                // Non-hex characters map to 99 so that they always exceed the base and reject the
                // string.
                int basamak = (c >= '0' && c <= '9') ? c - '0' : ((c >= 'a' && c <= 'f') ? c - 'a' + 10 : ((c >= 'A' && c <= 'F') ? c - 'A' + 10 : 99));
                if (basamak >= taban)
                {
                    return null;
                }

                toplam = toplam * taban + basamak;
            }

            if (!double.IsFinite(toplam))
            {
                return null;
            }

            return toplam;
        }

        // Only digits, sign, point and exponent are allowed, so words like "Infinity" or "NaN"
        // that TryParse would accept are rejected here.
        foreach (char c in text)
        {
            if (!char.IsAsciiDigit(c) && !(c is '+' or '-' or '.' or 'E' or 'e'))
            {
                return null;
            }
        }

        if (!double.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowExponent, System.Globalization.CultureInfo.InvariantCulture, out var result) || !double.IsFinite(result))
        {
            return null;
        }

        return result;
    }

    /// <summary>
    /// Result is UYGULANMAZ if any clause is known false, else BILINMIYOR if any clause could not
    /// be decided, else KESIN. Empty or null clauses are skipped.
    /// </summary>
    public static OnKosulDurumuSonucu OnKosulDurumu(string onKosul, JsonObject? bina = null, IReadOnlyList<Regex>? elemanKabul = null, ElemanFonksiyonu? elemanFn = null)
    {
        bina ??= new JsonObject();
        elemanKabul ??= [];
        List<string> list = [];
        List<string> list2 = [];
        List<string> list3 = [];
        // Clauses the building profile explicitly accepts; a clause equal to or starting with one
        // of these is treated as satisfied.
        if (bina["kabulOnKosul"] is JsonArray kabulOnKosul)
        {
            foreach (JsonNode node in kabulOnKosul)
            {
                list3.Add(Parantezsiz(Kucuk(JsDize(node))));
            }
        }

        foreach (string item in Cumlecikler(onKosul))
        {
            string cumle = Kucuk(item).Trim();
            if (cumle.Length == 0)
            {
                continue;
            }

            string parantezsiz = Parantezsiz(cumle);
            // Clauses matched by elemanKabul describe the measured element itself and are accepted
            // without checking building data.
            if (elemanKabul.Any((Regex r) => r.IsMatch(cumle) || r.IsMatch(parantezsiz)))
            {
                continue;
            }

            // elemanFn: true accepts, false marks not applicable with a tag, null falls through to
            // the remaining checks.
            if (elemanFn != null)
            {
                bool? flag = elemanFn(parantezsiz, cumle);
                if (flag == true)
                {
                    continue;
                }

                bool? flag2 = flag;
                if (flag2 == false)
                {
                    list2.Add(item.Trim() + " [olculen eleman]");
                    continue;
                }
            }

            // Empty accepted entries are ignored, since every string starts with "".
            if (list3.Any((string k) => k.Length > 0 && (parantezsiz == k || parantezsiz.StartsWith(k, StringComparison.Ordinal))))
            {
                continue;
            }

            (bool, bool?) tuple = DesenVeya(cumle, parantezsiz, bina);
            var (flag3, _) = tuple;
            bool? item2 = tuple.Item2;
            if (flag3 && item2 == true)
            {
                continue;
            }

            if (flag3)
            {
                bool? flag4 = item2;
                if (flag4 == false)
                {
                    list2.Add(item.Trim());
                    continue;
                }
            }

            // Clauses no pattern recognises are added as unknown, except those ending in "hariç"
            // (exclusions), which are dropped.
            if (flag3)
            {
                list.Add(item.Trim() + " [bina bilgisi yok]");
            }
            else if (!parantezsiz.EndsWith("hariç", StringComparison.Ordinal))
            {
                list.Add(item.Trim());
            }
        }

        return new OnKosulDurumuSonucu((list2.Count > 0) ? "UYGULANMAZ" : ((list.Count > 0) ? "BILINMIYOR" : "KESIN"), list2, list);
    }

    /// <summary>
    /// Tries each pattern in order on the raw lowercase clause, then on the parenthesis-free form;
    /// the first pattern that recognises it decides.
    /// </summary>
    private static (bool, bool?) IlkDesen(string c, string cp, JsonObject bina)
    {
        (string, OnKosulDegerlendirici.Desen)[] desenler = OnKosulDegerlendirici.Desenler;
        for (int i = 0; i < desenler.Length; i++)
        {
            OnKosulDegerlendirici.Desen item = desenler[i].Item2;
            (bool, bool?) tuple = item(c, bina);
            var (flag, item2) = tuple;
            if (!flag && cp != c)
            {
                (bool, bool?) tuple2 = item(cp, bina);
                flag = tuple2.Item1;
                item2 = tuple2.Item2;
            }

            if (flag)
            {
                return (true, item2);
            }
        }

        return (false, null);
    }

    /// <summary>
    /// For "veya" (or) clauses: any true branch makes it true, all recognised-false makes it false,
    /// otherwise unknown. Unrecognised branches count as not false.
    /// </summary>
    private static (bool, bool?) DesenVeya(string c, string cp, JsonObject bina)
    {
        List<string> list = OnKosulDegerlendirici.BolVeya(c);
        if (list.Count < 2)
        {
            (bool, bool?) tuple = IlkDesen(c, cp, bina);
            if (!tuple.Item1)
            {
                return tuple;
            }

            bool? item = tuple.Item2;
            bool flag = false;
            // A single-part clause still containing "veya" that evaluated false is downgraded to
            // unknown, since only one alternative was actually judged.
            if (!(item.GetValueOrDefault() == flag && item.HasValue) || !VeyaVar.IsMatch(c))
            {
                return tuple;
            }

            bool result = true;
            item = null;
            return (result, item);
        }

        List<(bool, bool?)> list2 = [.. list.Select((string x) => IlkDesen(x, Parantezsiz(x), bina))];
        if (list2.All(((bool, bool?) x) => !x.Item1))
        {
            bool result2 = false;
            bool? item2 = null;
            return (result2, item2);
        }

        if (list2.Any(((bool, bool?) x) => x.Item1 && x.Item2 == true))
        {
            return (true, true);
        }

        if (list2.All(((bool, bool?) x) => x.Item1 && x.Item2 == false))
        {
            return (true, false);
        }

        bool result3 = true;
        bool? item3 = null;
        return (result3, item3);
    }

    /// <summary>
    /// Strings are returned raw; other nodes as JSON text, and a missing node as "null", matching
    /// JS String(x).
    /// </summary>
    private static string JsDize(JsonNode? x)
    {
        JsonValue jsonValue = x as JsonValue;
        string value;
        string value2;
        if (jsonValue == null || !jsonValue.TryGetValue<string>(out value2))
        {
            value = x?.ToJsonString();
            if (value == null)
            {
                return "null";
            }
        }
        else
        {
            value = value2 ?? "";
        }

        return value;
    }

    /// <summary>
    /// Order matters: table lookup, then limit/value validity, then preconditions, then the zero
    /// check, then comparison. Not-applicable rules thus never produce a zero-measure line.
    /// With satirYazimi a passing measure also gets its BILGI line, ending " — uygun".
    /// </summary>
    public static DenetimSonucu KuralDenetle(string id, double? deger, string eleman, string olcu, JsonObject? bina = null, IReadOnlyList<Regex>? elemanKabul = null, ElemanFonksiyonu? elemanFn = null, double? tolerans = null, bool sifirGecerli = false, bool satirYazimi = false)
    {
        JsonObject jsonObject = Kural(id);
        if (jsonObject == null)
        {
            return new DenetimSonucu("TABLODA_YOK", "BULGU|BILGI|tablo|" + id + " DOGRULANMIS_KURALLAR.md'de YOK — kontrol atlandi");
        }

        // A rule without a usable limit gives a null operator and ends as SAYISAL_DEGIL.
        var (text, num, text2) = Sinir(jsonObject) ?? default((string, double, string));
        if (text == null || !deger.HasValue || !double.IsFinite(deger.Value))
        {
            return new DenetimSonucu("SAYISAL_DEGIL", null);
        }

        OnKosulDurumuSonucu on = OnKosulDurumu(jsonObject["kosul_on"]?.GetValue<string>(), bina, elemanKabul, elemanFn);
        if (on.Durum == "UYGULANMAZ")
        {
            return new DenetimSonucu("UYGULANMAZ", null, on);
        }

        // A zero or negative length/area/etc. means "not measured" unless the limit itself is 0 or
        // the caller declares zero valid.
        if ((double)deger <= 0.0 && SifirOlcusuz.Contains(text2) && num != 0.0 && !sifirGecerli)
        {
            return new DenetimSonucu("OLCU_SIFIR", "BULGU|BILGI|" + eleman + "|" + olcu + " " + JsSayi(Yuvarla1((double)deger)) + " " + text2 + " — 0/eksi, olculmemis sayildi; kural denetlenmedi [" + id + "]", on);
        }

        // Default tolerance: 0.5 mm for millimetre rules, otherwise 1e-6 to absorb floating error.
        // Strict > and < ignore tolerance; "=" uses it both ways.
        double num2 = tolerans ?? ((text2 == "mm") ? 0.5 : 1E-06);
        double item = num;
        bool flag = text switch
        {
            ">=" => (double)deger >= item - num2,
            "<=" => (double)deger <= item + num2,
            ">" => (double)deger > item,
            "<" => (double)deger < item,
            _ => Math.Abs((double)deger - item) <= num2,
        };
        JsonValue jsonValue = jsonObject["deger_formul"] as JsonValue;
        string text3;
        string value;
        text3 = (jsonValue != null && jsonValue.TryGetValue<string>(out value) && !string.IsNullOrWhiteSpace(value)) ? value : null;

        if (flag)
        {
            // A passing formula rule is not reported as compliant because only the base value was
            // compared.
            if (text3 != null)
            {
                return new DenetimSonucu("SAYISAL_DEGIL", null, on);
            }

            return new DenetimSonucu("UYGUN", satirYazimi ? "BULGU|BILGI|" + eleman + "|" + olcu + " " + JsSayi(Yuvarla1((double)deger)) + " " + text2 + "; sinir " + SinirMetni((text, num, text2)) + " [" + id + "] — uygun" : null, on);
        }

        string value2 = jsonObject["seviye"]?.GetValue<string>() ?? "";
        // Only a "hata" level rule with fully certain preconditions is reported as HATA;
        // everything else is downgraded to UYARI.
        string text4 = ((!(value2 == "hata") || on.Durum != "KESIN") ? "UYARI" : "HATA");
        string text5 = ((value2 != "hata") ? (" — kural seviyesi " + value2) : ((on.Bilinmeyen.Count > 0) ? (" — on kosul dogrulanamadi: " + string.Join(" / ", on.Bilinmeyen)) : ""));
        if (text3 != null)
        {
            text5 = text5 + " — formullu kural: " + text3 + "; " + JsSayi(item) + " yalniz taban";
        }

        return new DenetimSonucu("AYKIRI", "BULGU|" + text4 + "|" + eleman + "|" + olcu + " " + JsSayi(Yuvarla1((double)deger)) + " " + text2 + "; sinir " + SinirMetni((text, num, text2)) + " [" + id + "]" + text5, on);
    }

    public static Doku AyristirOlcu(string metin)
    {
        string kod = "";
        string baslik = "";
        List<Olcu> list = [];
        List<string> list2 = [];
        // Line format: KONTROL|code|title, OLCU|element|k=v;k=v..., BULGU lines passed through;
        // other lines are ignored. Pipes after the element are rejoined before splitting on ';'.
        string[] array = metin.Split('\n');
        for (int i = 0; i < array.Length; i++)
        {
            string text = array[i];
            string text2 = (text.EndsWith('\r') ? text[..^1] : text);
            string[] array2 = text2.Split('|');
            if (array2[0] == "KONTROL")
            {
                kod = ((array2.Length > 1) ? array2[1] : "undefined");
                baslik = string.Join("|", array2.Skip(2));
                continue;
            }

            if (array2[0] == "OLCU" && array2.Length >= 3)
            {
                Dictionary<string, object> dictionary = new(StringComparer.Ordinal);
                string[] array3 = string.Join("|", array2.Skip(2)).Split(';');
                for (int j = 0; j < array3.Length; j++)
                {
                    string text3 = array3[j];
                    int num = text3.IndexOf('=');
                    if (num > 0)
                    {
                        string text4 = JsTrim(text3[..num]);
                        string v = JsTrim(text3[(num + 1)..]);
                        // Values that parse as JS numbers are stored as double, others as the
                        // trimmed text.
                        dictionary[text4] = (JsSayiyaCevir(v) ?? ((object)v));
                    }
                }

                list.Add(new Olcu(array2[1], dictionary));
            }
            else if (array2[0] == "BULGU")
            {
                list2.Add(text2);
            }
        }

        return new Doku(kod, baslik, list, list2);
    }

    /// <summary>
    /// JavaScript's String.prototype.trim whitespace set, including U+2000–U+200A.
    /// </summary>
    private static bool JsBosluk(char c)
    {
        bool result;
        switch (c)
        {
            case '\t':
            case '\n':
            case '\u000b':
            case '\f':
            case '\r':
            case ' ':
            case '\u00a0':
            case '\u1680':
            case '\u2028':
            case '\u2029':
            case '\u202f':
            case '\u205f':
            case '\u3000':
            case '\ufeff':
                result = true;
                break;
            default:
                result = false;
                break;
        }

        if (!result)
        {
            if (c >= '\u2000')
            {
                return c <= '\u200a';
            }

            return false;
        }

        return result;
    }

    private static string JsTrim(string s)
    {
        int num = 0;
        int num2 = s.Length;
        while (num < num2 && JsBosluk(s[num]))
        {
            num++;
        }

        while (num2 > num && JsBosluk(s[num2 - 1]))
        {
            num2--;
        }

        return s[num..num2];
    }

    /// <summary>
    /// Groups BILGI lines whose text (from field 3 on) differs only in numbers; groups larger than
    /// esik collapse into one summary line naming up to three example elements. Non-BILGI lines
    /// stay first, in order.
    /// </summary>
    public static List<string> EkOzetle(IEnumerable<string> satirlar, int esik)
    {
        List<string> list = [];
        Dictionary<string, List<string[]>> dictionary = new(StringComparer.Ordinal);
        List<string> list2 = [];
        foreach (string satir in satirlar)
        {
            string[] array = satir.Split('|');
            if (array.Length < 2 || array[1] != "BILGI")
            {
                list2.Add(satir);
                continue;
            }

            string text = Rakam.Replace(string.Join("|", array.Skip(3)), "N");
            if (!dictionary.TryGetValue(text, out List<string[]>? value))
            {
                dictionary[text] = value = [];
                list.Add(text);
            }

            value.Add(array);
        }

        List<string> list3 = new(list2);
        foreach (string item in list)
        {
            List<string[]> list4 = dictionary[item];
            if (list4.Count <= esik)
            {
                foreach (string[] item2 in list4)
                {
                    list3.Add(string.Join("|", item2));
                }

                continue;
            }

            // Numbers before " mm" are replaced with "…" in the summary text since they vary per
            // element.
            list3.Add("BULGU|BILGI|" + list4.Count + " eleman|" + RakamMm.Replace(string.Join("|", list4[0].Skip(3)), "…") + " (ozet; ornek: " + string.Join(", ", list4.Take(3).Select((string[] p) => (p.Length > 2) ? p[2] : "undefined")) + ")");
        }

        return list3;
    }

    public static Func<string, JsonObject?, string> Degerlendirici(string kod, string baslik, Func<Olcu, JsonObject, IEnumerable<KuralIstegi>> kurallar, Func<Olcu, IEnumerable<string>>? ekBulgu = null, Func<List<Olcu>, JsonObject, IEnumerable<KuralIstegi>>? grupKurallari = null, int? ekOzetEsik = null)
    {
        return (string metin, JsonObject? bina0) =>
        {
            Doku doku = AyristirOlcu(metin);
            JsonObject bina = bina0 ?? new JsonObject();
            List<string> list = new(doku.Gecen);
            int uygulanmaz = 0;
            int denetlenen = 0;
            int sifir = 0;
            List<string> yok = [];
            List<string> ekBulguSatirlari = [];
            List<string> sifirSatir = [];
            foreach (Olcu olcu in doku.Olculer)
            {
                // Each rule id is checked at most once per measurement, even if requested
                // repeatedly.
                HashSet<string> hashSet = new(StringComparer.Ordinal);
                foreach (KuralIstegi item in kurallar(olcu, bina))
                {
                    if (hashSet.Add(item.Id))
                    {
                        uy(olcu.Eleman, item);
                    }
                }

                if (ekBulgu != null)
                {
                    ekBulguSatirlari.AddRange(ekBulgu(olcu));
                }
            }

            // ekOzetEsik null or <= 0 disables summarising of extra findings.
            list.AddRange((ekOzetEsik > 0) ? EkOzetle(ekBulguSatirlari, ekOzetEsik.Value) : ekBulguSatirlari);
            if (grupKurallari != null)
            {
                foreach (KuralIstegi item2 in grupKurallari(doku.Olculer, bina))
                {
                    uy(item2.Eleman ?? "undefined", item2);
                }
            }

            // Zero-measure lines are always summarised with threshold 3.
            list.AddRange(EkOzetle(sifirSatir, 3));
            list.AddRange(yok);
            if (doku.Olculer.Count > 0)
            {
                list.Add("BULGU|BILGI|ozet|" + doku.Olculer.Count + " eleman olculdu; kural x olcu denetlenen " + denetlenen + ", bina profiline gore uygulanmayan " + uygulanmaz + ((sifir > 0) ? (", 0/eksi olcu (olculmemis) " + sifir) : ""));
            }

            StringBuilder stringBuilder = new("KONTROL|" + kod + "|" + baslik + "\n");
            foreach (string item3 in list)
            {
                stringBuilder.Append(item3).Append('\n');
            }

            // SAYI is the count of finding lines, excluding the KONTROL header.
            return stringBuilder.Append("SAYI|").Append(list.Count).ToString();
            void uy(string eleman, KuralIstegi q)
            {
                DenetimSonucu denetimSonucu = KuralDenetle(q.Id, q.Deger, eleman, q.Olcu, bina, q.ElemanKabul, q.ElemanFn, null, q.SifirGecerli, q.SatirYazimiVar);
                if (denetimSonucu.Durum == "UYGULANMAZ")
                {
                    uygulanmaz++;
                }
                else if (denetimSonucu.Durum == "TABLODA_YOK")
                {
                    // Missing-table findings are deduplicated and listed once at the end rather
                    // than inline.
                    if (!yok.Contains(denetimSonucu.Bulgu))
                    {
                        yok.Add(denetimSonucu.Bulgu);
                    }
                }
                else
                {
                    if (denetimSonucu.Durum == "OLCU_SIFIR")
                    {
                        sifir++;
                        sifirSatir.Add(denetimSonucu.Bulgu);
                        return;
                    }

                    if (denetimSonucu.Durum != "SAYISAL_DEGIL")
                    {
                        denetlenen++;
                    }
                }

                if (denetimSonucu.Bulgu != null && denetimSonucu.Durum != "TABLODA_YOK")
                {
                    list.Add(denetimSonucu.Bulgu);
                }
            }
        };
    }

    public sealed record OnKosulDurumuSonucu(string Durum, List<string> Saglanmayan, List<string> Bilinmeyen);

    public sealed record DenetimSonucu(string Durum, string? Bulgu, OnKosulDurumuSonucu? On = null);

    public sealed record Olcu(string Eleman, Dictionary<string, object> A)
    {
        public double? Sayi(string ad)
        {
            if (A.TryGetValue(ad, out object? value) && value is double sayi)
            {
                return sayi;
            }

            return null;
        }

        public string? Metin(string ad)
        {
            if (!A.TryGetValue(ad, out object? value))
            {
                return null;
            }

            // Non-string values are doubles, as AyristirOlcu stores only those two kinds.
            return value as string ?? JsSayi((double)value!);
        }
    }

    public sealed record Doku(string Kod, string Baslik, List<Olcu> Olculer, List<string> Gecen);

    /// <summary>SatirYazimiVar: the rule's line is written even when the measure passes.</summary>
    public sealed record KuralIstegi(string Id, double? Deger, string Olcu, IReadOnlyList<Regex>? ElemanKabul = null, ElemanFonksiyonu? ElemanFn = null, string? Eleman = null, bool SifirGecerli = false, bool SatirYazimiVar = false);

    public delegate bool? ElemanFonksiyonu(string parantezsiz, string hamKucuk);
}
