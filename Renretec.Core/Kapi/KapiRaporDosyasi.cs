using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renretec.Core.Kapi;

/// <summary>
/// Kapı kararı raporu — her karar çağrı anında diske tek JSON satırı olarak düşer.
/// </summary>
public static class KapiRaporDosyasi
{
    public const long VarsayilanEnCokBayt = 1_000_000;

    /// <summary>Tek JSON satırı ekler; dosya <paramref name="enCokBayt"/> değerini aşarsa
    /// önce <c>.1</c> güdüğüne döndürülür. Yazılamazsa false döner.</summary>
    public static bool Ekle(string yol, JsonObject rapor, long enCokBayt = VarsayilanEnCokBayt)
    {
        try
        {
            var bilgi = new FileInfo(yol);
            // Rotation happens only once the file is already over the limit, so the live file can
            // end one line past enCokBayt. The overwrite flag replaces any earlier ".1" file, so
            // at most two files exist.
            if (bilgi.Exists && bilgi.Length > enCokBayt)
                File.Move(yol, yol + ".1", true);
            // UTF-8 without a byte order mark, so every line, including the first, parses as plain
            // JSON when read back.
            File.AppendAllText(yol, rapor.ToJsonString() + "\n", new UTF8Encoding(false));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>En yeni <paramref name="n"/> satır, eskiden yeniye sıralı.</summary>
    public static List<JsonObject> Son(string yol, int n)
    {
        if (!File.Exists(yol)) return new();
        var satirlar = File.ReadAllLines(yol, Encoding.UTF8);
        var liste = new List<JsonObject>();
        // Walks from the newest line backwards so reading can stop after n objects. Blank,
        // malformed or non-object lines are skipped and do not count toward n; n of zero or less
        // returns an empty list.
        foreach (var s in Enumerable.Reverse(satirlar))
        {
            if (liste.Count >= n) break;
            try { if (JsonNode.Parse(s) is JsonObject o) liste.Add(o); } // nesne olmayan satır atlanır
            catch (JsonException) { }
        }
        // Restores oldest-to-newest order after the backward walk.
        liste.Reverse();
        return liste;
    }
}
