/*
 * Converts check output into bulgu/1 finding records and back again. SatirNormallestir parses a
 * raw line "BULGU|severity|element|[type|]text": it strips the exception and severity-change
 * suffixes, extracts rule ids, maps the line through EslemeTablosu or its five-field type, then
 * applies severity rules in a fixed order and derives a hash-based bulguId. RaporNormallestir runs
 * it over a whole report and adds the count, summary and note handling. OlcumDegerlendir builds
 * the same record from a structured measurement, and EskiSatir writes a record back as a line.
 * Dogrula checks records against the vocabularies, and all rule lookups go through the table given
 * to the constructor.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renretec.Core.Bulgu;

/// <summary>bulgu/1 BULGU KAYDI + kontrol satırı normalleştirici.</summary>
public sealed partial class BulguSemasi {
    /// <summary>
    /// Schema tags written into each record's and each report's sema field; Dogrula rejects any
    /// record whose sema differs from Sema.
    /// </summary>
    public const string Sema = "bulgu/1";
    public const string RaporSema = "bulgu-raporu/1";
    /// <summary>
    /// Every regex here is built with culture-invariant matching only and no IgnoreCase, so all
    /// literal patterns are case-sensitive.
    /// </summary>
    private const RegexOptions R = RegexOptions.CultureInvariant;
    /// <summary>
    /// SerbestEk and KuralEk are appended by EskiSatir for SERBEST and KURAL_HATA_DEGIL severity
    /// changes. SatirNormallestir strips them again and in both cases reads the pre-change severity
    /// as HATA.
    /// </summary>
    private const string SerbestEk = " (SERBEST küme: yönetmelik değerlendirmesi yok → UYARI)";
    private const string KuralEk = " (yönetmelik kuralı değil → UYARI)";
    /// <summary>
    /// Suffix of a zero or negative reading line. E50 classifies text containing it as
    /// UNKNOWN/OLCU_SIFIR, and KanitSifirMetinden cuts the measurement text at it.
    /// </summary>
    private const string E1Sonek = " — 0/eksi, olculmemis sayildi; kural denetlenmedi";
    /// <summary>
    /// Regex alternation of could-not-measure, read or verify words. E32 and E40 use it in a
    /// negative lookahead so such text is never a PASS, and E47 matches it to route the line to
    /// UNKNOWN.
    /// </summary>
    private const string Unk = "olculemedi|olculmedi|okunamadi|bulunamadi|parametresi yok|denetlenemedi|denetlenmedi|dogrulanamadi|bilinmeyen";
    /// <summary>
    /// Closed vocabularies that Dogrula checks durum, onem, tur and neden against; neden may also
    /// be absent or null.
    /// </summary>
    public static readonly string[] Durumlar = { "PASS", "FAIL", "UNKNOWN", "NOT_APPLICABLE", "REVIEW_REQUIRED" };
    public static readonly string[] Onemler = { "HATA", "UYARI", "BILGI" };
    public static readonly string[] Turler = { "KURAL", "FORMUL", "VARYOK", "KALITE", "REVIT_UYARISI", "BICIM" };
    public static readonly string[] Nedenler = {
        "OLCU_YOK", "OLCU_SIFIR", "PARAMETRE_OKUNAMADI", "OLCU_GECERSIZ", "BIRIM_UYUSMAZ",
        "BAG_YUKLU_DEGIL", "BAG_SAYILMADI", "MODELLENMEMIS", "ONKOSUL_BILINMIYOR",
        "ONKOSUL_SAGLANMIYOR", "BINA_BILGISI_EKSIK", "KURAL_TABLODA_YOK", "KURAL_SAYISAL_DEGIL",
        "KABA_OLCU", "AD_ESLESMESI_TAHMINI", "NOMINAL_CIKARIM", "G3_EN_GEVSEK",
        "FORMULLU_SINIR", "SAYISAL_OLMAYAN_KURAL", "KAYNAK_HESAP", "KAPSAM_DISI",
        "SEZGISEL_SINIFLAMA", "VARSAYILAN_TOLERANS", "REVIT_UYARISI", "ESLEME_YOK",
        "SATIR_BICIMI"
    };
    /// <summary>
    /// Extra reasons that are valid only as onemDegisimi.neden; Dogrula accepts these there
    /// together with every Nedenler value.
    /// </summary>
    public static readonly string[] DegisimNedenleri = {
        "KURAL_HATA_DEGIL", "SERBEST", "ONKOSUL_BILINMIYOR", "KAYNAK_HESAP", "OLCU_SIFIR",
        "ESLEME_YOK", "SATIR_BICIMI"
    };
    /// <summary>
    /// Exact key set of a record. YeniBulgu writes these keys, and Dogrula compares sorted key
    /// lists, so one missing or extra key fails V-ANAHTAR.
    /// </summary>
    public static readonly string[] Anahtarlar = {
        "sema", "bulguId", "kod", "durum", "onem", "tur", "neden", "kural", "ekKurallar",
        "eleman", "konu", "grup", "kanit", "onemDegisimi", "kabul", "metin", "kaynakBicim"
    };
    /// <summary>
    /// Rule table consulted for rule lookups, severity levels, units, operators and numeric limits.
    /// </summary>
    private readonly BulguKuralTablosu _tablo;

    // D07/D11/D12 ve D17-D30 yönetmelik denetimleri
    private static readonly HashSet<string> YonetmelikKodlari = new(
        new[] { "D07", "D11", "D12" }.Concat(Enumerable.Range(17, 14).Select(i => "D" + i.ToString("00", CultureInfo.InvariantCulture))),
        StringComparer.Ordinal);
    // D32-D46: beş alanlı satır biçimini kullanan kodlar
    private static readonly HashSet<string> YeniKodlar = new(Enumerable.Range(32, 15).Select(i => "D" + i.ToString("00", CultureInfo.InvariantCulture)), StringComparer.Ordinal);
    /// <summary>
    /// Recognised values of the fourth field of a five-field line. Any other fourth value makes the
    /// line four-field, and that value stays part of the text.
    /// </summary>
    private static readonly string[] Tur5 = { "AYKIRI", "FORMUL", "VARYOK", "BINA_BILGISI", "OLCULEMEDI", "TABLODA_YOK", "OZET" };
    /// <summary>
    /// Units in which a value at or below zero is treated as not measured by SifirMi;
    /// SifirGecerliOku also requires one of these units for a zero-valid rule.
    /// </summary>
    private static readonly HashSet<string> PozitifBirim = new(new[] { "mm", "cm", "m", "mm2", "m2", "m3", "m2K/W", "1:x" }, StringComparer.Ordinal);
    private static readonly string[] OkumaGirdi = { "TAMAM", "YOK", "OKUNAMADI" };
    /// <summary>
    /// Allowed okumaYolu values. The null entry lets a non-string okumaYolu pass the list check,
    /// which is why OlcumDegerlendir rejects non-string values in a separate step.
    /// </summary>
    private static readonly string?[] OkumaYollari = { "ornek", "tip", "geometri", "hesap", "profil", null };
    /// <summary>
    /// Cap tags a measurement may carry. Their order here fixes the order of the notes appended to
    /// a failing measurement's text.
    /// </summary>
    private static readonly string[] Tavanlar = { "KABA_OLCU", "AD_ESLESMESI_TAHMINI", "NOMINAL_CIKARIM" };
    /// <summary>
    /// Matches a gazette reference such as 'RG DD.MM.YYYY/N' inside a rule's section title; the
    /// groups are day, month, year and number.
    /// </summary>
    private static readonly Regex RgRe = new("RG (\\d{2})\\.(\\d{2})\\.(\\d{4})/(\\d+)", R);
    /// <summary>
    /// Element field 'name#id' or 'name#id@n'. The greedy name group makes the last '#' the split
    /// point, the id may be negative, and n is the linked instance id.
    /// </summary>
    private static readonly Regex ElemanRe = new("^(.*)#(-?\\d+)(?:@(\\d+))?$", R);
    private static readonly Regex OzetOrnek = new("\\(ozet; ornek: ([^)]*)\\)", R);
    /// <summary>
    /// '12 eleman' and '12x' both mark a grouped line and give its count.
    /// </summary>
    private static readonly Regex AdetEleman = new("^(\\d+) eleman$", R);
    private static readonly Regex AdetX = new("^(\\d+)x$", R);
    /// <summary>
    /// Unlike AdetX, \z rejects a trailing newline, so only a field that is exactly digits plus 'x'
    /// counts toward the report's sum of counts.
    /// </summary>
    private static readonly Regex AdetXTam = new("^\\d+x\\z", R);
    private static readonly Regex Koseli = new("\\[([^\\]]+)\\]", R);
    private static readonly Regex VirgulBosluk = new(",\\s*", R);
    /// <summary>
    /// A whole token with the id shape: an uppercase letter, further uppercase letters or digits, a
    /// hyphen, then non-space characters, e.g. 'IMAR-34-02-06'.
    /// </summary>
    private static readonly Regex KimlikTam = new("^[A-Z][A-Z0-9]*-\\S+\\z", R);
    /// <summary>
    /// Finds id-like tokens anywhere in free text. A digit must follow the first hyphen, and the
    /// token must not follow a letter, digit, underscore or hyphen. It is used only as a fallback
    /// and is filtered against the rule table.
    /// </summary>
    private static readonly Regex KimlikMetin = new("(?<![A-Za-z0-9_-])([A-Z][A-Z0-9]*-[0-9][0-9A-Za-z.]*(?:-[0-9A-Za-z.]+)*)", R);
    private static readonly Regex KanitSayi = new("^(.*) (-?\\d+(?:\\.\\d+)?)$", R);
    /// <summary>
    /// Detects a literal zero assignment such as 'h=0' or 'h=0.00'; the lookahead refuses 'h=0.5'
    /// and 'h=05'.
    /// </summary>
    private static readonly Regex SifirMetin = new("\\b[A-Za-z_]+=0(?:\\.0+)?(?![\\d.])", R);
    // İstisna kabul eki: numara, önceki önem ve karar metni.
    private static readonly Regex KabulRe = new(" — İSTİSNA (\\d+) \\(önceki önem (HATA|UYARI|BILGI)\\): (.*)$", R);
    // Önem değişimi eki: eski önem, yeni önem, neden.
    private static readonly Regex NormRe = new(" \\(bulgu/1: (HATA|UYARI|BILGI) → (HATA|UYARI|BILGI), ([A-Z_]+)\\)$", R);
    /// <summary>
    /// Leading count of a grouped line's text, e.g. '14' in '14 eleman etiketsiz'.
    /// </summary>
    private static readonly Regex BasSayi = new(@"^(\d+) ", R);
    // Özet satırının eski ve yeni biçimi birlikte okunur.
    private static readonly Regex OzetEski = new(@"^(\d+) eleman olculdu; kural x olcu denetlenen (\d+), bina profiline gore uygulanmayan (\d+)(?:, 0/eksi olcu \(olculmemis\) (\d+))?$", R);
    /// <summary>
    /// Both summary formats capture four groups. In the old format the fourth is optional, so
    /// RaporNormallestir checks its Success before reading it.
    /// </summary>
    private static readonly Regex OzetYeni = new(@"^(\d+) eleman olculdu; kural x olcu denetlenen (\d+), uygulanmayan (\d+), olculemeyen (\d+)$", R);
    private static readonly Regex BelgeRe = new(@"\[belge: ([^\]]*)\]", R);
    /// <summary>
    /// Like KanitSayi but also accepts an ellipsis value such as '-…', which KanitSifirMetinden
    /// turns into a null value.
    /// </summary>
    private static readonly Regex SifirKanitSayi = new(@"^(.*) (-?\d+(?:\.\d+)?|-?…)$", R);

    /// <summary>
    /// sifirGecerli becomes SifirGecerliKurallar; SatirNormallestir consults it so that a zero
    /// reading for a listed primary rule is not downgraded to UNKNOWN.
    /// </summary>
    public BulguSemasi(BulguKuralTablosu tablo, IReadOnlySet<string> sifirGecerli) { _tablo = tablo; SifirGecerliKurallar = sifirGecerli; }

    public sealed partial class SifirGecerliHatasi : Exception {
        /// <summary>
        /// Sebep carries a short code (json_bozuk, dizi_degil, kayit_bicimi, tabloda_yok,
        /// uygulanmaz, tekrar or dosya_yok), and the message carries the readable detail.
        /// </summary>
        public SifirGecerliHatasi(string sebep, string mesaj) : base(mesaj) => Sebep = sebep;
        public string Sebep { get; }
    }

    // ---------------------------------------------------------------- varlıklar

    private static JsonNode? S(string? metin) => metin is null ? null : JsonValue.Create(metin);

    /// <summary>JSON sayı değerini double olarak okur.</summary>
    public static double Sayi(JsonValue v) => double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture);

    /// <summary>Yalnız doğrudan JSON string değeri str say; bool/sayı/None/nesne/dizi null.</summary>
    private static string? Metin(JsonNode? node) => node is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
        ? v.GetValue<string>() : null;

    /// <summary>Boşluk kuralı: None, "", false, 0, boş map/dizi.</summary>
    private static bool Bos(JsonNode? node)
        => node is null || (node is JsonValue v && ((v.GetValueKind() == System.Text.Json.JsonValueKind.String && v.GetValue<string>().Length == 0) || v.GetValueKind() == System.Text.Json.JsonValueKind.False || (v.GetValueKind() == System.Text.Json.JsonValueKind.Number && Sayi(v) == 0))) || (node is JsonObject o && o.Count == 0) || (node is JsonArray a && a.Count == 0);

    /// <summary>Python str() eşleniği: None/True/False/sayı/eleman; str değer tırnaksız.</summary>
    private static string PyStr(JsonNode? node)
        => node is null ? "None"
        : node is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>()
        : node is JsonValue b && b.GetValueKind() is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
            ? (b.GetValueKind() == System.Text.Json.JsonValueKind.True ? "True" : "False") : node.ToJsonString();

    private static JsonArray Dizi(IEnumerable<string> l) => new(l.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());

    /// <summary>
    /// Builds the rule reference of a record. A missing rule yields tabloda false, every other
    /// field null and eksik.kural set. A present rule is tagged kume TR, and each unavailable field
    /// is explained in eksik; yururlukTarihi is always null and marked as a missing table column.
    /// </summary>
    public JsonObject KuralRef(string kid) {
        var r = _tablo.Al(kid);
        if (r is null) {
            return new JsonObject { ["id"] = kid, ["tabloda"] = false, ["kume"] = null, ["tabloSurumu"] = null,
                ["yonetmelik"] = null, ["bolum"] = null, ["madde"] = null, ["seviye"] = null, ["url"] = null,
                ["rgTarih"] = null, ["rgSayi"] = null, ["yururlukTarihi"] = null,
                ["eksik"] = new JsonObject { ["kural"] = "KURAL_TABLODA_YOK" } };
        }
        // The RG reference is optional. Without it both the date and the number stay null, and
        // both are noted in eksik.
        var rg = RgRe.Match(r.Bolum);
        var eksik = new JsonObject();
        if (!rg.Success) {
            eksik["rgTarih"] = "BOLUM_BASLIGINDA_RG_YOK";
            eksik["rgSayi"] = "BOLUM_BASLIGINDA_RG_YOK";
        }
        eksik["yururlukTarihi"] = "TABLODA_SUTUN_YOK";
        if (r.Url is null) eksik["url"] = "KAYNAK_SATIRI_YOK";
        // yonetmelik is the section title before its first '(' trimmed. rgTarih is reordered to
        // ISO form, so 'RG DD.MM.YYYY/N' gives 'YYYY-MM-DD' and rgSayi 'N'.
        return new JsonObject {
            ["id"] = kid, ["tabloda"] = true, ["kume"] = "TR", ["tabloSurumu"] = S(_tablo.Surum),
            ["yonetmelik"] = r.Bolum.Split('(')[0].Trim(), ["bolum"] = r.Bolum, ["madde"] = r.Madde,
            ["seviye"] = r.Seviye, ["url"] = S(r.Url),
            ["rgTarih"] = rg.Success ? $"{rg.Groups[3].Value}-{rg.Groups[2].Value}-{rg.Groups[1].Value}" : null,
            ["rgSayi"] = rg.Success ? rg.Groups[4].Value : null, ["yururlukTarihi"] = null, ["eksik"] = eksik
        };
    }

    /// <summary>
    /// Deep-clones each input node because a JsonNode can have only one parent; attaching the
    /// caller's nodes directly would throw if they already belong elsewhere.
    /// </summary>
    public static JsonObject ElemanRef(JsonNode? ad, JsonNode? elemanId, JsonNode? uid, JsonNode? belge, JsonNode? bag)
        => new() { ["elemanId"] = elemanId?.DeepClone(), ["uid"] = uid?.DeepClone(), ["ad"] = ad?.DeepClone(),
                   ["belge"] = belge?.DeepClone(), ["bag"] = bag?.DeepClone() };

    /// <summary>
    /// Copies only the four link fields. Anything other than a JSON object gives null, meaning no
    /// link.
    /// </summary>
    public static JsonObject? BagRef(JsonNode? b) => b is JsonObject bag
        ? new JsonObject { ["ornekId"] = bag["ornekId"]?.DeepClone(), ["ornekUid"] = bag["ornekUid"]?.DeepClone(),
                           ["belge"] = bag["belge"]?.DeepClone(), ["yuklu"] = bag["yuklu"]?.DeepClone() } : null;

    /// <summary>
    /// Parses one element token. Example: 'Door#123@7' gives ad 'Door', elemanId 123 and a link
    /// with ornekId 7. The document name is set only when there is no link, an id of -1 becomes
    /// null, and a token without '#digits' returns null.
    /// </summary>
    private static JsonObject? ElemanMetinden(string s, string? belge) {
        var m = ElemanRe.Match(s);
        if (!m.Success) return null;
        long id = long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        JsonObject? bag = null;
        if (m.Groups[3].Success) {
            bag = new JsonObject { ["ornekId"] = long.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture),
                ["ornekUid"] = null, ["belge"] = null, ["yuklu"] = null };
        }
        return ElemanRef(m.Groups[1].Value, id == -1 ? null : JsonValue.Create(id), null, bag is not null ? null : S(belge), bag);
    }

    /// <summary>
    /// Collects the sample elements of a grouped line, taken from '(ozet; ornek: a#1, b#2)' when
    /// present, otherwise from the list after the first ' || '. Tokens ElemanMetinden cannot parse
    /// are dropped, so the array may be shorter than the listed samples.
    /// </summary>
    private static JsonArray OrneklerMetinden(string metin, string? belge) {
        var om = OzetOrnek.Match(metin);
        var parcalar = om.Success ? om.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray()
            : System.Array.Empty<string>();
        if (!om.Success && metin.Contains(" || ", StringComparison.Ordinal)) {
            // Eleman listesi metne " || " ayırıcısıyla gömülü gelebilir; " — TR:" eki varsa kesilir.
            var kuyruk = metin[(metin.IndexOf(" || ", StringComparison.Ordinal) + 4)..];
            var trSinir = kuyruk.IndexOf(" — TR:", StringComparison.Ordinal);
            parcalar = (trSinir >= 0 ? kuyruk[..trSinir] : kuyruk).Split(',').Select(p => p.Trim()).ToArray();
        }
        var array = new JsonArray();
        foreach (var p in parcalar) {
            var e = ElemanMetinden(p, belge);
            if (e is not null) array.Add(e);
        }
        return array;
    }

    /// <summary>(eleman, konu, grup) — satırın eleman alanından çözülür.</summary>
    public static (JsonObject? Eleman, string? Konu, JsonObject? Grup) ElemanAlani(string alan, string metin, string? belge) {
        // AdetEleman is tried first, then AdetX. '5 eleman' and '5x' both give a group with adet 5
        // plus the samples found in the text, and no element or topic.
        var a1 = AdetEleman.Match(alan); var am = a1.Success ? a1 : AdetX.Match(alan);
        if (am.Success) {
            return (null, null, new JsonObject { ["adet"] = long.Parse(am.Groups[1].Value, CultureInfo.InvariantCulture),
                ["ornekler"] = OrneklerMetinden(metin, belge) });
        }
        var e = ElemanMetinden(alan, belge);
        // A field that is neither a count nor an element token, such as 'tablo' or 'ozet', is kept
        // as the topic.
        if (e is null) return (null, alan, null);
        return (e, null, null);
    }

    /// <summary>Eleman anahtarı: bağ kısmı ve eleman kimliği.</summary>
    public static string Anahtar(JsonNode? e) {
        // Key of the element used in bulguId; a non-object gives an empty string.
        if (e is not JsonObject eleman) return "";
        var bag = eleman["bag"] as JsonObject;
        // Examples: no link and uid 'abc' gives 'ANA/abc'; a link with only ornekId 5 and elemanId
        // 12 gives 'BAG:#5/#12'. Bos treats 0, an empty string and false as missing, so a uid of 0
        // falls back to the element id.
        var bagAnah = bag is null ? "ANA" : "BAG:" + (Bos(bag["ornekUid"]) ? "#" + PyStr(bag["ornekId"]) : PyStr(bag["ornekUid"]));
        var uid = Bos(eleman["uid"]) ? ("#" + PyStr(eleman["elemanId"])) : PyStr(eleman["uid"]);
        return bagAnah + "/" + uid;
    }

    // ---------------------------------------------------------------- bulguId

    /// <summary>JS Math.round(v * 10) / 10 eşleniği; tam sayılar ondalıksız yazılır.</summary>
    public static string JsYuvarla(double v) {
        // Adding 0.5 before flooring rounds halves toward positive infinity: 2.25 gives 2.3 and
        // -2.25 gives -2.2. Infinite or NaN results are written as JavaScript would write them.
        double r = Math.Floor(v * 10 + 0.5) / 10;
        if (!double.IsFinite(r)) return double.IsNaN(r) ? "NaN" : (r > 0 ? "Infinity" : "-Infinity");
        // Whole results go through BigInteger so that large values print without an exponent;
        // 900.04 gives '900'. Others use the round-trip format, so 899.56 gives '899.6'.
        return r == Math.Truncate(r)
            ? new BigInteger(r).ToString(CultureInfo.InvariantCulture)
            : r.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Extracts rule ids in order of first appearance, without duplicates. Bracketed comma lists
    /// are preferred, and any token with the id shape is accepted there even if the table lacks it.
    /// Free text is scanned only when no bracket gives an id, and then only ids present in the
    /// table are kept.
    /// </summary>
    private List<string> Kimlikler(string metin) {
        var ids = new List<string>();
        foreach (Match k in Koseli.Matches(metin)) {
            foreach (var p in VirgulBosluk.Split(k.Groups[1].Value.Trim())) {
                if (KimlikTam.IsMatch(p) && !ids.Contains(p)) ids.Add(p);
            }
        }
        if (ids.Count == 0) {
            foreach (Match m in KimlikMetin.Matches(metin)) {
                // Trailing periods from sentence punctuation are removed before the table lookup,
                // so 'IMAR-34-02-06.' still finds 'IMAR-34-02-06'.
                var id = m.Groups[1].Value.TrimEnd('.');
                if (_tablo.Kurallar.ContainsKey(id) && !ids.Contains(id)) ids.Add(id);
            }
        }
        return ids;
    }

    /// <summary>Kimlik anahtarı alanları 0x1f ile birleştirilip SHA-256 ile özetlenir.</summary>
    public static string BulguId(string kod, JsonObject b) {
        // The key joins the code, primary rule id, element key, topic, type and text with the 0x1f
        // unit separator. Status, severity, evidence and changes are not part of it, so records
        // that differ only there share an id until RaporNormallestir numbers the duplicates.
        var anahtar = string.Join($"{(char)0x1f}", new[] {
            kod, Metin(b["kural"]?["id"]) is { Length: > 0 } d ? d : "", Anahtar(b["eleman"]), Metin(b["konu"]) ?? "",
            Metin(b["tur"]) ?? "", Metin(b["metin"]) ?? ""
        });
        // The id is 'BG-', the code, '-' and the first 12 uppercase hex digits of the SHA-256 hash
        // of the UTF-8 key, so the same inputs always give the same id.
        return "BG-" + kod + "-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(anahtar)))[..12];
    }

    /// <summary>
    /// Assembles a record in the Anahtarlar key order. Nodes passed in become children of the new
    /// object, so they must not already have a parent.
    /// </summary>
    public static JsonObject YeniBulgu(string kod, string durum, string onem, string tur,
        string? neden, JsonObject? kural, IEnumerable<string> ek, JsonObject? eleman, string? konu,
        JsonObject? grup, JsonArray kanit, JsonObject? degisim, JsonObject? kabul, string? metin, string bicim) {
        var b = new JsonObject { ["sema"] = Sema, ["bulguId"] = null, ["kod"] = kod, ["durum"] = durum,
            ["onem"] = onem, ["tur"] = tur, ["neden"] = S(neden), ["kural"] = kural,
            ["ekKurallar"] = Dizi(ek), ["eleman"] = eleman, ["konu"] = S(konu), ["grup"] = grup,
            ["kanit"] = kanit, ["onemDegisimi"] = degisim, ["kabul"] = kabul, ["metin"] = metin,
            ["kaynakBicim"] = bicim };
        // The id is computed after the object is complete because BulguId reads kural, eleman,
        // konu, tur and metin back from it.
        b["bulguId"] = BulguId(kod, b);
        return b;
    }
    private static JsonObject Degisim(string eski, string? neden) => new() { ["eski"] = eski, ["neden"] = S(neden) };

    // ---------------------------------------------------------------- satır

    public (string Tip, JsonObject? Bulgu, string? Konu, string? Metin) SatirNormallestir(string kod, string satir, string? belge = null) {
        // Normalises one report line. Tip is 'BULGU' with a record, or 'OZET'/'NOT' with the
        // element field as Konu and the cleaned text instead of a record. The severity rules after
        // the mapping run in a fixed order, and a later rule may overwrite the onemDegisimi set by
        // an earlier one.
        var alanlar = satir.Split('|');
        // Fewer than four fields, another tag or an unknown severity produce a REVIEW_REQUIRED
        // format record that holds the whole line as its text, not an exception.
        if (alanlar.Length < 4 || alanlar[0] != "BULGU" || alanlar[1] is not ("HATA" or "UYARI" or "BILGI" or "KABUL"))
            return ("BULGU", YeniBulgu(kod, "REVIEW_REQUIRED", "UYARI", "BICIM", "SATIR_BICIMI", null,
                System.Array.Empty<string>(), null, null, null, new JsonArray(), null, null, satir, "SATIR4"), null, null);

        string onemExp = alanlar[1], eleman = alanlar[2], tur = "SATIR4", metin;
        string? tur5 = null;
        // The five-field layout is chosen only by the fourth field's value. The text is the
        // remainder rejoined with '|', so pipes inside the text survive.
        if (alanlar.Length >= 5 && Tur5.Contains(alanlar[3])) {
            tur = "SATIR5"; tur5 = alanlar[3];
            metin = string.Join('|', alanlar.Skip(4));
        } else {
            metin = string.Join('|', alanlar.Skip(3));
        }

        JsonObject? kabul = null;
        JsonObject? degisim = null;
        var onem = onemExp;
        bool serbest = false;
        // The exception suffix is stripped first and the change suffix second, the reverse of the
        // order EskiSatir appends them. For 'x (bulgu/1: HATA → UYARI, KAYNAK_HESAP) — İSTİSNA 3
        // (önceki önem UYARI): ok', the exception sets onem to UYARI, then the change suffix
        // resets it to HATA and leaves 'x'.
        var kab = KabulRe.Match(metin);
        if (kab.Success) {
            kabul = new JsonObject { ["istisnaNo"] = long.Parse(kab.Groups[1].Value, CultureInfo.InvariantCulture),
                ["karar"] = kab.Groups[3].Value };
            onem = kab.Groups[2].Value; metin = metin[..kab.Index];
        } else if (onemExp == "KABUL") {
            // İstisna eki olmayan KABUL satırı biçim hatasıdır.
            return ("BULGU", YeniBulgu(kod, "REVIEW_REQUIRED", "UYARI", "BICIM", "SATIR_BICIMI", null,
                System.Array.Empty<string>(), null, null, null, new JsonArray(), null, null, satir, tur), null, null);
        }
        var nrm = NormRe.Match(metin);
        if (nrm.Success) {
            onem = nrm.Groups[1].Value; metin = metin[..nrm.Index];
        } else if (metin.EndsWith(SerbestEk, StringComparison.Ordinal)) {
            // A SERBEST or non-rule suffix means the line was HATA before the downgrade. serbest
            // is remembered so that the severity is lowered again near the end.
            onem = "HATA"; serbest = true;
            metin = metin[..^SerbestEk.Length];
        } else if (metin.EndsWith(KuralEk, StringComparison.Ordinal)) {
            onem = "HATA";
            metin = metin[..^KuralEk.Length];
        }
        // The first id becomes the primary rule, and the remaining ids go to ekKurallar.
        var ids = Kimlikler(metin);
        var kural = ids.Count > 0 ? KuralRef(ids[0]) : null;
        var elemanAlani = ElemanAlani(eleman, metin, belge);
        var eleman0 = elemanAlani.Eleman; string? konu = elemanAlani.Konu; var grup = elemanAlani.Grup;

        // onem0 is the severity declared before any change suffix and becomes the 'eski' value of
        // later severity changes.
        var onem0 = onem;
        // HATA survives only if some id is a hata-level rule in the table, so an HATA line with no
        // ids is lowered here as well.
        if (onem == "HATA" && !HataKuraliVar(ids)) {
            onem = "UYARI"; degisim = Degisim("HATA", "KURAL_HATA_DEGIL");
        }
        // Five-field lines map by their type alone. Four-field lines go through EslemeTablosu with
        // the raw element field and the adjusted severity, so HATA-only entries such as E21 cannot
        // match after the downgrade above.
        var eslendi = tur5 is not null ? Esle5(tur5, onem, metin) : Esle(kod, onem, eleman, metin);
        if (eslendi.Tip is "OZET" or "NOT") return (eslendi.Tip, null, eleman, metin);
        string durum = eslendi.Durum, onem2 = eslendi.Onem; string? neden = eslendi.Neden;

        // Tabloda olmayan kural kimliği metnin ilk sözcüğünde olabilir.
        if (neden == "KURAL_TABLODA_YOK" && ids.Count == 0) {
            // KimlikTam accepts ids the table lacks; KuralRef then gives a reference with tabloda
            // false.
            var ilk = metin.Split(' ')[0];
            if (KimlikTam.IsMatch(ilk)) { ids = new List<string> { ilk }; kural = KuralRef(ilk); }
        }
        // A '=' in a mapping keeps the line's current severity, '*METIN' derives the reason from
        // the text, and an unmatched HATA line is lowered to UYARI.
        if (onem2 == "=") onem2 = onem;
        if (neden == "*METIN") neden = NedenMetinden(metin);
        if (neden == "ESLEME_YOK" && onem2 == "HATA") { onem2 = "UYARI"; degisim = Degisim("HATA", "ESLEME_YOK"); }
        // For Kaydet entries, any severity that differs from onem0 is recorded with the mapped
        // reason, replacing a KURAL_HATA_DEGIL change set earlier.
        if (eslendi.Kaydet && onem2 != onem0) degisim = Degisim(onem0, neden);
        // A mapping's own type wins; otherwise TurKod classifies the record by code and ids.
        var turUst = eslendi.TurUst ?? TurKod(kod, ids);

        // Toplu satırlarda eleman sayısı metnin başından okunur.
        if (grup is null && eslendi.GrupMetinden) {
            // Example: a D03 line '12 eleman etiketsiz' mapped by E13, whose element field gave no
            // group, gets a group with adet 12 and no samples.
            var m0 = BasSayi.Match(metin);
            if (m0.Success) grup = new JsonObject { ["adet"] = long.Parse(m0.Groups[1].Value, CultureInfo.InvariantCulture), ["ornekler"] = new JsonArray() };
        }

        var kanit = new JsonArray();
        // Evidence is recovered only when the text holds 'value unit; sinir' for the primary rule
        // and that rule has an operator.
        var kanitNesnesi = KanitMetinden(metin, ids.Count > 0 ? ids[0] : null);
        if (kanitNesnesi is not null) {
            kanit.Add(kanitNesnesi);
            // A FAIL or review whose value is at or below zero in a positive unit, against a
            // non-zero limit, counts as unmeasured unless the primary rule is in
            // SifirGecerliKurallar. It becomes UNKNOWN, OLCU_SIFIR and BILGI, and a change is
            // recorded only if the severity was not already BILGI.
            if (durum is "FAIL" or "REVIEW_REQUIRED") {
                var sifirKanit = Sayi((JsonValue)kanitNesnesi["deger"]!);
                var sifirBirim = Metin(kanitNesnesi["birim"]);
                var sifirSinir = kanitNesnesi["sinir"] is JsonValue s ? (double?)Sayi(s) : null;
                if (SifirMi(sifirKanit, sifirBirim, sifirSinir, ids.Count > 0 && SifirGecerliKurallar.Contains(ids[0]))) {
                    kanitNesnesi["okuma"] = "SIFIR"; durum = "UNKNOWN"; neden = "OLCU_SIFIR";
                    if (onem2 != "BILGI") degisim = Degisim(onem0, "OLCU_SIFIR");
                    onem2 = "BILGI";
                }
            }
        } else if (durum == "UNKNOWN" && neden == "OLCU_SIFIR") {
            // Zero-reading lines mapped by E50 carry no '; sinir' part, so their evidence is
            // rebuilt from the text before the zero suffix instead.
            var sifirKanit = KanitSifirMetinden(metin, ids.Count > 0 ? ids[0] : null, grup);
            if (sifirKanit is not null) kanit.Add(sifirKanit);
        }
        // Example: a FAIL HATA line whose primary rule is in the table with seviye 'uyari' ends as
        // UYARI with KURAL_HATA_DEGIL. This check looks only at the primary rule, while the
        // earlier HataKuraliVar check looked at all ids.
        if (onem2 == "HATA" && (durum != "FAIL" || kural is null || !kural["tabloda"]!.GetValue<bool>() || Metin(kural["seviye"]) != "hata")) {
            // Hata önemi yalnız tabloda hata seviyeli kuralın FAIL bulgusunda kalır.
            onem2 = "UYARI"; degisim = Degisim(onem0, "KURAL_HATA_DEGIL");
        }
        // A failing UYARI in a five-field or new-code line whose text says the SERBEST profile is
        // not binding is marked as lowered from HATA because of SERBEST. This applies only when no
        // change is recorded yet and a hata-level rule is among its ids.
        if ((tur5 is not null || YeniKodlar.Contains(kod)) && metin.Contains("SERBEST profil: yonetmelik baglayici degil", StringComparison.Ordinal)
            && durum == "FAIL" && onem2 == "UYARI" && degisim is null && HataKuraliVar(ids)) degisim = Degisim("HATA", "SERBEST");
        if (serbest && onem2 == "HATA") { onem2 = "UYARI"; degisim = Degisim("HATA", "SERBEST"); }

        // Başarı/atlama/bilinmiyor durumları BILGI önemindedir.
        if (durum is "PASS" or "NOT_APPLICABLE" or "UNKNOWN" && onem2 != "BILGI") {
            // An earlier change is kept; only a record with no change gets one naming its current
            // severity and reason.
            if (degisim is null) degisim = Degisim(onem2, neden);
            onem2 = "BILGI";
        }
        // ids.Skip(1) puts every non-primary id in ekKurallar.
        return ("BULGU", YeniBulgu(kod, durum, onem2, turUst, neden, kural, ids.Skip(1),
            eleman0, konu, grup, kanit, degisim, kabul, metin, tur), null, null);
    }

    // ---------------------------------------------------------------- RAPOR

    public JsonObject RaporNormallestir(IReadOnlyList<string> satirlar, string? kod = null) {
        // Normalises a whole report. The first pass over the lines finds the code, title and
        // document name in KONTROL lines, and the second pass classifies every other line.
        string? baslik = null, belge = null;
        long? sayi = null;
        var bulgular = new List<JsonObject>();
        var notlar = new JsonArray();
        JsonObject? ozet = null;
        long yoksayilan = 0, bulguSayaci = 0;
        var bulguAdetleri = new List<long?>();

        // The code comes from the first KONTROL line with a non-empty second field unless a code
        // was passed in. The title and its '[belge: ...]' name come from the last KONTROL line.
        foreach (var hamSatir in satirlar) {
            var gecici = hamSatir.TrimEnd('\r');
            if (gecici.StartsWith("KONTROL|", StringComparison.Ordinal)) {
                var alanlar = gecici.Split('|');
                if (string.IsNullOrEmpty(kod) && alanlar.Length > 1) kod = alanlar[1];
                baslik = alanlar.Length > 2 ? string.Join('|', alanlar.Skip(2)) : "";
                var bm = BelgeRe.Match(baslik); belge = bm.Success ? bm.Groups[1].Value : null;
            }
        }
        // Without a code no line can be mapped, so the result is only an error object.
        if (string.IsNullOrEmpty(kod)) return new JsonObject { ["hata"] = "BLG-E-KOD" };

        foreach (var ham in satirlar) {
            var satir = ham.TrimEnd('\r');
            // Empty and KONTROL lines are skipped silently. Other lines that are neither SAYI nor
            // BULGU only increase yokSayilan.
            if (satir.Length == 0 || satir.StartsWith("KONTROL|", StringComparison.Ordinal)) continue;
            if (satir.StartsWith("SAYI|", StringComparison.Ordinal)) {
                // The last SAYI line wins. An unparseable count gives null, which also leaves
                // sayiTutar null.
                sayi = long.TryParse(satir.Split('|')[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out var s) ? s : (long?)null;
            } else if (satir.StartsWith("BULGU|", StringComparison.Ordinal)) {
                bulguSayaci++;
                var alanlar = satir.Split('|');
                // Only a third field such as '3x' contributes a count; any other bulgu line
                // records null here.
                bulguAdetleri.Add(alanlar.Length > 2 && AdetXTam.IsMatch(alanlar[2]) ? long.Parse(alanlar[2][..^1], CultureInfo.InvariantCulture) : (long?)null);
                var (tip, bulgu, konu, metin) = SatirNormallestir(kod, satir, belge);
                if (tip == "BULGU") bulgular.Add(bulgu!);
                else {
                    // İlk özet satırı rapor özetine, diğerleri notlara girer.
                    var om = tip == "OZET" ? OzetYeni.Match(metin!) : Match.Empty;
                    // G reads om at call time, so it sees the old-format match assigned below.
                    long G(int i) => long.Parse(om.Groups[i].Value, CultureInfo.InvariantCulture);
                    if (tip == "OZET" && !om.Success) om = OzetEski.Match(metin!);
                    // Only the first summary that parses becomes ozet. Later summaries,
                    // unparseable ones and NOT lines go into notlar with their topic and text.
                    // olculemeyen is null for an old-format summary without the zero-reading part.
                    if (tip == "OZET" && om.Success && ozet is null)
                        ozet = new JsonObject { ["olculen"] = G(1), ["denetlenen"] = G(2),
                            ["uygulanmaz"] = G(3), ["olculemeyen"] = om.Groups.Count > 4 && om.Groups[4].Success ? G(4) : null };
                    else notlar.Add(new JsonObject { ["konu"] = konu, ["metin"] = metin });
                }
            } else yoksayilan++;
        }

        // Aynı bulguId'ler sırayla -2, -3, ... ekiyle ayrılır.
        var idAdetleri = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var bg in bulgular) {
            var id = bg["bulguId"]!.GetValue<string>();
            // Example: three records sharing id X become X, X-2 and X-3 in list order, and the
            // first keeps its plain id.
            var sira = idAdetleri.GetValueOrDefault(id) + 1; idAdetleri[id] = sira;
            if (sira > 1) bg["bulguId"] = id + "-" + sira.ToString(CultureInfo.InvariantCulture);
        }
        bool? sayiTutar = null;
        if (sayi is not null) {
            // If every bulgu line had an 'Nx' field, the declared count is compared with their
            // sum, so 3x and 4x against SAYI|7 gives true. Otherwise it is compared with the
            // number of bulgu lines, including lines that became summaries or notes.
            var eksiksizAdetler = bulguSayaci > 0 && bulguAdetleri.All(a => a.HasValue);
            var bulguSayisi = eksiksizAdetler ? bulguAdetleri.Sum(a => a!.Value) : bulguSayaci;
            sayiTutar = sayi == bulguSayisi;
        }
        return new JsonObject { ["sema"] = RaporSema, ["kod"] = kod, ["baslik"] = S(baslik), ["sayi"] = sayi,
            // Bildirilen sayı ile fiilî bulgu sayısının uyuşması.
            ["sayiTutar"] = sayiTutar,
            ["bulgular"] = new JsonArray(bulgular.Select(b => (System.Text.Json.Nodes.JsonNode?)b).ToArray()),
            ["ozet"] = ozet, ["notlar"] = notlar, ["yokSayilan"] = yoksayilan };
    }

    // ---------------------------------------------------------------- ölçüm

    private static JsonNode? Al(JsonObject o, string k) => o.TryGetPropertyValue(k, out var v) ? v : null;

    /// <summary>
    /// Evaluates one structured measurement against its rule and returns a single record, or an
    /// object holding only 'hata' when the input is malformed. All validation runs before the rule
    /// lookup. The outcome then checks, in order, table presence, precondition, link loading, rule
    /// type, reading state, value, unit and zero, and only after that compares.
    /// </summary>
    public JsonObject OlcumDegerlendir(JsonObject g) {
        var kod = g["kod"]!.GetValue<string>();
        var kid = g["kural"]!.GetValue<string>();
        // A present profile is stringified with PyStr, so a JSON null profile becomes 'None'
        // rather than the default TR.
        var profil = g.ContainsKey("profil") ? PyStr(g["profil"]) : "TR";
        var eleman = Bos(g["eleman"]) ? new JsonObject() : (JsonObject)g["eleman"]!;
        JsonNode? elemanId = Al(eleman, "elemanId");
        // An element id of -1 means no id, as it does in element text.
        if (elemanId is JsonValue idv && idv.GetValueKind() == System.Text.Json.JsonValueKind.Number && Sayi(idv) == -1) elemanId = null;
        var elRef = ElemanRef(Al(eleman, "ad"), elemanId, Al(eleman, "uid"), Al(eleman, "belge"), BagRef(Al(eleman, "bag")));
        // An element needs an id or a uid; without either no record is built.
        if (elRef["elemanId"] is null && elRef["uid"] is null) return new JsonObject { ["hata"] = "BLG-E-ELEMAN" };
        var olcu = Bos(g["olcu"]) ? new JsonObject() : (JsonObject)g["olcu"]!;
        // A missing okuma means TAMAM. A present non-string okuma becomes null and is rejected
        // below.
        var okuma = olcu.ContainsKey("okuma") ? Metin(olcu["okuma"]) : "TAMAM";
        if (okuma is null || !OkumaGirdi.Contains(okuma) || Al(olcu, "okumaYolu") is not null && !OkumaYollari.Contains(Metin(Al(olcu, "okumaYolu")))) return new JsonObject { ["hata"] = "BLG-E-OLCU" };
        // Needed because OkumaYollari contains null: Metin of a number is null and would pass the
        // list check, so any non-string okumaYolu is refused here.
        if (Al(olcu, "okumaYolu") is JsonNode y && Metin(y) is null) return new JsonObject { ["hata"] = "BLG-E-OLCU" };
        // An empty precondition is treated as unknown with a stock note, which sends a failing
        // value to REVIEW_REQUIRED rather than FAIL.
        var onKosul = Bos(g["onKosul"]) ? new JsonObject { ["durum"] = "BILINMIYOR", ["bilinmeyen"] = Dizi(new[] { "on kosul bildirilmedi" }) } : (JsonObject)g["onKosul"]!;
        var okd = Metin(Al(onKosul, "durum"));
        if (okd is not ("KESIN" or "BILINMIYOR" or "UYGULANMAZ")) return new JsonObject { ["hata"] = "BLG-E-ONKOSUL" };
        // Every cap must be a known string; a single unknown or non-string entry rejects the whole
        // input.
        var tavan = Bos(g["tavan"]) ? new List<string?>() : g["tavan"]!.AsArray().Select(Metin).ToList();
        if (tavan.Any(t => t is null || !Tavanlar.Contains(t))) return new JsonObject { ["hata"] = "BLG-E-TAVAN" };
        var olcuAd = Bos(Al(olcu, "ad")) ? "olcu" : PyStr(Al(olcu, "ad"));
        var kural = KuralRef(kid);
        var r0 = _tablo.Al(kid);
        var o = Al(olcu, "deger");
        // kn is the single evidence entry. The local functions below capture it, so the okuma and
        // deger edits made before an early return appear in the record.
        var kn = new JsonObject { ["olcu"] = olcuAd, ["deger"] = o?.DeepClone(), ["birim"] = Al(olcu, "birim")?.DeepClone(),
            ["kaynakParametre"] = Al(olcu, "kaynakParametre")?.DeepClone(), ["okumaYolu"] = Al(olcu, "okumaYolu")?.DeepClone(),
            ["okuma"] = okuma, ["sinir"] = r0?.Deger, ["islem"] = S(r0?.Islem) };
        // With exactly one id, the type is KURAL unless the code is D15.
        var tur = TurKod(kod, new[] { kid });
        // A rule missing from the table ends as UNKNOWN with a fixed message, before any reading
        // check.
        if (r0 is null) return OlcumBulgusu("UNKNOWN", "BILGI", "KURAL_TABLODA_YOK", kid + " DOGRULANMIS_KURALLAR.md'de YOK — kontrol atlandi");
        // UYGULANMAZ preconditions end as NOT_APPLICABLE, listing the unmet conditions joined by '
        // / ', or '-' when none are given.
        if (okd == "UYGULANMAZ") { var sagl = ListeMetni(Al(onKosul, "saglanmayan")); return OlcumBulgusu("NOT_APPLICABLE", "BILGI", "ONKOSUL_SAGLANMIYOR", $"{olcuAd}: on kosul saglanmiyor: {(sagl.Length > 0 ? sagl : "-")} [{kid}]"); }
        // Only an explicit false counts; a missing yuklu does not stop the evaluation.
        if (elRef["bag"] is JsonObject bag && bag["yuklu"] is JsonValue byu && byu.GetValueKind() == System.Text.Json.JsonValueKind.False) {
            // Bağlı model yüklü değilse ölçü okunmuş sayılmaz.
            kn["okuma"] = "BAG_YUKLU_DEGIL"; kn["deger"] = null;
            return Olculemedi("BAG_YUKLU_DEGIL");
        }
        // A rule with no operator has no number to compare with.
        if (r0.Islem is null) return Olculemedi("KURAL_SAYISAL_DEGIL");
        // An absent value with okuma TAMAM is treated like YOK, and the evidence is relabelled
        // accordingly.
        if (okuma == "YOK" || okuma == "TAMAM" && o == null) { kn["okuma"] = "YOK"; return Olculemedi("OLCU_YOK"); }
        if (okuma == "OKUNAMADI") return Olculemedi("PARAMETRE_OKUNAMADI");
        // Strings, booleans, and NaN or infinite numbers are all invalid values.
        if (o is not JsonValue ov || ov.GetValueKind() != System.Text.Json.JsonValueKind.Number || !double.IsFinite(Sayi(ov))) { kn["okuma"] = "GECERSIZ"; return Olculemedi("OLCU_GECERSIZ"); }
        // The unit must equal the rule unit as a string. A null rule unit matches only an absent
        // unit, and a non-string unit never matches.
        if (Metin(Al(olcu, "birim")) != r0.Birim || (Al(olcu, "birim") is not null && Metin(Al(olcu, "birim")) is null)) return Olculemedi("BIRIM_UYUSMAZ", "birim " + PyStr(Al(olcu, "birim")) + ", kural birimi " + (r0.Birim ?? "None"));
        double v = Sayi(ov);
        // Example: 0 mm against a 900 mm limit is unmeasured, but with a limit of 0, or with the
        // flag set, the 0 is compared normally. The exemption here comes from the measurement's
        // own sifirGecerli flag, not from SifirGecerliKurallar.
        if (SifirMi(v, r0.Birim, r0.Deger, !Bos(Al(olcu, "sifirGecerli")))) { kn["okuma"] = "SIFIR"; return Olculemedi("OLCU_SIFIR"); }
        // Millimetre rules get a half-millimetre tolerance on >=, <= and equality, and other units
        // get 1e-6; strict comparisons use none. Example: 899.6 mm against '>=' 900 passes because
        // 899.6 >= 899.5, while 899.4 fails.
        double tol = r0.Birim == "mm" ? 0.5 : 1e-6, s = r0.Deger!.Value;
        // Bilinmeyen işlem eşitlik olarak karşılaştırılır.
        bool gecti = r0.Islem switch {
            ">=" => v >= s - tol, "<=" => v <= s + tol, ">" => v > s, "<" => v < s, _ => Math.Abs(v - s) <= tol
        };
        // KanitMetinden parses this text back: the value and unit come before '; sinir', and the
        // id is in brackets.
        var w = $"{olcuAd} {JsYuvarla(v)} {r0.Birim}; sinir {r0.Kosul} [{kid}]";
        if (gecti) return OlcumBulgusu("PASS", "BILGI", null, w + " — uygun");
        var notlar = new List<string>();
        // Notes are appended in order: rule level, then the unknown precondition, then the caps in
        // Tavanlar order.
        if (r0.Seviye != "hata") notlar.Add("kural seviyesi " + r0.Seviye);
        if (okd == "BILINMIYOR") { var b = ListeMetni(Al(onKosul, "bilinmeyen")); notlar.Add("on kosul dogrulanamadi: " + (b.Length > 0 ? b : "-")); }
        foreach (var t in Tavanlar) if (tavan.Contains(t)) notlar.Add(TavanNotu[t]);
        var metin = w + string.Concat(notlar.Select(n => " — " + n));
        // Failure severity ladder: an unknown precondition first, then KABA_OLCU before
        // AD_ESLESMESI_TAHMINI, then nominal inference, then a non-hata rule, then the SERBEST
        // profile. Only a hata rule under any other profile gives FAIL HATA.
        if (okd == "BILINMIYOR") return OlcumBulgusu("REVIEW_REQUIRED", "UYARI", "ONKOSUL_BILINMIYOR", metin);
        foreach (var t in new[] { "KABA_OLCU", "AD_ESLESMESI_TAHMINI" }) if (tavan.Contains(t)) return OlcumBulgusu("REVIEW_REQUIRED", "UYARI", t, metin);
        if (tavan.Contains("NOMINAL_CIKARIM")) return OlcumBulgusu("FAIL", "UYARI", "NOMINAL_CIKARIM", metin);
        if (r0.Seviye != "hata") return OlcumBulgusu("FAIL", "UYARI", null, metin);
        if (profil == "SERBEST") return OlcumBulgusu("FAIL", "UYARI", null, metin, Degisim("HATA", "SERBEST"));
        return OlcumBulgusu("FAIL", "HATA", null, metin);

        // All outcomes share the code, type, rule reference, element reference and evidence, and
        // carry the OLCUM source format.
        JsonObject OlcumBulgusu(string durum, string onem, string? neden, string metin, JsonObject? degisim = null)
            => YeniBulgu(kod, durum, onem, tur, neden, kural, System.Array.Empty<string>(), elRef, null, null, new JsonArray(kn), degisim, null, metin, "OLCUM");
        static string ListeMetni(JsonNode? n) => Bos(n) ? "" : string.Join(" / ", ((JsonArray)n!).Select(PyStr));
        // The reason phrase comes from NedenMetni unless explicit detail is passed, as for a unit
        // mismatch. The text contains 'olculemedi', one of the Unk words.
        JsonObject Olculemedi(string neden, string? ek = null)
            => OlcumBulgusu("UNKNOWN", "BILGI", neden, $"{olcuAd} olculemedi ({ek ?? NedenMetni[neden]}) [{kid}]");
    }

    // ---------------------------------------------------------------- satır eşleme

    private static readonly string[] Bi = { "BILGI" }, Uy = { "UYARI" }, Ha = { "HATA" };
    /// <summary>
    /// Summary and note outcomes carry no status or severity; SatirNormallestir returns before
    /// reading those fields.
    /// </summary>
    private static readonly Cikti Ozet = new("OZET", "", "", null, null, false, false), Not = new("NOT", "", "", null, null, false, false);

    /// <summary>
    /// Onem '=' keeps the line's severity and Neden '*METIN' is resolved by NedenMetinden.
    /// GrupMetinden reads a count from the start of the text, and Kaydet records any severity
    /// change.
    /// </summary>
    private sealed record Cikti(string Tip, string Durum = "", string Onem = "", string? Neden = null, string? TurUst = null, bool GrupMetinden = false, bool Kaydet = false);
    /// <summary>
    /// A mapping rule. Each non-null condition must match: code, severity list, raw element field
    /// and text.
    /// </summary>
    private sealed record Esleme(string Ad, Regex Kod, string[]? Onemler, Regex? Eleman, Regex? Metin, Cikti Cikti);
    private static Cikti B(string d, string o, string? n, string? t, bool g, bool k) => new("BULGU", d, o, n, t, g, k);
    /// <summary>
    /// The regexes are compiled once, when EslemeTablosu is initialised.
    /// </summary>
    private static Esleme E(string ad, string kd, string[]? on, string? ed, string? md, Cikti c) => new(ad, new Regex(kd, R), on, ed is null ? null : new Regex(ed, R), md is null ? null : new Regex(md, R), c);

    /// <summary>
    /// D15 is checked first, so it is REVIT_UYARISI even when it has ids. Otherwise regulation or
    /// new codes, or any rule id, give KURAL, and anything else gives KALITE.
    /// </summary>
    private static string TurKod(string kod, IReadOnlyCollection<string> ids) {
        if (kod == "D15") return "REVIT_UYARISI";
        return YonetmelikKodlari.Contains(kod) || YeniKodlar.Contains(kod) || ids.Count > 0 ? "KURAL" : "KALITE";
    }

    /// <summary>Genel kural satırı: HATA doğrudan FAIL; diğerlerinde metindeki notlara göre durum seçilir.</summary>
    private static Cikti GenelKural(string onem, string metin) {
        // Declared HATA fails outright. Other severities take the first matching note phrase, or
        // else a plain FAIL at the declared severity.
        if (onem == "HATA") return B("FAIL", "HATA", null, null, false, false);
        foreach (var (d, durum, n, t) in NotKurallari) if (d.IsMatch(metin)) return B(durum, onem, n, t, false, false);
        return B("FAIL", onem, null, null, false, false);
    }

    /// <summary>
    /// Each entry holds a phrase, status, reason and optional type override. Order matters because
    /// a text can contain several phrases and only the first hit is used.
    /// </summary>
    private static readonly (Regex, string, string, string?)[] NotKurallari = {
        (new("on kosul dogrulanamadi", R), "REVIEW_REQUIRED", "ONKOSUL_BILINMIYOR", null),
        (new("kaba olcu", R), "REVIEW_REQUIRED", "KABA_OLCU", null),
        (new("ad eslesmesi tahmini", R), "REVIEW_REQUIRED", "AD_ESLESMESI_TAHMINI", null),
        (new("formullu", R), "REVIEW_REQUIRED", "FORMULLU_SINIR", "FORMUL"),
        (new("sayisal olmayan kural", R), "FAIL", "SAYISAL_OLMAYAN_KURAL", "VARYOK"),
        (new("net olcu yok; nominal", R), "FAIL", "NOMINAL_CIKARIM", null),
        (new("bina bilgisi eksik", R), "FAIL", "G3_EN_GEVSEK", null),
    };

    /// <summary>
    /// Entries are tried top to bottom and the first match wins, so order is behaviour. E02 and E50
    /// precede the generic summary entries, E30 and E53 differ only by severity, E46 must precede
    /// the catch-all E47, and E52 precedes E51 and E40 for the same element field.
    /// </summary>
    private static readonly Esleme[] EslemeTablosu = {
        E("E01", ".*", null, "^ozet$", @"^\d+ eleman olculdu;", Ozet),
        E("E02", ".*", Bi, null, "DOGRULANMIS_KURALLAR\\.md'de YOK",
            B("UNKNOWN", "BILGI", "KURAL_TABLODA_YOK", "KURAL", false, false)),
        E("E50", ".*", Bi, null, " — 0/eksi, olculmemis sayildi; kural denetlenmedi",
            B("UNKNOWN", "BILGI", "OLCU_SIFIR", "KURAL", false, false)),
        E("E03", ".*", Bi, "^ozet$", "denetlenmedi", B("UNKNOWN", "BILGI", "OLCU_YOK", null, true, false)),
        E("E04", ".*", null, "^ozet$", null, Not),
        E("E05", "^D07$", Bi, "^tablo$", null, Not),
        E("E06", "^D11$", Bi, "^tablo$", null, B("UNKNOWN", "BILGI", "KURAL_SAYISAL_DEGIL", "KURAL", false, false)),
        E("E07", "^D01$", Uy, null, "^acik uc", B("FAIL", "UYARI", null, null, false, false)),
        E("E08", "^D01$", Bi, null, "^acik uc", B("NOT_APPLICABLE", "BILGI", "KAPSAM_DISI", null, false, false)),
        E("E09", "^D01$", Bi, null, "^dis baglanti noktasi", B("REVIEW_REQUIRED", "BILGI", "SEZGISEL_SINIFLAMA", null, false, false)),
        E("E10", "^D02$", Uy, null, "sistem yok", B("FAIL", "UYARI", null, null, false, false)),
        E("E11", "^D03$", Bi, null, "^Mark bos", B("FAIL", "BILGI", null, null, false, false)),
        E("E12", "^D03$", Uy, null, "^etiketsiz", B("FAIL", "UYARI", null, null, false, false)),
        E("E13", "^D03$", Bi, null, @"^\d+ eleman etiketsiz", B("REVIEW_REQUIRED", "BILGI", "SEZGISEL_SINIFLAMA", null, true, false)),
        E("E14", "^D03$", Uy, null, "^Mark tekrar", B("FAIL", "UYARI", null, null, false, false)),
        E("E15", "^D04$", Uy, null, "onunde", B("FAIL", "UYARI", null, null, false, false)),
        E("E16", "^D04$", Bi, "^olculemedi$", null, B("UNKNOWN", "BILGI", "PARAMETRE_OKUNAMADI", null, true, false)),
        E("E17", "^D05$", Uy, null, "^(yerlesmemis oda|kapali degil)", B("FAIL", "UYARI", null, null, false, false)),
        E("E18", "^D05$", Bi, null, "^odada (armatur|priz) yok", B("FAIL", "BILGI", null, null, false, false)),
        E("E19", "^D05$", Bi, "^bagli model$", null, B("UNKNOWN", "BILGI", "BAG_SAYILMADI", null, true, false)),
        E("E20", "^D06$", Uy, null, "bosluksuz gecis", B("FAIL", "UYARI", null, null, false, false)),
        E("E21", "^D07$", Ha, null, null, B("REVIEW_REQUIRED", "UYARI", "ONKOSUL_BILINMIYOR", null, false, true)),
        E("E22", "^D07$", Bi, null, "parametresi yok", B("UNKNOWN", "BILGI", "OLCU_YOK", null, false, false)),
        E("E23", "^D08$", Uy, null, "kendi ailemiz", B("FAIL", "UYARI", null, null, false, false)),
        E("E24", "^D08$", Bi, "^sablon aileleri$", null, B("FAIL", "BILGI", null, null, true, false)),
        E("E25", "^D09$", Uy, null, "^duvara giriyor", B("FAIL", "UYARI", null, null, false, false)),
        E("E26", "^D09$", Bi, "^tolerans$", null, B("REVIEW_REQUIRED", "BILGI", "VARSAYILAN_TOLERANS", null, true, false)),
        E("E27", "^D10$", Uy, null, "onunde", B("FAIL", "UYARI", null, null, false, false)),
        E("E28", "^D11$", Ha, null, null, B("FAIL", "HATA", null, null, false, false)),
        E("E29", "^D11$", Bi, null, "DOGRULANAMADI", B("UNKNOWN", "BILGI", "MODELLENMEMIS", null, false, false)),
        E("E30", "^D12$", Ha, null, @"\(HESAP", B("REVIEW_REQUIRED", "UYARI", "KAYNAK_HESAP", null, false, true)),
        E("E31", "^D12$", Ha, null, @"\(Proje Bilgisi\)", B("FAIL", "HATA", null, null, false, false)),
        E("E53", "^D12$", Bi, null, @"\(HESAP", B("REVIEW_REQUIRED", "BILGI", "KAYNAK_HESAP", null, false, false)),
        E("E32", "^D12$", Bi, null, "^(?!.*(?:" + Unk + ")).*kosullu kullanim uygun", B("PASS", "BILGI", null, null, false, false)),
        E("E33", "^D13$", Uy, null, null, B("FAIL", "UYARI", null, null, false, false)),
        E("E34", "^D14$", Uy, null, "kopya", B("FAIL", "UYARI", null, null, false, false)),
        E("E35", "^D14$", Bi, "^ic kategori$", null, B("NOT_APPLICABLE", "BILGI", "KAPSAM_DISI", null, true, false)),
        E("E36", "^D15$", null, "^\\d+x$", null, B("REVIEW_REQUIRED", "=", "REVIT_UYARISI", null, false, false)),
        E("E37", "^D16$", Uy, null, null, B("FAIL", "UYARI", null, null, false, false)),
        E("E38", "^D21$", Bi, null, "isaretli degil", B("UNKNOWN", "BILGI", "ONKOSUL_BILINMIYOR", null, false, false)),
        E("E39", "^D25$", Bi, null, "anlasilamadi", B("UNKNOWN", "BILGI", "ONKOSUL_BILINMIYOR", null, false, false)),
        E("E52", "^D26$", Bi, "^asansorler$", "kabin sayilmadi: aile=", B("REVIEW_REQUIRED", "BILGI", "AD_ESLESMESI_TAHMINI", null, false, false)),
        E("E51", "^D26$", Bi, "^asansorler$", @"denetlenemedi \[IMAR-34-02-06\]", B("UNKNOWN", "BILGI", "OLCU_YOK", "FORMUL", false, false)),
        E("E40", "^D26$", Bi, "^asansorler$", @"^(?!.*(?:" + Unk + @"))34/2 olculerini saglayan \d+ / \d+ asansor; gereken >= ", B("PASS", "BILGI", null, "FORMUL", false, false)),
        E("E41", "^D26$", Uy, "^asansorler$", null, B("REVIEW_REQUIRED", "UYARI", "FORMULLU_SINIR", "FORMUL", false, false)),
        E("E42", "^D28$", Bi, null, "iki yuzunde", B("REVIEW_REQUIRED", "BILGI", "SEZGISEL_SINIFLAMA", null, false, false)),
        E("E43", "^D30$", Bi, null, "aile orijininden", B("REVIEW_REQUIRED", "BILGI", "KABA_OLCU", null, false, false)),
        E("E44", "^D31$", Uy, null, "^(etiket kutusu|etiketsiz)", B("FAIL", "UYARI", null, null, false, false)),
        E("E45", "^D31$", Bi, null, "^paftaya konmamis", B("FAIL", "BILGI", null, null, false, false)),
        E("E46", "^D\\d\\d$", Bi, null, "on kosulu? dogrulanamadi", B("UNKNOWN", "BILGI", "ONKOSUL_BILINMIYOR", null, false, false)),
        E("E47", "^D\\d\\d$", Bi, null, Unk, B("UNKNOWN", "BILGI", "*METIN", null, false, false)),
    };

    /// <summary>
    /// True when any of the ids is a hata-level rule; unknown ids count as not.
    /// </summary>
    private bool HataKuraliVar(IEnumerable<string> ids)
        => ids.Any(i => _tablo.Al(i)?.Seviye == "hata");

    /// <summary>
    /// The first matching table entry wins. Unmatched regulation or new-code lines at HATA or UYARI
    /// fall through to GenelKural, and everything else becomes REVIEW_REQUIRED with ESLEME_YOK at
    /// its current severity.
    /// </summary>
    private static Cikti Esle(string kod, string onem, string alan, string metin) {
        foreach (var e in EslemeTablosu) {
            if (e.Kod.IsMatch(kod) && (e.Onemler is null || e.Onemler.Contains(onem))
                && (e.Eleman is null || e.Eleman.IsMatch(alan)) && (e.Metin is null || e.Metin.IsMatch(metin)))
                return e.Cikti;
        }
        if ((YonetmelikKodlari.Contains(kod) || YeniKodlar.Contains(kod)) && onem is "HATA" or "UYARI") return GenelKural(onem, metin);
        return B("REVIEW_REQUIRED", "=", "ESLEME_YOK", null, false, false);
    }

    /// <summary>
    /// Five-field types map directly; TABLODA_YOK and any unknown type both give KURAL_TABLODA_YOK.
    /// </summary>
    private static Cikti Esle5(string tur5, string onem, string metin) => tur5 switch {
        "OZET" => Ozet,
        "AYKIRI" => GenelKural(onem, metin),
        "FORMUL" => B("REVIEW_REQUIRED", onem, "FORMULLU_SINIR", "FORMUL", false, false),
        "VARYOK" => B("FAIL", onem, "SAYISAL_OLMAYAN_KURAL", "VARYOK", false, false),
        "BINA_BILGISI" => B("UNKNOWN", "BILGI", "BINA_BILGISI_EKSIK", null, false, false),
        "OLCULEMEDI" => B("UNKNOWN", "BILGI", "*METIN", null, false, false),
        _ => B("UNKNOWN", "BILGI", "KURAL_TABLODA_YOK", null, false, false),
    };

    // ---------------------------------------------------------------- DOĞRULA

    public static List<string> Dogrula(JsonNode? bn) {
        // Returns the sorted, distinct violation codes; an empty list means the record passes
        // every check here.
        var hata = new SortedSet<string>(StringComparer.Ordinal);
        // A non-object has no fields to check, so only the key violation is reported.
        if (bn is not JsonObject b) { hata.Add("V-ANAHTAR"); return hata.ToList(); }
        if (!b.Select(kv => kv.Key).OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(Anahtarlar.OrderBy(x => x, StringComparer.Ordinal))) hata.Add("V-ANAHTAR");
        if (Metin(Al(b, "sema")) != Sema) hata.Add("V-SEMA");
        if (!ListedeMi(Al(b, "durum"), Durumlar)) hata.Add("V-DURUM");
        if (!ListedeMi(Al(b, "onem"), Onemler)) hata.Add("V-ONEM");
        if (!ListedeMi(Al(b, "tur"), Turler)) hata.Add("V-TUR");
        // neden may be absent or JSON null; any other value must be a known reason string.
        if (Al(b, "neden") is not null && !ListedeMi(Al(b, "neden"), Nedenler)) hata.Add("V-NEDEN");
        var kr = Al(b, "kural");
        var onem = Metin(Al(b, "onem")); var durum = Metin(Al(b, "durum"));
        // HATA requires a FAIL status and a primary rule that is in the table with seviye 'hata'.
        if (onem == "HATA") {
            if (durum != "FAIL") hata.Add("V-HATA-DURUM");
            if (kr is not JsonObject k2 || Al(k2, "tabloda") is not JsonValue ta || ta.GetValueKind() != System.Text.Json.JsonValueKind.True || Metin(Al(k2, "seviye")) != "hata") hata.Add("V-HATA-KURAL");
        }
        // Pass, skip and unknown must be BILGI, and unknown, skip and review must name a reason.
        if (durum is "PASS" or "NOT_APPLICABLE" or "UNKNOWN" && onem != "BILGI") hata.Add("V-BILGI-ZORUNLU");
        if (durum is "UNKNOWN" or "NOT_APPLICABLE" or "REVIEW_REQUIRED" && Al(b, "neden") is null) hata.Add("V-NEDEN-ZORUNLU");
        // An element needs an id or a uid, and a link needs an instance id or an instance uid.
        if (Al(b, "eleman") is JsonObject e) { if (Al(e, "elemanId") is null && Al(e, "uid") is null) hata.Add("V-ELEMAN");
            if (Al(e, "bag") is JsonObject bg && Al(bg, "ornekId") is null && Al(bg, "ornekUid") is null) hata.Add("V-BAG"); }
        // The change's old severity must be a known severity, and its reason must be either a
        // change-only reason or a regular reason.
        if (Al(b, "onemDegisimi") is JsonObject d) if (!ListedeMi(Al(d, "eski"), Onemler) || !ListedeMi(Al(d, "neden"), DegisimNedenleri.Concat(Nedenler))) hata.Add("V-DEGISIM");
        if (Al(b, "kanit") is not JsonArray || Al(b, "ekKurallar") is not JsonArray) hata.Add("V-LISTE");
        return hata.ToList();
    }

    /// <summary>
    /// Reason phrases for unmeasured outcomes; OlcumDegerlendir looks up only these keys, and a
    /// unit mismatch passes its own detail instead.
    /// </summary>
    private static readonly Dictionary<string, string> NedenMetni = new() {
        ["OLCU_YOK"] = "deger yok", ["OLCU_SIFIR"] = "0/eksi (olcusuz)", ["PARAMETRE_OKUNAMADI"] = "parametre okunamadi",
        ["OLCU_GECERSIZ"] = "gecersiz deger",
        ["BAG_YUKLU_DEGIL"] = @"bagli model yuklu degil", ["KURAL_SAYISAL_DEGIL"] = "kural sayisal degil" };
    /// <summary>
    /// Notes appended to a failing measurement's text, one for each cap it carries.
    /// </summary>
    private static readonly Dictionary<string, string> TavanNotu = new() {
        ["KABA_OLCU"] = "kaba olcu (sinir kutusu)", ["AD_ESLESMESI_TAHMINI"] = "ad eslesmesi tahmini (EN)",
        ["NOMINAL_CIKARIM"] = "net olcu yok; nominal deger bile sinirin disinda (net <= nominal)" };

    private static bool ListedeMi(JsonNode? n, IEnumerable<string> l) { var s = Metin(n); return s is not null && l.Contains(s); }

    // ---------------------------------------------------------------- eski biçimden türetme

    private static string Tur5Tureti(JsonObject b) {
        // Chooses the fourth field for a new-code line. FORMUL and VARYOK types stay as they are,
        // any status other than UNKNOWN is AYKIRI, and unknowns map by reason, with a zero reading
        // that has evidence counted as AYKIRI.
        var tur = Metin(b["tur"]);
        var durum = Metin(b["durum"]);
        var neden = Metin(b["neden"]);
        if (tur is "FORMUL" or "VARYOK") return tur;
        if (durum != "UNKNOWN") return "AYKIRI";
        return neden switch {
            "BINA_BILGISI_EKSIK" => "BINA_BILGISI",
            "KURAL_TABLODA_YOK" => "TABLODA_YOK",
            "OLCU_SIFIR" when b["kanit"] is JsonArray { Count: > 0 } => "AYKIRI",
            _ => "OLCULEMEDI",
        };
    }

    /// <summary>bulgu/1 kaydını eski satır biçimine çevirir; PASS/NOT_APPLICABLE için null.</summary>
    public static string? EskiSatir(JsonObject b) {
        // Rebuilds a report line from a record; passes and skips have no line form.
        if (Metin(b["durum"]) is "PASS" or "NOT_APPLICABLE") return null;
        string alan;
        // Element forms are 'ad#id', plus '@n' for a linked instance, or 'ad~uid' without an id.
        // Otherwise the topic is used, then the group count as 'Nx' for REVIT_UYARISI or 'N
        // eleman', and finally '-'.
        if (b["eleman"] is JsonObject e) {
            if (e["elemanId"] is not null) {
                var ornekId = e["bag"] is JsonObject gk && gk["ornekId"] is not null ? "@" + PyStr(gk["ornekId"]) : "";
                alan = (Bos(e["ad"]) ? "" : PyStr(e["ad"])) + "#" + PyStr(e["elemanId"]) + ornekId;
            } else alan = (Bos(e["ad"]) ? "" : PyStr(e["ad"])) + "~" + PyStr(e["uid"]);
        } else if (b["konu"] is not null) alan = PyStr(b["konu"]);
        else if (b["grup"] is JsonObject gk2) alan = PyStr(gk2["adet"]) + (Metin(b["tur"]) == "REVIT_UYARISI" ? "x" : " eleman");
        else alan = "-";
        var metin = Metin(b["metin"]); var onem = Metin(b["onem"]);
        // KURAL_HATA_DEGIL and SERBEST changes use the short suffixes. Other changes spell out the
        // old severity, the current severity and the reason in the form NormRe reads.
        if (b["onemDegisimi"] is JsonObject dk) {
            var n0 = Metin(dk["neden"]);
            metin += n0 == "KURAL_HATA_DEGIL" ? KuralEk
                : n0 == "SERBEST" ? SerbestEk
                : $" (bulgu/1: {PyStr(dk["eski"])} → {onem}, {PyStr(dk["neden"])})";
        }
        var onem2 = onem;
        // The exception suffix goes last and the severity field becomes KABUL. This matches
        // SatirNormallestir, which strips the exception first and restores the previous severity.
        if (b["kabul"] is JsonObject kk) { metin += $" — İSTİSNA {PyStr(kk["istisnaNo"])} (önceki önem {onem}): {PyStr(kk["karar"])}"; onem2 = "KABUL"; }
        var kod = Metin(b["kod"]) ?? "";
        // Only new codes get the five-field layout.
        if (!YeniKodlar.Contains(kod)) return $"BULGU|{onem2}|{alan}|{metin}";
        return $"BULGU|{onem2}|{alan}|{Tur5Tureti(b)}|{metin}";
    }

    /// <summary>Sıfır ölçü ekli metinden kanıt kaydı çıkarır.</summary>
    private JsonObject? KanitSifirMetinden(string metin, string? kid, JsonObject? grup) {
        // Rebuilds zero-reading evidence from text of the form 'name value unit — 0/eksi...'.
        // Example for an mm rule: 'genislik 0 mm' followed by the suffix gives olcu 'genislik' and
        // deger 0. A grouped line or an ellipsis value gives deger null.
        var kural = kid is not null ? _tablo.Al(kid) : null;
        if (kural is null || kural.Islem is null) return null;
        var s = metin.IndexOf(E1Sonek, StringComparison.Ordinal);
        if (s < 0) return null;
        var olcuMetni = metin[..s]; var birim = kural.Birim;
        if (!olcuMetni.EndsWith(" " + birim, StringComparison.Ordinal)) return null;
        var m = SifirKanitSayi.Match(olcuMetni[..^(birim.Length + 1)]);
        if (!m.Success) return null;
        double? deger = grup is null && !m.Groups[2].Value.Contains('…')
            ? double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : null;
        return new JsonObject { ["olcu"] = m.Groups[1].Value, ["deger"] = deger, ["birim"] = birim, ["kaynakParametre"] = null,
            ["okumaYolu"] = null, ["okuma"] = "SIFIR", ["sinir"] = kural.Deger, ["islem"] = kural.Islem };
    }

    // ---------------------------------------------------------------- SIFIR_GECERLI

    /// <summary>Sıfır ölçünün geçerli sayıldığı kural kimlikleri.</summary>
    public IReadOnlySet<string> SifirGecerliKurallar { get; }

    /// <summary>Python str.isspace() eşleniği: boşluk ve 0x1c-0x1f ayırıcıları.</summary>
    private static bool PyBosluk(string s) => s.All(c => char.IsWhiteSpace(c) || c >= '\x1c' && c <= '\x1f');

    /// <summary>SIFIR_GECERLI listesini okur; her kayıt {id, gerekce, kaynak} tam üçlüsüdür.</summary>
    public static IReadOnlySet<string> SifirGecerliOku(string jsonMetin, BulguKuralTablosu tablo) {
        // Parse failures become json_bozuk, and the root must then be a non-empty array.
        JsonNode? kok;
        try { kok = JsonNode.Parse(jsonMetin); }
        catch (Exception e) when (e is System.Text.Json.JsonException or ArgumentException) {
            throw new SifirGecerliHatasi("json_bozuk", "JSON okunamadi: " + e.Message); }
        if (kok is not JsonArray dizi || dizi.Count == 0) throw new SifirGecerliHatasi("dizi_degil", "bos olmayan dizi degil");
        var kimlikler = new List<string>();
        foreach (var oge in dizi) {
            // Each entry must be an object with exactly id, gerekce and kaynak, all strings that
            // are neither whitespace-only nor empty. PyBosluk returns true for an empty string, so
            // empty values fail too.
            if (oge is not JsonObject ko || ko.Count != 3 || !ko.ContainsKey("id") || !ko.ContainsKey("gerekce") || !ko.ContainsKey("kaynak")
                || ko.Any(kv => kv.Value is not JsonValue d || d.GetValueKind() != System.Text.Json.JsonValueKind.String
                    || PyBosluk(d.GetValue<string>())))
                throw new SifirGecerliHatasi("kayit_bicimi", "kayit {id, gerekce, kaynak} degil: " + oge?.ToJsonString());
            var kid = ko["id"]!.GetValue<string>();
            // The id must exist in the table and may appear only once. The first failing entry
            // aborts the whole read with its own code.
            var kural = tablo.Al(kid) ?? throw new SifirGecerliHatasi("tabloda_yok", "tabloda yok: " + kid);
            // Only rules in a positive unit with a limit of exactly 0 may be listed; for them a
            // zero reading is a real measurement.
            if (kural.Birim is null || !PozitifBirim.Contains(kural.Birim) || kural.Deger != 0)
                throw new SifirGecerliHatasi("uygulanmaz", "0-kurali bu kurala uygulanmaz, bayrak anlamsiz: " + kid);
            if (kimlikler.Contains(kid)) throw new SifirGecerliHatasi("tekrar", "tekrar: " + kid);
            kimlikler.Add(kid);
        }
        // The set uses ordinal comparison, so ids are case-sensitive.
        return new HashSet<string>(kimlikler, StringComparer.Ordinal);
    }

    /// <summary>Dosya okuma ve kodlama hatalarını da SifirGecerliHatasi olarak bildirir.</summary>
    public static IReadOnlySet<string> SifirGecerliDosyadan(string yol, BulguKuralTablosu tablo) {
        string metin;
        // Decoding is strict, so invalid UTF-8 raises an exception. It is reported under the
        // dosya_yok code, as missing or unreadable files are.
        try { metin = System.IO.File.ReadAllText(yol, new UTF8Encoding(false, throwOnInvalidBytes: true)); }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or System.Text.DecoderFallbackException)
        { throw new SifirGecerliHatasi("dosya_yok", "okunamadi: " + yol + " (" + e.Message + ")"); }
        return SifirGecerliOku(metin, tablo);
    }

    /// <summary>
    /// Recovers numeric evidence from text in the form OlcumDegerlendir writes. Example for an mm
    /// rule: 'genislik 850 mm; sinir &gt;= 900 mm [...]' gives olcu 'genislik', deger 850 and okuma
    /// TAMAM. Text without '; sinir', or with another unit before it, gives null.
    /// </summary>
    private JsonObject? KanitMetinden(string metin, string? kid) {
        var kural = kid is not null ? _tablo.Al(kid) : null;
        if (kural is null || kural.Islem is null) return null;
        var s = metin.IndexOf("; sinir ", StringComparison.Ordinal);
        if (s < 0) return null;
        var olcuMetni = metin[..s];
        var birim = kural.Birim;
        if (!olcuMetni.EndsWith(" " + birim, StringComparison.Ordinal)) return null;
        var m = KanitSayi.Match(olcuMetni[..^(birim.Length + 1)]);
        if (!m.Success) return null;
        return new JsonObject { ["olcu"] = m.Groups[1].Value, ["deger"] = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
            ["birim"] = birim, ["kaynakParametre"] = null, ["okumaYolu"] = null, ["okuma"] = "TAMAM",
            ["sinir"] = kural.Deger, ["islem"] = kural.Islem };
    }

    /// <summary>
    /// Derives the reason from the text: a zero assignment or '0/eksi' first, then 'okunamadi',
    /// then 'yuklu degil', and otherwise OLCU_YOK.
    /// </summary>
    private static string NedenMetinden(string metin) => SifirMetin.IsMatch(metin) || metin.Contains("0/eksi", StringComparison.Ordinal) ? "OLCU_SIFIR"
        : metin.Contains("okunamadi", StringComparison.Ordinal) ? "PARAMETRE_OKUNAMADI"
        : metin.Contains("yuklu degil", StringComparison.Ordinal) ? "BAG_YUKLU_DEGIL" : "OLCU_YOK";
    /// <summary>
    /// Zero means unmeasured only for a value at or below zero in a positive unit, not exempted,
    /// with a limit other than exactly 0; a null limit counts as non-zero. Example: -3 m2 against
    /// 10 is unmeasured, while 0 mm against a limit of 0 is a real reading.
    /// </summary>
    private static bool SifirMi(double deger, string? birim, double? sinir, bool sifirGecerli = false)
        => deger <= 0 && !sifirGecerli && birim is not null && PozitifBirim.Contains(birim) && sinir != 0;
}
