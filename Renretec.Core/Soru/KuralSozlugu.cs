/*
 * Loads the embedded, verified rule file once and keeps its parsed object, its rule list in
 * document order and the SHA-256 of its raw bytes. Every public member reads through the same lazy
 * value, so the first access to any of them triggers the load. KimlikleBul and MetindeAra filter
 * that shared list and return the stored record objects themselves.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Renretec.Core.Sorgu;

namespace Renretec.Core.Soru;

/// Gomulu yonetmelik kural deposu: dogrulanmis kural dosyasi.
/// Hicbir kural uydurulmaz: sozluk dosyadan dokuman sirasiyla AYNEN okunur.
public static class KuralSozlugu
{
    public const string KaynakAdi = "Renretec.kurallar_dogrulanmis.json";
    public const string KaynakSha256 = "11ed233f64138f8dcc236d76b9b5055bf819d9f671aff363afed2f1752b410b4";

    /// <summary>
    /// Lazy in its default mode runs Yukle once even under concurrent access. If Yukle throws, the
    /// same exception is rethrown on every later access.
    /// </summary>
    private static readonly Lazy<(JsonObject Veri, IReadOnlyList<JsonObject> Kurallar, string Hash)> _veri = new(Yukle);

    private static (JsonObject, IReadOnlyList<JsonObject>, string) Yukle()
    {
        using Stream stream = typeof(KuralSozlugu).Assembly.GetManifestResourceStream(KaynakAdi)
            ?? throw new InvalidOperationException("Gomulu kural dosyasi yok: " + KaynakAdi);
        using MemoryStream ms = new();
        stream.CopyTo(ms);
        byte[] bytes = ms.ToArray();
        // The hash is taken over the raw embedded bytes before parsing, so it reflects the file
        // exactly as shipped.
        string hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        JsonObject veri = JsonNode.Parse(bytes)!.AsObject();
        // A missing "kurallar" array, or an element that is not an object, makes the load throw.
        List<JsonObject> kurallar = veri["kurallar"]!.AsArray().Select(x => x!.AsObject()).ToList();
        return (veri, kurallar, hash);
    }

    public static string Sha256 => _veri.Value.Hash;
    public static string? Surum => _veri.Value.Veri["surum"]?.GetValue<string>();
    public static int Sayi => _veri.Value.Kurallar.Count;
    public static IReadOnlyList<JsonObject> Kurallar => _veri.Value.Kurallar;

    /// Kimlige gore tam eslesme; yoksa on ek (orn. IMAR-39-03) ya da kaynak_kayit eslesmesi.
    /// Uydurma yok: yalniz dosyadaki kayitlar.
    public static List<JsonObject> KimlikleBul(string kural)
    {
        // Trailing dots are dropped, so "IMAR-39-03." is searched as "IMAR-39-03".
        string hedef = kural.Trim().TrimEnd('.');
        var liste = _veri.Value.Kurallar;
        List<JsonObject> tam = liste.Where(r => TurkceMetin.Esit(Id(r), hedef)).ToList();
        if (tam.Count > 0) return tam;

        // The prefix test appends "-", so "IMAR-39-03" matches "IMAR-39-03-01" but not
        // "IMAR-39-030". This fallback runs only when no record's id equals the target exactly.
        return liste.Where(r =>
            TurkceMetin.IleBaslar(Id(r), hedef + "-") ||
            TurkceMetin.Esit(r["kaynak_kayit"]?.GetValue<string>(), hedef)).ToList();
    }

    /// Normallestirilmis metin, parametre ve madde alanlarinda aranan sozcuklerin hepsi gecmeli.
    public static List<JsonObject> MetindeAra(string ara)
    {
        // If normalisation leaves no words, All over the empty list is true and every record
        // matches.
        IReadOnlyList<string> sozcukler = Kategoriler.Normallestir(ara).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return _veri.Value.Kurallar.Where(r =>
        {
            // Record text is passed through the same normaliser as the query, which lets the
            // ordinal Contains compare like with like. A missing field contributes an empty string
            // to the combined text.
            string metin = Kategoriler.Normallestir(
                r["metin"]?.GetValue<string>() + " " + r["parametre"]?.GetValue<string>() + " " + r["madde"]);
            return sozcukler.All(s => metin.Contains(s, StringComparison.Ordinal));
        }).ToList();
    }

    /// <summary>
    /// A record without an id yields an empty string, so it can still match through kaynak_kayit
    /// but never by id.
    /// </summary>
    private static string Id(JsonObject r) => r["id"]?.GetValue<string>() ?? "";
}
