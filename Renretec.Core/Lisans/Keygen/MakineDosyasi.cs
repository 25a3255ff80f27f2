using System.Security.Cryptography;
using System.Text.Json;

namespace Renretec.Core.Lisans.Keygen;

public sealed record MakineDosyasiSonucu(
    MakineDosyasiDurumu Durum,
    string          Aciklama,
    DateTimeOffset? Verilis         = null,
    DateTimeOffset? GecerlilikSonu  = null,
    string?         MakineId        = null,
    string?         LisansId        = null,
    string?         LisansDurumu    = null,
    DateTimeOffset? LisansBitis     = null)
{
    /// <summary>
    /// Only Gecerli counts as success; every other status, including expired or other-machine, is a
    /// failure for callers.
    /// </summary>
    public bool Gecerli => Durum == MakineDosyasiDurumu.Gecerli;
}

public static class MakineDosyasi
{
    public const string Algoritma = "base64+ecdsa-p256";
    /// <summary>
    /// Allowed clock drift when comparing issue and expiry times against the local clock.
    /// </summary>
    public static readonly TimeSpan SaatToleransi = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Keygen makine dosyasini (check-out sertifikasi) yerel olarak dogrular. Bicim Keygen'inkidir:
    /// "-----BEGIN MACHINE FILE-----" ile "-----END MACHINE FILE-----" arasinda Base64 bir JSON
    /// {"enc", "sig", "alg"}. sig, "machine/" + enc metninin UTF-8 baytlari uzerinde SHA-256 ile
    /// ECDSA P-256 imzasidir (DER, RFC 3279). enc Base64 bir JSON:API belgesidir: meta.issued,
    /// meta.expiry, data.id, data.attributes.fingerprint ve included icindeki lisansin id'si,
    /// attributes.status ve attributes.expiry alanlari. Icerik ancak imza dogrulandiktan sonra okunur.
    /// </summary>
    public static MakineDosyasiSonucu Dogrula(string metin, string ecdsaAcikAnahtarPem, string parmakIzi,
        DateTimeOffset simdi, DateTimeOffset? sonGorulen)
    {
        string enc;
        byte[] sig;
        try
        {
            var govde = metin.Replace("-----BEGIN MACHINE FILE-----", "").Replace("-----END MACHINE FILE-----", "");
            using var zarf = JsonDocument.Parse(Convert.FromBase64String(govde));
            // Any other algorithm is refused before the key is used.
            if (zarf.RootElement.GetProperty("alg").GetString() != Algoritma)
                return new(MakineDosyasiDurumu.AlgoritmaKabulEdilmez, "Makine dosyasinin imza algoritmasi kabul edilmez.");
            enc = zarf.RootElement.GetProperty("enc").GetString() ?? "";
            sig = Convert.FromBase64String(zarf.RootElement.GetProperty("sig").GetString() ?? "");
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException
            or InvalidOperationException)
        {
            return new(MakineDosyasiDurumu.BicimHatali, "Makine dosyasi bicimsiz.");
        }

        try
        {
            using var ec = ECDsa.Create();
            ec.ImportFromPem(ecdsaAcikAnahtarPem);
            if (ec.KeySize != 256 || !ec.VerifyData(System.Text.Encoding.UTF8.GetBytes("machine/" + enc), sig,
                    HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return new(MakineDosyasiDurumu.ImzaGecersiz, "Makine dosyasinin imzasi gecersiz.");
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            // A missing or unreadable public key never lets a file through.
            return new(MakineDosyasiDurumu.ImzaGecersiz, "Makine dosyasinin imzasi dogrulanamadi: " + ex.Message);
        }

        DateTimeOffset verilis, bitis;
        string? makineId, parmak, lisansId = null, lisansDurumu = null;
        DateTimeOffset? lisansBitis = null;
        try
        {
            using var d = JsonDocument.Parse(Convert.FromBase64String(enc));
            var k = d.RootElement;
            verilis = k.GetProperty("meta").GetProperty("issued").GetDateTimeOffset();
            bitis = k.GetProperty("meta").GetProperty("expiry").GetDateTimeOffset();
            makineId = k.GetProperty("data").GetProperty("id").GetString();
            parmak = k.GetProperty("data").GetProperty("attributes").GetProperty("fingerprint").GetString();
            foreach (var e in k.TryGetProperty("included", out var ek) ? ek.EnumerateArray().ToArray() : [])
            {
                if (e.GetProperty("type").GetString() != "licenses") continue;
                lisansId = e.GetProperty("id").GetString();
                var a = e.GetProperty("attributes");
                lisansDurumu = a.TryGetProperty("status", out var st) ? st.GetString() : null;
                // A licence without an end date has "expiry": null.
                lisansBitis = a.TryGetProperty("expiry", out var lb) && lb.ValueKind == JsonValueKind.String
                    ? lb.GetDateTimeOffset() : null;
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException
            or InvalidOperationException)
        {
            return new(MakineDosyasiDurumu.BicimHatali, "Makine dosyasinin icerigi bicimsiz.");
        }

        MakineDosyasiSonucu Sonuc(MakineDosyasiDurumu durum, string aciklama) =>
            new(durum, aciklama, verilis, bitis, makineId, lisansId, lisansDurumu, lisansBitis);

        if (parmak != parmakIzi)
            return Sonuc(MakineDosyasiDurumu.BaskaMakine, "Makine dosyasi baska bir bilgisayara ait.");
        // A licence end already passed refuses the file too, though the file itself has not expired:
        // KeygenLisansKaynagi then reports the ended trial (DenemeBittiMi) instead of a valid status.
        if (lisansBitis <= verilis || lisansBitis <= simdi || lisansDurumu is "BANNED" or "SUSPENDED")
            return Sonuc(MakineDosyasiDurumu.LisansGecersiz, "Makine dosyasindaki lisans gecerli degil.");
        // Without a last-seen time (a refused copy or a fresh download) the clock-back check is skipped.
        if (sonGorulen is { } sg && simdi < sg - SaatToleransi)
            return Sonuc(MakineDosyasiDurumu.SaatGeriAlinmis, "Bilgisayar saati geri alinmis; saati duzeltin.");
        if (verilis > simdi + SaatToleransi)
            return Sonuc(MakineDosyasiDurumu.HenuzGecerliDegil, "Makine dosyasinin verilis zamani henuz gelmedi.");
        if (simdi - SaatToleransi > bitis)
            return Sonuc(MakineDosyasiDurumu.SuresiDoldu, $"Makine dosyasinin suresi {bitis:u} tarihinde doldu.");
        return Sonuc(MakineDosyasiDurumu.Gecerli, "Makine dosyasi gecerli.");
    }
}
