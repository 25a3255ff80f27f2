/*
 * Decides whether a rule's precondition text holds for a building profile held as a JsonObject.
 * Degerlendir splits the text on semicolons outside parentheses with Bol, lowercases each clause
 * with Turkish casing, and passes it to Cumlecik, which splits it on 'veya' outside parentheses
 * with BolVeya and hands each branch to TekDesen. TekDesen tries the Desenler table in order, and
 * the first entry whose regex matches reads one profile field and yields true, false, or null when
 * the field is missing or has the wrong JSON type. Any false clause makes the rule not apply,
 * while unmatched or unknown clauses leave it in place with a note.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renretec.Core.Yonetmelik;

/// <summary>
/// Kural <c>onKosul</c> ifadesini bir bina profiline karşı değerlendirir.
/// </summary>
/// <remarks>
/// TASARIM — tek dilimlik desen listesi. Bilinen biçimler parse edilir; ifade bu listeye uymuyorsa
/// kural kalır ve gerekçesi raporlanır. Birden fazla ifade <c>;</c> ile birleşir (hepsi sağlanmalı,
/// VE); parantez dışındaki <c>veya</c> ifadeyi dallara böler.
/// </remarks>
public sealed class OnKosulDegerlendirici : IOnKosulDegerlendirici
{
    /// <summary>
    /// No setup is needed, so the evaluator reports itself ready at once.
    /// </summary>
    public bool Hazir => true;

    // --- Desenler (genel ifadeler `static readonly new Regex(..., ...)` ile) ----------------

    private static readonly Regex AsansorYok = new("asansörsüz|asansör yok", E);

    private static readonly Regex AsansorVar = new("asansör var\\b|asansörlü bina", E);

    /// <summary>
    /// Used only to veto AsansorVar: "tek asansörlü bina" also matches "asansörlü bina", but must
    /// not be read as "the building has an elevator", so such a clause falls through to the later
    /// patterns.
    /// </summary>
    private static readonly Regex TekAsansor = new("tek asansörlü", E);

    /// <summary>
    /// Group 1 is the operator, including the Unicode ≥ and ≤ forms, and group 2 is the integer
    /// threshold, so "kat adedi ≥ 5" compares katAdedi with 5.
    /// </summary>
    private static readonly Regex KatKars = new("kat adedi\\s*(>=|<=|>|<|≥|≤)\\s*(\\d+)", E);

    private static readonly Regex KatVeUzeri = new("(\\d+)\\s*kat ve üzeri", E);

    private static readonly Regex KatAralik = new("(\\d+)\\s*-\\s*(\\d+)\\s*katlı", E);

    private static readonly Regex AlanKars = new("inşaat alanı\\s*(>=|<=|>|<|≥|≤)\\s*(\\d+)", E);

    /// <summary>
    /// Anchored at both ends, so the whole clause must be a class clause; the captured class name
    /// is compared after trimming.
    /// </summary>
    private static readonly Regex Sinif = new("^kullanım sınıfı:\\s*(.+)$", E);

    /// <summary>
    /// KonutDisi is tested before Konut in the table entry; both are anchored, so "konut dışı" can
    /// never be taken as plain "konut".
    /// </summary>
    private static readonly Regex KonutDisi = new("^konut dışı( yapı)?$", E);

    private static readonly Regex Konut = new("^konut( yapısı)?$", E);

    private static readonly Regex YagYok = new("yağmurlama (sistemi )?yok", E);

    private static readonly Regex YagVar = new("yağmurlama (sistemi )?var|yağmurlama sistemli", E);

    private static readonly Regex Yuksek = new("^yüksek bina", E);

    /// <summary>
    /// Matches only a clause that is entirely "tüm/bütün binalar/yapılar", which holds for every
    /// profile.
    /// </summary>
    private static readonly Regex Tum = new("^(tüm|bütün) (binalar|yapılar)$", E);

    // "veya" yalnız parantez dışında ayraç sayılır; parantez içindeki "veya" dala bölünmez.
    private static readonly Regex VeyaBol = new("(\\(|\\)|\\sveya\\s)", E);

    /// <summary>
    /// Recognises a split piece that is exactly one ' veya ' separator, as opposed to parentheses
    /// or text.
    /// </summary>
    private static readonly Regex VeyaAyrac = new("^\\sveya\\s$", E);

    /// <summary>
    /// Any whole-word 'veya' left in a single pattern's clause, for example inside parentheses,
    /// makes a false result uncertain in TekDesen.
    /// </summary>
    private static readonly Regex VeyaVar = new("\\bveya\\b", E);

    /// <summary>
    /// Order matters because TekDesen stops at the first entry whose regex matches; the string in
    /// each pair is only the label reported in explanations, not something matched.
    /// </summary>
    internal static readonly (string Kok, Desen D)[] Desenler = new (string, Desen)[]
    {
        ("asansör", (c, b) =>
            AsansorYok.IsMatch(c) ? (true, Mantik(b, "asansor") is { } a ? !a : null) :
            (AsansorVar.IsMatch(c) && !TekAsansor.IsMatch(c)) ? (true, Mantik(b, "asansor")) : (false, null)),
        ("kat adedi", (c, b) =>
        {
            var m = KatKars.Match(c);
            if (m.Success)
            {
                return (true, Sayi(b, "katAdedi") is { } n
                    ? (bool?)Kars(m.Groups[1].Value, n, Tam(m.Groups[2].Value))
                    : null);
            }
            m = KatVeUzeri.Match(c);
            if (m.Success)
            {
                // Example: "5 kat ve üzeri" with katAdedi 5 gives true, and with katAdedi 4 gives
                // false.
                return (true, Sayi(b, "katAdedi") is { } n ? (bool?)(n >= Tam(m.Groups[1].Value)) : null);
            }
            m = KatAralik.Match(c);
            if (m.Success)
            {
                // Both bounds are inclusive: "3-6 katlı" holds for katAdedi 3 through 6.
                return (true, Sayi(b, "katAdedi") is { } n
                    ? (bool?)(n >= Tam(m.Groups[1].Value) && n <= Tam(m.Groups[2].Value))
                    : null);
            }
            return (false, null);
        }),
        ("inşaat alanı", (c, b) =>
        {
            var m = AlanKars.Match(c);
            return m.Success
                ? (true, Sayi(b, "insaatAlani") is { } n ? (bool?)Kars(m.Groups[1].Value, n, Tam(m.Groups[2].Value)) : null)
                : (false, null);
        }),
        ("kullanım sınıfı", (c, b) =>
        {
            var m = Sinif.Match(c);
            // The clause is already lowercased by Degerlendir, so the profile value is lowercased
            // with Kucuk before the exact comparison.
            return m.Success
                ? (true, Dize(b, "kullanimSinifi") is { } s ? (bool?)(Kucuk(s) == m.Groups[1].Value.Trim()) : null)
                : (false, null);
        }),
        ("konut", (c, b) =>
        {
            if (KonutDisi.IsMatch(c))
            {
                return (true, Dize(b, "kullanim") is { } kd ? (bool?)(kd == "konut-disi") : null);
            }
            return Konut.IsMatch(c)
                ? (true, Dize(b, "kullanim") is { } k ? (bool?)(k == "konut") : null)
                : (false, null);
        }),
        ("yağmurlama", (c, b) =>
            YagYok.IsMatch(c) ? (true, Mantik(b, "yagmurlama") is { } a ? !a : null) :
            YagVar.IsMatch(c) ? (true, Mantik(b, "yagmurlama")) : (false, null)),
        ("yüksek bina", (c, b) =>
            Yuksek.IsMatch(c) ? (true, Mantik(b, "yuksekBina")) : (false, null)),
        ("tüm", (c, b) => Tum.IsMatch(c) ? (true, true) : (false, null)),
    };

    /// <summary>
    /// The ECMAScript option restricts \s, \d and \b to ASCII meanings, and CultureInvariant keeps
    /// matching independent of the thread culture.
    /// </summary>
    private const RegexOptions E = RegexOptions.ECMAScript | RegexOptions.CultureInvariant;

    /// <summary>Türkçe-duyarlı küçük harf (İ->i, I->ı).</summary>
    public static string Kucuk(string s) => (s ?? "").Replace("İ", "i").Replace("I", "ı").ToLowerInvariant();

    /// <summary>
    /// The operator always comes from the KatKars or AlanKars capture group, which admits only the
    /// six listed forms.
    /// </summary>
    private static bool Kars(string op, double a, double b)
    {
        return op switch
        {
            ">" => a > b,
            ">=" or "≥" => a >= b,
            "<" => a < b,
            "<=" or "≤" => a <= b,
            _ => throw new InvalidOperationException(op),
        };
    }

    /// <summary>JSON sayı düğümünü bire bir okur; sayı değilse null.</summary>
    public static double? SayiOku(JsonNode? n)
    {
        // Only a JSON number node is accepted; a numeric string such as "12" yields null, as does
        // a number whose raw text does not parse as a double.
        return n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
               && double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            ? x
            : null;
    }

    private static double? Sayi(JsonObject b, string ad) => SayiOku(b[ad]);

    /// <summary>
    /// A JSON string "true" is not a boolean here and reads as null, which makes the clause
    /// uncertain.
    /// </summary>
    private static bool? Mantik(JsonObject b, string ad) => b[ad] is JsonValue v && v.TryGetValue<bool>(out var x) ? x : null;

    private static string? Dize(JsonObject b, string ad) => b[ad] is JsonValue v && v.TryGetValue<string>(out var x) ? x : null;

    /// <summary>
    /// Thresholds come from \d+ captures, so they contain only digits and parse without sign or
    /// decimal handling.
    /// </summary>
    private static double Tam(string s) => double.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);

    /// <summary><c>;</c> ayraçlı parçalara böl (parantez içini korur).</summary>
    public static List<string> Bol(string s)
    {
        // Example: "a;(b;c);d" gives "a", "(b;c)" and "d"; an empty or null input gives one empty
        // part, which Degerlendir skips.
        var çıktı = new List<string>();
        var parantez = 0;
        var geçici = new StringBuilder();
        foreach (var ch in s ?? "")
        {
            if (ch == '(')
            {
                parantez++;
            }
            else if (ch == ')')
            {
                // A stray closing parenthesis clamps the depth at zero, so later semicolons still
                // split.
                parantez = Math.Max(0, parantez - 1);
            }
            if (ch == ';' && parantez == 0)
            {
                çıktı.Add(geçici.ToString());
                geçici.Clear();
            }
            else
            {
                geçici.Append(ch);
            }
        }
        // The text after the last separator is always added, so the count of parts is the count of
        // top-level semicolons plus one.
        çıktı.Add(geçici.ToString());
        return çıktı;
    }

    // "veya" ayraçlı çoklu-yol: TRUE (karşılaşılan) tüm dalların OR'u; FALSE (karşılaşılmayan)
    // tüm dalların AND'i; dal parse edilemez/bina düzeyi değilse Belirsiz (Kalır).
    // Tek dalda eski tek-desen davranışı AYNEN.
    /// <summary>'veya' ayraçlı her dal; parantez içindeki karakterlere dokunmaz. Ayraç yoksa
    /// ifadenin kendisi döner.</summary>
    public static List<string> BolVeya(string s)
    {
        var cikti = new List<string>();
        var paran = 0;
        var tampon = new StringBuilder();
        // Because the split pattern has a capture group, Split keeps the parentheses and ' veya '
        // separators as separate pieces. Example: "a veya (b veya c)" becomes the branches "a" and
        // "(b veya c)".
        foreach (string parca in VeyaBol.Split(s))
        {
            if (parca == "(")
            {
                paran++;
            }
            else if (parca == ")")
            {
                paran = Math.Max(0, paran - 1);
            }

            // Only a separator at depth zero ends a branch; one inside parentheses is appended to
            // the current branch.
            if (paran == 0 && VeyaAyrac.IsMatch(parca))
            {
                cikti.Add(tampon.ToString());
                tampon.Clear();
                continue;
            }

            tampon.Append(parca);
        }

        cikti.Add(tampon.ToString());
        // Trimming and dropping empty entries means a leading or trailing ' veya ' adds no branch.
        return cikti.Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    }

    private static (bool? Uygulanır, string)? TekDesen(string c, JsonObject bina)
    {
        foreach ((string kök, Desen d) in Desenler)
        {
            (bool ok, bool? sonuç) = d(c, bina);
            if (ok)
            {
                // A false result is turned into null when the clause still contains 'veya', so a
                // partly parsed alternative cannot exclude the rule; true and null are kept.
                return (VeyaVar.IsMatch(c) && sonuç == false ? null : sonuç, kök);
            }
        }
        return null;
    }

    private static (bool? Uygulanır, string)? Cumlecik(string c, JsonObject bina)
    {
        var dallar = BolVeya(c);
        // With fewer than two branches the whole clause goes straight to TekDesen.
        if (dallar.Count < 2)
        {
            return TekDesen(c, bina); // geriye uyum (tam eski yol)
        }
        // Each branch is tested against the full table independently.
        var sonuçlar = dallar.Select(x => TekDesen(x, bina)).ToList();
        if (sonuçlar.All(x => x == null))
        {
            return null;
        }
        // The label lists the pattern names of the recognised branches and the branch count, for
        // example "asansör + kat adedi; 'veya' 2 dal".
        var kök = string.Join(" + ", sonuçlar.Where(x => x != null).Select(x => x!.Value.Item2)) + "; 'veya' " + dallar.Count + " dal";
        // Example: branches true and null give true; false and false give false; false and null
        // give null.
        if (sonuçlar.Any(x => x is { Item1: true })) // karşılaşılan tek dal yeter
        {
            return (true, kök);
        }
        if (sonuçlar.All(x => x is { Item1: false })) // hiçbir dal karşılaşılmadı
        {
            return (false, kök);
        }
        return (null, kök); // parse edilemeyen/bina düzeyi dal var → kural kalır
    }

    /// <inheritdoc />
    public (OnKosulSonucu Sonuc, IReadOnlyList<string> Eksikler) Degerlendir(string onKosul, JsonObject bina)
    {
        var açıklamalar = new List<string>();
        // The result starts at Kalir and is only ever moved to Uygulanmaz; a true clause adds no
        // note and changes nothing.
        var sonuç = OnKosulSonucu.Kalir;
        foreach (var parçaOrj in Bol(onKosul))
        {
            // Lowercasing with Kucuk comes before matching because every pattern is written in
            // lowercase Turkish.
            var parça = Kucuk(parçaOrj).Trim();
            if (parça.Length == 0)
            {
                continue;
            }
            (bool? Uygulanır, string)? ayır = Cumlecik(parça, bina);
            if (ayır is null)
            {
                açıklamalar.Add($"'{parçaOrj.Trim()}' — değerlendirilmedi (bina düzeyi desen değil), kural kalır");
            }
            else if (ayır.Value.Item1 == false)
            {
                // One false clause is enough, since clauses are joined by AND. Example:
                // "asansörsüz; kat adedi > 4" with asansor false and katAdedi 3 gives Uygulanmaz
                // with one note.
                sonuç = OnKosulSonucu.Uygulanmaz;
                açıklamalar.Add($"'{parçaOrj.Trim()}' bina profilinde SAĞLANMIYOR ({ayır.Value.Item2})");
            }
            else if (ayır.Value.Item1 == null)
            {
                açıklamalar.Add($"'{parçaOrj.Trim()}' — bina bilgisi yok ({ayır.Value.Item2}), kural kalır");
            }
        }
        // The explanation list is returned as the second value and includes notes for unknown
        // clauses even when the result is Kalir.
        return (sonuç, açıklamalar);
    }

    /// <summary>
    /// The evaluator holds no state, so a single shared instance can serve every caller.
    /// </summary>
    public static readonly OnKosulDegerlendirici Ornek = new();

    /// <summary>
    /// Eşleşti false tells TekDesen to try the next entry; true with a null Sonuç means the clause
    /// was recognised but the profile lacks a usable field.
    /// </summary>
    internal delegate (bool Eşleşti, bool? Sonuç) Desen(string küçükİfade, JsonObject bina);
}
