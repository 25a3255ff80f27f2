/*
 * Answers regulation rule queries from the embedded rule dictionary without a model. CalistirAsync
 * reads exactly one of 'kural' or 'ara' through Dize and sends it to KuralSozlugu.KimlikleBul or
 * MetindeAra. It wraps the matches in a result that echoes the query, gives the match count and
 * any truncation, and names the source file's version, hash and record count.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Soru;

/// Kural sozlugunde kimlige (tam ya da onek) ya da metne gore arar; kayitlari dosyadan AYNEN doner.
public sealed class KuralSorAraci : IArac
{
    public const int EnCok = 50;

    public string Ad => "renretec_kural_sor";
    public AracSozlesmesi Sozlesme => AracSozlesmesi.BelgesizOkuma();
    public string Aciklama => "Yonetmelik kurali sorgusu (model gerekmez): 'kural' ile kimlik ya da onek (orn. IMAR-39-03-01, IMAR-39-03, TBDY-7.3.1.1) ya da 'ara' ile sozcukler (orn. \"korkuluk 1.10\"). Kayitlar dogrulanmis kural dosyasindan AYNEN doner (metin, deger, kosul, kaynak baglantisi); yorum eklenmez. En cok 50 kayit. Salt okunur.";
    public bool SaltOkunur => true;
    public bool LisansGerekir => true;
    public JsonObject? GirdiSemasi => Sema.Nesne(
        ("kural", "string", "Kural kimligi ya da oneki (orn. IMAR-39-03-01, IMAR-39-03).", false),
        ("ara", "string", "Kural metninde aranacak sozcukler (hepsi gecmeli).", false));

    public Task<JsonNode?> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        string? kural = Dize(p, "kural");
        string? ara = Dize(p, "ara");
        // Two null checks compared with each other are true when both are null or both are given,
        // and either case is rejected. For example {"kural":"IMAR-39"} passes, while {} and
        // {"kural":"x","ara":"y"} both throw.
        if (kural == null == (ara == null))
            throw new AracHatasi(-32602, "Ya 'kural' (kimlik/onek) ya 'ara' (sozcukler) verin, ikisi birden degil.");

        // The null-forgiving operator on ara holds because the check above guarantees ara is set
        // whenever kural is null.
        List<JsonObject> bulunan = kural != null ? KuralSozlugu.KimlikleBul(kural) : KuralSozlugu.MetindeAra(ara!);
        JsonObject sonuc = new()
        {
            ["sorgu"] = kural != null ? new JsonObject { ["kural"] = kural } : new JsonObject { ["ara"] = ara },
            ["bulunan"] = bulunan.Count,
            ["listelenen"] = Math.Min(bulunan.Count, EnCok),
            ["kesildi"] = bulunan.Count > EnCok,
            ["kurallar"] = new JsonArray(bulunan.Take(EnCok).Select(r => (JsonNode)r.DeepClone()).ToArray()),
            ["kaynak"] = new JsonObject
                { ["dosya"] = "kurallar_dogrulanmis.json", ["surum"] = KuralSozlugu.Surum,
                  ["sha256"] = KuralSozlugu.Sha256, ["kayitSayisi"] = KuralSozlugu.Sayi },
            ["not"] = bulunan.Count == 0
                ? "Bu sorguya uyan dogrulanmis kural yok; kural uydurulmaz."
                : "Kayitlar dogrulanmis kural dosyasindan aynen; deger birimi 'birim' alaninda (uzunluk mm)."
        };
        return Task.FromResult<JsonNode?>(sonuc);
    }

    private static string? Dize(JsonObject p, string ad)
    {
        // Both a missing key and an explicit JSON null give null, which the caller treats as "not
        // supplied".
        if (p[ad] == null) return null;
        if (p[ad] is not JsonValue v || !v.TryGetValue<string>(out string? s) || string.IsNullOrWhiteSpace(s) || s.Length > 200)
            throw new AracHatasi(-32602, ad + " 1-200 karakter dolu bir dize olmali.");
        // The length limit applies before trimming, so a value padded with spaces can pass the
        // check and come back shorter.
        return s.Trim();
    }
}
