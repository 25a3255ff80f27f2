using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Renretec.Core.Soru;
using Xunit;
using static Renretec.Tests.EklentiOrtami;

namespace Renretec.Tests;

/// <summary>J1-J3, J14-J16, J23, J24: status, licence, document info, rules, permit pre-check, level and code
/// tools, from the start on the example model.</summary>
[Collection("Eklenti")]
public class DurumIsTestleri(EklentiOrtami e) : IClassFixture<EklentiOrtami>
{
    /// <summary>
    /// Kod wraps source text as the kod parameter that both code tools read.
    /// </summary>
    private static JsonObject Kod(string kod) => new() { ["kod"] = kod };

    [Fact]
    public async Task J1_SonRapor_YazicininSonKapiRaporunuGosterir()
    {
        // The preview is the last job run, so son_rapor must report its start time and the
        // onizleme_geri_alindi result.
        var onizleme = await e.Cagir("renretec_kot_olustur", J("""{"kotMm":9000,"ad":"J1 Kot"}"""));
        var r = await e.Cagir("renretec_son_rapor");
        Assert.Equal(((string)onizleme["baslangicUtc"]!, "onizleme_geri_alindi"),
            ((string)r["sonIslem"]!["baslangicUtc"]!, (string)r["sonIslem"]!["sonuc"]!));
        // The last gate report is matched to the preview by start time, not by position alone.
        Assert.Equal((string)onizleme["baslangicUtc"]!, (string)r["sonKapiRaporlari"]!.AsArray()[^1]!["baslangicUtc"]!);
    }

    [Fact]
    public async Task J2_LisansEtkinlestir_SunucuAyarlanmamissaSunucuYok_AnahtarsizReddedilir()
    {
        var r = await e.Cagir("renretec_lisans_etkinlestir", J("""{"anahtar":"ABCD-1234"}"""));
        // No licence server is configured here, so activation gives sunucu_yok; a call with no
        // anahtar is refused as invalid params (-32602).
        Assert.Equal((false, "sunucu_yok"), ((bool)r["basarili"]!, (string)r["kod"]!));
        Assert.Equal(-32602, (await e.Hata("renretec_lisans_etkinlestir")).Kod);
    }

    [Fact]
    public async Task J3_ModelBilgi_AcikBelgeyiVerir()
    {
        var r = await e.Cagir("renretec_model_bilgi");
        Assert.Contains("Ornek Konut", r.ToJsonString());
        Assert.NotNull(r["_belge"]?["anlik"]);
        Assert.Equal(300L, (long)r["etkinGorunus"]!["id"]!);
        // The example model has level 11 at 3000 mm.
        Assert.Contains(r["kotlar"]!.AsArray(), k => (long)k!["id"]! == 11 && (double)k["kotMm"]! == 3000);
        // Another document's id: the job does not run.
        Assert.Equal(-32006, (await e.Hata("renretec_model_bilgi", null, "pfx-0000000000000000")).Kod);
    }

    [Fact]
    public async Task J14_KuralSor_KimlikOnekVeMetinleBulur_IkisiYaDaHicbiriReddedilir()
    {
        async Task<string[]> Sor(string alan, string deger) => (await e.Cagir("renretec_kural_sor",
            new JsonObject { [alan] = deger }))["kurallar"]!.AsArray().Select(k => (string)k!["id"]!).ToArray();
        // A full id returns one rule, and a prefix returns every rule that starts with it.
        Assert.Equal(["IMAR-39-03-01"], await Sor("kural", "IMAR-39-03-01"));
        Assert.Equal(["IMAR-39-03-01", "IMAR-39-03-02"], await Sor("kural", "IMAR-39-03"));
        Assert.Contains("IMAR-38-01-01", await Sor("ara", "korkuluk 1.10"));
        // Sending neither kural nor ara, or both together, is refused.
        foreach (var p in new[] { new JsonObject(), J("""{"kural":"IMAR-39","ara":"kapi"}""") })
            Assert.Equal(-32602, (await e.Hata("renretec_kural_sor", p)).Kod);
    }

    [Fact]
    public async Task J15_YonetmelikSec_KumeyiSaklar_DurumBildirir_BilinmeyenKumeReddedilir()
    {
        async Task<JsonObject> Durum() => await e.Cagir("renretec_yonetmelik_durum");
        await e.Cagir("renretec_yonetmelik_sec", J("""{"kume":"TR","profil":"TR-tasiyici"}"""));
        var d = await Durum();
        Assert.Equal(("TR", "TR-tasiyici", false), ((string)d["kume"]!, (string)d["profil"]!, (bool)d["varsayilan"]!));
        // Profile TR-tasiyici narrows the TR set to the rules whose id starts with TBDY-.
        Assert.Equal(KuralSozlugu.Kurallar.Count(k => ((string)k["id"]!).StartsWith("TBDY-")), (int)d["kurallar"]!["toplam"]!);
        // The choice is stored in yonetmelik_secimi.json in the data folder.
        Assert.True(File.Exists(Path.Combine(e.Veri, "yonetmelik_secimi.json")));
        await e.Cagir("renretec_yonetmelik_sec", J("""{"kume":"SERBEST"}"""));
        Assert.Equal("SERBEST", (string)(await Durum())["kume"]!);
        // Unknown sets are refused and leave the previous choice (SERBEST) in place.
        foreach (var k in new[] { "XX", "UK" })
            Assert.Equal(-32602, (await e.Hata("renretec_yonetmelik_sec", new JsonObject { ["kume"] = k })).Kod);
        Assert.Equal("SERBEST", (string)(await Durum())["kume"]!);
    }

    [Fact]
    public async Task J16_RuhsatOnKontrol_SecilenKumeVeBinaylaModeliDegerlendirir()
    {
        async Task<JsonObject> Kontrol(string secim)
        {
            await e.Cagir("renretec_yonetmelik_sec", J(secim));
            return await e.Cagir("renretec_ruhsat_on_kontrol", J("""{"azami":500}"""));
        }
        // Sutun returns null when no row matches; SingleOrDefault throws if two rows share a rule
        // and element id.
        string? Sutun(JsonObject y, string kural, long id) => (string?)y["sorunlu"]!["liste"]!.AsArray()
            .SingleOrDefault(x => (string)x!["kural"]! == kural && (long)x["elemanId"]! == id)?["sutun"];

        var y = await Kontrol("""{"kume":"TR"}""");
        // Door 111 is 720 mm net, under 900 mm; all three doors are 2100 mm high, on the limit.
        Assert.Equal("uymuyor_HATA", Sutun(y, "IMAR-39-03-02", 111));
        Assert.Contains(y["uyan"]!.AsArray(), x => (string)x!["kural"]! == "IMAR-39-01-01" && (int)x["sayi"]! == 3);
        // Stair 140's 1000 mm flight fails the 1200 mm of a house only once the building is known.
        Assert.Equal("bilgi_gerekli", Sutun(y, "IMAR-31-01-01", 140));
        y = await Kontrol("""{"kume":"TR","bina":{"kullanim":"konut","asansor":false}}""");
        Assert.Equal("uymuyor_HATA", Sutun(y, "IMAR-31-01-01", 140));
        // Under SERBEST the check is not run and kosulmadi is true.
        Assert.True((bool)(await Kontrol("""{"kume":"SERBEST"}"""))["kosulmadi"]!);
    }

    [Fact]
    public async Task J23_KotOlustur_OnizlemeGeriAlinir_YazmaTekAdim_EskiAnlikVeVarOlanAdReddedilir()
    {
        async Task<JsonArray> Kotlar() => (await e.Cagir("renretec_model_bilgi"))["kotlar"]!.AsArray();
        // Sayac reads the counter after the last '.' of a snapshot token; each committed change
        // raises it by one.
        static long Sayac(string anlik) => long.Parse(anlik[(anlik.LastIndexOf('.') + 1)..]);
        var p = J("""{"kotMm":6000,"ad":"Cati"}""");
        var on = await e.Cagir("renretec_kot_olustur", p);
        Assert.Equal(("onizleme_geri_alindi", 1), ((string)on["sonuc"]!, (int)on["olusan"]!));
        Assert.DoesNotContain(await Kotlar(), k => (string)k!["ad"]! == "Cati");

        // With onizle off the same request writes, and the preview's snapshot is sent as the
        // expected state.
        p["onizle"] = false;
        var yaz = await e.Cagir("renretec_kot_olustur", p, Anlik(on));
        Assert.Equal("kaydedildi", (string)yaz["sonuc"]!);
        // One step: one committed change since the preview's snapshot.
        Assert.Equal(Sayac(Anlik(on)) + 1, Sayac(Anlik(yaz)));
        Assert.Contains(await Kotlar(), k => (long)k!["id"]! == (long)yaz["yeniKotId"]!
            && (string)k["ad"]! == "Cati" && (double)k["kotMm"]! == 6000);

        // The preview's snapshot is stale after the write; an existing name is refused too.
        p["ad"] = "Cati 2";
        // The name Cati 2 is free, so only the stale snapshot can cause this -32007.
        Assert.Equal(-32007, (await e.Hata("renretec_kot_olustur", p, Anlik(on))).Kod);
        p["ad"] = "Zemin Kat";
        // With a current snapshot, the existing name Zemin Kat is refused as invalid params.
        Assert.Equal(-32602, (await e.Hata("renretec_kot_olustur", p, Anlik(yaz))).Kod);
        // Neither refused call left a level behind.
        Assert.DoesNotContain(await Kotlar(), k => (string)k!["ad"]! == "Cati 2");
    }

    /// <summary>
    /// The id is formatted as a long literal (L suffix), and MarkYaz inserts mark unescaped, so a
    /// mark must hold no quote or backslash.
    /// </summary>
    private static string MarkOku(long id) =>
        $"return belge.GetElement(new ElementId({id}L)).get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString();";
    private static string MarkYaz(long id, string mark) => $"return kapi.Degistir(\"Renretec Mark\", d => d.GetElement("
        + $"new ElementId({id}L)).get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set(\"{mark}\"));";

    [Fact]
    public async Task J24_KodCalistir_DuvarlariSayar_TransactionVeYazmaReddedilir()
    {
        var r = await e.Cagir("renretec_kod_calistir", Kod("return new FilteredElementCollector(belge).OfClass(typeof(Wall)).GetElementCount();"));
        // The count is compared with one taken straight from the open document, so the test holds
        // for any number of walls.
        Assert.Equal(new FilteredElementCollector(e.Oturum.Belge).OfClass(typeof(Wall)).GetElementCount(), (long)r["sonuc"]!);
        var h = await e.Hata("renretec_kod_calistir", Kod("using var t = new Transaction(belge, \"Renretec x\"); return 1;"));
        Assert.Equal(-32602, h.Kod);
        // Code that names Transaction is refused before it runs, and the message names the
        // forbidden type.
        Assert.Contains("yasak tur 'Transaction'", (string)h.Veri![0]!);
        // kod_calistir refuses a write through kapi with -32004, and the next call shows that
        // element 110 still has mark K-01.
        Assert.Equal(-32004, (await e.Hata("renretec_kod_calistir", Kod(MarkYaz(110, "X")))).Kod);
        Assert.Equal("K-01", (string)(await e.Cagir("renretec_kod_calistir", Kod(MarkOku(110))))["sonuc"]!);
        // A long sequence is cut at the 20,000-node limit instead of being walked to its end.
        var uzun = (JsonArray)(await e.Cagir("renretec_kod_calistir", Kod("return Enumerable.Range(0, 100000);")))["sonuc"]!;
        Assert.Equal("...(kesildi: 20.000 dugum)", (string?)uzun[^1]);
        // The truncation marker is the last item and still fits within the 20,000-node limit.
        Assert.True(uzun.Count <= 20000);
    }

    [Fact]
    public async Task J24_KodYaz_KapidanYazar_KapiReddedinceModelAyniKalir()
    {
        // The write runs against the snapshot from a fresh model_bilgi call.
        var r = await e.Cagir("renretec_kod_yaz", Kod(MarkYaz(122, "P-03")), Anlik(await e.Cagir("renretec_model_bilgi")));
        Assert.Equal("kaydedildi", (string)r["sonuc"]!["sonuc"]!);
        Assert.Equal("P-03", (string)(await e.Cagir("renretec_kod_calistir", Kod(MarkOku(122))))["sonuc"]!);
        // Pipe 181 moved 2 m into wall 106: the quality gate refuses the clash and rolls back.
        var h = await e.Hata("renretec_kod_yaz", Kod("return kapi.Degistir(\"Renretec Tasi\", d => ElementTransformUtils"
            + ".MoveElement(d, new ElementId(181L), new XYZ(-2000 / 304.8, 0, 0)));"), Anlik(r));
        Assert.Equal(-32004, h.Kod);
        Assert.Contains("181x106", h.Message);
        // After the rollback, pipe 181 still starts at x 4000 mm (feet × 304.8, rounded).
        Assert.Equal(4000d, (double)(await e.Cagir("renretec_kod_calistir", Kod("return Math.Round(((LocationCurve)"
            + "belge.GetElement(new ElementId(181L)).Location).Curve.GetEndPoint(0).X * 304.8);")))["sonuc"]!);
    }
}

/// <summary>J2 with ayarlar.json lisansSunucusu pointing at the licence server stand-in (stubs/LisansSunucusu).</summary>
[Collection("Eklenti")]
public class LisansIsTestleri
{
    [Fact]
    public async Task J2_LisansEtkinlestir_LisansSunucusuReddeder()
    {
        // DOTNET_HOST_PATH selects the host running the tests, with a fallback to dotnet on PATH.
        var port = EklentiOrtami.BosPort();
        using var sunucu = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "LisansSunucusu.dll"), port.ToString() },
            RedirectStandardOutput = true,
        })!;
        try
        {
            // Its first line is printed once it listens.
            await sunucu.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30));
            // The settings fragment points lisansSunucusu at the loopback port the server was
            // given.
            using var e = new EklentiOrtami($"\"lisansSunucusu\":\"http://{IPAddress.Loopback}:{port}/\"");
            var r = await e.Cagir("renretec_lisans_etkinlestir", new JsonObject { ["anahtar"] = "ABCD-1234" });
            Assert.Equal((false, "reddedildi"), ((bool)r["basarili"]!, (string)r["kod"]!));
        }
        finally { sunucu.Kill(); }
    }
}
