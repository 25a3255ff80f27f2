/*
 * Loads an embedded JSON resource once, on first use, and keeps both the parsed root object and
 * the lowercase hex SHA-256 of its raw bytes. Aile reads one named entry under "aileler" and
 * returns it as a list of objects.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Renretec.Core.Yonetmelik;

/// <summary>Gömülü yönetmelik eşleşme dosyası: aile tanımları ve dosyanın SHA-256 özeti.</summary>
public static class YonetmelikEslesme
{
    public const string KaynakAdi = "Renretec.yonetmelik_eslesme.json";
    public const string KaynakSha256 = "9b6cc31a49b235e669ecf9a3cdd6c1a4fde0f68a0b8fbb171d4e9309f9e40324";

    /// <summary>
    /// Lazy runs this factory once. If the resource is missing, the InvalidOperationException
    /// surfaces on the first read of Sha256 or Aileler.
    /// </summary>
    private static readonly Lazy<(JsonObject Kok, string Sha)> _veri = new(() =>
    {
        using var akis = typeof(YonetmelikEslesme).Assembly.GetManifestResourceStream(KaynakAdi)
            ?? throw new InvalidOperationException("Gomulu eslesme dosyasi yok: " + KaynakAdi);
        using var bellek = new MemoryStream();
        akis.CopyTo(bellek);
        var bayt = bellek.ToArray();
        // The hash covers the exact embedded bytes before parsing, so any byte change, even
        // whitespace or a BOM, changes it.
        var sha = Convert.ToHexString(SHA256.HashData(bayt)).ToLowerInvariant();
        return (JsonNode.Parse(bayt)!.AsObject(), sha);
    });

    public static string Sha256 => _veri.Value.Sha;

    /// <summary>
    /// A missing or non-object "aileler" yields a fresh empty object, so every family lookup then
    /// misses.
    /// </summary>
    public static JsonObject Aileler => _veri.Value.Kok["aileler"] as JsonObject ?? new JsonObject();

    public static IReadOnlyList<JsonObject> Aile(string ad)
    {
        if (Aileler.TryGetPropertyValue(ad, out var deger))
        {
            // Array items that are not objects are dropped. A single object is wrapped in a
            // one-item list. Any other value, or a missing name, gives an empty list.
            if (deger is JsonArray dizi)
                return dizi.OfType<JsonObject>().ToList();
            if (deger is JsonObject nesne)
                return new[] { nesne };
        }
        return Array.Empty<JsonObject>();
    }
}
