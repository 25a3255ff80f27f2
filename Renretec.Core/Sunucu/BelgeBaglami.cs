/*
 * Computes a document identifier by hashing the creation GUID with the normalised path, or with
 * the title when there is no path. It then builds a snapshot string from that identifier, the
 * record count, a trimmed version trace and a change counter. Denetle compares a caller-supplied
 * identifier or snapshot against the active document's identity and throws coded errors on
 * mismatch. Baslat and Bitir set and clear a per-call trace in an AsyncLocal. SemayaEkle adds the
 * matching string parameter to a copy of a tool's JSON schema.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renretec.Core.Sunucu;

/// <summary>
/// Etkin Revit belgesinin kimliği ve çağrı bağlamı: belge tanıtıcısını ve anlığını üretir,
/// istenen belgeyi etkin belgeyle denetler.
/// </summary>
public static class BelgeBaglami
{
    public const string ParametreAdi = "belge";

    /// <summary>
    /// Accepts either a bare identifier or a full snapshot. The 16 hex digits match the 8 hash
    /// bytes from TaniticiHesapla, and the 0–8 character middle part matches the trimmed version
    /// trace from AnlikHesapla.
    /// </summary>
    private static readonly Regex Bicim = new(
        @"^pfx-[0-9a-f]{16}(@\d+\.[0-9a-z]{0,8}\.\d+)?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// An AsyncLocal keeps the trace of concurrent calls apart, because each async flow sees the
    /// value set in its own flow.
    /// </summary>
    private static readonly AsyncLocal<BelgeIzi?> _iz = new();
    public static BelgeIzi? Iz => _iz.Value;

    public static BelgeIzi Baslat(string? beklenen)
    {
        var iz = new BelgeIzi { Beklenen = beklenen };
        _iz.Value = iz;
        return iz;
    }

    public static void Bitir() => _iz.Value = null;

    public static bool GecerliBicim(string s) => Bicim.IsMatch(s);

    /// <summary>Oluşturma GUID'i ile normalleştirilmiş yoldan (yol yoksa başlıktan) tanıtıcı üretir.</summary>
    public static string TaniticiHesapla(string? olusturmaGuid, string? yol, string? baslik)
    {
        // Backslashes and lower case make "C:/A/b.rvt" and "c:\a\B.rvt" hash the same. The "yol:"
        // and "baslik:" prefixes stop a path and a title with the same text from colliding.
        var kaynak = !string.IsNullOrEmpty(yol) ? "yol:" + yol.Replace('/', '\\').ToLowerInvariant() : "baslik:" + baslik;
        var h = SHA256.HashData(Encoding.UTF8.GetBytes((olusturmaGuid ?? "").ToLowerInvariant() + "|" + kaynak));
        // Only the first 8 of the 32 SHA-256 bytes are used, giving 16 lowercase hex characters.
        return "pfx-" + Convert.ToHexString(h, 0, 8).ToLowerInvariant();
    }

    /// <summary>Anlık: tanitici@kayıtSayısı.sürümİzi.değişiklik</summary>
    public static string AnlikHesapla(string tanitici, int kayitSayisi, string? surumGuid, long degisiklik)
    {
        // Keeps up to 8 lowercased ASCII letters and digits, so "3F2A-9B7C-11" becomes "3f2a9b7c".
        // A null GUID gives an empty trace, for example "pfx-…@5..7".
        var izi = new string((surumGuid ?? "").ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).Take(8).ToArray());
        // Negative counts are clamped to 0 so the parts always match the \d+ groups of the format.
        return $"{tanitici}@{Math.Max(0, kayitSayisi)}.{izi}.{Math.Max(0L, degisiklik)}";
    }

    public static BelgeKimligi Olustur(string? olusturmaGuid, string? yol, string? baslik, int kayitSayisi,
        string? surumGuid, long degisiklik, bool paylasimli)
    {
        var tanitici = TaniticiHesapla(olusturmaGuid, yol, baslik);
        return new BelgeKimligi(tanitici, AnlikHesapla(tanitici, kayitSayisi, surumGuid, degisiklik),
            baslik ?? "", paylasimli);
    }

    /// <summary>
    /// Etkin belgeyi istenenle denetler: farklıysa -32006, aynıysa da anlık verilmiş ve anlık
    /// değişmişse -32007.
    /// </summary>
    public static void Denetle(string? beklenen, BelgeKimligi gercek)
    {
        if (beklenen == null) return;
        var a = beklenen.IndexOf('@');
        // The part before '@' is the identifier; without '@' the whole value is the identifier.
        var kok = a < 0 ? beklenen : beklenen[..a];
        if (!string.Equals(kok, gercek.Tanitici, StringComparison.Ordinal))
            throw new AracHatasi(-32006,
                $"Etkin Revit belgesi istenen belge degil (etkin: '{gercek.Baslik}'). Is CALISTIRILMADI. renretec_model_bilgi ile belgeyi yeniden okuyun (_belge) ve dogru belgenin acik oldugunu kullaniciyla teyit edin.");
        // The snapshot check runs only when the caller supplied a snapshot. It compares the whole
        // string, so a change in record count, version trace or change counter each triggers
        // -32007.
        if (a >= 0 && !string.Equals(beklenen, gercek.Anlik, StringComparison.Ordinal))
            throw new AracHatasi(-32007,
                "Belge, verilen anliktan sonra degisti (kaydedildi ya da duzenlendi). Is CALISTIRILMADI. Gerekli veriyi yeniden okuyup yeni anlikla tekrar deneyin.");
    }

    /// <summary>Araç şemasına belge parametresini ekler; zorunluysa required listesine de yazar.</summary>
    public static JsonObject SemayaEkle(JsonObject sema, bool zorunlu)
    {
        // Works on a deep clone so the caller's schema object is left unchanged.
        var s = (JsonObject)sema.DeepClone();
        if (s["properties"] is not JsonObject p)
        {
            p = new JsonObject();
            s["properties"] = p;
        }
        p[ParametreAdi] = new JsonObject
        {
            ["type"] = "string",
            ["pattern"] = Bicim.ToString(),
            ["description"] = zorunlu
                ? "ZORUNLU: bir onceki Revit yanitindaki _belge.tanitici (yalniz belge) ya da _belge.anlik (belge + o andan beri degismemis olma; orn. renretec_model_bilgi). Etkin belge farkliysa is calismaz."
                : "Istege bagli: _belge.tanitici ya da _belge.anlik; verilirse etkin belge farkliysa is calismaz.",
        };
        if (zorunlu)
        {
            if (s["required"] is not JsonArray req)
            {
                req = new JsonArray();
                s["required"] = req;
            }
            // Skips adding the name when "required" already lists it, so repeated calls do not
            // duplicate it.
            if (!req.Any(x => x?.GetValue<string>() == ParametreAdi)) req.Add(JsonValue.Create(ParametreAdi));
        }
        return s;
    }
}
