/*
 * Builds the permit pre-check from a markdown rule table, then sorts finding JSON objects into a
 * five-area by six-column summary and compares two runs finding by finding. The constructor parses
 * the same table text twice: once into seven-column rule records used for area lookup, and once
 * through BulguKuralTablosu for numeric limits. The constructor must run before AlanBul, Ozet and
 * GrupSinirlari, which read those two tables. Ozet sends each finding through Sutun for its column
 * and AlanBul for its area. Fark pairs findings by the keys built in Iz and Izle. The remaining
 * static helpers classify lift families and vehicle names after Turkish letter folding in Katla,
 * and judge cabin groups against limits taken from the table.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Renretec.Core.Bulgu;

namespace Renretec.Core.Ruhsat;

/// <summary>
/// Ruhsat ön kontrolünün çekirdeği: kural tablosu, sayım, grup ve fark işlevleri.
/// </summary>
public sealed class RuhsatOnKontrol
{
    /// <summary>Özet tablosunun beş alan başlığı.</summary>
    public static readonly string[] Alanlar = ["İmar", "Yangın", "Otopark", "Erişilebilirlik", "Diğer"];

    /// <summary>Özet tablosunun altı sütunu, tablo sırasıyla.</summary>
    public static readonly string[] Sutunlar =
        ["uymuyor_HATA", "uymuyor_diger", "bilgi_gerekli", "olculemedi", "uyuyor", "uygulanmaz"];

    /// <summary>Python `[\s\x1c-\x1f]` boşluk kümesi.</summary>
    private static readonly char[] PyBoslukKumesi =
        Enumerable.Range(0, 0x10000).Select(i => (char)i)
            .Where(c => char.IsWhiteSpace(c) || (c >= 0x1c && c <= 0x1f)).ToArray();

    /// <summary>
    /// No IgnoreCase flag is set, so Eris and Olumsuz ignore case only through the character
    /// classes PyHarf builds. Eng matches lowercase text only, which is why D25Tur folds its input
    /// with Katla first.
    /// </summary>
    private const RegexOptions R = RegexOptions.CultureInvariant;

    /// <summary>
    /// Keyed by rule id with ordinal comparison, so ids differing only in case are separate rules.
    /// </summary>
    private readonly Dictionary<string, TamKural> _tam;
    /// <summary>
    /// Read only by Sinir, for the numeric limit of a rule id.
    /// </summary>
    private readonly BulguKuralTablosu _tablo;

    public RuhsatOnKontrol(string kuralTablosuMd)
    {
        _tam = TabloTam(kuralTablosuMd);
        _tablo = BulguKuralTablosu.Oku(kuralTablosuMd);
    }

    public int KuralSayisi => _tam.Count;

    /// <summary>
    /// An unknown id gives null instead of throwing.
    /// </summary>
    public TamKural? Tam(string kid) => _tam.TryGetValue(kid, out var k) ? k : null;

    /// <summary>Kural tablosunun tamamı: kural kimliğinden yedi sütunlu kayda.</summary>
    public static Dictionary<string, TamKural> TabloTam(string metin)
    {
        // If two rows share an id, the later row replaces the earlier one.
        var sonuc = new Dictionary<string, TamKural>(StringComparer.Ordinal);
        // Rows before the first "## " heading are ignored, because baslik stays null until a
        // heading is seen.
        string? baslik = null;
        foreach (var satir in metin.Split('\n'))
        {
            // Strips the carriage return that CRLF line endings leave after splitting on '\n'.
            var s = satir.TrimEnd('\r');
            if (s.StartsWith("## ", StringComparison.Ordinal)) { baslik = s; continue; }
            // Keeps only table rows under a heading, and skips the "| id" header row and the
            // "|---" separator row.
            if (baslik is null || !s.StartsWith("| ", StringComparison.Ordinal)
                || s.StartsWith("| id", StringComparison.Ordinal)
                || s.StartsWith("|---", StringComparison.Ordinal)) continue;
            var f = s.Split('|');
            // Splitting "| A | b | c | d | e | f | g |" on '|' gives nine pieces whose first and
            // last are empty. Dropping those two leaves seven trimmed cells.
            var h = f.Skip(1).Take(f.Length - 2)
                .Select(x => x.Trim(PyBoslukKumesi)).ToArray();
            // Rows with fewer than seven cells are skipped. Cells past the seventh are ignored.
            if (h.Length < 7) continue;
            sonuc[h[0]] = new TamKural(h[0], h[1], h[2], h[3], h[4], h[5], h[6]);
        }
        return sonuc;
    }

    /// <summary>
    /// Turns one letter into a regex class covering its lower and upper forms, with extra forms for
    /// i, s and k. For example, 'e' becomes "[eE]" and 'ş' becomes "[şŞ]". Characters that have no
    /// distinct upper form, such as digits, are regex-escaped.
    /// </summary>
    private static string PyHarf(char c)
    {
        var lower = char.ToLowerInvariant(c);
        return lower switch
        {
            'i' => "[iIİı]",
            's' => "[sSſ]",
            'k' => "[kKK]",
            _ when char.ToUpperInvariant(lower) != lower =>
                $"[{lower}{char.ToUpperInvariant(lower)}]",
            _ => Regex.Escape(c.ToString()),
        };
    }

    private const string PySozcuk = @"[\p{L}\p{N}_]";

    /// <summary>Python `[\s\x1c-\x1f]` boşluk kümesi.</summary>
    private const string PyBosluk = @"[\s\x1c-\x1f]";

    /// <summary>
    /// For example, "engelli" becomes "[eE][nN][gG][eE][lL][lL][iIİı]", so the match ignores case
    /// without the regex flag.
    /// </summary>
    private static string PyIc(string sozcuk) => string.Concat(sozcuk.Select(PyHarf));

    // RegexOptions.CultureInvariant: Python `re`'si kültürden bağımsız sayılır.
    private static readonly Regex Eris = new(string.Join("|",
        new[] { "engelli", "erişileb", "erisileb", "tekerlekli" }.Select(PyIc)), R);

    /// <summary>
    /// Matches "engelli olmayan" with one or more whitespace characters between the words. AlanBul
    /// blanks these phrases out so that a negated mention does not count as accessibility.
    /// </summary>
    private static readonly Regex Olumsuz = new(PyIc("engelli") + PyBosluk + "+" + PyIc("olmayan"), R);

    /// <summary>
    /// Only these three id prefixes have their own area. Any other prefix falls to "Diğer".
    /// </summary>
    private static readonly Dictionary<string, string> Onek = new(StringComparer.Ordinal)
    {
        ["IMAR"] = "İmar", ["YANGIN"] = "Yangın", ["OTOPARK"] = "Otopark",
    };

    /// <summary>Kuralı beş alandan birine indirger (python `alan_bul`): engelli/erişilebilirlik
    /// önce gelir, yoksa kimliğin önekine bakılır.</summary>
    public string? AlanBul(string kid)
    {
        if (!_tam.TryGetValue(kid, out var k))
            return null;
        // Combines five text columns into one string. The id and Seviye columns are left out, so
        // they never trigger the accessibility match.
        var hat = k.Madde + " " + k.Revit + " " + k.Parametre + " " + k.Kosul + " " + k.OnKosul;
        // For example, "engelli olmayan WC" is reduced to " WC", which no longer matches, so the
        // id prefix decides the area.
        if (Eris.IsMatch(Olumsuz.Replace(hat, " ")))
            return "Erişilebilirlik";
        // The prefix is the text before the first '-'. For example, "YANGIN-3" gives "YANGIN" and
        // so "Yangın". An id with no '-' is looked up whole.
        return Onek.TryGetValue(kid.Split('-')[0], out var a) ? a : "Diğer";
    }

    /// <summary>
    /// Word edges are letters, digits or underscore. So "ada" matches in "ada park" but not inside
    /// "adana".
    /// </summary>
    private static readonly Regex Eng = new(@"(?<![\p{L}\p{N}_])(ada|accessible|handicap|handicapped|disabled|wheelchair)(?![\p{L}\p{N}_])", R);

    /// <summary>
    /// Returns only a JSON string value. Numbers, booleans, objects and missing nodes give null.
    /// </summary>
    private static string? Metin(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>Python'un truthy testi.</summary>
    private static bool Dogruluk(JsonNode? n) => n switch
    {
        null => false,
        JsonValue v => v.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False or JsonValueKind.Null => false,
            JsonValueKind.String => v.GetValue<string>().Length > 0,
            JsonValueKind.Number => BulguSemasi.Sayi(v) != 0,
            _ => true,
        },
        JsonObject o => o.Count > 0,
        JsonArray a => a.Count > 0,
        _ => true,
    };

    /// <summary>Bulgunun denetim durumu sütunu ya da dışarıda kalma nedeni (python `_sutun`).</summary>
    public static (string? Sutun, string? Dis) Sutun(JsonObject b)
    {
        var kural = b["kural"] as JsonObject;
        var tur = Metin(b["tur"]);
        // The check order matters: an excluded type or a missing rule object is reported as
        // kural_disi before the tabloda flag is examined.
        if (tur is "KALITE" or "REVIT_UYARISI" or "BICIM" || kural is null)
            return (null, "kural_disi");
        if (!Dogruluk(kural["tabloda"]))
            return (null, "tabloda_yok");
        // FAIL splits on severity: only onem "HATA" goes to uymuyor_HATA, and every other severity
        // goes to uymuyor_diger. Any other durum, including a missing one, throws.
        return Metin(b["durum"]) switch
        {
            "FAIL" => (Metin(b["onem"]) == "HATA" ? "uymuyor_HATA" : "uymuyor_diger", null),
            "REVIEW_REQUIRED" => ("bilgi_gerekli", null),
            "UNKNOWN" => ("olculemedi", null),
            "PASS" => ("uyuyor", null),
            "NOT_APPLICABLE" => ("uygulanmaz", null),
            var d => throw new KeyNotFoundException(d),
        };
    }

    /// <summary>Özet satırının yeniden üretimi (python `specs.ozet_satir`).</summary>
    public static string Satir24(IReadOnlyList<JsonObject> bl)
    {
        // Counts findings whose field is exactly the given string value.
        int Say(string a, string v) => bl.Count(c => Metin(c[a]) == v);
        // Severity values other than HATA, UYARI and BILGI are not counted, so the severity counts
        // need not add up to the list size. KABUL counts findings that have a non-null "kabul"
        // field.
        return $"HATA {Say("onem", "HATA")} · UYARI {Say("onem", "UYARI")} · BILGI {Say("onem", "BILGI")} | " +
               $"FAIL {Say("durum", "FAIL")} · REVIEW_REQUIRED {Say("durum", "REVIEW_REQUIRED")} · " +
               $"UNKNOWN {Say("durum", "UNKNOWN")} · NOT_APPLICABLE {Say("durum", "NOT_APPLICABLE")} · " +
               $"PASS {Say("durum", "PASS")} | KABUL {bl.Count(KabulVar)}";
    }

    /// <summary>Alan × sütun özeti: kurala bağlanan bulgular tabloda, bağlanmayanlar dışarıda sayılır.</summary>
    public JsonObject Ozet(IReadOnlyList<JsonObject> bulgular)
    {
        // Starts every area and column cell at zero, so all 30 cells appear in the output even
        // when empty.
        var tablo = Alanlar.ToDictionary(a => a, _ => Sutunlar.ToDictionary(s => s, _ => 0));
        var dis = new Dictionary<string, int> { ["kural_disi"] = 0, ["tabloda_yok"] = 0 };
        var secilen = new List<JsonObject>();
        foreach (var b in bulgular)
        {
            var (sutun, d) = Sutun(b);
            if (sutun is null)
            {
                // Sutun always returns a reason whenever the column is null, so the null-forgiving
                // operator holds.
                dis[d!]++;
                continue;
            }
            // Throws when the rule id is not in the parsed table, even though the finding passed
            // Sutun's tabloda check.
            var alan = AlanBul(Metin(b["kural"]!["id"])!) ?? throw new KeyNotFoundException("alan yok");
            tablo[alan][sutun]++;
            secilen.Add(b);
        }
        // Column totals are summed across the five areas. Their sum, satir, is the count of all
        // table cells.
        var toplam = Sutunlar.ToDictionary(s => s, s => Alanlar.Sum(a => tablo[a][s]));
        var satir = toplam.Values.Sum();
        // satir24 and kabul are computed over the selected findings only, so excluded findings do
        // not affect them.
        return new JsonObject
        {
            ["tablo"] = new JsonObject(Alanlar.Select(a => KeyValuePair.Create(a, (JsonNode)SayiNesnesi(tablo[a])))),
            ["toplam"] = SayiNesnesi(toplam),
            ["satir"] = secilen.Count,
            ["tutarli"] = satir == secilen.Count && satir + dis.Values.Sum() == bulgular.Count,
            ["disarida"] = SayiNesnesi(dis),
            ["kabul"] = secilen.Count(KabulVar),
            ["satir24"] = Satir24(secilen),
        };
    }

    /// <summary>
    /// Converts a count dictionary into a JSON object with one numeric property per key.
    /// </summary>
    internal static JsonObject SayiNesnesi(Dictionary<string, int> d) =>
        new(d.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)JsonValue.Create(kv.Value))!));

    /// <summary>
    /// Throws when the limit table has no row for the id, or when Al returns null for it.
    /// </summary>
    private double Sinir(string id) => _tablo.Al(id)?.Deger ?? throw new KeyNotFoundException(id + " sinir yok");

    private static bool KabulVar(JsonObject b) => b["kabul"] is not null;

    /// <summary>340.206 Madde 1 kabin grubu (python `grup_340206`): kabinlerin en az yarısı
    /// üç sınırı birlikte sağlamalıdır.</summary>
    public static GrupSonucu Grup340206(IReadOnlyList<Kabin> kabinler, double s1, double s2, double s3)
    {
        int kabinSayisi = kabinler.Count;
        // With zero or one cabin the group rule does not apply, and only Uygulanir=false is set.
        if (kabinSayisi < 2)
            return new GrupSonucu(false);
        int saglayan = 0, saglamayan = 0, denetlenmeyen = 0;
        foreach (var k in kabinler)
        {
            // Because && binds tighter than ||, each clause means "this value is present and below
            // its limit". Width and door tolerate 0.5 below the limit, and area tolerates
            // 0.000001.
            if (k.Dar is { } dr && dr < s1 - 0.5
                || k.Alan is { } al && al < s2 - 0.000001
                || k.KapiNet is { } kr && kr < s3 - 0.5)
                saglamayan++;
            else if (k.Dar is not null && k.Alan is not null && k.KapiNet is not null)
                saglayan++;
            else
                denetlenmeyen++;
        }
        // Integer division: 4 cabins need 2, and 5 cabins also need 2.
        int gerek = kabinSayisi / 2;
        if (saglayan >= gerek)
            return new GrupSonucu(true, kabinSayisi, gerek, saglayan, saglamayan, denetlenmeyen, "PASS", "BILGI", null);
        // With 4 cabins, 1 passing and 3 failing, 1+0 < 2 gives REVIEW_REQUIRED. With 1 passing, 2
        // failing and 1 unchecked, 1+1 is not below 2, so UNKNOWN follows.
        if (saglayan + denetlenmeyen < gerek)
            return new GrupSonucu(true, kabinSayisi, gerek, saglayan, saglamayan, denetlenmeyen, "REVIEW_REQUIRED", "UYARI", "FORMULLU_SINIR");
        return new GrupSonucu(true, kabinSayisi, gerek, saglayan, saglamayan, denetlenmeyen, "UNKNOWN", "BILGI", "OLCU_YOK");
    }

    /// <summary>
    /// Returns the three limits in the order Grup340206 takes s1, s2 and s3. Throws if any of the
    /// three is absent.
    /// </summary>
    public (double G1, double G2, double G3) GrupSinirlari() =>
        (Sinir("340.206-m1-a-1"), Sinir("340.206-m1-a-2"), Sinir("340.206-m1-a-3"));

    /// <summary>python `_katla` muadili: `ç ğ ı ö ş ü i̇ → c g i o s u i`.</summary>
    public static string Katla(string? s)
    {
        var b = new StringBuilder((s ?? "").Length);
        // Null becomes "". Capital İ is first rewritten as i plus a combining dot above, so that
        // lowercasing and then dropping the dot yields a plain i.
        var t = (s ?? "").Replace("İ", "i̇").ToLowerInvariant();
        foreach (var ch in t)
        {
            switch (ch)
            {
                // Drops every combining dot above, not only one that follows an i.
                case '̇': break;
                case 'ç': b.Append('c'); break;
                case 'ğ': b.Append('g'); break;
                case 'ı': b.Append('i'); break;
                case 'ö': b.Append('o'); break;
                case 'ş': b.Append('s'); break;
                case 'ü': b.Append('u'); break;
                // For example, "Asansör Kapısı" folds to "asansor kapisi".
                default: b.Append(ch); break;
            }
        }
        return b.ToString();
    }

    public static string D26Sinif(string aile)
    {
        var t = Katla(aile);
        // Matching is by ordinal substring, so "lift" also matches inside longer words.
        if (!Iceren(t, "asansor", "elevator", "lift"))
            return "DISI";
        // A family naming a door is a door only if it names no cabin. So "Elevator Cab Door" is
        // KABIN, while "Asansör Kapısı" is KAPI.
        if (Iceren(t, "door", "kapi") && !Iceren(t, "kabin", "cab"))
            return "KAPI";
        return "KABIN";
    }

    private static bool Iceren(string a, params string[] w) => w.Any(a.Contains);

    /// <summary>D.26.2 aday sınıflandırması (python `_aday`).</summary>
    public static (List<string> S, int K, int P, bool Aday) D26Aday(IEnumerable<string> aileler)
    {
        var s = aileler.Select(D26Sinif).ToList();
        // Marks a candidate only when there are door families and no cabin families. An empty list
        // gives false.
        int k = s.Count(x => x == "KABIN"), p = s.Count(x => x == "KAPI");
        return (s, k, p, k == 0 && p > 0);
    }

    /// <summary>D.25 araç türü (python `_tur`).</summary>
    public static string D25Tur(string ad)
    {
        var t = Katla(ad);
        // Disabled-use words are checked first, so "engelli otobüs" is classed as engelli.
        if (t.Contains("engelli") || Eng.IsMatch(t)) return "engelli";
        // "kamyonet" is tested before "kamyon" because it contains "kamyon" and would otherwise be
        // classed as otobus.
        if (Iceren(t, "kamyonet", "panelvan")) return "kamyonet";
        if (Iceren(t, "otobus", "kamyon")) return "otobus";
        if (t.Contains("binek")) return "binek";
        return "bilinmiyor";
    }

    /// <summary>Kalem kimliği: kod|kural-id|eleman-anahtarı|konu|tur.</summary>
    public static string Iz(JsonObject b) =>
        string.Join('\x1f', Metin(b["kod"]) ?? "", Metin(b["kural"] is JsonObject k ? k["id"] : null) ?? "",
            BulguSemasi.Anahtar(b["eleman"]), Metin(b["konu"]) ?? "", Metin(b["tur"]) ?? "");

    /// <summary>
    /// Maps each finding to a unique key. Repeats of the same Iz key get "\x1f#2", "\x1f#3" and so
    /// on in input order, so duplicates are paired across runs by position.
    /// </summary>
    private static Dictionary<string, JsonObject> Izle(IEnumerable<JsonObject> bl)
    {
        var d = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var say = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var b in bl)
        {
            var k = Iz(b);
            say[k] = say.GetValueOrDefault(k) + 1;
            d[say[k] == 1 ? k : k + "\x1f#" + say[k]] = b;
        }
        return d;
    }

    /// <summary>
    /// Takes "deger" from the first evidence item. A missing property and a JSON null both give
    /// null.
    /// </summary>
    private static JsonNode? Deger(JsonObject b) =>
        b["kanit"] is JsonArray a && a.Count > 0 && a[0] is JsonObject o && o.TryGetPropertyValue("deger", out var d)
            ? d : null;

    /// <summary>
    /// Numbers and booleans compare by numeric value, so true equals 1. Strings compare by exact
    /// text, and a string never equals a number. Objects and arrays fall back to deep equality.
    /// </summary>
    private static bool PyEsit(JsonNode? a, JsonNode? b)
    {
        if (a is null || b is null) return a is null && b is null;
        if (a is JsonValue va && b is JsonValue vb)
        {
            double Sy(JsonValue v) => v.GetValueKind() switch
            {
                JsonValueKind.True => 1.0,
                JsonValueKind.False => 0.0,
                _ => BulguSemasi.Sayi(v),
            };
            var aSay = va.GetValueKind() is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False;
            var bSay = vb.GetValueKind() is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False;
            if (aSay && bSay) return Sy(va) == Sy(vb);
            return va.GetValueKind() == JsonValueKind.String && vb.GetValueKind() == JsonValueKind.String
                   && va.GetValue<string>() == vb.GetValue<string>();
        }
        return JsonNode.DeepEquals(a, b);
    }

    /// <summary>
    /// UNKNOWN is in neither set, so any status change to or from it is classed durum_belirsiz. So
    /// is a change between two good statuses, such as PASS to NOT_APPLICABLE.
    /// </summary>
    private static readonly HashSet<string> Iyi = new(StringComparer.Ordinal) { "PASS", "NOT_APPLICABLE" };
    private static readonly HashSet<string> Kotu = new(StringComparer.Ordinal) { "FAIL", "REVIEW_REQUIRED" };

    /// <summary>
    /// An element without a uid makes the key less stable across runs. The row is flagged and a run
    /// note is added.
    /// </summary>
    private static bool Kararsiz(JsonObject b) => b["eleman"] is JsonObject e && e["uid"] is null;

    /// <summary>İki koşunun (önceki ve şimdiki) bulgularını iz anahtarıyla eşleyip değişimi sınıflar.</summary>
    public static JsonObject Fark(Kosu o, Kosu s)
    {
        var oncekiIzler = Izle(o.Bulgular);
        var simdikiIzler = Izle(s.Bulgular);
        var oncekiKodlar = new HashSet<string>(o.Kodlar, StringComparer.Ordinal);
        var simdikiKodlar = new HashSet<string>(s.Kodlar, StringComparer.Ordinal);

        var satirlar = new JsonArray();
        var say = new JsonObject();
        bool kararsizVar = false;
        // Keys from both runs are processed in the order set by KodNoktasiKarsilastirici.Ornek,
        // which fixes the order of the output rows.
        foreach (var iz in oncekiIzler.Keys.Union(simdikiIzler.Keys).OrderBy(x => x, Renretec.Core.Sorgu.BuyukModel.KodNoktasiKarsilastirici.Ornek))
        {
            oncekiIzler.TryGetValue(iz, out var eO);
            simdikiIzler.TryGetValue(iz, out var eU);
            string sinif;
            // Precedence: a status change outranks a severity change, which outranks a value
            // change.
            if (eO is not null && eU is not null)
            {
                var dO = Metin(eO["durum"]);
                var dU = Metin(eU["durum"]);
                if (dO != dU)
                    sinif = Kotu.Contains(dO) && Iyi.Contains(dU) ? "iyilesti"
                        : (Iyi.Contains(dO) && Kotu.Contains(dU) ? "kotulesti" : "durum_belirsiz");
                else if (Metin(eO["onem"]) != Metin(eU["onem"]))
                    sinif = "onem_degisti";
                else if (!PyEsit(Deger(eO), Deger(eU)))
                    sinif = "deger_degisti";
                else sinif = "ayni";
            }
            else if (eO is not null)
                sinif = simdikiKodlar.Contains(Metin(eO["kod"])!) ? "kalkti" : "denetlenmedi";
            else
                sinif = oncekiKodlar.Contains(Metin(eU!["kod"])!) ? "yeni" : "ilk_kez_denetlendi";

            // A class key is created on its first occurrence: null + 1 gives null, and the
            // fallback sets it to 1. Classes that never occur are absent from "sayi".
            say[sinif] = say[sinif]?.GetValue<int>() + 1 ?? 1;
            // Uses the previous finding when it exists, and otherwise the current one.
            var k = Kararsiz(eO ?? eU!);
            kararsizVar |= k;
            satirlar.Add(new JsonObject
            {
                ["iz"] = iz.Replace('\x1f', '|'),
                ["sinif"] = sinif,
                ["onceki"] = KisaOzet(eO),
                ["simdiki"] = KisaOzet(eU),
                ["kararsiz"] = k,
            });
        }
        var notlar = new JsonArray();
        // Notes warn that differences may come from a changed table version or a changed set of
        // run checks rather than from the model.
        if (o.TabloSurumu != s.TabloSurumu) notlar.Add("TABLO_SURUMU_FARKLI");
        if (!oncekiKodlar.SetEquals(simdikiKodlar)) notlar.Add("KOSULAN_DENETIMLER_FARKLI");
        if (kararsizVar) notlar.Add("KARARSIZ_ANAHTAR");
        return new JsonObject { ["sayi"] = say, ["satirlar"] = satirlar, ["notlar"] = notlar };
    }

    /// <summary>
    /// The value is cloned because a JsonNode already attached to a finding cannot be added to a
    /// second parent.
    /// </summary>
    internal static JsonObject? KisaOzet(JsonObject? x) => x is null ? null : new JsonObject
    {
        ["durum"] = Metin(x["durum"]),
        ["onem"] = Metin(x["onem"]),
        ["deger"] = Deger(x)?.DeepClone(),
    };

    /// <summary>Bir kuralın tablodaki yedi sütunu.</summary>
    public sealed record TamKural(string Id, string Madde, string Revit, string Parametre,
        string Kosul, string OnKosul, string Seviye);

    /// <summary>Bir kabinin üç denetim niteliği; değer yoksa null.</summary>
    public sealed record Kabin(double? Dar, double? Alan, double? KapiNet);

    /// <summary>Uygulanmayan grupta yalnız <see cref="Uygulanir"/>=false döner — öbür alanlar varsayılandır.</summary>
    public sealed record GrupSonucu(bool Uygulanir, int N = 0, int Gerek = 0, int Saglayan = 0,
        int Saglamayan = 0, int Bilinmeyen = 0, string? Durum = null, string? Onem = null, string? Neden = null);

    /// <summary>Bir bulgu koşusu: hangi denetimler koşuldu, tablonun sürümü, bulgular.</summary>
    public sealed record Kosu(IReadOnlyList<string> Kodlar, string TabloSurumu, IReadOnlyList<JsonObject> Bulgular);
}
