/*
 * Loads the settings from ayarlar.json and always returns a usable object: Oku deserializes the
 * file, then Dogrula checks ranges and the nested Kapi settings by throwing ArgumentException,
 * which Oku catches along with read and parse errors, giving back defaults plus a message in hata.
 * KorumaliMi later tests document paths against the configured fragments.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Renretec.Core.Kapi;

namespace Renretec.Core;

/// <summary>
/// ayarlar.json icerigi.
/// </summary>
public sealed class Yapilandirma
{
    [JsonPropertyName("port")] public int Port { get; set; } = 8181;
    /// <summary>Kapali arac adlari.</summary>
    [JsonPropertyName("kapaliAraclar")] public List<string> KapaliAraclar { get; set; } = new();
    /// <summary>Korumali belge yollari; belge yolunda gecen her biri korumali sayilir.</summary>
    [JsonPropertyName("korumaliYollar")] public List<string> KorumaliYollar { get; set; } = new();
    [JsonPropertyName("aracZamanAsimiSn")] public int AracZamanAsimiSn { get; set; } = 120;
    /// <summary>Lisans dosyasinin yolu; bos olabilir.</summary>
    [JsonPropertyName("lisansYolu")] public string? LisansYolu { get; set; }
    /// <summary>Lisans sunucusu; bos olabilir.</summary>
    [JsonPropertyName("lisansSunucusu")] public string? LisansSunucusu { get; set; }
    [JsonPropertyName("kapi")] public KapiAyarlari Kapi { get; set; } = new();

    /// <summary>Okunamazsa varsayilanlari dondurur ve neden hata'ya yazilir.</summary>
    public static Yapilandirma Oku(string yol, out string? hata)
    {
        hata = null;
        try
        {
            // A missing file is not an error, so defaults come back and hata stays null.
            if (!File.Exists(yol)) return new Yapilandirma();
            // A file holding only the JSON literal null deserializes to null, so defaults stand
            // in.
            var y = JsonSerializer.Deserialize<Yapilandirma>(File.ReadAllText(yol, System.Text.Encoding.UTF8))
                    ?? new Yapilandirma();
            y.Dogrula();
            return y;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Range failures from Dogrula also land here, so one bad value discards the whole
            // file.
            hata = "ayarlar.json okunamadi, varsayilanlar kullaniliyor: " + e.Message;
            return new Yapilandirma();
        }
    }

    public void Dogrula()
    {
        // Both bounds are inclusive, so 1024 and 65535 pass while 1023 fails.
        if (Port is < 1024 or > 65535) throw new ArgumentException("port 1024-65535 araliginda olmali");
        if (AracZamanAsimiSn is < 5 or > 600) throw new ArgumentException("aracZamanAsimiSn 5-600 araliginda olmali");
        (Kapi ?? throw new ArgumentException("kapi null olamaz")).Dogrula();
    }

    public bool KorumaliMi(string belgeYolu)
    {
        if (string.IsNullOrEmpty(belgeYolu)) return false;
        foreach (var y in KorumaliYollar)
            if (!string.IsNullOrWhiteSpace(y) &&
                belgeYolu.Contains(y, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
