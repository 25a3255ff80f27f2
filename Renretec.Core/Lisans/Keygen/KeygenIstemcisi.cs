/*
 * Wraps the Keygen.sh REST API for license-key validation and for machine activation, check-out
 * and release. Each public method builds a JSON:API body or path and sends it through GonderAsync.
 * GonderAsync resolves the account-scoped URL through Adres and sends the request. It turns
 * network failures, oversized or non-JSON bodies and API errors into a Yanit record instead of
 * throwing. AnahtarDogrulaAsync sends the key in the body, while the machine methods send it as
 * the Authorization header. The LisansId that validation returns is the kind of value
 * MakineEtkinlestirAsync takes as lisansId.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renretec.Core.Lisans.Keygen;

/// <summary>
/// Keygen.sh REST API istemcisi. Renretec'a özgü hiçbir kavram barındırmaz;
/// yalnız lisans doğrulama ve cihaz (makine) yönetimi uçlarını sarar.
///
/// Kimlik olarak ürün anahtarı kullanılır:
///   <c>Authorization: License &lt;anahtar&gt;</c>
/// </summary>
public sealed class KeygenIstemcisi
{
    private readonly HttpClient _http;
    private readonly KeygenAyarlari _a;

    public KeygenIstemcisi(HttpClient http, KeygenAyarlari ayarlar)
    {
        // Settings are checked before either field is set, so Adres and the check-out TTL only
        // ever see settings that passed Denetle.
        ayarlar.Denetle();
        _http = http;
        _a = ayarlar;
    }

    /// <summary>
    /// Only the account name is escaped here; yol is appended as given, so callers escape their own
    /// segments, as the machine methods do with the fingerprint. Under base-relative Uri
    /// resolution, the last path segment of Api survives only if Api ends with a slash.
    /// </summary>
    private Uri Adres(string yol) =>
        new(_a.Api, "v1/accounts/" + Uri.EscapeDataString(_a.Hesap) + "/" + yol);

    // ------------------------------------------------------------------
    // Çekirdek HTTP
    // ------------------------------------------------------------------

    private async Task<Yanit> GonderAsync(
        HttpMethod y, string yol, JsonObject? govde,
        string? lisansAnahtari, CancellationToken iptal)
    {
        // Disposing the request also disposes any StringContent attached below.
        using var istek = new HttpRequestMessage(y, Adres(yol));
        istek.Headers.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/vnd.api+json"));
        // A null key sends the request without Authorization; validate-key relies on this because
        // its key travels in the body.
        if (lisansAnahtari is not null)
            istek.Headers.TryAddWithoutValidation("Authorization",
                "License " + lisansAnahtari);
        if (govde is not null)
            istek.Content = new StringContent(
                govde.ToJsonString(), Encoding.UTF8,
                "application/vnd.api+json");

        HttpResponseMessage cevap;
        try
        {
            cevap = await _http.SendAsync(istek, iptal).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new Yanit(0, null, "AG",
                "Lisans sunucusuna ulasilamadi: " + e.Message, AgHatasi: true);
        }

        using (cevap)
        {
            var metin = await cevap.Content.ReadAsStringAsync(iptal)
                .ConfigureAwait(false);
            // The limit counts characters after the whole body has been read: 512 * 1024 =
            // 524,288. A longer reply is returned with a null Govde and code "BICIM".
            if (metin.Length > 512 * 1024)
                return new Yanit(cevap.StatusCode, null, "BICIM",
                    "Sunucu yaniti cok buyuk.");

            JsonNode? dugum = null;
            // An empty body, such as a reply with no content, leaves dugum null and is judged by
            // status code alone.
            if (metin.Length > 0)
            {
                try { dugum = JsonNode.Parse(metin); }
                catch (JsonException)
                {
                    return new Yanit(cevap.StatusCode, null, "BICIM",
                        $"Sunucu yaniti JSON degil (HTTP {(int)cevap.StatusCode}).");
                }
            }

            if (cevap.IsSuccessStatusCode)
                return new Yanit(cevap.StatusCode, dugum, null, null);

            // Only the first entry of the JSON:API errors array is used. Without one, a 404 gives
            // code "HTTP_404", and the message falls back from detail to title to "Bilinmeyen
            // hata".
            var hata = dugum?["errors"]?[0];
            return new Yanit(cevap.StatusCode, dugum,
                hata?["code"]?.GetValue<string>()
                    ?? "HTTP_" + ((int)cevap.StatusCode),
                hata?["detail"]?.GetValue<string>()
                    ?? hata?["title"]?.GetValue<string>()
                    ?? "Bilinmeyen hata");
        }
    }

    // ------------------------------------------------------------------
    // Doğrulama
    // ------------------------------------------------------------------

    /// <summary>Ürün anahtarını makine parmak iziyle doğrular.</summary>
    public async Task<DogrulamaSonucu> AnahtarDogrulaAsync(
        string anahtar, string parmakIzi, CancellationToken iptal = default)
    {
        // The fingerprint goes in the validation scope, so the server judges the key for this
        // machine rather than the key alone.
        var yanit = await GonderAsync(HttpMethod.Post, "licenses/actions/validate-key",
            new JsonObject
            {
                ["meta"] = new JsonObject
                {
                    ["key"] = anahtar,
                    ["scope"] = new JsonObject { ["fingerprint"] = parmakIzi },
                },
            }, lisansAnahtari: null, iptal: iptal).ConfigureAwait(false);

        // Reporting Kod "AG" with AgHatasi true lets callers tell an unreachable server from a key
        // that was rejected, since Gecerli is false in both cases.
        if (yanit.AgHatasi)
            return new DogrulamaSonucu(true, false, "AG", yanit.HataAciklama ?? "", null);
        if (!yanit.Basarili)
            return new DogrulamaSonucu(false, false,
                yanit.HataKodu ?? "", yanit.HataAciklama ?? "", null);

        var meta = yanit.Govde?["meta"];
        var id = yanit.Govde?["data"]?["id"]?.GetValue<string>();
        // Gecerli is true only when meta.valid is the JSON value true; a missing field gives
        // false. The expiry and ts timestamps pass through Zaman and are null when absent or
        // unparsable.
        return new DogrulamaSonucu(
            AgHatasi: false,
            Gecerli: meta?["valid"]?.GetValue<bool>() == true,
            Kod: meta?["code"]?.GetValue<string>() ?? "",
            Aciklama: meta?["detail"]?.GetValue<string>() ?? "",
            LisansId: id,
            LisansBitis: Zaman(yanit.Govde?["data"]?["attributes"]?["expiry"]),
            SunucuSaati: Zaman(meta?["ts"]));
    }

    /// <summary>
    /// ISO-8601 zaman çözümler. Değer geçersizse ya da okunurken
    /// <c>InvalidOperationException</c> oluşursa <c>null</c> döner.
    /// </summary>
    private static DateTimeOffset? Zaman(JsonNode? d)
    {
        try
        {
            // Only string values parse; numbers or booleans fail TryGetValue and give null.
            // AssumeUniversal reads a time with no offset as UTC, e.g. "2030-01-01T00:00:00"
            // becomes 2030-01-01 00:00 +00:00.
            return d is JsonValue v && v.TryGetValue<string>(out var s)
                && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var z)
                    ? z
                    : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    // ------------------------------------------------------------------
    // Cihaz yönetimi
    // ------------------------------------------------------------------

    /// <summary>Bu cihazı lisansa bağlı bir makine olarak kaydeder.</summary>
    public Task<Yanit> MakineEtkinlestirAsync(
        string anahtar, string lisansId, string parmakIzi,
        string ad, string platform, CancellationToken iptal = default) =>
        GonderAsync(HttpMethod.Post, "machines", new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["type"] = "machines",
                ["attributes"] = new JsonObject
                {
                    ["fingerprint"] = parmakIzi,
                    ["name"] = ad,
                    ["platform"] = platform,
                },
                ["relationships"] = new JsonObject
                {
                    ["license"] = new JsonObject
                    {
                        ["data"] = new JsonObject
                        {
                            ["type"] = "licenses",
                            ["id"] = lisansId,
                        },
                    },
                },
            },
        }, anahtar, iptal);

    /// <summary>
    /// Çevrimdışı doğrulama için makineye bağlı imzalı lisans dosyası alır.
    /// Kaynak: <c>.../machines/{id}/actions/check-out</c>, ECDSA P-256 imzalı.
    /// </summary>
    public async Task<(Yanit Yanit, string? Sertifika)> MakineDosyasiAlAsync(
        string anahtar, string parmakIzi, CancellationToken iptal = default)
    {
        // The fingerprint serves as the machine identifier in the path and is escaped because
        // Adres leaves yol untouched.
        var kimlik = Uri.EscapeDataString(parmakIzi);
        // The algorithm name is escaped so its '+' is not read as a space in the query string. The
        // ttl comes from the settings in seconds, and include=license asks for the license
        // alongside the machine file.
        var uc = $"machines/{kimlik}/actions/check-out" +
                 $"?algorithm={Uri.EscapeDataString("base64+ecdsa-p256")}" +
                 $"&ttl={_a.TtlSaniye}&include=license";
        var yanit = await GonderAsync(HttpMethod.Post, uc, null, anahtar, iptal)
            .ConfigureAwait(false);
        // The certificate is read only on success; on failure it is null and the returned Yanit
        // carries the error details.
        return (yanit, yanit.Basarili
            ? yanit.Govde?["data"]?["attributes"]?["certificate"]?.GetValue<string>()
            : null);
    }

    /// <summary>Bu cihazdaki etkinleşmeyi sonlandırır (oturumu serbest bırakır).</summary>
    public Task<Yanit> MakineBirakAsync(
        string anahtar, string parmakIzi, CancellationToken iptal = default) =>
        GonderAsync(HttpMethod.Delete,
            "machines/" + Uri.EscapeDataString(parmakIzi), null, anahtar, iptal);

    // ------------------------------------------------------------------
    // Sonuç türleri
    // ------------------------------------------------------------------

    /// <summary>
    /// Ham yanıt. <see cref="Basarili"/> yalnız başarı durum kodu <em>VE</em>
    /// ağ hatası yokluğu anlamına gelir: ağ hatası yanıtında
    /// <see cref="Durum"/> 0 olduğundan durum tek başına doğrulanamaz.
    /// </summary>
    public sealed record Yanit(HttpStatusCode Durum, JsonNode? Govde, string? HataKodu,
                               string? HataAciklama, bool AgHatasi = false)
    {
        /// <summary>HTTP başarı + ağ hatası yokluğu birlikte.</summary>
        public bool Basarili => !AgHatasi && (int)Durum is >= 200 and < 300;
    }

    /// <summary>Doğrulama sonucu.</summary>
    public sealed record DogrulamaSonucu(
        bool AgHatasi, bool Gecerli, string Kod, string Aciklama,
        string? LisansId, DateTimeOffset? LisansBitis = null,
        DateTimeOffset? SunucuSaati = null);
}
