/*
 * Maps what a user types to a known Revit category: each entry pairs an OST_ key with a Turkish
 * display name and alias spellings. At type initialization, two lookups are built from Bilinen:
 * one keyed by the OST_ key, and one keyed by the normalized form of every alias and display name.
 * Bul tries the key lookup first, then the alias lookup, then the alias lookup again with one
 * plural suffix removed. Static fields initialize in textual order, so Bilinen must stay above
 * _anahtarla and _esle, or both would be built from a null list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Renretec.Core.Sorgu;

/// <summary>
/// Renretec'in bildiği Revit kategorilerinin kendi sözlüğü. OST_ adı TÜM dillerde
/// aynı (API'nin kendi adı); insan dili Türkçeye çevrildi.
/// </summary>
public static class Kategoriler
{
    /// <summary>
    /// Etiket istenen en küçük boru (mm).
    /// </summary>
    public const double EtiketIstenenBoruMm = 1500.0;

    /// <summary>
    /// Esler entries are written already normalized, but EsTablosu runs them through Normallestir
    /// anyway, so an entry with capitals or Turkish letters still matches. Record equality compares
    /// Esler by array reference, so two entries are equal only if they share the same array.
    /// </summary>
    public sealed record Kategori(string Anahtar, string Ad, string[] Esler);

    /// <summary>
    /// Each alias and display name must normalize to a text that no other entry uses, or type
    /// initialization throws in EsTablosu.
    /// </summary>
    public static readonly IReadOnlyList<Kategori> Bilinen =
    [
        new("OST_Walls", "Duvar", ["duvar"]),
        new("OST_Floors", "Döşeme", ["doseme", "dosemeler"]),
        new("OST_Roofs", "Çatı", ["cati"]),
        new("OST_Ceilings", "Asma tavan", ["tavan", "asma tavan"]),
        new("OST_Doors", "Kapı", ["kapi"]),
        new("OST_Windows", "Pencere", ["pencere"]),
        new("OST_Columns", "Mimari kolon", ["mimari kolon"]),
        new("OST_StructuralColumns", "Taşıyıcı kolon", ["kolon", "tasiyici kolon", "kolon (tasiyici)"]),
        new("OST_StructuralFraming", "Kiriş", ["kiris"]),
        new("OST_Stairs", "Merdiven", ["merdiven"]),
        new("OST_Railings", "Korkuluk", ["korkuluk"]),
        new("OST_Rooms", "Mahal", ["mahal", "oda"]),
        new("OST_Furniture", "Mobilya", ["mobilya"]),
        new("OST_GenericModel", "Genel model", ["genel model"]),
        new("OST_SpecialityEquipment", "Özel ekipman", ["ozel ekipman"]),

        new("OST_Cornices", "Duvar şeridi (süpürgelik, kartonpiyer)", ["supurgelik", "kartonpiyer", "duvar seridi"]),
        new("OST_PlumbingFixtures", "Vitrifiye (sıhhi armatür)", ["vitrifiye", "sihhi armatur", "sihhi tesisat armaturu"]),

        new("OST_PipeCurves", "Boru", ["boru"]),
        new("OST_PipeFitting", "Boru bağlantı parçası", ["boru baglanti parcasi", "boru fittingi", "fitting"]),
        new("OST_PipeAccessory", "Boru aksesuarı (vana vb.)", ["boru aksesuari", "vana"]),
        new("OST_Sprinklers", "Sprinkler", ["sprinkler", "yagmurlama"]),
        new("OST_DuctCurves", "Kanal", ["kanal", "hava kanali"]),
        new("OST_DuctFitting", "Kanal bağlantı parçası", ["kanal baglanti parcasi", "kanal fittingi"]),
        new("OST_DuctAccessory", "Kanal aksesuarı (damper vb.)", ["kanal aksesuari", "damper"]),
        new("OST_DuctTerminal", "Menfez / difüzör", ["menfez", "difuzor", "anemostad"]),
        new("OST_MechanicalEquipment", "Mekanik ekipman", ["mekanik ekipman", "ekipman", "kombi", "kazan"]),
        new("OST_ElectricalEquipment", "Elektrik panosu / ekipman", ["pano", "elektrik panosu", "elektrik ekipmani"]),
        new("OST_ElectricalFixtures", "Priz (elektrik cihazı)", ["priz", "elektrik cihazi"]),
        new("OST_LightingFixtures", "Aydınlatma armatürü", ["armatur", "aydinlatma", "aydinlatma armaturu", "lamba"]),
        new("OST_LightingDevices", "Anahtar (aydınlatma kumandası)", ["anahtar", "aydinlatma anahtari"]),
        new("OST_DataDevices", "Data cihazı", ["data", "data prizi"]),
        new("OST_CommunicationDevices", "İletişim cihazı", ["iletisim cihazi", "diafon"]),
        new("OST_FireAlarmDevices", "Yangın alarm cihazı", ["yangin alarm", "dedektor", "yangin alarm cihazi"]),
        new("OST_CableTray", "Kablo tavası", ["kablo tavasi", "tava"]),
        new("OST_CableTrayFitting", "Kablo tavası bağlantı parçası", ["tava baglanti parcasi", "kablo tavasi baglanti parcasi"]),
        new("OST_Conduit", "Kablo borusu (spiral)", ["kablo borusu", "spiral", "conduit"]),
        new("OST_Casework", "Dolap (tezgah)", ["dolap", "tezgah", "mutfak dolabi"]),
        new("OST_StructuralFoundation", "Temel", ["temel", "tasiyici temel"]),
        new("OST_ConduitFitting", "Kablo borusu bağlantı parçası", ["spiral baglanti parcasi", "kablo borusu baglanti parcasi"]),
    ];

    /// <summary>
    /// Etiketlenmesi istenen kategoriler. Diğer tüm kategoriler etiketsiz kalır.
    /// </summary>
    public static readonly IReadOnlyList<string> EtiketIstenen =
    [
        "OST_Doors", "OST_Windows", "OST_StructuralColumns", "OST_Columns",
        "OST_MechanicalEquipment", "OST_ElectricalEquipment", "OST_PlumbingFixtures",
        "OST_LightingFixtures", "OST_ElectricalFixtures", "OST_LightingDevices",
        "OST_PipeCurves",
    ];

    /// <summary>
    /// Tesisat kategorileri.
    /// </summary>
    public static readonly IReadOnlyList<string> Tesisat =
    [
        "OST_PipeCurves", "OST_PipeFitting", "OST_PipeAccessory", "OST_PlumbingFixtures", "OST_Sprinklers",
        "OST_DuctCurves", "OST_DuctFitting", "OST_DuctAccessory", "OST_DuctTerminal", "OST_MechanicalEquipment",
        "OST_CableTray", "OST_CableTrayFitting",
    ];

    /// <summary>
    /// ToDictionary throws on a repeated key, so each OST_ key must be unique under
    /// TurkceMetin.Karsilastirici.
    /// </summary>
    private static readonly Dictionary<string, Kategori> _anahtarla = Bilinen.ToDictionary(k => k.Anahtar, TurkceMetin.Karsilastirici);
    /// <summary>
    /// Keys here are Normallestir output, so plain ordinal comparison is enough.
    /// </summary>
    private static readonly Dictionary<string, Kategori> _esle = EsTablosu();

    /// <summary>
    /// Builds the normalized-text-to-category table.
    /// </summary>
    static Dictionary<string, Kategori> EsTablosu()
    {
        var t = new Dictionary<string, Kategori>(StringComparer.Ordinal);
        foreach (var k in Bilinen)
        {
            // Appending Ad makes the display name searchable too, for example "Taşıyıcı kolon"
            // becomes "tasiyici kolon".
            foreach (var s in k.Esler.Append(k.Ad))
            {
                var n = Normallestir(s);
                // Within one category, a repeat such as Ad "Duvar" and alias "duvar", both
                // "duvar", maps to the same entry and passes. A clash between two categories
                // throws here, which fails the whole class on first use.
                if (t.TryGetValue(n, out var mevcut) && mevcut != k)
                    throw new InvalidOperationException($"Kategori es adi iki kategoride: '{s}' ({mevcut.Anahtar}, {k.Anahtar})");
                t[n] = k;
            }
        }
        return t;
    }

    /// <summary>
    /// Küçük harfe indirir, Türkçe aksanı siler, birden çok boşluğu teke indirir.
    /// Türkçe özel: I→i, İ→i (birleşik nokta), ı→i, Ş→s, Ğ→g, Ü→u, Ö→o, Ç→c.
    /// </summary>
    public static string Normallestir(string s)
    {
        // The initial capacity is the input length, since each character adds at most one
        // character.
        var sb = new StringBuilder(s.Length);
        // FormC first merges a base letter and a combining mark into one precomposed letter, so a
        // composed "İ" is caught by the switch below. Outer whitespace is trimmed before the loop.
        foreach (var ch in s.Normalize(NormalizationForm.FormC).Trim())
        {
            sb.Append(ch switch
            {
                'I' or 'i' or 'İ' or 'ı' => 'i',
                'Ş' or 'ş' => 's',
                'Ğ' or 'ğ' => 'g',
                'Ü' or 'ü' => 'u',
                'Ö' or 'ö' => 'o',
                'Ç' or 'ç' => 'c',
                'Â' or 'â' => 'a',
                '\u0307' => '\0',
                _ => char.ToLowerInvariant(ch),
            });
        }
        // The '\0' placeholders left for stray combining dots are removed here. Only the space
        // character is split on, so runs of spaces collapse, as in "Asma   Tavan" giving "asma
        // tavan", while tabs inside the text are kept.
        return string.Join(' ', sb.ToString().Replace("\0", "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Kullanıcının yazdığını kategoriye bağlar: önce OST_ anahtarına, sonra
    /// normalleştirilmiş eş adlara bakar; bulamazsa sondaki "lar"/"ler" ekini
    /// atıp eş adlarda yeniden arar. Hiçbiri tutmazsa null döner.
    /// </summary>
    public static Kategori Bul(string girdi)
    {
        // Null, empty or blank input matches nothing.
        if (string.IsNullOrWhiteSpace(girdi)) return null;
        // The trimmed raw text is tried as an OST_ key before normalization.
        if (_anahtarla.TryGetValue(girdi.Trim(), out var dogru)) return dogru;
        var n = Normallestir(girdi);
        // The normalized alias is looked up exactly before any suffix is removed, so an alias that
        // itself ends in "lar" or "ler" still matches as written.
        if (_esle.TryGetValue(n, out dogru)) return dogru;
        // Only one suffix is removed, and "lar" is checked before "ler". For example, "Kapılar"
        // normalizes to "kapilar", which has no entry, so "lar" is dropped to give "kapi", which
        // maps to OST_Doors. Likewise "Pencereler" gives "pencere".
        foreach (var ek in new[] { "lar", "ler" })
            if (n.EndsWith(ek, StringComparison.Ordinal) && _esle.TryGetValue(n[..^ek.Length], out dogru))
                return dogru;
        // Reached when no key, alias or suffix-stripped alias matches.
        return null;
    }

    /// <summary>
    /// Anahtarın görünür adını verir; bilinmeyen anahtarda anahtarın kendisini döndürür.
    /// </summary>
    public static string AdiniVer(string anahtar) =>
        _anahtarla.TryGetValue(anahtar, out var k) ? k.Ad : anahtar;
}
