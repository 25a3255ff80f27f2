using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Renretec.Core.Lisans;
using Renretec.Core.Lisans.Keygen;
using Renretec.Core.Sunucu;
using Xunit;

namespace Renretec.Tests;

/// <summary>Licence checks: refusals only. No key pair, signed licence or signed machine file is made.</summary>
public sealed class LisansTestleri : IDisposable
{
    private const string HamKimlik = "win-machineguid:00000000-0000-0000-0000-000000000001";
    /// <summary>
    /// Each test instance gets its own temporary folder, removed recursively in Dispose, so the
    /// clock guard's saat.json never carries over between tests.
    /// </summary>
    private readonly string _klasor = Directory.CreateTempSubdirectory("renretec-lisans-").FullName;

    public void Dispose() => Directory.Delete(_klasor, true);

    /// <summary>
    /// A fixed machine id and a fixed clock keep the results independent of the host and the
    /// current time.
    /// </summary>
    private sealed class Kimlik : IMakineKimligi { public string HamKimlik() => LisansTestleri.HamKimlik; }
    private sealed class Saat(DateTimeOffset t) : ISaat { public DateTimeOffset SimdiUtc() => t; }

    /// <summary>
    /// The clock guard is keyed to the digest of the same machine id the verifier sees.
    /// </summary>
    private LisansDogrulayici Dogrulayici(DateTimeOffset simdi) => new(AnahtarDeposu.Yerlesik(), new Kimlik(),
        new Saat(simdi), new SaatKoruyucu(Path.Combine(_klasor, "saat.json"), LisansDogrulayici.MakineOzeti(HamKimlik)));

    private string Dosya(string ad, string icerik)
    {
        var yol = Path.Combine(_klasor, ad);
        File.WriteAllText(yol, icerik);
        return yol;
    }

    [Fact]
    public void DosyaDogrula_HerRetNedeniniKendiDurumuylaVerir()
    {
        var simdi = new DateTimeOffset(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
        var d = Dogrulayici(simdi);
        // This file gets past the format and version checks and fails only on key id k1.
        var imzali = """{"surum":"renretec-v1","kid":"k1","veri":"e30=","imza":"MAA="}""";
        var durumlar = new[]
        {
            d.DosyaDogrula(Path.Combine(_klasor, "yok.json")),
            d.DosyaDogrula(Dosya("bozuk.json", "{\"surum\":")),
            d.DosyaDogrula(Dosya("v2.json", imzali.Replace("renretec-v1", "renretec-v2"))),
            d.DosyaDogrula(Dosya("k1.json", imzali)),
        };
        // The order is missing file, broken JSON, unknown version renretec-v2, then unknown key.
        Assert.Equal(
            [LisansDurumu.Yok, LisansDurumu.Bicimsiz, LisansDurumu.BilinmeyenSurum, LisansDurumu.BilinmeyenAnahtar],
            durumlar.Select(s => s.Durum));
        Assert.All(durumlar, s => Assert.False(s.AraclarAcik));

        // A moment recorded by the clock guard, then the clock set back past the tolerance.
        new SaatKoruyucu(Path.Combine(_klasor, "saat.json"), LisansDogrulayici.MakineOzeti(HamKimlik)).Kaydet(simdi);
        // One minute beyond the tolerance before the recorded moment reports SaatGeriAlinmis even
        // for k1.json, which otherwise gives BilinmeyenAnahtar.
        var geri = Dogrulayici(simdi - LisansDogrulayici.SaatToleransi - TimeSpan.FromMinutes(1))
            .DosyaDogrula(Path.Combine(_klasor, "k1.json"));
        Assert.Equal(LisansDurumu.SaatGeriAlinmis, geri.Durum);
        Assert.False(geri.AraclarAcik);
    }

    [Fact]
    public void MakineDosyasi_BicimsizVeYabanciAlgoritmaReddedilir()
    {
        var simdi = DateTimeOffset.UtcNow;
        // Sarmala wraps JSON in base64 between the machine-file header and footer lines.
        string Sarmala(string json) => "-----BEGIN MACHINE FILE-----\n"
            + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) + "\n-----END MACHINE FILE-----\n";

        var bicimsiz = MakineDosyasi.Dogrula("bu bir makine dosyasi degil", "", "pi", simdi, null);
        // A well-framed file whose alg is not accepted is refused on the algorithm, not the
        // format.
        var yabanci = MakineDosyasi.Dogrula(Sarmala("""{"enc":"e30=","sig":"AA==","alg":"base64+ed25519"}"""),
            "", "pi", simdi, simdi);
        Assert.Equal(MakineDosyasiDurumu.BicimHatali, bicimsiz.Durum);
        Assert.Equal(MakineDosyasiDurumu.AlgoritmaKabulEdilmez, yabanci.Durum);
        Assert.False(bicimsiz.Gecerli || yabanci.Gecerli);
    }

    [Fact]
    public async Task LisansEtkinlestir_SunucuReddedinceLisansYazilmaz()
    {
        var lisansYolu = Path.Combine(_klasor, "lisans.json");
        var anahtarYolu = Path.Combine(_klasor, "anahtar.txt");
        var d = Dogrulayici(DateTimeOffset.UtcNow);
        var p = new JsonObject { ["anahtar"] = "ABCD-1234-EFGH" };

        // Port 0 lets the system choose a free port, which the client reads back from
        // LocalEndpoint.
        var dinleyici = new TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        try
        {
            // The accept is started before the client sends, so the request cannot arrive
            // unanswered.
            var istek = Reddeden(dinleyici);
            using var http = new HttpClient();
            var istemci = new LisansIstemcisi(http,
                new Uri($"http://{IPAddress.Loopback}:{((IPEndPoint)dinleyici.LocalEndpoint).Port}/"),
                d, new Kimlik(), lisansYolu);
            var arac = new LisansEtkinlestirAraci(
                new LisansYoneticisi(d, lisansYolu, anahtarYolu, istemci, new BosGunluk()));

            var sonuc = await arac.CalistirAsync(p, CancellationToken.None);
            Assert.False((bool)sonuc["basarili"]!);
            Assert.Equal("reddedildi", (string?)sonuc["kod"]);
            // A refused activation writes neither the licence file nor the key file.
            Assert.False(File.Exists(lisansYolu) || File.Exists(anahtarYolu));
            // Only the digest of the machine id leaves the machine.
            var govde = await istek;
            Assert.Contains(LisansDogrulayici.MakineOzeti(HamKimlik), govde);
            Assert.DoesNotContain("machineguid", govde);
        }
        finally { dinleyici.Stop(); }

        Assert.Throws<ArgumentException>(() => new LisansIstemcisi(new HttpClient(), new Uri("http://lisans.example/"),
            d, new Kimlik(), lisansYolu));
    }

    /// <summary>Answers one request as stubs/LisansSunucusu does (HTTP 403, kod "reddedildi") and
    /// returns the request body.</summary>
    private static async Task<string> Reddeden(TcpListener dinleyici)
    {
        using var baglanti = await dinleyici.AcceptTcpClientAsync();
        var akis = baglanti.GetStream();
        var okuyucu = new StreamReader(akis, Encoding.ASCII);
        var uzunluk = 0;
        // Headers are read up to the blank line, and the body length stays 0 when no
        // Content-Length is sent.
        for (string? satir; !string.IsNullOrEmpty(satir = await okuyucu.ReadLineAsync());)
        {
            // satir[15..] skips the 15 characters of "Content-Length:"; int.Parse tolerates the
            // leading space.
            if (satir.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) uzunluk = int.Parse(satir[15..]);
        }

        var govde = new char[uzunluk];
        // The body is read from the same reader, so bytes it buffered while reading the headers
        // are not lost; with ASCII, chars equal bytes.
        await okuyucu.ReadBlockAsync(govde);
        var yanit = """{"kod":"reddedildi","aciklama":"Yerel lisans sunucusu her istegi reddeder."}""";
        // Content-Length uses yanit.Length, which equals the byte count only because the reply is
        // ASCII.
        await akis.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Type: application/json\r\n"
            + $"Content-Length: {yanit.Length}\r\nConnection: close\r\n\r\n{yanit}"));
        return new string(govde);
    }
}
