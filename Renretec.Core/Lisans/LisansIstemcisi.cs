using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renretec.Core.Lisans;

/// <summary>
/// renretec-v1 lisans sunucusu istemcisi: anahtari ve makine OZETINI (ham kimligi asla) sunucuya
/// gonderir, donen lisansi dogrulayiciyla ONCE YEREL dogrular, yalniz dogrularsa lisans dosyasina yazar.
///
/// Istek: POST &lt;lisansSunucusu&gt;, govde {"anahtar": "...", "makine": "&lt;ozet&gt;", "urun": "Renretec"}.
/// Yanit (JSON nesnesi): basarida HTTP 2xx ve {"lisans": "&lt;renretec-v1 lisans dosyasinin metni&gt;"};
/// retle {"kod": "...", "aciklama": "..."} — kod yoksa "http_&lt;durum&gt;".
/// </summary>
public sealed class LisansIstemcisi
{
    public sealed record Sonuc(bool Basarili, string Kod, string Aciklama, LisansSonucu? Lisans);

    private readonly HttpClient _http;
    private readonly Uri _sunucu;
    private readonly LisansDogrulayici _dogrulayici;
    private readonly IMakineKimligi _kimlik;
    private readonly string _lisansYolu;

    public LisansIstemcisi(HttpClient http, Uri sunucu, LisansDogrulayici dogrulayici, IMakineKimligi kimlik,
        string lisansYolu)
    {
        // Plain HTTP is allowed only for a loopback address, as KeygenAyarlari.Denetle does.
        if (sunucu.Scheme != Uri.UriSchemeHttps && !(sunucu.IsLoopback && sunucu.Scheme == Uri.UriSchemeHttp))
        {
            throw new ArgumentException("Lisans sunucusu adresi HTTPS olmali.");
        }

        _http = http;
        _sunucu = sunucu;
        _dogrulayici = dogrulayici;
        _kimlik = kimlik;
        _lisansYolu = lisansYolu;
    }

    public async Task<Sonuc> AlAsync(string anahtar, CancellationToken iptal)
    {
        var govde = new JsonObject
        {
            ["anahtar"] = anahtar,
            ["makine"] = LisansDogrulayici.MakineOzeti(_kimlik.HamKimlik()),
            ["urun"] = Urun.Ad,
        };

        int durum = 0;
        bool basarili;
        JsonNode? yanit;
        try
        {
            using var cevap = await _http.PostAsync(_sunucu,
                new StringContent(govde.ToJsonString(), Encoding.UTF8, "application/json"), iptal).ConfigureAwait(false);
            durum = (int)cevap.StatusCode;
            basarili = cevap.IsSuccessStatusCode;
            yanit = JsonNode.Parse(await cevap.Content.ReadAsStringAsync(iptal).ConfigureAwait(false));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new Sonuc(false, "ag", "Lisans sunucusuna ulasilamadi: " + e.Message, null);
        }
        catch (JsonException)
        {
            return new Sonuc(false, "bicim", $"Sunucu yaniti JSON degil (HTTP {durum}).", null);
        }

        var lisans = Metin(yanit?["lisans"]);
        if (!basarili || lisans is null)
        {
            return new Sonuc(false, Metin(yanit?["kod"]) ?? (basarili ? "bicim" : "http_" + durum),
                Metin(yanit?["aciklama"]) ?? "Sunucu lisans vermedi.", null);
        }

        // The licence is written beside its target and verified there; only a file that verifies
        // replaces the current one, so a refused answer never touches a working licence.
        var gecici = _lisansYolu + ".yeni";
        try
        {
            var klasor = Path.GetDirectoryName(_lisansYolu);
            if (!string.IsNullOrEmpty(klasor))
            {
                Directory.CreateDirectory(klasor);
            }

            await File.WriteAllTextAsync(gecici, lisans, new UTF8Encoding(false), iptal).ConfigureAwait(false);
            var sonuc = _dogrulayici.DosyaDogrula(gecici);
            if (!sonuc.AraclarAcik)
            {
                File.Delete(gecici);
                return new Sonuc(false, "dogrulama", "Sunucudan gelen lisans dogrulanamadi: " + sonuc.Aciklama, null);
            }

            File.Move(gecici, _lisansYolu, overwrite: true);
            return new Sonuc(true, "tamam", sonuc.Aciklama, sonuc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new Sonuc(false, "dosya", "Lisans dosyasi yazilamadi: " + ex.Message, null);
        }
    }

    private static string? Metin(JsonNode? d) => d is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
