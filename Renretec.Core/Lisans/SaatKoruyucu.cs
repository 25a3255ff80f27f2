/*
 * Tracks the latest moment seen on this machine in a small JSON file. The file is signed with an
 * HMAC whose key comes from the machine summary, so GeriAlinmisMi can detect a clock moved back
 * beyond LisansDogrulayici.SaatToleransi. The stored value is loaded once in the constructor.
 * Kaydet only moves it forward, while SunucuSaatiyleSifirla replaces it unconditionally. A
 * missing, unreadable or badly signed file reads as no value. Write failures are ignored, leaving
 * only the in-memory value updated.
 */
using System.Text.Json;
using System.Security.Cryptography;

namespace Renretec.Core.Lisans;

public sealed class SaatKoruyucu
{
    private readonly string _yol;
    private readonly byte[] _anahtar;
    private DateTimeOffset? _enSon;

    public SaatKoruyucu(string yol, string makineOzeti)
    {
        _yol = yol;

        // İmza anahtarı makine özetinden türetilir.
        _anahtar = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            "Renretec-saat-v1|" + makineOzeti));
        _enSon = Oku();
    }

    /// <summary>En son görülen an.</summary>
    public DateTimeOffset? EnSonGorulen => _enSon;

    public bool GeriAlinmisMi(DateTimeOffset simdi)
    {
        // With no stored moment, nothing counts as rolled back. With a five-minute tolerance and a
        // stored 12:00, for example, 11:56 passes and 11:54 is reported.
        return _enSon.HasValue && simdi < _enSon.Value - LisansDogrulayici.SaatToleransi;
    }

    public void Kaydet(DateTimeOffset simdi)
    {
        if (_enSon.HasValue && simdi <= _enSon.Value)
        {
            return;
        }

        _enSon = simdi;
        Yaz(simdi);
    }

    /// <summary>Sunucu saatiyle yeniden çapalar — sunucunun verdiği an, önceki değerden
    /// bağımsız olarak yeni taban olur.</summary>
    public void SunucuSaatiyleSifirla(DateTimeOffset sunucuSaati)
    {
        _enSon = sunucuSaati;
        Yaz(sunucuSaati);
    }

    private string Mac(long ticks) =>
        Convert.ToHexString(HMACSHA256.HashData(_anahtar,
            System.Text.Encoding.ASCII.GetBytes(ticks.ToString(System.Globalization.CultureInfo.InvariantCulture))))
            .ToLowerInvariant();

    private DateTimeOffset? Oku()
    {
        try
        {
            if (!File.Exists(_yol))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(_yol, System.Text.Encoding.UTF8));
            // Ticks are treated as UTC, matching Yaz, which stores UtcTicks. The offset of the
            // original value is therefore not preserved.
            var ticks = doc.RootElement.GetProperty("t").GetInt64();
            var mac = doc.RootElement.GetProperty("m").GetString() ?? "";

            // Sabit-zamanlı karşılaştırma.
            return CryptographicOperations.FixedTimeEquals(
                        System.Text.Encoding.ASCII.GetBytes(mac),
                        System.Text.Encoding.ASCII.GetBytes(Mac(ticks)))
                ? new DateTimeOffset(ticks, TimeSpan.Zero)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException
            or InvalidOperationException or UnauthorizedAccessException or FormatException)
        {
            return null;
        }
    }

    private void Yaz(DateTimeOffset t)
    {
        try
        {
            var klasor = Path.GetDirectoryName(_yol);
            if (!string.IsNullOrEmpty(klasor))
            {
                Directory.CreateDirectory(klasor);
            }

            var ticks = t.UtcTicks;
            var json = JsonSerializer.Serialize(new { t = ticks, m = Mac(ticks) });

            // Writing to a temporary file and then moving it over the target means a partially
            // written file never replaces the previous one.
            var gecici = _yol + ".tmp";
            File.WriteAllText(gecici, json, new System.Text.UTF8Encoding(false));
            File.Move(gecici, _yol, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Yazılamazsa sessizce geçilir.
        }
    }
}
