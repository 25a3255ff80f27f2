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
}
