/*
 * Exposes license activation as a named tool. CalistirAsync validates and trims the 'anahtar'
 * parameter, passes it to the ILisansKaynagi given to the constructor, and returns the outcome as
 * a JSON object. The tool reports itself as read-only and not needing a license, so it stays
 * callable before any license exists.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Lisans;

/// <summary>
/// Lisans etkinleştirme aracı: anahtarı lisans sunucusunda doğrulatıp bu bilgisayarı
/// etkinleştirir — ya da var olan lisansı yeniler.
/// </summary>
public sealed class LisansEtkinlestirAraci : IArac
{
    private readonly ILisansKaynagi _y;

    public LisansEtkinlestirAraci(ILisansKaynagi y)
    {
        _y = y;
    }

    public string Ad => "renretec_lisans_etkinlestir";

    public AracSozlesmesi Sozlesme => new(
        "ayar-dosyasi", "ayar", false,
        AracSozlesmesi.TumYillar, ["Internet gerekir (lisans sunucusu).", "Revit icinde hic calistirilmadi; yalniz Revit'siz testler var."],
        System.Array.Empty<string>());

    public string Aciklama =>
        "Lisans anahtariyla bu bilgisayari etkinlestirir ya da lisansi yeniler (internet gerekir). "
        + "Parametre: anahtar.";

    public bool SaltOkunur => true;

    public bool LisansGerekir => false;

    public JsonObject GirdiSemasi => Sema.Nesne(("anahtar", "string",
        "Kayit sayfasindan ya da e-postadan gelen lisans anahtari (oldugu gibi yapistirin)", true));

    public async Task<JsonNode> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        // Raises the same error whether the key is absent, is not a JSON string value, or is
        // blank.
        if (p["anahtar"] is not JsonValue dv
            || !dv.TryGetValue<string>(out var anahtar)
            || string.IsNullOrWhiteSpace(anahtar))
        {
            throw new AracHatasi(-32602, "anahtar gerekli.");
        }

        anahtar = anahtar.Trim();
        // Length is checked after trimming, so a 7-character key padded with spaces still fails.
        // Any whitespace inside the key also fails.
        if (anahtar.Length is < 8 or > 256 || anahtar.Any(char.IsWhiteSpace))
        {
            throw new AracHatasi(-32602, "anahtar bicimi gecersiz (8-256 karakter, bosluksuz).");
        }

        var sonuc = await _y.EtkinlestirAsync(anahtar, iptal).ConfigureAwait(false);
        return new JsonObject
        {
            ["basarili"] = sonuc.Basarili,
            ["kod"] = sonuc.Kod,
            ["aciklama"] = sonuc.Aciklama,
            ["kaynak"] = _y.Kaynak,
            ["gecerlilikSonu"] = sonuc.GecerlilikSonu?.ToString("u"),
        };
    }
}
