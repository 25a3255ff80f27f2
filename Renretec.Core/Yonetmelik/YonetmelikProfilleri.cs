using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Renretec.Core.Soru;

namespace Renretec.Core.Yonetmelik;

/// <summary>
/// İş profili — bir teklif hangi kural kümesiyle, hangi önek kapsamıyla ve hangi bina bilgisiyle
/// değerlendirilecek.
/// </summary>
public sealed record Profil(string Ad, string Kume,
    IReadOnlyList<string>? Onekler, IReadOnlyList<string>? HaricOnekler, JsonObject? Bina);

/// <summary>Önkoşulu her zaman "bilinmiyor" döndüren değerlendirici; hazır değildir.</summary>
public sealed class BilinmiyorDegerlendirici : IOnKosulDegerlendirici
{
    public static readonly BilinmiyorDegerlendirici Ornek = new();

    public (OnKosulSonucu Sonuc, IReadOnlyList<string> Eksikler) Degerlendir(string? onKosul, JsonObject bina)
        => (OnKosulSonucu.Bilinmiyor, Array.Empty<string>());

    public bool Hazir => false;
}

/// <summary>Profil kapsamındaki kuralların seviyeye göre ayrımı; önkoşulu bina bilgisine göre
/// uygulanmayan kurallar eksik bilgileriyle birlikte ayrı tutulur.</summary>
public sealed record ProfilAyrimi(IReadOnlyList<JsonObject> Hata, IReadOnlyList<JsonObject> Uyari,
    IReadOnlyList<JsonObject> Diger, IReadOnlyList<(JsonObject Kural, IReadOnlyList<string> Eksikler)> Uygulanmaz)
{
    public int Toplam => Hata.Count + Uyari.Count + Diger.Count + Uygulanmaz.Count;
}

/// <summary>Gömülü yönetmelik profilleri — kaynak: Renretec.yonetmelik_profilleri.json (DLL'e gömülü kaynak).</summary>
public static class YonetmelikProfilleri
{
    public const string KaynakAdi = "Renretec.yonetmelik_profilleri.json";
    public const string KaynakSha256 = "2c16acd48696172be2b1bda3b1824588c88bd93af4d31f1783500ddb80953999";

    /// <summary>
    /// Loaded once on first use; the resource is read and hashed a single time, and a missing
    /// resource makes every later access rethrow.
    /// </summary>
    private static readonly Lazy<(JsonObject Profiller, string Sha256)> _veri = new(Yukle);

    private static (JsonObject, string) Yukle()
    {
        using var s = typeof(YonetmelikProfilleri).Assembly.GetManifestResourceStream(KaynakAdi)
            ?? throw new InvalidOperationException("Gomulu profil dosyasi yok: " + KaynakAdi);
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        byte[] baytlar = ms.ToArray();
        // Lower-case hex so the value can be compared directly with KaynakSha256, which is written
        // in lower case.
        string sha = Convert.ToHexString(SHA256.HashData(baytlar)).ToLowerInvariant();
        // A missing "profiller" object yields an empty set rather than an error, so Adlar is then
        // empty and every Yukle(ad) fails.
        var profiller = JsonNode.Parse(baytlar)!.AsObject()["profiller"]?.AsObject() ?? new JsonObject();
        return (profiller, sha);
    }

    /// <summary>Gömülü profil dosyasının sha256'sı (izlenebilirlik için).</summary>
    public static string Sha256 => _veri.Value.Sha256;

    public static IEnumerable<string> Adlar => _veri.Value.Profiller.Select(p => p.Key);

    /// <summary>Bilinmeyen profil adı ya da kümesi olmayan profil açıkça hata verir.</summary>
    public static Profil Yukle(string ad)
    {
        // Unknown names throw with the list of valid names so the caller can correct the input.
        if (_veri.Value.Profiller[ad] is not JsonObject p)
            throw new ArgumentException($"profil yok: {ad} " +
                $"(var olanlar: {string.Join(", ", Adlar)})");
        string kume = p["kume"]?.GetValue<string>()
            ?? throw new ArgumentException("profilde kume yok: " + ad);
        // The building object is deep-cloned so the returned profile never shares nodes with the
        // cached resource tree.
        return new Profil(ad, kume,
            Liste(p["onekler"]), Liste(p["haricOnekler"]), p["bina"]?.DeepClone().AsObject());
    }

    /// <summary>
    /// A missing or non-array node gives null, which KapsamdaMi treats as "no restriction".
    /// </summary>
    private static IReadOnlyList<string>? Liste(JsonNode? n)
        => n is JsonArray a ? a.Select(x => x!.GetValue<string>()).ToList() : null;

    /// <summary>Kural kimliğinin önek bileşeni: "00080-CE" → "00080", "01387-USK" → "01387".</summary>
    public static string Onek(string id) => id.Split('-')[0];

    /// <summary>Kural profile giriyor mu? Yalnız TR kümesi; önek listesi doluysa kuralın öneki listede
    /// olmalı, hariç önekler birebir eşleşmeyle çıkarılır.</summary>
    public static bool KapsamdaMi(Profil p, JsonObject kural)
    {
        if (p.Kume != YonetmelikKumeleri.TR) return false;
        // A rule without an id gets prefix "", which passes only when the include list is empty
        // and "" is not excluded.
        string onek = Onek(kural["id"]?.GetValue<string>() ?? "");
        // An empty include list means every prefix is in scope; matching is exact and
        // case-sensitive.
        if (p.Onekler is { Count: > 0 } liste && !liste.Contains(onek, StringComparer.Ordinal)) return false;
        // Exclusions apply after inclusion, so a prefix present in both lists is excluded.
        if (p.HaricOnekler is { } harici && harici.Contains(onek, StringComparer.Ordinal)) return false;
        return true;
    }

    /// <summary>Kural kaynağı yoksa sessizce boş/denetimsiz profile düşme — açık hata.</summary>
    private static void KaynakVar(Profil p)
    {
        if (p.Kume != YonetmelikKumeleri.TR)
            throw new ArgumentException(
                $"kume {p.Kume} icin dogrulanmis kural kaynagi yok — kurallar uygulanamaz (sessizce gecilmez)");
    }

    /// <summary>Profili uygula ve kuralları seviyeye göre ayır. Profilde bina bilgisi varsa önkoşul
    /// değerlendirilir (verilmezse OnKosulDegerlendirici.Ornek); uygulanmaz çıkan kurallar ayrı tutulur.</summary>
    public static ProfilAyrimi Ayir(Profil p, IOnKosulDegerlendirici? onKosul = null)
    {
        // Fails before the loop so a non-TR profile never returns an empty, seemingly clean
        // result.
        KaynakVar(p);
        onKosul ??= OnKosulDegerlendirici.Ornek;
        var hata = new List<JsonObject>();
        var uyari = new List<JsonObject>();
        var diger = new List<JsonObject>();
        var uygulanmaz = new List<(JsonObject, IReadOnlyList<string>)>();
        foreach (var kural in KuralSozlugu.Kurallar)
        {
            if (!KapsamdaMi(p, kural)) continue;
            // Without building data preconditions are not evaluated, and every in-scope rule is
            // sorted by severity.
            if (p.Bina is not null)
            {
                var (sonuc, eksikler) = onKosul.Degerlendir(kural["kosul_on"]?.GetValue<string>(), p.Bina);
                // Only a definite "not applicable" removes a rule; an unknown result keeps it in
                // its severity group.
                if (sonuc == OnKosulSonucu.Uygulanmaz)
                {
                    uygulanmaz.Add((kural, eksikler));
                    continue;
                }
            }
            // Seviyeye göre ayır: hata, uyarı, diğer.
            string? seviye = kural["seviye"]?.GetValue<string>();
            (seviye == "hata" ? hata : seviye == "uyari" ? uyari : diger).Add(kural);
        }
        // Each in-scope rule lands in exactly one list, so Toplam equals the in-scope rule count.
        return new ProfilAyrimi(hata, uyari, diger, uygulanmaz);
    }

    /// <summary>Kural bu profilde engelleyici mi — kapsamdaki hata seviyeli kural, bina bilgisine göre
    /// önkoşulu uygulanmaz çıkmadıkça engelleyicidir.</summary>
    public static bool EngelleyiciMi(Profil p, string id, IOnKosulDegerlendirici? onKosul = null)
    {
        KaynakVar(p);
        var kural = KuralSozlugu.Kurallar.FirstOrDefault(r => string.Equals(r["id"]?.GetValue<string>(), id, StringComparison.Ordinal));
        // An unknown id, an out-of-scope rule or any severity other than "hata" is never blocking.
        if (kural is null || !KapsamdaMi(p, kural) || kural["seviye"]?.GetValue<string>() != "hata") return false;
        // Without building data every in-scope error rule blocks, matching how Ayir keeps them.
        if (p.Bina is null) return true;
        return (onKosul ?? OnKosulDegerlendirici.Ornek).Degerlendir(kural["kosul_on"]?.GetValue<string>(), p.Bina).Sonuc
            != OnKosulSonucu.Uygulanmaz;
    }
}
