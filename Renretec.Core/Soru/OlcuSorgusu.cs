/*
 * Turns a free-text Turkish measurement question into an OlcuIstegi and never guesses: each
 * unclear point returns a clarifying question through OlcuIstegi.SoruDon instead. Coz is the entry
 * point. It normalizes the text, rejects exclusion phrasing and multiple conditions, then finds
 * the element categories and the floor. After that it either parses the single "<number>
 * <unit>'den <word>" condition or, with no condition, builds a value query from the last measure
 * word. Helpers map words to measure roots, strip suffixes to find categories, resolve floors
 * against the given KatBilgisi list and parse numbers. Every typo correction accepted along the
 * way is collected in one duzeltmeler list that travels with the result.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Renretec.Core.Sorgu;

namespace Renretec.Core.Soru;

/// <summary>
/// Serbest Türkçe olçü sorusunu (ör. "80 cm'den dar kapılar") kapalı, bekçili bir DSL yapısına çevirir
/// ve deterministik olarak çalıştırır. LLM yoktur: çözülemeyen istekte tahmin etmek yerine sâdece soran
/// geri bildirim döner. Tüm kapılar (birim zorunluluğu, dilbilgisi, olumsuz/bağlaç, kat ayırt etme,
/// yazım toleransı) burada. Kategori sözlüğü <see cref="Renretec.Core.Sorgu.Kategoriler"/>'den gelir.
/// </summary>
public static class OlcuSorgusu
{
    /// <summary>
    /// Number pattern with three alternatives, tried in order. binlik takes dot thousands groups
    /// with an optional comma decimal ("80.000", "1.250,5"). nokta takes a dot decimal with one or
    /// two digits ("2.5"). tam takes digits with an optional comma decimal ("90", "2,5"). The
    /// lookbehind stops a match from starting inside another number, and the lookahead stops it
    /// from ending before more digits. So "2.500" is read by binlik as 2500, not as a decimal,
    /// while "1234.5" fails binlik and falls to nokta.
    /// </summary>
    private const string SayiDeseni = @"(?<![\d.,])(?:(?<binlik>\d{1,3}(?:\.\d{3})+(?:,\d+)?)|(?<nokta>\d+\.\d{1,2})|(?<tam>\d+(?:,\d+)?))(?!\d|[.,]\d)";

    /// <summary>
    /// Olçü sözcüklerini köklerine eşler: "eni"→genislik, "boy(u)"→uzunluk, "denizlik"/"parapet"→esik
    /// (eşik/denizlik yüksekliği). Kökler çekim ekleriyle ("genisligi", "kalinliklari") de tanınır.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> OlcuKokleri = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["cap"] = "cap", ["alan"] = "alan", ["genislik"] = "genislik", ["uzunluk"] = "uzunluk",
        ["yukseklik"] = "yukseklik", ["eni"] = "genislik", ["esik"] = "esik", ["denizlik"] = "esik", ["parapet"] = "esik",
        ["kalinlik"] = "kalinlik", ["riht"] = "riht", ["basis"] = "basis", ["kesit"] = "kesit",
        ["boy"] = "uzunluk", ["boyu"] = "uzunluk",
    };

    /// <summary>Karşılaştırma sözcükleri: ilgili olçü (null ise olçü sorudan gelir) ve işleç.</summary>
    public static readonly IReadOnlyDictionary<string, (string? Olcu, string Op)> KosulSozcukleri = new Dictionary<string, (string? Olcu, string Op)>(StringComparer.Ordinal)
    {
        // Entries with a null measure (kucuk, az, buyuk, fazla) only supply the operator, so Coz
        // needs a measure word before the condition. Otherwise it asks "Hangi olcu?".
        ["dar"] = ("genislik", "<"), ["genis"] = ("genislik", ">"), ["kisa"] = ("uzunluk", "<"), ["uzun"] = ("uzunluk", ">"),
        ["alcak"] = ("yukseklik", "<"), ["yuksek"] = ("yukseklik", ">"), ["kucuk"] = (null, "<"), ["az"] = (null, "<"),
        ["buyuk"] = (null, ">"), ["fazla"] = (null, ">"),
    };

    /// <summary>Koşulsuz olçü sorusunda değer istendiğini gösteren ipuçları (ör. "kapilarin genisligi nedir").</summary>
    private static readonly string[] DegerIpuclari = ["ne", "nedir", "kac", "ne kadar", "listele", "degerleri", "degerler", "toplam", "ortalama", "en buyuk", "en kucuk", "olculeri"];

    /// <summary>"90 cm'den dar ..." / "90 cm'den az ..." — birim ek'ten (den/dan/ten/tan) önce zorunludur. "2,5 m'den dar" Türkçe biçimi de tanınır.</summary>
    private static readonly Regex KosulDeseni = new(
        @"(?<sayi>" + SayiDeseni + @")\s*(?<birim>mm|cm|m2|m²|m)?\s*'?\s*(?<ek>den|dan|ten|tan)(?![a-z])\s+(?:daha\s+)?(?<soz>[a-z]+)",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Anchored with ^\s+ and applied to the text right after the condition, so only a negation
    /// that directly follows the comparison word counts.
    /// </summary>
    private static readonly Regex OlumsuzDeseni = new(@"^\s+(olmayan|olmayanlar|olmayanlari|olmayanlarin|degil|degildir)(?![a-z])", RegexOptions.CultureInvariant);
    /// <summary>
    /// Also applied to the text right after the condition. It turns "&lt;" into "&lt;=" and "&gt;"
    /// into "&gt;=" for phrases such as "dar veya esit".
    /// </summary>
    private static readonly Regex EsitDeseni = new(@"^\s+(veya|ya da|yada|ve)\s+esit(?![a-z])", RegexOptions.CultureInvariant);
    /// <summary>"giris kati/zemin disindaki", "zemin kati olmayan": kat kimliği kosulunda olumsuzlanma desteklenmez; tahmin edilmez (bekçi), dürüst bilinen sınıra düşülür.</summary>
    private static readonly Regex KatDislaDeseni = new(@"(\d+\s*\.?\s*kat|zemin|bodrum|cati)[a-z]*(\s+kat[a-z]*)?\s+(olmayan|disinda|disindaki|haric)", RegexOptions.CultureInvariant);
    /// <summary>"4.kat" / "4 kat" biçimindeki kat numarası.</summary>
    private static readonly Regex KatDeseni = new(@"(?<n>\d+)\s*\.?\s*kat", RegexOptions.CultureInvariant);
    /// <summary>Kategori sözcüklerinden kırpılan çekim ekleri ("kapilardaki", "odalardaki").</summary>
    private static readonly string[] CekimEkleri = ["larinin", "lerinin", "larin", "lerin", "lari", "leri", "nin", "nun", "daki", "deki", "taki", "teki", "lardaki", "lerdeki", "lardan", "lerden", "dan", "den", "tan", "ten", "in", "un", "i", "u", "da", "de", "ta", "te"];

    /// <summary>
    /// The checks run in a fixed order, so the first gate that fails decides the returned question.
    /// A completed request is either OlcuSoruTuru.Kosul, with a measure, operator and value in mm
    /// (or m2 for area), or OlcuSoruTuru.Deger, with a measure and the optional toplam/ortalama
    /// choices.
    /// </summary>
    public static OlcuIstegi Coz(string? soru, IReadOnlyList<KatBilgisi> katlar)
    {
        if (string.IsNullOrWhiteSpace(soru))
        {
            // Nothing has been parsed yet, so no correction list is passed.
            return OlcuIstegi.SoruDon("Soru bos. Ornek: \"90 cm'den dar kapilar\".", null);
        }

        // Curly apostrophes and backticks become ASCII apostrophes first, so "cm’den" can match
        // the optional apostrophe in KosulDeseni. The regexes below are written against this
        // normalized text.
        var normal = Kategoriler.Normallestir(soru.Replace('’', '\'').Replace('`', '\''));
        var duzeltmeler = new List<string>();
        // Tokens split on apostrophes and spaces, so "cm'den" becomes "cm" and "den". The ² sign
        // is kept, so "m²" stays a single token.
        var sozcukler = Regex.Matches(normal, @"[a-z0-9²]+").Select(m => m.Value).ToList();

        // The floor-specific exclusion check comes before the general one, so phrases like "zemin
        // kat disindaki" get the floor message rather than the generic "haric" message.
        if (KatDislar(normal))
        {
            return OlcuIstegi.SoruDon("Kat dislama (\"... katta olmayan\", \"... disindaki\", \"... haric\") desteklenmiyor; istenen kati yazin ya da kat vermeyin.", duzeltmeler);
        }

        if (Regex.IsMatch(normal, @"(^|\s)(haric|disinda|disindaki|disindakiler)(?![a-z])"))
        {
            return OlcuIstegi.SoruDon("'haric' / 'disinda' ifadesi desteklenmiyor; istenen kosulu dogrudan yazin (orn. \"90 cm'den dar olmayan kapilar\").", duzeltmeler);
        }

        // Bekçi ilkesi (determinist): birden çok olçü koşulu bir VE bağıntısı demektir; sessizce ilk koşulu çalıştırıp
        // ikincisini düşmek yerine soru sorulur. Tek koşul destekleniyor.
        if (KosulDeseni.Matches(normal).Count > 1)
        {
            return OlcuIstegi.SoruDon("Birden cok olcu kosulu var; tek kosul destekleniyor (ikincisi sessizce dusmesin diye soruyorum). Ornek: once \"90 cm'den dar kapilar\".", duzeltmeler);
        }

        // Categories and the floor are resolved before the condition. A floor that cannot be found
        // or is ambiguous stops the whole question, even when no condition is present.
        var kategoriler = KategorileriBul(sozcukler);
        var (katId, katAd, katHata) = KatBul(normal, sozcukler, katlar);
        if (katHata != null)
        {
            return OlcuIstegi.SoruDon(katHata, duzeltmeler);
        }

        // "net" switches genislik to net width, and any word whose root is esik (such as
        // "denizlik") switches yukseklik to the sill height. The same switches are applied again
        // in the value-query branch below.
        var netSozcuk = sozcukler.Contains("net");
        var esikSozcuk = sozcukler.Any(s => OlcuKoku(s, null) == "esik");
        // KosulDeseni needs a number, an optional unit (m2 and m² are tried before m), an optional
        // apostrophe, the suffix den/dan/ten/tan not followed by a letter, an optional "daha", and
        // then a word. For "2,5 m'den daha uzun kapilar" it gives sayi "2,5", birim "m" and soz
        // "uzun". The unit is optional here so that a missing unit can be asked about later
        // instead of making the match fail.
        var kosul = KosulDeseni.Match(normal);
        if (kosul.Success)
        {
            // A measure word before the condition wins over the measure carried by the comparison
            // word. In "capi 50 mm'den buyuk borular", "capi" gives cap, while buyuk has none. In
            // "yuksekligi 90 cm'den dar", the measure is yukseklik with "<", not genislik.
            var kategoriOnce = SonOlcu(Regex.Matches(normal[..kosul.Index], @"[a-z]+").Select(m => m.Value), duzeltmeler);
            var sozcuk = kosul.Groups["soz"].Value;
            if (!KosulSozcukleri.TryGetValue(sozcuk, out var sozcukBilgisi))
            {
                // Only comparison words of six or more letters are corrected, and only toward keys
                // of five or more letters. For example, "kucukk" is one insertion away from
                // "kucuk" and is accepted and recorded. "dra" is too short and gets a question
                // back.
                var onayli = Yakin(sozcuk, KosulSozcukleri.Keys);
                if (onayli == null)
                {
                    return OlcuIstegi.SoruDon("'" + sozcuk + "' bir karsilastirma sozcugu degil. dar/genis, kisa/uzun, alcak/yuksek, kucuk/buyuk, az/fazla kullanin.", duzeltmeler);
                }
                duzeltmeler.Add(sozcuk + " -> " + onayli);
                sozcukBilgisi = KosulSozcukleri[onayli];
            }
            var olcu = kategoriOnce ?? sozcukBilgisi.Olcu;
            if (olcu == null)
            {
                return OlcuIstegi.SoruDon("Hangi olcu? Ornek: \"capi 50 mm'den buyuk borular\", \"alani 10 m2'den kucuk mahaller\".", duzeltmeler);
            }
            if (olcu == "genislik" && netSozcuk)
            {
                olcu = "net";
            }
            if (olcu == "yukseklik" && esikSozcuk)
            {
                olcu = "esik";
            }
            var (sayi, binlikAyracli, uyari) = SayiOku(kosul);
            var birim = kosul.Groups["birim"].Value;
            // Thousands-separated numbers are accepted with mm and cm but are ambiguous with metre
            // units. For "2.500 m", the text has no comma and splits into two parts on the dot, so
            // the question offers "2,500 m mi, 2500 m mi?". For "1.250,5 m2" only "1250,5 m2 mi?"
            // is offered.
            if (binlikAyracli && birim is "m" or "m2" or "m²")
            {
                var saf = kosul.Groups["sayi"].Value;
                var normalBicim = birim == "m" ? "m" : "m2";
                var okunan = sayi.ToString(CultureInfo.InvariantCulture).Replace('.', ',');
                var onayBicim = !saf.Contains(',') && saf.Split('.').Length == 2 ? saf.Replace('.', ',') + " " + normalBicim + " mi, " + okunan + " " + normalBicim + " mi?" : okunan + " " + normalBicim + " mi?";
                return OlcuIstegi.SoruDon($"'{saf} {normalBicim}' belirsiz: {onayBicim} Binlik ayirici olmadan yazin (orn. \"{okunan} {normalBicim}\").", duzeltmeler);
            }
            double deger;
            string? birimGorunumu;
            // Area keeps its value in m2 and accepts only an m2 unit. The other measures reject
            // m2, and only cap may have no unit, in which case it is taken as mm.
            if (olcu == "alan")
            {
                if (birim is "m2" or "m²")
                {
                    deger = sayi;
                    birimGorunumu = "m2";
                }
                else if (birim == "")
                {
                    return OlcuIstegi.SoruDon("Alan birimi? " + sayi.ToString(CultureInfo.InvariantCulture) + " m2 mi? (birimsiz alan tahmin edilmez)", duzeltmeler);
                }
                else
                {
                    return OlcuIstegi.SoruDon("Alan icin '" + birim + "' birimi olmaz; m2 yazin.", duzeltmeler);
                }
            }
            else if (birim is "m2" or "m²")
            {
                return OlcuIstegi.SoruDon("'" + OlcuAdi(olcu) + "' bir uzunluk; m2 yerine mm, cm ya da m yazin.", duzeltmeler);
            }
            else if (birim == "")
            {
                if (olcu != "cap")
                {
                    return OlcuIstegi.SoruDon("Birim? " + sayi.ToString(CultureInfo.InvariantCulture) + " mm mi, cm mi, m mi? (birimsiz olcu tahmin edilmez)", duzeltmeler);
                }
                deger = sayi;
                birimGorunumu = "mm (birimsiz cap: mm sayildi)";
            }
            else
            {
                // Lengths are converted to mm. For example, "90 cm" gives 90 × 10 = 900 and "2,5
                // m" gives 2.5 × 1000 = 2500.
                deger = sayi * (birim == "mm" ? 1 : birim == "cm" ? 10 : 1000);
                birimGorunumu = birim;
            }
            // The dot-decimal warning from SayiOku is appended to the shown unit, for example "m
            // ('2.5' noktali ondalik okundu: 2,5)".
            if (uyari != null)
            {
                birimGorunumu += " (" + uyari + ")";
            }
            // This runs only after the unit checks, so a unit question takes priority over a
            // missing category.
            if (kategoriler.Count == 0)
            {
                return OlcuIstegi.SoruDon("Hangi elemanlar? (kategori bulunamadi; ornek: kapi, pencere, boru, mahal)", duzeltmeler);
            }
            var arkaMetin = normal[(kosul.Index + kosul.Length)..];
            var olumsuz = Olumsuz(arkaMetin);
            // Negation inverts the operator and includes equality: "90 cm'den dar olmayan" becomes
            // genislik >= 900, and a negated ">" becomes "<=". When negation is present, the "ve
            // esit" form is not looked at.
            var islec = olumsuz ? (sozcukBilgisi.Op == "<" ? ">=" : "<=") : EsitDeseni.IsMatch(arkaMetin) ? sozcukBilgisi.Op + "=" : sozcukBilgisi.Op;
            // The anchored negation is removed only from the start of the remaining text. Any
            // other "olmayan" or "degil" left before or after the condition is then caught by the
            // next check.
            var kalan = olumsuz ? OlumsuzDeseni.Replace(arkaMetin, "") : arkaMetin;
            // Olumsuzluk yalnız koşulun hemen arkasında desteklenir ("90 cm'den dar olmayan"); başka yerdeki olumsuzluk belirsizdir.
            if (System.Text.RegularExpressions.Regex.IsMatch(normal[..kosul.Index] + " " + kalan, @"(^|\s)(olmayan[a-z]*|degil[a-z]*)(?![a-z])"))
            {
                return OlcuIstegi.SoruDon("Olumsuz ifade kosulun hemen arkasinda degil; anlam belirsiz. Ornek: \"90 cm'den dar olmayan kapilar\".", duzeltmeler);
            }
            return new OlcuIstegi(OlcuSoruTuru.Kosul, olcu, islec, deger, birimGorunumu, kategoriler, katId, katAd, duzeltmeler, [], null);
        }

        // With no condition, the measure is the last measure word anywhere in the question, and
        // its corrections are added to the list.
        var son = SonOlcu(sozcukler, duzeltmeler);
        if (son != null)
        {
            if (son == "genislik" && netSozcuk)
            {
                son = "net";
            }
            if (son == "yukseklik" && esikSozcuk)
            {
                son = "esik";
            }
            // A hint counts if it appears as a whole word in the space-padded text, which covers
            // multi-word hints like "ne kadar". It also counts if a token starts with a hint of at
            // least five letters, so "listeleyin" and "ortalamasi" qualify. Short hints such as
            // "ne" and "kac" must stand alone.
            if (!DegerIpuclari.Any(ip => (" " + normal + " ").Contains(" " + ip + " ", StringComparison.Ordinal) || sozcukler.Any(s => s.StartsWith(ip, StringComparison.Ordinal) && ip.Length >= 5)))
            {
                return OlcuIstegi.SoruDon(OlcuAdi(son) + " icin ne isteniyor? Ornek: \"kapilarin genisligi nedir\" ya da \"90 cm'den dar kapilar\".", duzeltmeler);
            }
            if (kategoriler.Count == 0)
            {
                return OlcuIstegi.SoruDon("Hangi elemanlar? (kategori bulunamadi; ornek: kapi, pencere, boru, mahal)", duzeltmeler);
            }
            var secenekler = new List<string>();
            // Plain substring checks, so inflected forms like "toplami" also add the option.
            if (normal.Contains("toplam", StringComparison.Ordinal))
            {
                secenekler.Add("toplam");
            }
            if (normal.Contains("ortalama", StringComparison.Ordinal))
            {
                secenekler.Add("ortalama");
            }
            // The value query carries no operator or value, only the display unit: m2 for area and
            // mm for everything else.
            return new OlcuIstegi(OlcuSoruTuru.Deger, son, null, null, son == "alan" ? "m2" : "mm", kategoriler, katId, katAd, duzeltmeler, secenekler, null);
        }

        // This is the last fallback. A digit in the text means a condition was probably meant but
        // did not fit the pattern. Without digits, no measure word was found.
        return System.Text.RegularExpressions.Regex.IsMatch(normal, @"\d")
            ? OlcuIstegi.SoruDon("Sayi var ama kosul anlasilmadi. Desen: \"<sayi> <birim>'den dar/genis/kisa/uzun/alcak/yuksek/kucuk/buyuk <eleman>\".", duzeltmeler)
            : OlcuIstegi.SoruDon("Olcu sorusu anlasilmadi (olcu sozcugu yok: genislik, yukseklik, uzunluk, cap, alan, esik, kalinlik, riht, basis, kesit).", duzeltmeler);
    }

    /// <summary>
    /// Display name for a measure root. An unknown root is returned unchanged.
    /// </summary>
    public static string OlcuAdi(string olcu) => olcu switch
    {
        "genislik" => "genislik",
        "net" => "net genislik",
        "yukseklik" => "yukseklik",
        "esik" => "esik yuksekligi",
        "uzunluk" => "uzunluk",
        "cap" => "cap",
        "alan" => "alan",
        "kalinlik" => "kalinlik",
        "riht" => "riht",
        "basis" => "basis",
        "kesit" => "kesit (kucuk kenar)",
        _ => olcu,
    };

    /// <summary>
    /// Sözcüğün olçü kökünü bulur: tam eşleşme ya da kök (sondaki "k" yumuşamış hali dahil) ile bilinen bir çekim eki.
    /// Düzeltme listesi verilmişse 6+ harfli sözcükte tek harf farkına izin verilir ve yapılan düzeltme listeye eklenir.
    /// </summary>
    public static string? OlcuKoku(string s, List<string>? duzeltmeler)
    {
        // Words shorter than three letters never map to a measure.
        if (s.Length < 3)
        {
            return null;
        }
        // Keys are tried longest first. A key ending in "k" is also tried with "g" as its stem,
        // for the softened form. For example, "genisligi" starts with "genislig", the rest is "i",
        // which EkMi accepts, so the root is genislik. "kalinliklari" keeps the "k", and its rest
        // "lari" is accepted. The remaining suffix may be at most six characters.
        foreach (var (deger, kok) in OlcuKokleri.OrderByDescending(k => k.Key.Length))
        {
            if (s == deger)
            {
                return kok;
            }
            // "eni", "boy", "boyu" yalnız tam eşleşir; çekimli biçimleri aranmaz.
            if (deger is "eni" or "boy" or "boyu")
            {
                continue;
            }
            var iclGovde = deger.EndsWith('k') ? deger[..^1] + "g" : deger;
            foreach (var ic in new[] { deger, iclGovde })
            {
                if (s.StartsWith(ic, StringComparison.Ordinal) && s.Length - ic.Length <= 6 && EkMi(s[ic.Length..]))
                {
                    return kok;
                }
            }
        }
        // Fuzzy matching runs only when a correction list is given and the word has six or more
        // letters. Candidates are built from keys of six or more letters. For example, "genislgi"
        // is one insertion away from "genisligi" (softened stem + "i"), so it maps to genislik and
        // "genislgi -> genisligi" is recorded.
        if (duzeltmeler != null && s.Length >= 6)
        {
            foreach (var (deger, kok) in OlcuKokleri.Where(k => k.Key.Length >= 6))
            {
                var govde = deger.EndsWith('k') ? deger[..^1] + "g" : deger;
                foreach (var aday in new[] { deger, govde + "i", govde + "u", deger + "leri", deger + "lari" })
                {
                    if (Mesafe1(s, aday))
                    {
                        duzeltmeler.Add(s + " -> " + aday);
                        return kok;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>Olçü kökünün arkasına kabul edilen çekim ekleri.</summary>
    private static bool EkMi(string ek) => ek is "leri" or "lari" or "ler" or "lar" or "nin" or "nun" or "ini" or "unu" or "si" or "su" or "in" or "un"
        or "lerinin" or "larinin" or "lerini" or "larini" or "lerin" or "larin" or "i" or "u" or "";

    /// <summary>Aranan olçü SON bulunandır ("kapilarin genisligi" genislik); bulgular yazım geri bildirimine doğru.</summary>
    private static string? SonOlcu(IEnumerable<string> sozcukler, List<string> duzeltmeler)
    {
        string? son = null;
        foreach (var k in sozcukler)
        {
            // Each word gets its own correction list, so corrections for words that produce no
            // root are thrown away. The last matching word decides the result, but corrections
            // from earlier matching words are kept as well.
            var d = new List<string>();
            var kok = OlcuKoku(k, d);
            if (kok != null)
            {
                son = kok;
                duzeltmeler.AddRange(d);
            }
        }
        return son;
    }

    /// <summary>6+ harfli sözcükte, 5+ harfli bir adaya tek harf farkı kabul; kısa sözcüklerde tahmin edilmez.</summary>
    private static string? Yakin(string s, IEnumerable<string> adaylar)
    {
        if (s.Length < 6)
        {
            return null;
        }
        // FirstOrDefault returns the first candidate, in enumeration order, that is one edit away.
        return adaylar.FirstOrDefault(a => a.Length >= 5 && Mesafe1(s, a));
    }

    /// <summary>İki sözcük arasında tam olarak bir düzenleme (ekleme, silme ya da değiştirme) farkı var mı.</summary>
    public static bool Mesafe1(string a, string b)
    {
        // Identical strings count as no edit, and a length difference of two or more needs at
        // least two edits, so both return false at once.
        if (a == b || Math.Abs(a.Length - b.Length) > 1)
        {
            return false;
        }
        // Two-pointer walk. On a mismatch the longer string is advanced, which treats it as an
        // insertion or deletion, while equal lengths advance both, which is a substitution. A
        // second mismatch ends the walk early.
        var i = 0;
        var j = 0;
        var fark = 0;
        while (i < a.Length && j < b.Length)
        {
            if (a[i] == b[j])
            {
                i++;
                j++;
            }
            else
            {
                if (++fark > 1)
                {
                    return false;
                }
                if (a.Length > b.Length)
                {
                    i++;
                }
                else if (b.Length > a.Length)
                {
                    j++;
                }
                else
                {
                    i++;
                    j++;
                }
            }
        }
        // Characters left over after the walk also count as edits. For "kucukk" against "kucuk"
        // there is no mismatch, and the one extra character gives a total of 1.
        return fark + (a.Length - i) + (b.Length - j) == 1;
    }

    /// <summary>Sorudaki eleman kategorilerini bulur; önce iki sözcüklü adlar, sonra tek sözcükler (olçü ve kat sözcükleri hariç).</summary>
    public static List<string> KategorileriBul(IReadOnlyList<string> sozcukler)
    {
        var sonuc = new List<string>();
        var kullanilan = new HashSet<int>();
        // First pass: adjacent word pairs are looked up as two-word names, and both indices are
        // marked as used so the second pass skips them.
        for (var i = 0; i + 1 < sozcukler.Count; i++)
        {
            var ikili = Bul(sozcukler[i] + " " + sozcukler[i + 1]);
            if (ikili != null)
            {
                Ekle(ikili);
                kullanilan.Add(i);
                kullanilan.Add(i + 1);
            }
        }
        for (var i = 0; i < sozcukler.Count; i++)
        {
            // The second pass skips used indices, floor words, "en", the area words and any word
            // with a measure root, so measure words are never read as element categories.
            var atla = kullanilan.Contains(i) || sozcukler[i] is "kat" or "katta" or "en" or "alan" or "alani";
            if (!atla && OlcuKoku(sozcukler[i], null) == null)
            {
                Ekle(Bul(sozcukler[i]));
            }
        }
        return sonuc;

        // Duplicates are dropped, and categories keep the order in which they were first found.
        void Ekle(Kategoriler.Kategori? kategori)
        {
            if (kategori != null && !sonuc.Contains(kategori.Anahtar))
            {
                sonuc.Add(kategori.Anahtar);
            }
        }
    }

    /// <summary>Kategoriyi doğrudan, olmazsa çekim ekini (ve kaynaştırma "s"sini) kırparak arar.</summary>
    private static Kategoriler.Kategori? Bul(string s)
    {
        var dogrudan = Kategoriler.Bul(s);
        if (dogrudan is not null)
        {
            return dogrudan;
        }
        // Suffixes are tried longest first, with at least three letters left as the stem. A suffix
        // that matches but gives no category lets shorter suffixes be tried. If the stem ends in
        // "s", the buffer letter is removed and the lookup is retried, so "borusu" is stripped to
        // "borus" and then tried as "boru".
        foreach (var ek in CekimEkleri.OrderByDescending(e => e.Length))
        {
            if (s.EndsWith(ek, StringComparison.Ordinal) && s.Length - ek.Length >= 3)
            {
                var govde = s[..^ek.Length];
                var kategori = Kategoriler.Bul(govde);
                if (kategori is not null)
                {
                    return kategori;
                }
                if (govde.EndsWith('s'))
                {
                    var kaynastirmasiz = Kategoriler.Bul(govde[..^1]);
                    if (kaynastirmasiz is not null)
                    {
                        return kaynastirmasiz;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>Sorudaki katı bulur ("4. kat", "zemin", "bodrum", "cati kat", "giris"); bulunamazsa ya da birden çok kata uyarsa soru döner.</summary>
    private static (long? Id, string? Ad, string? Hata) KatBul(string normal, IReadOnlyList<string> sozcukler, IReadOnlyList<KatBilgisi> katlar)
    {
        // A numbered floor is matched by comparing the number as text with each number in the
        // normalized floor names, so "4. kat" picks floors whose names contain exactly "4".
        var katNo = KatDeseni.Match(normal);
        if (katNo.Success)
        {
            var sayi = katNo.Groups["n"].Value;
            var uyanlar = katlar.Where(k => Regex.Matches(Kategoriler.Normallestir(k.Ad), @"\d+").Any(x => x.Value == sayi)).ToList();
            if (uyanlar.Count == 1)
            {
                return (uyanlar[0].Id, uyanlar[0].Ad, null);
            }
            if (uyanlar.Count == 0)
            {
                // The error lists every floor name ordered by KotMm, so the user can pick one.
                return (null, null, sayi + ". kat bulunamadi. Katlar: " + string.Join(", ", katlar.OrderBy(k => k.KotMm).Select(k => k.Ad)));
            }
            return (null, null, sayi + ". kat birden cok seviyeye uyuyor: " + string.Join(", ", uyanlar.Select(k => k.Ad)) + ". Hangisi?");
        }

        // Named floors are checked in this order, and the first word present in the question
        // decides, whether it matches or fails. A word counts when any token starts with it.
        foreach (var soz in new[] { "zemin", "bodrum", "cati", "giris" })
        {
            if (!sozcukler.Any(s => s.StartsWith(soz, StringComparison.Ordinal)))
            {
                continue;
            }
            // "cati" counts as a floor only when some token starts with "kat". A roof word without
            // "kat" is not read as a floor.
            if (soz == "cati" && !sozcukler.Any(s => s.StartsWith("kat", StringComparison.Ordinal)))
            {
                continue;
            }
            var uyanlar = katlar.Where(k => Kategoriler.Normallestir(k.Ad).Contains(soz, StringComparison.Ordinal)).ToList();
            if (uyanlar.Count == 1)
            {
                return (uyanlar[0].Id, uyanlar[0].Ad, null);
            }
            if (uyanlar.Count == 0)
            {
                return (null, null, "'" + soz + "' adli kat bulunamadi. Katlar: " + string.Join(", ", katlar.OrderBy(k => k.KotMm).Select(k => k.Ad)));
            }
            return (null, null, "'" + soz + "' birden cok seviyeye uyuyor: " + string.Join(", ", uyanlar.Select(k => k.Ad)) + ". Hangisi?");
        }

        // With no floor word, the query is not limited to a floor and no error is returned.
        return (null, null, null);
    }

    /// <summary>
    /// Sayıyı okur. Binlik ayırıcılı "80.000" BinlikAyracli=true döner (metre birimlerinde belirsiz sayılır);
    /// "2.5" noktalı ondalık olarak okunur ve uyarı verilir.
    /// </summary>
    internal static (double Sayi, bool BinlikAyracli, string? Uyari) SayiOku(System.Text.RegularExpressions.Match m)
    {
        var sayi = m.Groups["sayi"].Value;
        if (m.Groups["binlik"].Success)
        {
            // Dots are removed and the comma becomes the decimal point, so "1.250,5" is read as
            // 1250.5 and "80.000" as 80000.
            return (double.Parse(sayi.Replace(".", "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture), true, null);
        }
        if (m.Groups["nokta"].Success)
        {
            // A dot decimal such as "2.5" is parsed as 2.5 and returns a warning that shows the
            // comma form "2,5".
            return (double.Parse(sayi, NumberStyles.Float, CultureInfo.InvariantCulture), false, "'" + sayi + "' noktali ondalik okundu: " + sayi.Replace('.', ','));
        }
        // A comma decimal such as "2,5" is parsed as 2.5, and a whole number such as "90" as 90,
        // with no warning.
        return (double.Parse(sayi.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture), false, null);
    }

    /// <summary>Koşulun hemen arkasında olumsuzluk ("olmayan", "degil") var mı.</summary>
    internal static bool Olumsuz(string sonrasi) => OlumsuzDeseni.IsMatch(sonrasi);

    /// <summary>Kat dışlama ifadesi ("zemin kat disindaki", "2. kat olmayan") var mı; bkz. KatDislaDeseni.</summary>
    public static bool KatDislar(string normal) => KatDislaDeseni.IsMatch(normal);
}
