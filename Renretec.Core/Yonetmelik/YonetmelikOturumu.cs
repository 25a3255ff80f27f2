/*
 * Keeps the chosen rule set ("kume"), its TR profile, building fields and a timestamp in a JSON
 * settings file. Etkin rereads that file on every call and falls back to TR / TR-tum, recording
 * the reason, whenever the file is missing or fails any check. Sec validates its input, writes the
 * file through a temporary file, then returns Etkin's fresh read. Not and Durum are both built on
 * Etkin; Durum also counts rules by splitting the profile with the precondition evaluator.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renretec.Core.Yonetmelik;

/// <summary>
/// Yönetmelik kümesi seçimi. Etkin seçim renretec_ayarlar.json'dan her çağrıda okunur, yeni seçim
/// aynı dosyaya yazılır; seçim modele yazılmaz. Seçim yoksa ya da okunamazsa varsayılan TR (TR-tum) geçerlidir.
/// </summary>
public sealed class YonetmelikOturumu
{
    private readonly string _dosya;
    /// <summary>
    /// The clock is only used to stamp "zaman" in Sec; it defaults to UTC now.
    /// </summary>
    private readonly Func<DateTimeOffset> _saat;
    private readonly IOnKosulDegerlendirici _onKosul;
    /// <summary>
    /// Serializes file reads and writes within one instance only; separate instances on the same
    /// file are not coordinated.
    /// </summary>
    private readonly object _kilit = new();

    public YonetmelikOturumu(string dosya, Func<DateTimeOffset>? saat = null, IOnKosulDegerlendirici? onKosul = null)
    {
        _dosya = dosya;
        _saat = saat ?? (() => DateTimeOffset.UtcNow);
        _onKosul = onKosul ?? OnKosulDegerlendirici.Ornek;
    }

    /// <summary>Seçim dosyası (ör. …/Renretec/renretec_ayarlar.json). Yoksa: seçilmemiş varsayılan.</summary>
    public string Dosya => _dosya;

    public EtkinSecim Etkin()
    {
        lock (_kilit)
        {
            // A missing file gives the default with no error text, so Not reports "not selected"
            // without a read error.
            if (!File.Exists(_dosya))
                return Varsayilan(null);
            try
            {
                // A leading BOM is stripped before parsing. A root that is not an object becomes
                // null and is reported as missing 'kume'.
                var kok = JsonNode.Parse(File.ReadAllText(_dosya, Encoding.UTF8).TrimStart('\uFEFF')) as JsonObject;
                // "kume" must be a JSON string; a number or object also falls back to the default.
                if (kok is null || kok["kume"] is not JsonValue kumeV || !kumeV.TryGetValue<string>(out var kumeAd))
                    return Varsayilan("secim dosyasinda 'kume' yok");
                var bilgi = YonetmelikKumeleri.Bul(kumeAd);
                if (bilgi is null || !bilgi.Secilebilir)
                    return Varsayilan("secim dosyasindaki kume secilebilir degil: " + kumeAd);
                // A "profil" that is absent or not a string becomes null.
                string? profil = kok["profil"] is JsonValue pV && pV.TryGetValue<string>(out var ps) ? ps : null;
                // For TR, a null profile becomes TR-tum, and the loaded profile must belong to TR.
                // For any other set, a stored profile is ignored.
                if (bilgi.Kod == "TR")
                {
                    profil ??= "TR-tum";
                    var p = YonetmelikProfilleri.Yukle(profil);
                    if (p.Kume != "TR")
                        return Varsayilan("secim dosyasindaki profil TR kumesinde degil: " + profil);
                }
                else
                {
                    profil = null;
                }
                var bina = kok["bina"] as JsonObject;
                // The deep clone detaches the building object from the parsed root, since a
                // JsonNode can have only one parent.
                var binaKopya = bina is null ? new JsonObject() : (JsonObject)bina.DeepClone();
                // One unknown key rejects the whole selection. Values are not type-checked here,
                // unlike in Sec.
                foreach (var kv in binaKopya)
                {
                    if (!YonetmelikKumeleri.BinaAlanlari.Contains(kv.Key))
                        return Varsayilan("secim dosyasinda bilinmeyen bina alani: " + kv.Key);
                }
                if (bilgi.Kod == "SERBEST" && binaKopya.Count > 0)
                    return Varsayilan("SERBEST secimde bina bilgisi olamaz");
                var zaman = kok["zaman"] is JsonValue zV && zV.TryGetValue<string>(out var zs) ? zs : null;
                return new EtkinSecim(bilgi.Kod, profil, binaKopya, zaman, false, null);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                return Varsayilan("secim dosyasi okunamadi: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Marks the result as a default (Varsayilan = true); hata stays null when the file simply does
    /// not exist.
    /// </summary>
    private static EtkinSecim Varsayilan(string? hata)
        => new("TR", "TR-tum", new JsonObject(), null, true, hata);

    /// <summary>
    /// Yönetmelik kümesi seçilmemişse sabit uyarı döner, aksi halde null.
    /// </summary>
    public string? Not()
    {
        var e = Etkin();
        return e.Varsayilan
            ? "Not: yönetmelik kümesi SEÇİLMEDİ — varsayılan TR (TR-tum, bina bilgisi yok); değiştirmek için renretec_yonetmelik_sec (TR / SERBEST)."
              + (e.OkumaHatasi is null ? "" : " Seçim dosyası okunamadı: " + e.OkumaHatasi)
            : null;
    }

    public EtkinSecim Sec(string kume, string? profil, JsonObject? bina)
    {
        // An unknown set throws, and the message lists the codes that can be selected.
        var bilgi = YonetmelikKumeleri.Bul(kume)
            ?? throw new ArgumentException("bilinmeyen küme: " + kume + " (seçenekler: "
                + string.Join(", ", YonetmelikKumeleri.Hepsi.Where(k => k.Secilebilir).Select(k => k.Kod)) + ")");
        if (!bilgi.Secilebilir)
            throw new ArgumentException("küme " + bilgi.Kod + " için doğrulanmış kural kaynağı yok — seçilemez (sessizce geçilmez)");
        var etkinBina = new JsonObject();
        string? etkinProfil = null;
        if (bilgi.Kod == "TR")
        {
            // A blank profile means TR-tum. The profile's own building fields are copied first and
            // caller fields then override per key, e.g. profile katAdedi 5 with caller katAdedi 3
            // stores 3.
            etkinProfil = string.IsNullOrWhiteSpace(profil) ? "TR-tum" : profil.Trim();
            var p = YonetmelikProfilleri.Yukle(etkinProfil);
            if (p.Kume != "TR")
                throw new ArgumentException("profil " + etkinProfil + " TR kümesinde değil (" + p.Kume + ")");
            if (p.Bina is not null)
                foreach (var kv in p.Bina) etkinBina[kv.Key] = kv.Value?.DeepClone();
        }
        else if (!string.IsNullOrWhiteSpace(profil))
        {
            throw new ArgumentException("SERBEST kümede profil kullanılmaz");
        }
        if (bina is not null)
        {
            // SERBEST accepts a null or empty building object but rejects any field.
            if (bilgi.Kod == "SERBEST" && bina.Count > 0)
                throw new ArgumentException("SERBEST kümede bina bilgisi kullanılmaz (yönetmelik ön koşulu yok)");
            foreach (var kv in bina)
            {
                if (!YonetmelikKumeleri.BinaAlanlari.Contains(kv.Key))
                    throw new ArgumentException("bilinmeyen bina alanı: " + kv.Key + " (geçerli: "
                        + string.Join(", ", YonetmelikKumeleri.BinaAlanlari) + ")");
                // A null value is allowed for any known field and is stored as JSON null.
                if (kv.Value is not null && !TurUygun(kv.Key, kv.Value))
                    throw new ArgumentException("bina alanı " + kv.Key + " " + TurAdi(kv.Key) + " ya da null olmalı");
                etkinBina[kv.Key] = kv.Value?.DeepClone();
            }
        }
        var kok = new JsonObject
        {
            ["kume"] = bilgi.Kod,
            ["profil"] = etkinProfil,
            ["bina"] = etkinBina,
            ["zaman"] = _saat().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture)
        };
        lock (_kilit)
        {
            // Creates the parent folder first, so a first save into a new location succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_dosya))!);
            // Writing to a sibling file and then moving it over the target means a reader never
            // parses a half-written file.
            var gecici = _dosya + ".yaziliyor";
            File.WriteAllText(gecici, kok.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                new UTF8Encoding(false));
            File.Move(gecici, _dosya, overwrite: true);
        }
        // Returns the file as reread, so the result passes through Etkin's checks.
        return Etkin();
    }

    /// <summary>
    /// Used only in the error message; any field not listed is described as true/false, matching
    /// TurUygun's default branch.
    /// </summary>
    private static string TurAdi(string alan) => alan switch
    {
        "katAdedi" or "insaatAlani" => "sayı",
        "kullanim" => "\"konut\" ya da \"konut-disi\"",
        "kullanimSinifi" => "dize (Yangın Yön. Ek-5/B sınıf adı)",
        _ => "true/false"
    };

    /// <summary>
    /// Arrays and objects are rejected. Counts and areas must be non-negative numbers, "kullanim"
    /// exactly "konut" or "konut-disi", "kullanimSinifi" a non-blank string of at most 100
    /// characters, and any other field a boolean.
    /// </summary>
    private static bool TurUygun(string alan, JsonNode deger)
    {
        if (deger is not JsonValue v)
            return false;
        return alan switch
        {
            "katAdedi" or "insaatAlani" => OnKosulDegerlendirici.SayiOku(v) is double sayi && sayi >= 0d,
            "kullanim" => v.TryGetValue<string>(out var kullanim) && (kullanim == "konut" || kullanim == "konut-disi"),
            "kullanimSinifi" => v.TryGetValue<string>(out var sinif) && !string.IsNullOrWhiteSpace(sinif) && sinif.Length <= 100,
            _ => v.TryGetValue<bool>(out _)
        };
    }

    public JsonObject Durum()
    {
        var e = Etkin();
        // The null-forgiving operator relies on Etkin returning only codes that Bul resolved, plus
        // the default "TR".
        var bilgi = YonetmelikKumeleri.Bul(e.Kume)!;
        var durum = new JsonObject
        {
            ["kume"] = e.Kume,
            ["kumeAdi"] = bilgi.Ad,
            ["varsayilan"] = e.Varsayilan,
            ["secimZamani"] = e.Zaman
        };
        if (e.OkumaHatasi is not null)
            durum["okumaHatasi"] = e.OkumaHatasi;
        if (e.Kume == "TR")
        {
            // The profile's building is replaced by the selected one (null when empty) before
            // splitting, so preconditions are judged against the selection.
            var profil = YonetmelikProfilleri.Yukle(e.Profil) with { Bina = e.Bina.Count > 0 ? e.Bina : null };
            var ayrim = YonetmelikProfilleri.Ayir(profil, _onKosul);
            // Null fields are left out; values appear as JSON text, e.g. katAdedi=5,
            // kullanim="konut".
            var binaOzet = e.Bina.Where(p => p.Value is not null).Select(p => p.Key + "=" + p.Value!.ToJsonString()).ToList();
            durum["profil"] = e.Profil;
            durum["kurallar"] = new JsonObject
            {
                ["hata"] = ayrim.Hata.Count,
                ["uyari"] = ayrim.Uyari.Count,
                ["diger"] = ayrim.Diger.Count,
                ["binaDisi"] = ayrim.Uygulanmaz.Count,
                ["toplam"] = ayrim.Toplam
            };
            durum["bina"] = e.Bina.DeepClone();
            // When the evaluator is not ready, the note adds that building data removes no rule.
            durum["binaNotu"] = binaOzet.Count == 0
                ? "Bina bilgisi yok (bilinmeyen ön koşul kuralı DÜŞÜRMEZ; doğrulanamayan → UYARI)."
                : "Bina bilgisi: " + string.Join(", ", binaOzet)
                    + (_onKosul.Hazir ? "" : ". Ön koşul değerlendirmesi bu sürümde YOK: bina bilgisi hiçbir kuralı düşürmüyor.");
            durum["ozet"] = $"Yönetmelik kümesi {e.Kume}{(e.Varsayilan ? " [SEÇİLMEDİ: varsayılan]" : "")}, profil {e.Profil}: "
                + $"HATA {ayrim.Hata.Count} + UYARI {ayrim.Uyari.Count} + diğer {ayrim.Diger.Count} + bina dışı {ayrim.Uygulanmaz.Count} = {ayrim.Toplam} kural.";
        }
        else
        {
            // Ordinal sorting keeps the list order stable across runs and cultures.
            durum["kosmayanDenetimler"] = new JsonArray(YonetmelikKumeleri.YonetmelikDenetimleri.OrderBy(x => x, StringComparer.Ordinal).Select(x => (JsonNode)x).ToArray());
            durum["ozet"] = "Yönetmelik kümesi SERBEST: yönetmelik denetimleri ("
                + string.Join(", ", YonetmelikKumeleri.YonetmelikDenetimleri.OrderBy(x => x, StringComparer.Ordinal))
                + ") KOŞMAZ; kural/uygunluk soruları cevaplanmaz; kiriş TBDY ön denetimi uygulanmaz.";
        }
        // Lists every set, including unselectable ones; "neden" is null for the selectable ones.
        durum["secilebilirKumeler"] = new JsonArray(YonetmelikKumeleri.Hepsi.Select(k => (JsonNode)new JsonObject
        {
            ["kod"] = k.Kod, ["secilebilir"] = k.Secilebilir, ["neden"] = k.Secilebilir ? null : "doğrulanmış kural kaynağı yok"
        }).ToArray());
        durum["profiller"] = new JsonArray(YonetmelikProfilleri.Adlar.Select(a => (JsonNode)a).ToArray());
        // Only the file name is reported, never the full path.
        durum["ayarDosyasi"] = Path.GetFileName(_dosya);
        durum["modeleYazilir"] = false;   // ayar modele yazılmaz; seçim dosyaya
        return durum;
    }
}
