using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renretec.Core.Sorgu.BuyukModel;

/// <summary>
/// Result of one byte-budgeted page fill: Bayt may exceed ButceBayt only when ButceAsildi is set,
/// and Kalan counts the sizes left unlisted.
/// </summary>
public sealed record SayfaDoldurSonuc(
    int Listelenen,
    long Bayt,
    long ButceBayt,
    bool ButceAsildi,
    long TahminiJeton,
    int Kalan)
{
    public JsonObject Json()
    {
        return new JsonObject
        {
            ["listelenen"] = Listelenen,
            ["bayt"] = Bayt,
            ["butceBayt"] = ButceBayt,
            ["butceAsildi"] = ButceAsildi,
            ["tahminiJeton"] = TahminiJeton,
            ["kalan"] = Kalan
        };
    }
}

public sealed record OnerilenAzamiSonuc(
    long? OrtalamaBayt,
    long? OnerilenAzami,
    long TahminiSayfaSayisi,
    long TahminiListeBayt,
    long TahminiToplamJeton)
{
    public JsonObject Json()
    {
        return new JsonObject
        {
            ["ortalamaBayt"] = OrtalamaBayt,
            ["onerilenAzami"] = OnerilenAzami,
            ["tahminiSayfaSayisi"] = TahminiSayfaSayisi,
            ["tahminiListeBayt"] = TahminiListeBayt,
            ["tahminiToplamJeton"] = TahminiToplamJeton
        };
    }
}

public static class Butce
{
    /// <summary>
    /// Offset paging. Example: toplam 250, azami 100, atla 200 gives listelenen min(100, 50) = 50,
    /// range 200..249, and no next offset because 250 &gt;= 250. An empty list with atla 0 yields
    /// zero items and null bounds rather than an error.
    /// </summary>
    public static SayfaEskiSonuc SayfaEski(long toplam, JsonNode azamiGirdi, JsonNode atlaGirdi)
    {
        long azami = BmJson.TamSayi(azamiGirdi, "azami", 1, 500, 100);
        long atla = BmJson.TamSayi(atlaGirdi, "atla", 0, 10000000, 0);
        // The offset is validated only when nonzero, so the first page of an empty list stays
        // legal.
        if (atla > 0)
        {
            if (toplam == 0)
            {
                throw BmHata.Parametre("liste_bos");
            }

            if (atla >= toplam)
            {
                throw BmHata.Parametre("son_sayfa_gecildi");
            }
        }

        long listelenen = Math.Max(0L, Math.Min(azami, toplam - atla));
        long? sonraki = atla + listelenen >= toplam ? null : atla + listelenen;
        return new SayfaEskiSonuc(
            listelenen,
            listelenen > 0 ? atla : null,
            listelenen > 0 ? atla + listelenen - 1 : null,
            sonraki is not null,
            sonraki);
    }

    /// <summary>
    /// Packs items in order until the byte budget would be crossed. Each item after the first also
    /// costs one separator byte. Example: zarf 100 and sizes 40, 40, 40 give 100 + 40 + 41 + 41 =
    /// 222. A null azamiGirdi selects the smaller budget with the 500 cap, while an explicit value
    /// raises the budget.
    /// </summary>
    public static SayfaDoldurSonuc SayfaDoldur(IReadOnlyList<long> boyutlar, long zarf, JsonNode azamiGirdi)
    {
        long butce;
        long azami;
        if (azamiGirdi is null)
        {
            butce = 15000;
            azami = 500;
        }
        else
        {
            butce = 62500;
            azami = BmJson.TamSayi(azamiGirdi, "azami", 1, 500, null).Value;
        }

        int liste = 0;
        long toplam = zarf;
        bool zorunlu = false;
        // Stops at the first item that does not fit instead of skipping it, so the listed items
        // always form a prefix of boyutlar.
        for (int i = 0; i < boyutlar.Count && i < azami; i++)
        {
            long artan = boyutlar[i] + (liste > 0 ? 1 : 0);
            if (toplam + artan > butce)
            {
                break;
            }

            toplam += artan;
            liste++;
        }

        // When even the first item overflows, it is still returned alone and flagged, so a
        // nonempty list never yields an empty page; toplam then exceeds butce.
        if (liste == 0 && boyutlar.Count > 0)
        {
            liste = 1;
            toplam = zarf + boyutlar[0];
            zorunlu = true;
        }

        return new SayfaDoldurSonuc(liste, toplam, butce, zorunlu, BmJson.JetonTahmini(toplam), boyutlar.Count - liste);
    }

    /// <summary>
    /// Estimates a page size from sample sizes, using the same 15000 budget, 500 cap and one-byte
    /// separators as SayfaDoldur's default case. An empty sample or zero total returns null
    /// estimates instead of dividing.
    /// </summary>
    public static OnerilenAzamiSonuc OnerilenAzami(IReadOnlyList<long> ornek, long toplam, long zarf)
    {
        if (ornek.Count == 0 || toplam == 0)
        {
            return new OnerilenAzamiSonuc(null, null, 0, 0, 0);
        }

        long ortalama = BmJson.Tavan(ornek.Sum(), ornek.Count);
        long oneri = BmJson.TabanBol(15000 - zarf + 1, ortalama + 1);
        oneri = Math.Max(1, Math.Min(500, oneri));
        // Projected list bytes: every item at the average size plus one separator between each
        // pair, e.g. 10 items of 30 bytes give 300 + 9 = 309.
        long tahminiBayt = toplam * ortalama + Math.Max(toplam - 1, 0);
        return new OnerilenAzamiSonuc(
            ortalama,
            oneri,
            BmJson.Tavan(toplam, oneri),
            tahminiBayt,
            BmJson.JetonTahmini(tahminiBayt));
    }

    /// <summary>
    /// Builds an output row that always carries "id" first, then the requested fields in the order
    /// of izinli rather than the request order. Fields absent from the row are omitted, not set to
    /// null.
    /// </summary>
    public static JsonObject Projeksiyon(
        JsonObject satir,
        IReadOnlyCollection<string> alanlar,
        IReadOnlyList<string> izinli)
    {
        JsonObject kaleme = new()
        {
            ["id"] = BmJson.Kopya(BmJson.Al(satir, "id"))
        };
        foreach (string alan in izinli)
        {
            if (alan != "id" && alanlar.Contains(alan) && satir.TryGetPropertyValue(alan, out JsonNode? deger))
            {
                kaleme[alan] = BmJson.Kopya(deger);
            }
        }

        return kaleme;
    }

    /// <summary>
    /// Null means no field selection was given; an explicit but empty or non-array value is an
    /// error. Duplicates are kept and their order is preserved.
    /// </summary>
    public static IReadOnlyCollection<string>? AlanlariDogrula(JsonNode? alanlar, IReadOnlyCollection<string> izinli)
    {
        if (alanlar is null)
        {
            return null;
        }

        if (alanlar is not JsonArray dizi || dizi.Count == 0)
        {
            throw BmHata.Parametre("alanlar_bos");
        }

        List<string> acik = [];
        foreach (JsonNode? oge in dizi)
        {
            if (oge is not JsonValue deger ||
                !deger.TryGetValue(out string? alan) ||
                !izinli.Contains(alan))
            {
                throw BmHata.Parametre("alan_bilinmiyor");
            }

            acik.Add(alan!);
        }

        return acik;
    }
}

public static class DosyaCiktisi
{
    /// <summary>
    /// Windows reserved device names: CON, PRN, AUX, NUL, plus COM1-COM9 and LPT1-LPT9. They are
    /// matched against the uppercased name.
    /// </summary>
    private static readonly HashSet<string> Ayrilmis = new(new[] { "CON", "PRN", "AUX", "NUL" }
        .Concat(Enumerable.Range(1, 9).SelectMany(i => new[] { $"COM{i}", $"LPT{i}" })), StringComparer.Ordinal);

    private static readonly Regex AdDeseni = new(@"^[A-Za-z0-9_-]{1,64}\z", RegexOptions.CultureInvariant);

    private static bool Ayirac(char c)
    {
        return c == '/' || c == '\\';
    }

    /// <summary>
    /// Resolves a new .jsonl path under a fixed subfolder of a drive-letter root. It rejects empty,
    /// network and relative roots, invalid or reserved names, and collisions with mevcut. It
    /// returns both the full path and the path relative to the root.
    /// </summary>
    public static Sonuc Yol(string? kok, JsonNode? adGirdi, IEnumerable<string> mevcut)
    {
        kok ??= "";
        if (kok.Length == 0)
        {
            throw BmHata.Yeni(-32009, "dosya_ciktisi_kapali");
        }

        if (kok.StartsWith("\\\\", StringComparison.Ordinal) || kok.StartsWith("//", StringComparison.Ordinal))
        {
            throw BmHata.Yeni(-32009, "kok_ag_yolu");
        }

        // The root must begin like "C:\" or "C:/"; NormYol depends on this prefix shape.
        if (kok.Length < 2 || kok[1] != ':' || !char.IsAsciiLetter(kok[0]) || kok.Length < 3 || !Ayirac(kok[2]))
        {
            throw BmHata.Yeni(-32009, "kok_mutlak_degil");
        }

        // ".." segments are rejected up front, because NormYol would otherwise silently resolve
        // them.
        if (kok.Replace('/', '\\').Split('\\').Contains(".."))
        {
            throw BmHata.Yeni(-32009, "kok_mutlak_degil");
        }

        string normKok = NormYol(kok);
        if (adGirdi is not JsonValue deger || !deger.TryGetValue(out string? ad) || !AdDeseni.IsMatch(ad))
        {
            throw BmHata.Parametre("ad_gecersiz");
        }

        if (Ayrilmis.Contains(ad.ToUpperInvariant()))
        {
            throw BmHata.Parametre("ad_ayrilmis");
        }

        // The existing names are lowercased so that collision checks ignore case.
        HashSet<string> kayitli = new(
            (mevcut ?? Array.Empty<string>()).Select(m => m.ToLowerInvariant()),
            StringComparer.Ordinal);
        string hedef = Birlestir(normKok, BmSabit.CiktiAltKlasor);

        string? dosya = null;
        // Tries "ad.jsonl", then "ad-2.jsonl" through "ad-99.jsonl", taking the first free name. A
        // suffixed name longer than 64 characters aborts rather than being truncated.
        for (int n = 1; n < 100; n++)
        {
            string gövde = n == 1 ? ad : ad + "-" + n;
            if (gövde.Length > 64)
            {
                throw BmHata.Parametre("ad_gecersiz");
            }

            string aday = gövde + ".jsonl";
            if (!kayitli.Contains(aday.ToLowerInvariant()))
            {
                dosya = aday;
                break;
            }
        }

        if (dosya is null)
        {
            throw BmHata.Parametre("dosya_var");
        }

        // Containment is checked on the normalized, lowercased path with a trailing separator, so
        // a sibling folder that merely shares the prefix does not pass.
        string tamYol = NormYol(Birlestir(hedef, dosya));
        string onek = hedef.Replace('/', '\\').ToLowerInvariant() + "\\";
        if (!tamYol.Replace('/', '\\').ToLowerInvariant().StartsWith(onek, StringComparison.Ordinal))
        {
            throw BmHata.Parametre("kok_disi");
        }

        if (tamYol.Length > 259)
        {
            throw BmHata.Parametre("yol_uzun");
        }

        return new Sonuc(tamYol, BmSabit.CiktiAltKlasor + "\\" + dosya);
    }

    /// <summary>
    /// Avoids a doubled separator when the left part already ends in a separator or a drive colon.
    /// </summary>
    private static string Birlestir(string a, string b)
    {
        if (a.Length > 0 && (Ayirac(a[^1]) || a[^1] == ':'))
        {
            return a + b;
        }

        return a + "\\" + b;
    }

    /// <summary>
    /// Keeps the two-character drive prefix, then resolves "." and ".." segments; a ".." at the
    /// root is dropped. Example: "C:/a/./b/../c" becomes "C:\a\c". Callers must pass a string with
    /// at least three characters.
    /// </summary>
    private static string NormYol(string p)
    {
        string kök = p[..2] + "\\";
        List<string> parcalar = [];
        foreach (string s in p[3..].Split(['\\', '/']))
        {
            if (s.Length == 0 || s == ".")
            {
                continue;
            }

            if (s == "..")
            {
                if (parcalar.Count > 0)
                {
                    parcalar.RemoveAt(parcalar.Count - 1);
                }

                continue;
            }

            parcalar.Add(s);
        }

        return kök + string.Join("\\", parcalar);
    }

    /// <summary>
    /// Writes a header line followed by one compact JSON line per row. It hashes exactly the bytes
    /// produced. With a null stream it only counts and hashes, which gives the same fingerprint
    /// without writing anything.
    /// </summary>
    public static (long Satir, long Bayt, string Parmak) JsonlYaz(
        Stream? hedef,
        string? arac,
        long toplam,
        string parmak,
        IEnumerable<JsonNode> satirlar)
    {
        using IncrementalHash h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long n = 0, bayt = 0;
        void yaz(JsonNode x)
        {
            byte[] line = Encoding.UTF8.GetBytes(BmJson.Kompakt(x) + "\n");
            h.AppendData(line);
            hedef?.Write(line, 0, line.Length);
            bayt += line.Length;
            n++;
        }

        yaz(new JsonObject { ["arac"] = arac, ["toplam"] = toplam, ["parmak"] = parmak });
        foreach (JsonNode x in satirlar)
        {
            yaz(x);
        }

        // The returned counts include the header line, and the hash is returned as lowercase hex.
        return (n, bayt, Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant());
    }

    public sealed record Sonuc(string Yol, string Goreli)
    {
        public JsonObject Json()
        {
            return new JsonObject { ["yol"] = Yol, ["goreli"] = Goreli };
        }
    }
}
