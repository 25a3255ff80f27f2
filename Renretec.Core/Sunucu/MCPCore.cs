/*
 * Defines the tool contract a server registers and calls, plus helpers that describe each tool.
 * Tools implement IArac, and AracKaydi keys them by name, validates each name and rejects
 * duplicates. After Dondur, AracKaydi refuses further additions but Kapat can still remove tools.
 * Sema builds the flat JSON schemas for tool inputs. AracSozlesmesi describes side effects,
 * permission and Revit years, defaults them from SaltOkunur, and renders them as JSON or as MCP
 * annotation hints. BelgeIzi holds the last seen BelgeKimligi through volatile access.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renretec.Core.Sunucu;

/// <summary>
/// Sunucunun araç arayüzü; SDK'sız test edilebilir.
/// </summary>
public interface IArac
{
    /// <summary>
    /// Must match the lowercase pattern that AracKaydi.Ekle enforces, or registration throws.
    /// </summary>
    string Ad { get; }

    /// <summary>Modele giden araç tanımı.</summary>
    string Aciklama { get; }

    /// <summary>
    /// Drives the default contract's side-effect and permission values.
    /// </summary>
    bool SaltOkunur { get; }

    bool LisansGerekir { get; }

    /// <summary>Aracın girdi şeması; girdisiz araçlar için null.</summary>
    JsonObject? GirdiSemasi => null;

    /// <summary>
    /// The default comes from AracSozlesmesi.Varsayilan, so a tool only overrides this to describe
    /// a different contract.
    /// </summary>
    AracSozlesmesi Sozlesme => AracSozlesmesi.Varsayilan(this);

    Task<JsonNode?> CalistirAsync(JsonObject parametreler, CancellationToken iptal);
}

/// <summary>
/// Builds the schemas that tools return from GirdiSemasi.
/// </summary>
public static class Sema
{
    /// <summary>Tek alan: <see cref="Nesne"/> için (ad, tip, açıklama, zorunlu) dörtlüsü.</summary>
    public static (string Ad, string Tip, string Aciklama, bool Zorunlu) S(string ad, string tip, string aciklama, bool zorunlu)
        => (ad, tip, aciklama, zorunlu);

    /// <summary>Düz nesne şeması.</summary>
    public static JsonObject Nesne(params (string Ad, string Tip, string Aciklama, bool Zorunlu)[] alanlar)
    {
        // For example, Nesne(S("ad","string","x",true)) yields {type:object,
        // properties:{ad:{type:string, description:x}}, required:[ad]}.
        var ozellik = new JsonObject();
        var zorunlular = new JsonArray();
        foreach (var (ad, tip, aciklama, zorunlu) in alanlar)
        {
            ozellik[ad] = new JsonObject { ["type"] = tip, ["description"] = aciklama };
            if (zorunlu) zorunlular.Add(ad);
        }
        // The required array is always emitted, and it stays empty when no field is mandatory.
        return new JsonObject { ["type"] = "object", ["properties"] = ozellik, ["required"] = zorunlular };
    }
}

/// <summary>
/// Register tools with Ekle, then call Dondur to stop further additions.
/// </summary>
public sealed class AracKaydi
{
    /// <summary>
    /// Ordinal comparison makes lookups exact and case-sensitive.
    /// </summary>
    private readonly Dictionary<string, IArac> _araclar = new(StringComparer.Ordinal);
    private bool _donduruldu;

    public void Ekle(IArac arac)
    {
        if (_donduruldu) throw new InvalidOperationException("Arac kaydi donduruldu; yeni arac eklenemez.");
        // Names must be 3 to 64 characters and start with a lowercase letter. For example, "ab"
        // fails on length and "Oku" fails on the capital.
        if (!Regex.IsMatch(arac.Ad, "^[a-z][a-z0-9_]{2,63}$")) throw new ArgumentException($"Arac adi yalniz kucuk harf, rakam ve alt cizgi: {arac.Ad}");
        // When a name repeats, TryAdd keeps the first tool and the second registration throws.
        if (!_araclar.TryAdd(arac.Ad, arac)) throw new ArgumentException($"Ayni adla iki arac: {arac.Ad}");
    }

    /// <summary>Verilen araçları kaldırır; kayıtlı olmayan adları döner.</summary>
    public List<string> Kapat(IEnumerable<string> adlar)
    {
        // Unknown names are collected rather than thrown, so the known names in the same call are
        // still removed, even after freezing.
        var bulunamayan = new List<string>();
        foreach (var ad in adlar)
            if (!_araclar.Remove(ad)) bulunamayan.Add(ad);
        return bulunamayan;
    }

    public void Dondur() => _donduruldu = true;

    public bool Donduruldu => _donduruldu;

    /// <summary>
    /// When the lookup returns false, arac is null.
    /// </summary>
    public bool Bul(string ad, out IArac? arac) => _araclar.TryGetValue(ad, out arac);

    /// <summary>
    /// Sorted by ordinal name on each enumeration, so listing order does not depend on insertion
    /// order.
    /// </summary>
    public IEnumerable<IArac> Hepsi => _araclar.Values.OrderBy(a => a.Ad, StringComparer.Ordinal);
}

public sealed record AracSozlesmesi(
    string YanEtki,
    string Izin,
    bool BelgeKullanir,
    IReadOnlyList<string> RevitYillari,
    IReadOnlyList<string> BilinenSinirlar,
    IReadOnlyList<string> Testler)
{
    public static readonly IReadOnlyList<string> TumYillar = ["2025", "2026", "2027"];
    public const string RevitteDenenmedi = "Revit icinde hic calistirilmadi; yalniz Revit'siz testler var.";

    /// <summary>
    /// Read-only tools get "yok"/"okuma" and others "model-yazar"/"yazma". Both assume document
    /// use, all years and no tests.
    /// </summary>
    public static AracSozlesmesi Varsayilan(IArac a) => new(
        a.SaltOkunur ? "yok" : "model-yazar",
        a.SaltOkunur ? "okuma" : "yazma",
        true,
        TumYillar,
        [RevitteDenenmedi],
        []);

    /// <summary>
    /// For read tools that never touch the document, recording the given test names.
    /// </summary>
    public static AracSozlesmesi BelgesizOkuma(params string[] testler) =>
        new("yok", "okuma", false, TumYillar, [RevitteDenenmedi], testler);

    /// <summary>
    /// The read-only flag is a parameter because the record does not store it.
    /// </summary>
    public JsonObject Json(bool saltOkunur) => new()
    {
        ["yanEtki"] = YanEtki,
        ["izin"] = Izin,
        ["saltOkunur"] = saltOkunur,
        ["belgeKullanir"] = BelgeKullanir,
        ["revitYillari"] = new JsonArray(RevitYillari.Select(y => (JsonNode?)JsonValue.Create(y)).ToArray()),
        ["bilinenSinirlar"] = new JsonArray(BilinenSinirlar.Select(y => (JsonNode?)JsonValue.Create(y)).ToArray()),
        ["testler"] = new JsonArray(Testler.Select(y => (JsonNode?)JsonValue.Create(y)).ToArray()),
    };

    /// <summary>İstemciye giden MCP araç ipuçları (ToolAnnotations).</summary>
    public JsonObject McpIpuclari(bool saltOkunur) => new()
    {
        ["readOnlyHint"] = saltOkunur,
        ["destructiveHint"] = !saltOkunur,
        ["idempotentHint"] = saltOkunur,
        ["openWorldHint"] = false,
    };
}

/// <summary>
/// Son uses Volatile, so a value written on one thread is visible to reads on another.
/// </summary>
public sealed class BelgeIzi
{
    private BelgeKimligi? _son;

    public BelgeKimligi? Son
    {
        get => Volatile.Read(ref _son);
        set => Volatile.Write(ref _son, value);
    }

    public string? Beklenen { get; init; }
}

public sealed record BelgeKimligi(string Tanitici, string Anlik, string Baslik, bool Paylasimli)
{
    public JsonObject Json() => new()
    {
        ["tanitici"] = Tanitici,
        ["anlik"] = Anlik,
        ["baslik"] = Baslik,
        ["paylasimli"] = Paylasimli,
    };
}
