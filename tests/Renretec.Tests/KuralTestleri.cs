using System.Text.Json.Nodes;
using Renretec.Core.Bulgu;
using Renretec.Core.Ruhsat;
using Renretec.Core.Soru;
using Renretec.Core.Sunucu;
using Renretec.Core.Yonetmelik;
using Xunit;

namespace Renretec.Tests;

public class KuralTestleri
{
    private static string[] Idler(JsonNode y) => y["kurallar"]!.AsArray().Select(k => (string)k!["id"]!).ToArray();

    [Fact]
    public async Task KuralSor_KimlikOnekVeMetinleBulur_IkisiYaDaHicbiriReddedilir()
    {
        var a = new KuralSorAraci();
        Assert.Equal(["IMAR-39-03-01"], Idler((await a.CalistirAsync(new JsonObject { ["kural"] = "IMAR-39-03-01" }, default))!));
        Assert.Equal(["IMAR-39-03-01", "IMAR-39-03-02"], Idler((await a.CalistirAsync(new JsonObject { ["kural"] = "IMAR-39-03" }, default))!));
        Assert.Contains("IMAR-38-01-01", Idler((await a.CalistirAsync(new JsonObject { ["ara"] = "korkuluk 1.10" }, default))!));
        foreach (var p in new[] { new JsonObject(), new JsonObject { ["kural"] = "IMAR-39", ["ara"] = "kapi" } })
            Assert.Equal(-32602, (await Assert.ThrowsAsync<AracHatasi>(() => a.CalistirAsync(p, default))).Kod);
    }

    [Fact]
    public async Task YonetmelikSec_KumeyiSaklar_DurumBildirir_BilinmeyenKumeReddedilir()
    {
        var klasor = Path.Combine(Path.GetTempPath(), "renretec-" + Guid.NewGuid().ToString("N"));
        try
        {
            var oturum = new YonetmelikOturumu(Path.Combine(klasor, "yonetmelik_secimi.json"));
            var sec = new YonetmelikSecAraci(oturum);
            var durum = new YonetmelikDurumAraci(oturum);
            await sec.CalistirAsync(new JsonObject { ["kume"] = "TR", ["profil"] = "TR-tasiyici" }, default);
            var d = await durum.CalistirAsync(new JsonObject(), default);
            Assert.Equal(("TR", "TR-tasiyici", false), ((string)d["kume"]!, (string)d["profil"]!, (bool)d["varsayilan"]!));
            Assert.Equal(KuralSozlugu.Kurallar.Count(k => ((string)k["id"]!).StartsWith("TBDY-")), (int)d["kurallar"]!["toplam"]!);
            await sec.CalistirAsync(new JsonObject { ["kume"] = "SERBEST" }, default);
            Assert.Equal("SERBEST", (string)(await durum.CalistirAsync(new JsonObject(), default))["kume"]!);
            foreach (var k in new[] { "XX", "UK" })
                Assert.Equal(-32602, (await Assert.ThrowsAsync<AracHatasi>(() => sec.CalistirAsync(new JsonObject { ["kume"] = k }, default))).Kod);
            Assert.Equal("SERBEST", (string)(await durum.CalistirAsync(new JsonObject(), default))["kume"]!);
        }
        finally { if (Directory.Exists(klasor)) Directory.Delete(klasor, true); }
    }

    [Fact]
    public async Task KuralTablosuOkunur_DenetimSinirinIkiYanindaUyarVeUymaz()
    {
        var t = BulguKuralTablosu.Oku(RuhsatVerisi.TabloMetni);
        var r = t.Al("IMAR-39-01-01")!;
        Assert.Equal((">=", 2100d, "mm", "39/1-a"), (r.Islem, r.Deger, r.Birim, r.Madde));
        Assert.Equal(RuhsatVerisi.Ruhsat.KuralSayisi, t.Kurallar.Count);
        Assert.Equal(t.Surum, RuhsatVerisi.TabloSurumu);

        // D18 through the permit tool: a 2050 mm door fails IMAR-39-01-01 (>= 2100 mm), a 2150 mm one passes.
        var arac = new RuhsatOnKontrolAraci(null, () => new EtkinSecim("TR", "TR-tum", new JsonObject(), null, true, null));
        var y = await arac.CalistirAsync(new JsonObject { ["hamlar"] = new JsonObject {
            ["D18"] = "KONTROL|D18|kapi\nOLCU|Kapi#1|aile=K;H=2050\nOLCU|Kapi#2|aile=K;H=2150\nSAYI|0" } }, default);
        var hata = y["sorunlu"]!["liste"]!.AsArray().Single(x => (string)x!["kural"]! == "IMAR-39-01-01")!;
        Assert.Equal(("uymuyor_HATA", 1L), ((string)hata["sutun"]!, (long)hata["elemanId"]!));
        Assert.Contains(y["uyan"]!.AsArray(), x => (string)x!["kural"]! == "IMAR-39-01-01" && (int)x["sayi"]! == 1);
    }
}
