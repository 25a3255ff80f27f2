// Renretec.Sorgu.BuyukModel.Imlec Python paketinin TAM C# karşılığıdır.
// Sınır bayt eşleşmesine bağlı değil döngüsel gösterge + sınır yasağı +
// SHA-256/8 parmağı.
using System.Globalization;
using System.Text.Json.Nodes;

using System.Text.RegularExpressions;

namespace Renretec.Core.Sorgu.BuyukModel;

/// <summary>
/// Fields parsed from a cursor string.
/// </summary>
public sealed record ImlecParca(
    long AgNo, char Tur, int Liste, long Konum, string Parmak)
{
    public JsonObject Json()
    {
        return new JsonObject
        {
            ["agNo"] = AgNo,
            ["tur"] = Tur.ToString(),
            ["liste"] = Liste,
            ["konum"] = Konum,
            ["parmak"] = Parmak,
        };
    }
}

public static class Imlec
{
    /// <summary>
    /// Matches ag-, eight hex digits, s or t with one digit, a position with no leading zeros of up
    /// to nine digits, and an eight-hex-digit fingerprint. The \z anchor also rejects a trailing
    /// newline.
    /// </summary>
    private static readonly Regex Desen = new(
        @"^ag-([0-9a-f]{8})\.([st])([0-9])\.(0|[1-9][0-9]{0,8})\.([0-9a-f]{8})\z",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Paging and output keys that are left out of the fingerprint.
    /// </summary>
    public static readonly IReadOnlySet<string> ParmakDisi =
        new HashSet<string>(new[]
        {
            "azami", "atla", "imlec", "kip", "alanlar", "cikti", "dosyaAdi",
            "liste",
        }, StringComparer.Ordinal);

    public static string Olustur(long agNo, char tur, int liste, long konum, string parmak)
    {
        // Example: 26, 's', 0, 100 and abcd1234 give ag-0000001a.s0.100.abcd1234. The x8 format
        // pads to at least eight digits, and a larger number would fail Desen.
        return "ag-"
            + agNo.ToString("x8", CultureInfo.InvariantCulture)
            + "."
            + tur
            + liste.ToString(CultureInfo.InvariantCulture)
            + "."
            + konum.ToString(CultureInfo.InvariantCulture)
            + "."
            + parmak;
    }

    public static ImlecParca Coz(JsonNode? imlec)
    {
        // A value that is not a JSON string is rejected the same way as a malformed one.
        if (imlec is not JsonValue { } jv || jv.TryGetValue<string>(out var s) != true)
        {
            throw BmHata.Parametre("imlec_bicim");
        }
        var eslesme = Desen.Match(s);
        if (!eslesme.Success)
        {
            throw BmHata.Parametre("imlec_bicim");
        }
        return new ImlecParca(
            long.Parse(eslesme.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            eslesme.Groups[2].Value[0],
            eslesme.Groups[3].Value[0] - '0',
            long.Parse(eslesme.Groups[4].Value, CultureInfo.InvariantCulture),
            eslesme.Groups[5].Value);
    }

    /// <returns>(kanonik, parmak)</returns>
    public static (string Kanonik, string Parmak) ParmakIzi(string arac, JsonObject girdi)
    {
        // Copies every key not in ParmakDisi, canonicalises the pair of arac and the remaining
        // input, and keeps the first eight hex characters of its SHA-256.
        var kalan = new JsonObject();
        foreach (var kv in girdi)
        {
            if (!ParmakDisi.Contains(kv.Key))
            {
                kalan[kv.Key] = BmJson.Kopya(kv.Value);
            }
        }
        var kanonik = BmJson.Kanonik(new JsonObject { ["arac"] = arac, ["girdi"] = kalan });
        return (kanonik, BmJson.Sha256Hex(kanonik)[..8]);
    }
}
