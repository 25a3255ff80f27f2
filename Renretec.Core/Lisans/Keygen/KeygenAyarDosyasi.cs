using System.Text;
using System.Text.Json;

namespace Renretec.Core.Lisans.Keygen;

/// Keygen ayar dosyasi (keygen.json).
///
/// Alanlar: hesap, ecdsaAcikAnahtar (PEM, Keygen'in acik anahtari), api
/// (opsiyonel), kayitSayfasi (opsiyonel, ucretsiz anahtar sayfasi; yalniz HTTPS).
/// Yerlesik hesap ve acik anahtar tanimliysa dosyadakilerin yerine onlar kullanilir.
public sealed record KeygenAyarDosyasi(KeygenAyarlari Ayarlar, string? KayitSayfasi, string AnahtarKaynagi)
{
    /// <summary>
    /// When these are empty, account and key are read from the file; both must be non-empty for the
    /// built-in values to be used.
    /// </summary>
    public const string YerlesikHesap = "";
    public const string YerlesikAcikAnahtarPem = "";

    /// Dosya yoksa null doner ve hata bos kalir; dosya okunamaz ya da bozuksa
    /// null doner ve hata doldurulur (sessizce "Keygen yok" sanilmasin diye ayri
    /// raporlanir).
    public static KeygenAyarDosyasi? Oku(string yol, out string? hata) =>
        Oku(yol, YerlesikHesap, YerlesikAcikAnahtarPem, out hata);

    public static KeygenAyarDosyasi? Oku(string yol, string yerlesikHesap, string yerlesikPem, out string? hata)
    {
        hata = null;
        try
        {
            if (!File.Exists(yol))
                return null;
            var bilgi = new FileInfo(yol);
            // Files over 64 KiB are refused before parsing and reported as an error rather than as
            // a missing file.
            if (bilgi.Length > 64 * 1024)
            {
                hata = "keygen.json cok buyuk.";
                return null;
            }
            using var belge = JsonDocument.Parse(File.ReadAllText(yol, Encoding.UTF8));
            var sarmal = belge.RootElement;
            string Al(string ad) =>
                sarmal.TryGetProperty(ad, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : "";

            var api = Al("api");
            var resmiHesapVar = yerlesikHesap.Length > 0 && yerlesikPem.Length > 0;
            var ayarlar = new KeygenAyarlari
            {
                Api = new Uri(string.IsNullOrEmpty(api) ? "https://api.keygen.sh/" : api.EndsWith('/') ? api : api + "/"),
                Hesap = resmiHesapVar ? yerlesikHesap : Al("hesap"),
                EcdsaAcikAnahtarPem = resmiHesapVar ? yerlesikPem : Al("ecdsaAcikAnahtar"),
            };
            ayarlar.Denetle();

            var sayfa = Al("kayitSayfasi");
            // An invalid signup page sets an error message but still returns the settings, so the
            // license stays enabled without the page.
            if (sayfa.Length > 0 && (!Uri.TryCreate(sayfa, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps))
            {
                hata = "keygen.json kayitSayfasi HTTPS adres degil; yok sayildi.";
                sayfa = "";
            }
            return new KeygenAyarDosyasi(ayarlar, sayfa.Length > 0 ? sayfa : null, resmiHesapVar ? "yerlesik" : "dosya");
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or ArgumentException or UriFormatException)
        {
            hata = "keygen.json okunamadi, Keygen lisansi kapali: " + ex.Message;
            return null;
        }
    }
}
