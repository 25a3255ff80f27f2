using System.Collections.Generic;

namespace Renretec.Core.Lisans;

/// <summary>
/// Lisans dogrulamasinda kullanilan acik anahtarlarin kimlige gore deposu.
/// </summary>
public sealed class AnahtarDeposu
{
    private readonly Dictionary<string, byte[]> _anahtarlar =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Gelistirme anahtarlarinin kimlik oneki.
    /// </summary>
    public const string GelistirmeOneki = "dev-";

    /// <summary>
    /// Bu derlemenin gelistirme derlemesi olup olmadigi.
    /// </summary>
    public const bool GelistirmeDerlemesi = false;

    /// <summary>
    /// Base64 SPKI anahtarini kimligiyle kaydeder; gelistirme onekli
    /// kimlikleri reddeder.
    /// </summary>
    public void Ekle(string kid, string spkiBase64)
    {
        // The check uses only the constant prefix, ordinal and case-sensitive. It does not depend
        // on GelistirmeDerlemesi, so "dev-" ids are always rejected.
        if (kid.StartsWith(GelistirmeOneki, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Release derlemesi gelistirme anahtari kabul etmez: " + kid);
        }

        // Surrounding whitespace is trimmed before decoding. Text that is not valid Base64 makes
        // Convert throw a FormatException, and the store is left unchanged. An existing id is
        // replaced without warning.
        _anahtarlar[kid] = Convert.FromBase64String(spkiBase64.Trim());
    }

    /// <summary>Kimlige ait anahtari arar.</summary>
    public bool Bul(string kid, out byte[] spki)
    {
        if (_anahtarlar.TryGetValue(kid, out var anahtar))
        {
            spki = anahtar;
            return true;
        }

        // When the id is not found, the out value is an empty array rather than null.
        spki = Array.Empty<byte>();
        return false;
    }

    /// <summary>Depodaki anahtar kimlikleri.</summary>
    public IReadOnlyCollection<string> Kimlikler => _anahtarlar.Keys;

    /// <summary>Yeni, bos bir depo olusturur.</summary>
    public static AnahtarDeposu Yerlesik() => new();
}
