/*
 * Reads two embedded resources, checks each against a fixed SHA-256 digest, and decodes it as
 * strict UTF-8. The table text is loaded lazily once and shared; the first read of Bulgu, Ruhsat
 * or TabloSurumu parses it into the schema, the pre-check and the version together. A missing or
 * altered resource throws InvalidOperationException.
 */
using Renretec.Core.Bulgu;

namespace Renretec.Core.Ruhsat;

/// <summary>
/// Dogrulanmis ruhsat tablosu ve sifir_gecerli listesi bu assembly'ye gomulu kaynak
/// olarak eklenir ve GetManifestResourceStream ile okunur; her kaynak sabit bir
/// sha256 degeriyle dogrulanir.
/// </summary>
public static class RuhsatVerisi
{
    public const string TabloKaynagi = "Renretec.DOGRULANMIS_KURALLAR.md";
    public const string TabloSha256 = "3495bc81e677a6da1de130e0e8622f71bb3fd20d76551a700909bda099f90f05";
    public const string SifirKaynagi = "Renretec.sifir_gecerli.json";
    public const string SifirSha256 = "27e295898d4d5f934be006cc7c4f17f9ef28e2cd170efada6a8f43626abde1b1";

    private static readonly Lazy<string> _md = new(() => Oku(TabloKaynagi, TabloSha256));

    /// <summary>
    /// The zero-valid list is parsed against the already parsed table, so the table must be read
    /// first.
    /// </summary>
    private static readonly Lazy<(BulguSemasi Sema, RuhsatOnKontrol OnKontrol, string Surum)> _cekirdek = new(() =>
    {
        var tablo = BulguKuralTablosu.Oku(_md.Value);
        var sifir = BulguSemasi.SifirGecerliOku(Oku(SifirKaynagi, SifirSha256), tablo);
        return (new BulguSemasi(tablo, sifir), new RuhsatOnKontrol(_md.Value), tablo.Surum);
    });

    private static string Oku(string ad, string sha)
    {
        // sha256: gomulu kaynagin butunluk dogrulamasi.
        using var k = typeof(RuhsatVerisi).Assembly.GetManifestResourceStream(ad)
            ?? throw new InvalidOperationException("gomulu kaynak yok: " + ad);
        using var bellek = new MemoryStream();
        k.CopyTo(bellek);
        var bytes = bellek.ToArray();
        // The digest is compared as lowercase hex, so the constants must be written in lowercase.
        var got = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
        if (got != sha)
        {
            throw new InvalidOperationException("gomulu kaynak bozuk: " + ad + " sha256 " + got);
        }
        // The second argument makes invalid UTF-8 bytes throw instead of being replaced.
        return new System.Text.UTF8Encoding(false, true).GetString(bytes);
    }

    public static string TabloMetni => _md.Value;
    public static BulguSemasi Bulgu => _cekirdek.Value.Sema;
    public static RuhsatOnKontrol Ruhsat => _cekirdek.Value.OnKontrol;
    public static string TabloSurumu => _cekirdek.Value.Surum;
}
