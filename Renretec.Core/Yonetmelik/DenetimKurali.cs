/*
 * Checks numeric measurements against rules looked up by id, and turns pipe-separated measurement
 * text into a report of findings. Degerlendirici returns a function that parses the text with
 * AyristirOlcu. It asks the caller's rule builder for KuralIstegi records per measured element and
 * runs each through KuralDenetle. KuralDenetle reads the limit with Sinir, classifies
 * preconditions with OnKosulDurumu, and compares the value with a tolerance. Results feed counters
 * and line lists shared inside that closure. The output is a KONTROL header, the collected lines
 * and a closing SAYI count. The number formatting and parsing helpers follow JavaScript's
 * conversion rules, so numbers print in that form.
 */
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

    /// <summary>
    /// Returned by KuralDenetle when a zero or negative measure in one of the SifirOlcusuz units is
    /// treated as not measured.
    /// </summary>
    public const string OLCU_SIFIR = "OLCU_SIFIR";

    /// <summary>
    /// ECMAScript makes \d and \b ASCII-only, so digits from other scripts are not treated as
    /// numbers.
    /// </summary>
    private const RegexOptions E = RegexOptions.ECMAScript | RegexOptions.CultureInvariant;

    /// <summary>
    /// The word boundary is ASCII-only under ECMAScript, so a non-ASCII letter directly next to
    /// "veya" still counts as a boundary.
    /// </summary>
    private static readonly Regex VeyaVar = new("\\bveya\\b", RegexOptions.ECMAScript);

    /// <summary>
    /// Matches only an innermost group, one that contains no further parentheses; Parantezsiz
    /// repeats it to peel nested groups.
    /// </summary>
    private static readonly Regex IcParantez = new("\\([^()]*\\)", E);

    /// <summary>
    /// Built without ECMAScript, so \s here also covers Unicode whitespace.
    /// </summary>
    private static readonly Regex Bosluk = new("\\s+");

    /// <summary>
    /// Units in which a value of 0 or below means "not measured" rather than a real reading, unless
    /// the limit itself is 0 or the caller passes sifirGecerli.
    /// </summary>
    public static readonly IReadOnlySet<string> SifirOlcusuz = new HashSet<string>(["mm", "cm", "m", "mm2", "m2", "m3", "m2K/W", "1:x"]);

    /// <summary>
    /// Integers or dot-decimals; EkOzetle replaces each with N so that lines differing only in
    /// numbers fall into one group.
    /// </summary>
    private static readonly Regex Rakam = new("\\d+(?:\\.\\d+)?", E);

    /// <summary>
    /// The lookahead keeps " mm" in place, so in a summary line only numbers followed by that unit
    /// become an ellipsis.
    /// </summary>
    private static readonly Regex RakamMm = new("\\d+(?:\\.\\d+)?(?= mm)", E);

    /// <summary>
    /// Any other operator text makes Sinir return null, and KuralDenetle then reports
    /// SAYISAL_DEGIL.
    /// </summary>
    private static readonly HashSet<string> Islemler = new([">=", "<=", ">", "<", "="]);

    /// <summary>
    /// Built once on first use; TryAdd keeps the first rule for a repeated id and ignores later
    /// ones.
    /// </summary>
    private static readonly Lazy<Dictionary<string, JsonObject>> _kurallar = new(delegate
    {
        Dictionary<string, JsonObject> sozluk = new(StringComparer.Ordinal);
        foreach (JsonObject kural in KuralSozlugu.Kurallar)
        {
            sozluk.TryAdd(kural["id"].GetValue<string>(), kural);
        }

        return sozluk;
    });

    public static string Kucuk(string s)
    {
        return OnKosulDegerlendirici.Kucuk(s);
    }

    /// <summary>
    /// Loops until nothing changes, removing groups from the inside out. For "a (b (c)) d", pass
    /// one gives "a (b  ) d", pass two gives "a   d", and the final collapse gives "a d".
    /// Unbalanced parentheses are left in place.
    /// </summary>
    public static string Parantezsiz(string s)
    {
        string metin = s;
        string onceki;
        do
        {
            onceki = metin;
            metin = IcParantez.Replace(metin, " ");
        }
        while (metin != onceki);
        return Bosluk.Replace(metin, " ").Trim();
    }

    public static List<string> Cumlecikler(string s)
    {
        return OnKosulDegerlendirici.Bol(s);
    }

    /// <summary>
    /// Null for an unknown id; KuralDenetle turns that into a TABLODA_YOK result.
    /// </summary>
    public static JsonObject? Kural(string id)
    {
        if (!_kurallar.Value.TryGetValue(id, out var value))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Null when the operator is missing, not a string, or not in Islemler, or when the value
    /// cannot be read. A missing or non-string unit becomes "" rather than null.
    /// </summary>
    public static (string Islem, double Deger, string Birim)? Sinir(JsonObject k)
    {
        string islem;
        JsonValue islemDugumu = k["islem"] as JsonValue;
        islem = (islemDugumu != null && islemDugumu.TryGetValue<string>(out string islemMetni)) ? islemMetni : null;
        double? deger = OnKosulDegerlendirici.SayiOku(k["deger"]);
        if (islem == null || !Islemler.Contains(islem) || !deger.HasValue)
        {
            return null;
        }

        string birim;
        JsonValue birimDugumu = k["birim"] as JsonValue;
        string birimMetni;
        string birim2;
        if (birimDugumu == null || !birimDugumu.TryGetValue<string>(out birimMetni))
        {
            birim2 = "";
        }
        else
        {
            birim2 = birimMetni ?? "";
        }

        birim = birim2;
        return (islem, deger.Value, birim);
    }

    /// <summary>
    /// For example ("&gt;=", 90, "cm") gives "&gt;= 90 cm"; an empty unit adds no trailing space.
    /// </summary>
    public static string SinirMetni((string Islem, double Deger, string Birim) s)
    {
        return s.Islem + " " + JsSayi(s.Deger) + ((s.Birim.Length > 0) ? (" " + s.Birim) : "");
    }

    /// <summary>
    /// Formats like JavaScript's number-to-string conversion: 0.000001 gives "0.000001", 1e-7 gives
    /// "1e-7", 1e21 gives "1e+21". The zero test also catches -0, which prints as "0".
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

        double d = Math.Abs(v);
        // "R" yields the shortest round-trip digits, sometimes in exponent form such as "1E-07".
        // That form is split into mantissa and exponent below.
        string rMetni = d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        int eKonumu = rMetni.IndexOfAny(['E', 'e']);
        string mantis = ((eKonumu < 0) ? rMetni : rMetni[..eKonumu]);
        int us = ((eKonumu < 0) ? 0 : int.Parse(rMetni[(eKonumu + 1)..], System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture));
        int noktaKonumu = mantis.IndexOf('.');
        if (noktaKonumu < 0)
        {
            noktaKonumu = mantis.Length;
        }

        string basamaklar = mantis.Replace(".", "");
        // Leading zeros shift the point. For 0.05, "R" gives "0.05", the digits are "005" with 2
        // leading zeros, and noktaYeri = 1 + 0 - 2 = -1, which gives "0." + "0" + "5".
        int bastakiSifirlar = basamaklar.Length - basamaklar.TrimStart('0').Length;
        // Trailing zeros are dropped here and padded back in the integer branch, so the digit
        // string holds only significant digits.
        basamaklar = basamaklar.TrimStart('0').TrimEnd('0');
        // noktaYeri is the position of the decimal point relative to the significant digits; 1234.5
        // gives digits "12345" and noktaYeri = 4, so it falls into the "123" + "." + "45" style branch.
        int noktaYeri = noktaKonumu + us - bastakiSifirlar;
        int basamakSayisi = basamaklar.Length;
        string govde;
        // Plain integer form up to 21 integer digits, padding zeros on the right, e.g. 1500 ->
        // digits "15", noktaYeri 4 -> "1500".
        if (basamakSayisi <= noktaYeri && noktaYeri <= 21)
        {
            govde = basamaklar + new string('0', noktaYeri - basamakSayisi);
        }
        else if (0 < noktaYeri && noktaYeri <= 21)
        {
            // Point inside the digits: 12.5 has digits "125" and noktaYeri 2, which gives "12" +
            // "." + "5".
            govde = basamaklar[..noktaYeri] + "." + basamaklar[noktaYeri..];
        }
        else if (-6 < noktaYeri && noktaYeri <= 0)
        {
            // Small fractions down to the -6 boundary get leading zeros. For 1e-7, noktaYeri is
            // -6, so it falls through to the exponent branch.
            govde = "0." + new string('0', -noktaYeri) + basamaklar;
        }
        else
        {
            // Exponent form: one digit before the point, e.g. digits "15", noktaYeri = 23 -> "1.5e+22".
            int bilimselUs = noktaYeri - 1;
            string mantisMetni = ((basamakSayisi != 1) ? (basamaklar[..1] + "." + basamaklar[1..]) : basamaklar);
            string usHarfi = "e";
            string usIsareti = ((bilimselUs >= 0) ? "+" : "-");
            int mutlakUs = Math.Abs(bilimselUs);
            govde = mantisMetni + usHarfi + usIsareti + mutlakUs.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return ((v < 0.0) ? "-" : "") + govde;
    }

    /// <summary>
    /// Halves round toward positive infinity: 2.5 gives 3 and -2.5 gives -2 (floor -3, remainder
    /// 0.5). NaN fails the comparison and returns floor(NaN).
    /// </summary>
    public static double JsYuvarla(double x)
    {
        double taban = Math.Floor(x);
        if (!(x - taban >= 0.5))
        {
            return taban;
        }

        return taban + 1.0;
    }

    /// <summary>
    /// One decimal place: 12.34 becomes 123.4, rounds to 123, and is divided back to 12.3.
    /// </summary>
    public static double Yuvarla1(double v)
    {
        return JsYuvarla(v * 10.0) / 10.0;
    }

    /// <summary>
    /// Follows JavaScript's string-to-number conversion. An empty string gives null here, while a
    /// whitespace-only string gives 0. A null result means "not a number", and AyristirOlcu then
    /// keeps the text.
    /// </summary>
    public static double? JsSayiyaCevir(string v)
    {
        if (v.Length == 0)
        {
            return null;
        }

        string text = JsTrim(v);
        if (text.Length == 0)
        {
            return 0.0;
        }

        // A sign is not accepted before a 0x, 0o or 0b prefix. A bare "0x" is too short for this
        // branch and is rejected by the character filter below.
        if (text.Length > 2 && text[0] == '0' && (text[1] is 'x' or 'X' or 'o' or 'O' or 'b' or 'B'))
        {
            int taban = (text[1] is 'x' or 'X') ? 16 : ((text[1] is 'o' or 'O') ? 8 : 2);
            double toplam = 0.0;
            foreach (char c in text[2..])
            {
                // Non-digit characters map to 99, which always fails the base check and rejects
                // the string.
                int basamak = (c >= '0' && c <= '9') ? c - '0' : ((c >= 'a' && c <= 'f') ? c - 'a' + 10 : ((c >= 'A' && c <= 'F') ? c - 'A' + 10 : 99));
                if (basamak >= taban)
                {
                    return null;
                }

                toplam = toplam * taban + basamak;
            }

            // A very long prefixed literal can overflow to infinity and is rejected.
            if (!double.IsFinite(toplam))
            {
                return null;
            }

            return toplam;
        }

        foreach (char c in text)
        {
            // The filter rejects words such as "Infinity", as well as separators. TryParse then
            // rejects badly ordered combinations such as "1.2.3".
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
    /// Each clause passes through filters in a fixed order: element regexes, then the element
    /// callback, then the building's accepted preconditions, then the shared patterns. Any
    /// unsatisfied clause makes the result UYGULANMAZ. Otherwise any unknown clause makes it
    /// BILINMIYOR, and otherwise it is KESIN.
    /// </summary>
    public static OnKosulDurumuSonucu OnKosulDurumu(string onKosul, JsonObject? bina = null, IReadOnlyList<Regex>? elemanKabul = null, ElemanFonksiyonu? elemanFn = null)
    {
        bina ??= new JsonObject();
        elemanKabul ??= [];
        List<string> bilinmeyen = [];
        List<string> saglanmayan = [];
        List<string> kabulEdilen = [];
        // Accepted entries are normalized like the clauses (lowercase, parentheses removed) so the
        // comparison below lines up. Non-string entries are compared as their JSON text.
        if (bina["kabulOnKosul"] is JsonArray kabulOnKosul)
        {
            foreach (JsonNode node in kabulOnKosul)
            {
                kabulEdilen.Add(Parantezsiz(Kucuk(JsDize(node))));
            }
        }

        foreach (string cumlecik in Cumlecikler(onKosul))
        {
            string cumle = Kucuk(cumlecik).Trim();
            if (cumle.Length == 0)
            {
                continue;
            }

            string parantezsiz = Parantezsiz(cumle);
            if (elemanKabul.Any((Regex r) => r.IsMatch(cumle) || r.IsMatch(parantezsiz)))
            {
                continue;
            }

            if (elemanFn != null)
            {
                // True counts as satisfied and false rules the clause out for this element. Null
                // leaves the clause to the later checks.
                bool? elemanKarari = elemanFn(parantezsiz, cumle);
                if (elemanKarari == true)
                {
                    continue;
                }

                bool? elemanKarari2 = elemanKarari;
                if (elemanKarari2 == false)
                {
                    saglanmayan.Add(cumlecik.Trim() + " [olculen eleman]");
                    continue;
                }
            }

            // Exact or prefix match: an accepted "bodrum kat" also covers "bodrum kat tabani".
            // Empty entries are skipped so they cannot accept every clause.
            if (kabulEdilen.Any((string k) => k.Length > 0 && (parantezsiz == k || parantezsiz.StartsWith(k, StringComparison.Ordinal))))
            {
                continue;
            }

            (bool, bool?) desenSonucu = DesenVeya(cumle, parantezsiz, bina);
            var (tanindi, _) = desenSonucu;
            bool? saglandi = desenSonucu.Item2;
            if (tanindi && saglandi == true)
            {
                continue;
            }

            if (tanindi)
            {
                bool? saglandi2 = saglandi;
                if (saglandi2 == false)
                {
                    saglanmayan.Add(cumlecik.Trim());
                    continue;
                }
            }

            // Recognized but undecided means the building data lacks the needed field. An
            // unrecognized clause ending in "hariç" is dropped instead of being listed as unknown.
            if (tanindi)
            {
                bilinmeyen.Add(cumlecik.Trim() + " [bina bilgisi yok]");
            }
            else if (!parantezsiz.EndsWith("hariç", StringComparison.Ordinal))
            {
                bilinmeyen.Add(cumlecik.Trim());
            }
        }

        return new OnKosulDurumuSonucu((saglanmayan.Count > 0) ? "UYGULANMAZ" : ((bilinmeyen.Count > 0) ? "BILINMIYOR" : "KESIN"), saglanmayan, bilinmeyen);
    }

    /// <summary>
    /// The first pattern in Desenler order that recognizes the clause decides. The paren-stripped
    /// text is tried for a pattern only when the raw text was not recognized and differs from it.
    /// </summary>
    private static (bool, bool?) IlkDesen(string c, string cp, JsonObject bina)
    {
        (string, OnKosulDegerlendirici.Desen)[] desenler = OnKosulDegerlendirici.Desenler;
        for (int i = 0; i < desenler.Length; i++)
        {
            OnKosulDegerlendirici.Desen desen = desenler[i].Item2;
            (bool, bool?) sonuc = desen(c, bina);
            var (tanindi, saglandi) = sonuc;
            if (!tanindi && cp != c)
            {
                (bool, bool?) parantezsizSonuc = desen(cp, bina);
                tanindi = parantezsizSonuc.Item1;
                saglandi = parantezsizSonuc.Item2;
            }

            if (tanindi)
            {
                return (true, saglandi);
            }
        }

        return (false, null);
    }

    /// <summary>
    /// An "or" clause is satisfied if any branch is satisfied and unsatisfied only if every branch
    /// is recognized and unsatisfied. For example, branches (true, false) and (false, null) give
    /// (true, null), meaning recognized but unknown.
    /// </summary>
    private static (bool, bool?) DesenVeya(string c, string cp, JsonObject bina)
    {
        List<string> dallar = OnKosulDegerlendirici.BolVeya(c);
        if (dallar.Count < 2)
        {
            (bool, bool?) sonuc = IlkDesen(c, cp, bina);
            if (!sonuc.Item1)
            {
                return sonuc;
            }

            bool? saglandi = sonuc.Item2;
            bool flag = false;
            // A single-branch result of false is softened to unknown when the clause still
            // contains the word veya, so an unsplit alternative cannot rule the rule out.
            if (!(saglandi.GetValueOrDefault() == flag && saglandi.HasValue) || !VeyaVar.IsMatch(c))
            {
                return sonuc;
            }

            bool result = true;
            saglandi = null;
            return (result, saglandi);
        }

        List<(bool, bool?)> dalSonuclari = [.. dallar.Select((string x) => IlkDesen(x, Parantezsiz(x), bina))];
        // No branch was recognized, so the caller treats the whole clause as unrecognized.
        if (dalSonuclari.All(((bool, bool?) x) => !x.Item1))
        {
            bool result2 = false;
            bool? item2 = null;
            return (result2, item2);
        }

        if (dalSonuclari.Any(((bool, bool?) x) => x.Item1 && x.Item2 == true))
        {
            return (true, true);
        }

        if (dalSonuclari.All(((bool, bool?) x) => x.Item1 && x.Item2 == false))
        {
            return (true, false);
        }

        bool result3 = true;
        bool? item3 = null;
        return (result3, item3);
    }

    /// <summary>
    /// String values come back unchanged and other nodes as their JSON text. A null node gives
    /// "null", as JavaScript's String(null) does.
    /// </summary>
    private static string JsDize(JsonNode? x)
    {
        JsonValue dugum = x as JsonValue;
        string metin;
        string dize;
        if (dugum == null || !dugum.TryGetValue<string>(out dize))
        {
            metin = x?.ToJsonString();
            if (metin == null)
            {
                return "null";
            }
        }
        else
        {
            metin = dize ?? "";
        }

        return metin;
    }

    /// <summary>
    /// Order matters: table lookup, then limit/value validity, then preconditions, then the zero
    /// check, then comparison. Not-applicable rules thus never produce a zero-measure line.
    /// With satirYazimi a passing measure also gets its BILGI line, ending " — uygun".
    /// </summary>
    public static DenetimSonucu KuralDenetle(string id, double? deger, string eleman, string olcu, JsonObject? bina = null, IReadOnlyList<Regex>? elemanKabul = null, ElemanFonksiyonu? elemanFn = null, double? tolerans = null, bool sifirGecerli = false, bool satirYazimi = false)
    {
        JsonObject kural = Kural(id);
        if (kural == null)
        {
            return new DenetimSonucu("TABLODA_YOK", "BULGU|BILGI|tablo|" + id + " DOGRULANMIS_KURALLAR.md'de YOK — kontrol atlandi");
        }

        // When Sinir returns null, the default tuple has a null operator, which the next check
        // reports as SAYISAL_DEGIL.
        var (islem, sinirDeger, birim) = Sinir(kural) ?? default((string, double, string));
        if (islem == null || !deger.HasValue || !double.IsFinite(deger.Value))
        {
            return new DenetimSonucu("SAYISAL_DEGIL", null);
        }

        // A missing kosul_on is passed on as null.
        OnKosulDurumuSonucu on = OnKosulDurumu(kural["kosul_on"]?.GetValue<string>(), bina, elemanKabul, elemanFn);
        if (on.Durum == "UYGULANMAZ")
        {
            return new DenetimSonucu("UYGULANMAZ", null, on);
        }

        // For example, a value of 0 cm against ">= 90 cm" gives OLCU_SIFIR with a "0 cm — 0/eksi"
        // line. A rule whose limit is 0, or a call with sifirGecerli, compares the value normally.
        if ((double)deger <= 0.0 && SifirOlcusuz.Contains(birim) && sinirDeger != 0.0 && !sifirGecerli)
        {
            return new DenetimSonucu("OLCU_SIFIR", "BULGU|BILGI|" + eleman + "|" + olcu + " " + JsSayi(Yuvarla1((double)deger)) + " " + birim + " — 0/eksi, olculmemis sayildi; kural denetlenmedi [" + id + "]", on);
        }

        // The tolerance applies only to >=, <= and =, while > and < compare exactly. With the
        // default mm tolerance, 899.5 mm passes ">= 900 mm".
        double tol = tolerans ?? ((birim == "mm") ? 0.5 : 1E-06);
        double sinir = sinirDeger;
        bool uygun = islem switch
        {
            ">=" => (double)deger >= sinir - tol,
            "<=" => (double)deger <= sinir + tol,
            ">" => (double)deger > sinir,
            "<" => (double)deger < sinir,
            _ => Math.Abs((double)deger - sinir) <= tol,
        };
        JsonValue formulDugumu = kural["deger_formul"] as JsonValue;
        string formul;
        string formulMetni;
        // The rule counts as formula-based only if deger_formul is a non-blank string.
        formul = (formulDugumu != null && formulDugumu.TryGetValue<string>(out formulMetni) && !string.IsNullOrWhiteSpace(formulMetni)) ? formulMetni : null;

        if (uygun)
        {
            if (formul != null)
            {
                // A passing formula rule yields SAYISAL_DEGIL with no line, which Degerlendirici
                // does not count as checked.
                return new DenetimSonucu("SAYISAL_DEGIL", null, on);
            }

            return new DenetimSonucu("UYGUN", satirYazimi ? "BULGU|BILGI|" + eleman + "|" + olcu + " " + JsSayi(Yuvarla1((double)deger)) + " " + birim + "; sinir " + SinirMetni((islem, sinirDeger, birim)) + " [" + id + "] — uygun" : null, on);
        }

        string seviye = kural["seviye"]?.GetValue<string>() ?? "";
        // HATA only when the rule level is "hata" and every precondition is confirmed (KESIN). A
        // "hata" rule with unknown preconditions becomes UYARI and lists those clauses.
        string onem = ((!(seviye == "hata") || on.Durum != "KESIN") ? "UYARI" : "HATA");
        string ekMetin = ((seviye != "hata") ? (" — kural seviyesi " + seviye) : ((on.Bilinmeyen.Count > 0) ? (" — on kosul dogrulanamadi: " + string.Join(" / ", on.Bilinmeyen)) : ""));
        if (formul != null)
        {
            ekMetin = ekMetin + " — formullu kural: " + formul + "; " + JsSayi(sinir) + " yalniz taban";
        }

        return new DenetimSonucu("AYKIRI", "BULGU|" + onem + "|" + eleman + "|" + olcu + " " + JsSayi(Yuvarla1((double)deger)) + " " + birim + "; sinir " + SinirMetni((islem, sinirDeger, birim)) + " [" + id + "]" + ekMetin, on);
    }

    /// <summary>
    /// Splits the text on \n and drops any trailing \r. KONTROL sets the code and title, and a
    /// later KONTROL line overrides an earlier one. OLCU|element|k=v;k=v lines become Olcu records,
    /// BULGU lines are kept verbatim, and all other lines are ignored. For example, "OLCU|K1|en=90;
    /// not=ok" gives element "K1" with en = 90.0 and not = "ok".
    /// </summary>
    public static Doku AyristirOlcu(string metin)
    {
        string kod = "";
        string baslik = "";
        List<Olcu> olculer = [];
        List<string> gecen = [];
        string[] satirlar = metin.Split('\n');
        for (int i = 0; i < satirlar.Length; i++)
        {
            string hamSatir = satirlar[i];
            string satir = (hamSatir.EndsWith('\r') ? hamSatir[..^1] : hamSatir);
            string[] alanlar = satir.Split('|');
            if (alanlar[0] == "KONTROL")
            {
                kod = ((alanlar.Length > 1) ? alanlar[1] : "undefined");
                // The title is rejoined with "|" so that pipes inside it survive.
                baslik = string.Join("|", alanlar.Skip(2));
                continue;
            }

            if (alanlar[0] == "OLCU" && alanlar.Length >= 3)
            {
                Dictionary<string, object> degerler = new(StringComparer.Ordinal);
                // Fields after the element name are rejoined before splitting on ';', so a "|"
                // inside a value is kept.
                string[] ciftler = string.Join("|", alanlar.Skip(2)).Split(';');
                for (int j = 0; j < ciftler.Length; j++)
                {
                    string cift = ciftler[j];
                    int esitYeri = cift.IndexOf('=');
                    // A pair without '=', or with '=' first, is skipped. A repeated key keeps its
                    // last value, and an empty value stays as the string "".
                    if (esitYeri > 0)
                    {
                        string ad = JsTrim(cift[..esitYeri]);
                        string v = JsTrim(cift[(esitYeri + 1)..]);
                        degerler[ad] = (JsSayiyaCevir(v) ?? ((object)v));
                    }
                }

                olculer.Add(new Olcu(alanlar[1], degerler));
            }
            else if (alanlar[0] == "BULGU")
            {
                gecen.Add(satir);
            }
        }

        return new Doku(kod, baslik, olculer, gecen);
    }

    /// <summary>
    /// Whitespace and line terminators as JavaScript's trim defines them: the listed characters
    /// plus U+2000 to U+200A. Unlike string.Trim, characters such as U+0085 are kept.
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
        int bas = 0;
        int son = s.Length;
        while (bas < son && JsBosluk(s[bas]))
        {
            bas++;
        }

        while (son > bas && JsBosluk(s[son - 1]))
        {
            son--;
        }

        return s[bas..son];
    }

    /// <summary>
    /// Groups BILGI lines by their text from the fourth field on, with every number replaced by N.
    /// Non-BILGI lines come first in their original order. A group larger than esik collapses into
    /// one line with its count and the first three element names. For example, with esik 3, four
    /// "en N mm" lines from K1 to K4 become "BULGU|BILGI|4 eleman|en … mm (ozet; ornek: K1, K2,
    /// K3)".
    /// </summary>
    public static List<string> EkOzetle(IEnumerable<string> satirlar, int esik)
    {
        List<string> desenSirasi = [];
        Dictionary<string, List<string[]>> gruplar = new(StringComparer.Ordinal);
        List<string> digerSatirlar = [];
        foreach (string satir in satirlar)
        {
            string[] alanlar = satir.Split('|');
            if (alanlar.Length < 2 || alanlar[1] != "BILGI")
            {
                digerSatirlar.Add(satir);
                continue;
            }

            string desen = Rakam.Replace(string.Join("|", alanlar.Skip(3)), "N");
            if (!gruplar.TryGetValue(desen, out List<string[]>? grup))
            {
                gruplar[desen] = grup = [];
                desenSirasi.Add(desen);
            }

            grup.Add(alanlar);
        }

        List<string> sonuc = new(digerSatirlar);
        foreach (string desen2 in desenSirasi)
        {
            List<string[]> grupSatirlari = gruplar[desen2];
            // Groups at or below the threshold are re-emitted line by line, rejoined from their
            // fields.
            if (grupSatirlari.Count <= esik)
            {
                foreach (string[] satirAlanlari in grupSatirlari)
                {
                    sonuc.Add(string.Join("|", satirAlanlari));
                }

                continue;
            }

            sonuc.Add("BULGU|BILGI|" + grupSatirlari.Count + " eleman|" + RakamMm.Replace(string.Join("|", grupSatirlari[0].Skip(3)), "…") + " (ozet; ornek: " + string.Join(", ", grupSatirlari.Take(3).Select((string[] p) => (p.Length > 2) ? p[2] : "undefined")) + ")");
        }

        return sonuc;
    }

    /// <summary>
    /// The returned function keeps its own counters and lists on each call. Output order is:
    /// passed-through BULGU lines, each element's rule lines, extra findings, group-rule lines,
    /// zero-measure lines summarized at threshold 3, missing-rule lines, then the summary line.
    /// SAYI is the number of lines after the header.
    /// </summary>
    public static Func<string, JsonObject?, string> Degerlendirici(string kod, string baslik, Func<Olcu, JsonObject, IEnumerable<KuralIstegi>> kurallar, Func<Olcu, IEnumerable<string>>? ekBulgu = null, Func<List<Olcu>, JsonObject, IEnumerable<KuralIstegi>>? grupKurallari = null, int? ekOzetEsik = null)
    {
        return (string metin, JsonObject? bina0) =>
        {
            Doku doku = AyristirOlcu(metin);
            JsonObject bina = bina0 ?? new JsonObject();
            List<string> satirlar = new(doku.Gecen);
            int uygulanmaz = 0;
            int denetlenen = 0;
            int sifir = 0;
            List<string> yok = [];
            List<string> ekBulguSatirlari = [];
            List<string> sifirSatir = [];
            foreach (Olcu olcu in doku.Olculer)
            {
                HashSet<string> gorulenIdler = new(StringComparer.Ordinal);
                foreach (KuralIstegi istek in kurallar(olcu, bina))
                {
                    // Within one element, a repeated rule id is applied only once; requests from
                    // different elements are handled independently.
                    if (gorulenIdler.Add(istek.Id))
                    {
                        KuralUygula(olcu.Eleman, istek);
                    }
                }

                if (ekBulgu != null)
                {
                    ekBulguSatirlari.AddRange(ekBulgu(olcu));
                }
            }

            // A null or non-positive threshold turns summarizing off, and the extra lines are
            // added as they are.
            satirlar.AddRange((ekOzetEsik > 0) ? EkOzetle(ekBulguSatirlari, ekOzetEsik.Value) : ekBulguSatirlari);
            if (grupKurallari != null)
            {
                foreach (KuralIstegi grupIstegi in grupKurallari(doku.Olculer, bina))
                {
                    // A group request without an element name is reported as "undefined".
                    KuralUygula(grupIstegi.Eleman ?? "undefined", grupIstegi);
                }
            }

            satirlar.AddRange(EkOzetle(sifirSatir, 3));
            satirlar.AddRange(yok);
            if (doku.Olculer.Count > 0)
            {
                satirlar.Add("BULGU|BILGI|ozet|" + doku.Olculer.Count + " eleman olculdu; kural x olcu denetlenen " + denetlenen + ", bina profiline gore uygulanmayan " + uygulanmaz + ((sifir > 0) ? (", 0/eksi olcu (olculmemis) " + sifir) : ""));
            }

            StringBuilder sb = new("KONTROL|" + kod + "|" + baslik + "\n");
            foreach (string satir in satirlar)
            {
                sb.Append(satir).Append('\n');
            }

            // No newline follows the SAYI count.
            return sb.Append("SAYI|").Append(satirlar.Count).ToString();
            // Sorts each result into the shared counters. TABLODA_YOK lines are kept once per
            // distinct text in yok. OLCU_SIFIR lines go only to sifirSatir, for later summarizing.
            // Every status other than UYGULANMAZ, TABLODA_YOK, OLCU_SIFIR and SAYISAL_DEGIL counts
            // as checked, and any non-null line from these is appended right away.
            void KuralUygula(string eleman, KuralIstegi q)
            {
                DenetimSonucu denetimSonucu = KuralDenetle(q.Id, q.Deger, eleman, q.Olcu, bina, q.ElemanKabul, q.ElemanFn, null, q.SifirGecerli, q.SatirYazimiVar);
                if (denetimSonucu.Durum == "UYGULANMAZ")
                {
                    uygulanmaz++;
                }
                else if (denetimSonucu.Durum == "TABLODA_YOK")
                {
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
                    satirlar.Add(denetimSonucu.Bulgu);
                }
            }
        };
    }

    public sealed record OnKosulDurumuSonucu(string Durum, List<string> Saglanmayan, List<string> Bilinmeyen);

    public sealed record DenetimSonucu(string Durum, string? Bulgu, OnKosulDurumuSonucu? On = null);

    /// <summary>
    /// A holds doubles for values JsSayiyaCevir could parse and strings for everything else.
    /// </summary>
    public sealed record Olcu(string Eleman, Dictionary<string, object> A)
    {
        public double? Sayi(string ad)
        {
            // Null when the key is missing or its value was kept as text.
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

            // Numbers are returned in JsSayi form, so 90.0 gives "90".
            return value as string ?? JsSayi((double)value!);
        }
    }

    /// <summary>
    /// Gecen holds the BULGU lines from the input text, which are copied unchanged to the start of
    /// the report.
    /// </summary>
    public sealed record Doku(string Kod, string Baslik, List<Olcu> Olculer, List<string> Gecen);

    /// <summary>SatirYazimiVar: the rule's line is written even when the measure passes.</summary>
    public sealed record KuralIstegi(string Id, double? Deger, string Olcu, IReadOnlyList<Regex>? ElemanKabul = null, ElemanFonksiyonu? ElemanFn = null, string? Eleman = null, bool SifirGecerli = false, bool SatirYazimiVar = false);

    /// <summary>
    /// Receives the paren-stripped clause first and then the lowercased raw clause. True satisfies
    /// the clause, false makes the rule not applicable, and null defers the decision to the
    /// remaining checks.
    /// </summary>
    public delegate bool? ElemanFonksiyonu(string parantezsiz, string hamKucuk);
}
