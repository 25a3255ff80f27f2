/*
 * Holds the licensing-service settings as init-only properties and checks them in Denetle, which
 * throws ArgumentException at the first bad value. It checks in this order: address scheme,
 * account id, public key, then TTL.
 */
namespace Renretec.Core.Lisans.Keygen;

/// <summary>Keygen entegrasyon ayarları; Denetle geçersiz değerleri reddeder.</summary>
public sealed class KeygenAyarlari
{
    public void Denetle()
    {
        var loopback = Api.IsLoopback;
        // HTTPS is required. Plain HTTP is accepted only when the host is loopback, and any other
        // HTTP host throws.
        if (Api.Scheme != Uri.UriSchemeHttps && !(loopback && Api.Scheme == Uri.UriSchemeHttp))
        {
            throw new ArgumentException("Keygen adresi HTTPS olmali.");
        }

        // Accepts either a GUID in any form Guid.TryParse takes, or a slug of 3-64 lowercase
        // letters, digits and hyphens. An uppercase slug fails.
        if (!Guid.TryParse(Hesap, out _) && !System.Text.RegularExpressions.Regex.IsMatch(Hesap, "^[a-z0-9-]{3,64}$"))
        {
            throw new ArgumentException("Hesap kimligi gecersiz (Keygen panelindeki Account ID ya da slug).");
        }

        if (!EcdsaAcikAnahtarPem.Contains("BEGIN PUBLIC KEY", StringComparison.Ordinal))
        {
            throw new ArgumentException("ECDSA acik anahtari PEM degil.");
        }

        var ttl = TtlSaniye;
        if (ttl < 3600)
        {
            throw new ArgumentException("Keygen ttl en az 3600 sn ister.");
        }
    }

    public Uri Api { get; init; } = new("https://api.keygen.sh/");
    public string Hesap { get; init; } = "";
    public string EcdsaAcikAnahtarPem { get; init; } = "";
    public int TtlSaniye { get; init; } = (int)LisansPolitikasi.CevrimdisiSure.TotalSeconds;
    public TimeSpan YenilemeAraligi { get; init; } = LisansPolitikasi.YenilemeAraligi;
}
