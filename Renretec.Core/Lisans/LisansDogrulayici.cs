using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Renretec.Core.Lisans;

/// <summary>
/// renretec-v1 lisans dosyasinin dogrulayicisi.
///
/// Dosya bicimi (lisans.json, UTF-8 JSON):
///   {"surum": "renretec-v1", "kid": "&lt;anahtar kimligi&gt;", "veri": "&lt;Base64&gt;", "imza": "&lt;Base64&gt;"}
/// - imza: "veri" metninin (Base64 hali, oldugu gibi) UTF-8 baytlari uzerinde SHA-256 ile ECDSA P-256
///   imzasi, DER (RFC 3279) kodlu — Keygen makine dosyasiyla ayni algoritma. Acik anahtar,
///   <see cref="AnahtarDeposu"/>'nda "kid" ile bulunan Base64 SPKI'dir; bulunamazsa dosya reddedilir.
/// - veri: Base64 UTF-8 JSON; alanlari <see cref="LisansVerisi"/>'ninkiler, kucuk harfle baslar
///   (lisansNo, musteri, urun, makine, verilis, gecerlilikSonu, aboneSonu); zamanlar ISO-8601.
///   aboneSonu yoksa abonelik suresizdir.
/// Icerik ancak imza dogrulandiktan sonra okunur.
/// </summary>
public sealed class LisansDogrulayici
{
    /// <summary>Desteklenen tek dosya surumu.</summary>
    private const string Surum = "renretec-v1";

    /// <summary>Verilis zamani ve saat geri alma karsilastirmalarindaki izinli saat kaymasi
    /// (Keygen makine dosyasindakiyle ayni).</summary>
    public static readonly TimeSpan SaatToleransi = Keygen.MakineDosyasi.SaatToleransi;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly AnahtarDeposu _depo;
    private readonly IMakineKimligi _kimlik;
    private readonly ISaat _saat;
    private readonly SaatKoruyucu _saatKoruyucu;

    public LisansDogrulayici(AnahtarDeposu depo, IMakineKimligi kimlik, ISaat saat, SaatKoruyucu saatKoruyucu)
    {
        _depo = depo;
        _kimlik = kimlik;
        _saat = saat;
        _saatKoruyucu = saatKoruyucu;
    }

    /// <summary>Ham makine kimliginin ozeti: UTF-8 baytlarinin SHA-256'si, kucuk harf onaltilik
    /// (64 karakter). Keygen parmak izi ve saat koruyucu anahtari da budur.</summary>
    public static string MakineOzeti(string hamKimlik) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hamKimlik))).ToLowerInvariant();

    public string BuMakineOzeti() => MakineOzeti(_kimlik.HamKimlik());

    /// <summary>Dosyayi dogrular; her ret nedeni kendi <see cref="LisansDurumu"/> degeriyle doner.</summary>
    public LisansSonucu DosyaDogrula(string yol)
    {
        var simdi = _saat.SimdiUtc();
        if (!File.Exists(yol))
        {
            return new LisansSonucu(LisansDurumu.Yok, "Bu bilgisayarda lisans yok.");
        }

        // The clock guard does not depend on the file, so it is checked before the file is read.
        if (_saatKoruyucu.GeriAlinmisMi(simdi))
        {
            return new LisansSonucu(LisansDurumu.SaatGeriAlinmis,
                "Bilgisayar saati geri alinmis; saati duzeltin.");
        }

        LisansVerisi veri;
        try
        {
            using var d = JsonDocument.Parse(File.ReadAllText(yol, Encoding.UTF8));
            var k = d.RootElement;
            if (k.GetProperty("surum").GetString() != Surum)
            {
                return new LisansSonucu(LisansDurumu.BilinmeyenSurum, "Lisans dosyasinin surumu bilinmiyor.");
            }

            // No fallback: an id missing from the store refuses the file, whatever it holds.
            if (!_depo.Bul(k.GetProperty("kid").GetString() ?? "", out var spki))
            {
                return new LisansSonucu(LisansDurumu.BilinmeyenAnahtar, "Lisans dosyasinin imza anahtari bilinmiyor.");
            }

            var ic = k.GetProperty("veri").GetString() ?? "";
            if (!ImzaDogruMu(spki, ic, Convert.FromBase64String(k.GetProperty("imza").GetString() ?? "")))
            {
                return new LisansSonucu(LisansDurumu.ImzaGecersiz, "Lisans dosyasinin imzasi gecersiz.");
            }

            veri = JsonSerializer.Deserialize<LisansVerisi>(Convert.FromBase64String(ic), Json)
                ?? throw new JsonException();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return new LisansSonucu(LisansDurumu.Bicimsiz, "Lisans dosyasi okunamadi ya da bicimsiz.");
        }

        if (veri.Urun != Urun.Ad)
        {
            return new LisansSonucu(LisansDurumu.UrunUyusmuyor, "Lisans baska bir urun icin.", veri);
        }

        if (veri.Makine != BuMakineOzeti())
        {
            return new LisansSonucu(LisansDurumu.MakineUyusmuyor, "Lisans baska bir bilgisayar icin.", veri);
        }

        if (veri.Verilis > simdi + SaatToleransi)
        {
            return new LisansSonucu(LisansDurumu.HenuzGecerliDegil, "Lisansin verilis zamani henuz gelmedi.", veri);
        }

        if (simdi - SaatToleransi > veri.GecerlilikSonu)
        {
            return new LisansSonucu(LisansDurumu.SuresiDoldu,
                $"Lisansin suresi {veri.GecerlilikSonu:u} tarihinde doldu.", veri);
        }

        // Only a verified file moves the clock guard forward.
        _saatKoruyucu.Kaydet(simdi);
        var kalan = veri.GecerlilikSonu - simdi;
        // The same renewal rule as the Keygen mapping (KeygenLisansKaynagi.Esle).
        return simdi - veri.Verilis >= LisansPolitikasi.YenilemeAraligi || kalan < LisansPolitikasi.YenilemePenceresi
            ? new LisansSonucu(LisansDurumu.GecerliYenilenmeli,
                $"Gecerli; {veri.GecerlilikSonu:u} tarihinden once yenilenmeli (internete baglanin).", veri, kalan)
            : new LisansSonucu(LisansDurumu.Gecerli, $"Gecerli; {veri.GecerlilikSonu:u} tarihine kadar.", veri, kalan);
    }

    private static bool ImzaDogruMu(byte[] spki, string ic, byte[] imza)
    {
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(spki, out _);
            return ec.KeySize == 256 && ec.VerifyData(Encoding.UTF8.GetBytes(ic), imza,
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            // A key that is not an EC SPKI counts as a failed signature.
            return false;
        }
    }
}
