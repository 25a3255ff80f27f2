/*
 * Writes and reads a JSON-lines log of code runs. Basladi builds the start record, holding the
 * code, its SHA-256 and its UTF-8 byte count. Bitti builds the end record with copied operation
 * results. Yaz appends one record per line under a lock and rotates the file past a size limit.
 * Son scans the current file and returns the latest "bitti" records. Times are written in UTC with
 * milliseconds and a trailing Z.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renretec.Core.Kod;

public static class KodKaydi
{
    /// <summary>
    /// 10 MiB, or 10,485,760 bytes. The size is checked before each append, so the file can exceed
    /// it by the record that crosses the limit.
    /// </summary>
    public const long DondurmeBayt = 10L * 1024 * 1024;
    /// <summary>
    /// Serializes Yaz calls within one process only; Son does not take this lock.
    /// </summary>
    private static readonly object Kilit = new();

    public static string Sha256(string kod)
    {
        // Produces 64 lowercase hex characters over the UTF-8 bytes.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(kod))).ToLowerInvariant();
    }

    /// <summary>
    /// kodBayt counts UTF-8 bytes, not characters: "ğ" adds 2.
    /// </summary>
    public static JsonObject Basladi(string calismaNo, string arac, string kod, int parametreSayisi,
                                     string beklenenBelge, DateTimeOffset zaman) => new()
    {
        ["zaman"]           = zaman.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
        ["calisma"]         = calismaNo,
        ["olay"]            = "basladi",
        ["arac"]            = arac,
        ["kodSha256"]       = Sha256(kod),
        ["kodBayt"]         = Encoding.UTF8.GetByteCount(kod),
        ["parametreSayisi"] = parametreSayisi,
        ["beklenenBelge"]   = beklenenBelge,
        ["kod"]             = kod,
    };

    public static JsonObject Bitti(string calismaNo, string arac, string sonuc, string? hata,
                                   IEnumerable<JsonObject> islemler, JsonObject? belge, TimeSpan sure, DateTimeOffset zaman) => new()
    {
        ["zaman"]    = zaman.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
        ["calisma"]  = calismaNo,
        ["olay"]     = "bitti",
        ["arac"]     = arac,
        ["sonuc"]    = sonuc,
        ["hata"]     = hata,
        ["islemler"] = new JsonArray(islemler?.Select(r => (JsonNode)new JsonObject
        {
            // Copies are needed because a JsonNode can belong to only one parent. A key absent
            // from r is stored as null.
            ["islem"]    = r["islem"]?.DeepClone(),
            ["sonuc"]    = r["sonuc"]?.DeepClone(),
            ["onizleme"] = r["onizleme"]?.DeepClone(),
        }).ToArray() ?? Array.Empty<JsonNode>()),
        ["belge"]    = belge?.DeepClone(),
        ["sureMs"]   = (long)sure.TotalMilliseconds,
    };

    /// <summary>Tek JSON satırı ekler; dosya <see cref="DondurmeBayt"/> değerini aşarsa önce
    /// <c>.1</c> güdüğüne döndürülür. Yazılamazsa hata metnini, yazılırsa null döner.</summary>
    public static string? Yaz(string dosya, JsonObject satir)
    {
        lock (Kilit)
        {
            try
            {
                var bilgi = new FileInfo(dosya);
                // The move overwrites any earlier ".1", so only one older generation is kept.
                if (bilgi.Exists && bilgi.Length > DondurmeBayt)
                    File.Move(dosya, dosya + ".1", true);
                // Writes without a BOM and ends each record with "\n" on every platform, so each
                // record is one line that Son reads separately.
                File.AppendAllText(dosya, satir.ToJsonString() + "\n", new UTF8Encoding(false));
                return null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return e.Message; }
        }
    }

    /// <summary>
    /// Reads only the current file, never the rotated ".1".
    /// </summary>
    public static List<JsonObject> Son(string dosya, int n)
    {
        var ustteki = new List<JsonObject>();
        if (!File.Exists(dosya))
            return ustteki;

        foreach (var satir in File.ReadLines(dosya))
        {
            try
            {
                // Lines that are not valid JSON are skipped silently.
                if (JsonNode.Parse(satir) is JsonObject o && o["olay"]?.GetValue<string>() == "bitti")
                    ustteki.Add(o);
            }
            catch (JsonException)
            {
            }
        }
        // Keeps the last n in file order. With 5 matches and n = 3 it skips 2 and returns the last
        // three. An n of 0 or less returns an empty list.
        return ustteki.Skip(Math.Max(0, ustteki.Count - n)).ToList();
    }
}
