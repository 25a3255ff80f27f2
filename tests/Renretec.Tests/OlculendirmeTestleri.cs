using System.Text.Json.Nodes;
using Renretec.Core.Kapi;
using Renretec.Core.Olculendirme;
using Renretec.Core.Sunucu;
using Xunit;

namespace Renretec.Tests;

public class OlculendirmeTestleri
{
    /// <summary>Revit okuyucusu (RevitOlculendirmeKaynagi) derlemede olmadığından: sabit bir plan dökümü veren
    /// ve ölçü eklemeyi kaydeden en küçük IOlculendirmeYazici.</summary>
    private sealed class SahteKaynak : IOlculendirmeYazici, IOlculendirmeDegistirici
    {
        public JsonArray Mevcut = new();
        public string AnlikDeger = "a1";
        public int Eklenen, KapiCagrisi;

        public OlcuGorunusu Gorunus(long gorunusId) => new(gorunusId, "Kat 1", "FloorPlan", false, 50);
        public OlcuDokumu Dok(long? gorunusId) => new(Gorunus(gorunusId ?? 7), Girdi(), (JsonArray)Mevcut.DeepClone(), []);
        public JsonArray MevcutOlculer(long gorunusId) => (JsonArray)Mevcut.DeepClone();
        public string Anlik() => AnlikDeger;
        public bool Paylasimli => false;

        public JsonObject KapidanGecir(string islemAdi, Action<IOlculendirmeDegistirici> govde, bool onizle)
        {
            KapiCagrisi++;
            govde(this);
            return new JsonObject { ["islem"] = islemAdi, ["onizle"] = onizle };
        }

        public OlcuEkleSonucu OlcuEkle(long gorunusId, OlcuCagrisi cagri) =>
            OlcuEkleSonucu.Eklendi(1000 + ++Eklenen, cagri.Segmentler, cagri.Hat);

        /// <summary>10×6 m kabuk (200 mm), ortada 100 mm iç duvar, güney duvarda kapı ve pencere,
        /// iç duvarda kapı, iki düşey aks ve batı odası; ölçek 1:50.</summary>
        private static JsonObject Girdi() => (JsonObject)JsonNode.Parse("""
        {
          "islem": "plan",
          "gorunus": { "tur": "plan", "olcek": 50 },
          "duvarlar": [
            { "id": "101", "a": [0, 0], "b": [10000, 0], "kalinlik": 200, "dis": true, "disYon": [0, -1] },
            { "id": "102", "a": [10000, 0], "b": [10000, 6000], "kalinlik": 200, "dis": true, "disYon": [1, 0] },
            { "id": "103", "a": [10000, 6000], "b": [0, 6000], "kalinlik": 200, "dis": true, "disYon": [0, 1] },
            { "id": "104", "a": [0, 6000], "b": [0, 0], "kalinlik": 200, "dis": true, "disYon": [-1, 0] },
            { "id": "105", "a": [5000, 0], "b": [5000, 6000], "kalinlik": 100, "dis": false }
          ],
          "akslar": [
            { "id": "301", "a": [0, -1000], "b": [0, 7000] },
            { "id": "302", "a": [10000, -1000], "b": [10000, 7000] }
          ],
          "acikliklar": [
            { "id": "201", "tur": "kapi", "duvar": "101", "merkez": [3000, 0], "genislik": 900 },
            { "id": "202", "tur": "pencere", "duvar": "101", "merkez": [7000, 0], "genislik": 1200 },
            { "id": "203", "tur": "kapi", "duvar": "105", "merkez": [5000, 3000], "genislik": 800 }
          ],
          "kolonlar": [],
          "odalar": [ { "id": "401", "sinir": [[100, 100], [4950, 100], [4950, 5900], [100, 5900]], "tur": "normal" } ]
        }
        """)!;
    }

    private static OlculendirmeCalistirici Okur(SahteKaynak k) => (is_, _) => Task.FromResult(is_(k));
    private static OlculendirmeYaziciCalistirici Yazar(SahteKaynak k) => (is_, _) => Task.FromResult(is_(k));

    private static async Task<JsonObject> Plan(SahteKaynak k) =>
        (JsonObject)(await new OlculendirmePlaniAraci(Okur(k)).CalistirAsync(new JsonObject { ["gorunusId"] = 7 }, default))!;

    private static List<string> Dizeler(JsonNode? n) => n!.AsArray().Select(x => x!.GetValue<string>()).ToList();

    [Fact]
    public async Task Plan_KuralinIstedigiZincirleriVerir_KarsiCepheTekrariniDusurur()
    {
        var y = await Plan(new SahteKaynak());
        var plan = y["plan"]!.AsObject();
        Assert.Equal("PLAN", plan["durum"]!.GetValue<string>());
        Assert.Equal("uygulama", plan["kural"]!["evre"]!.GetValue<string>());
        var z = plan["zincirler"]!.AsArray().ToDictionary(x => x!["id"]!.GetValue<string>(), x => x!.AsObject());
        // Güney (G) ve batı (B) cepheleri: toplam, aks ve açıklık zincirleri; iç hatlar ve iç duvar açıklığı.
        Assert.Equal(["G1", "G3", "G4", "B1", "IX1", "IY1", "IA-105"], z.Keys);
        Assert.Equal(["101:dis", "102:dis"], Dizeler(z["G1"]["refs"]));
        Assert.Equal(["301:aks", "302:aks"], Dizeler(z["G3"]["refs"]));
        Assert.Equal([-100.0, 2550, 3450, 6400, 7600, 10100], z["G4"]["koord"]!.AsArray().Select(x => x!.GetValue<double>()));
        Assert.Equal(["101:dis", "103:dis"], Dizeler(z["B1"]["refs"]));
        Assert.Equal(["101:ic", "203:kenar-", "203:kenar+", "103:ic"], Dizeler(z["IA-105"]["refs"]));
        // İç duvar zinciri odanın bulunduğu tarafa (x = 5000 - 300) konur.
        Assert.Equal(4700, z["IA-105"]["hat"]!.GetValue<double>());
        // Karşı cepheler (K, D) aynı zinciri tekrar etmez; aynı cephede tekrar eden halka düşer.
        Assert.Subset(new HashSet<string>(Dizeler(plan["dusen"])), new HashSet<string> { "K1:KARSI_CEPHE", "K3:KARSI_CEPHE", "D1:KARSI_CEPHE", "G2:TEKRAR" });
        Assert.Empty(plan["bulgular"]!.AsArray());
        Assert.Matches(OlcuYazim.OnayBicimi, y["onayKodu"]!.GetValue<string>());
        Assert.Equal(z.Keys, Dizeler(y["yazim"]!["yazilabilir"]));
    }

    [Fact]
    public async Task Denetim_EksikZincirleriBildirir()
    {
        var k = new SahteKaynak();
        k.Mevcut.Add(JsonNode.Parse("""{ "id": "501", "eksen": "X", "hat": -1300, "refs": ["104:?", "102:?"], "koord": [-100, 10100] }"""));
        var y = (await new OlcuDenetimiAraci(Okur(k)).CalistirAsync(new JsonObject { ["gorunusId"] = 7 }, default))!;
        var b = Dizeler(y["denetim"]!["bulgular"]);
        // Y ekseninde toplam ölçü yok (O09), akslar ve dış açıklıklar ölçülmemiş (O01, O07); X toplamı var.
        Assert.Equal(["O01:301", "O01:302", "O07:201", "O07:202", "O09:Y"], b);
    }

    [Fact]
    public async Task OlcuEkle_YanlisOnayKodunuVeKapiSiniriniAsaniReddeder_DogruPlaniOnizler()
    {
        var k = new SahteKaynak();
        var y = await Plan(k);
        JsonObject Istek(string onay) => new()
        {
            ["gorunusId"] = 7, ["plan"] = y["plan"]!.DeepClone(), ["onayKodu"] = onay
        };
        var onay = y["onayKodu"]!.GetValue<string>();
        var arac = new OlcuEkleAraci(Yazar(k));

        var h = await Assert.ThrowsAsync<AracHatasi>(() => arac.CalistirAsync(Istek("000000-000000"), default));
        Assert.Equal(-32602, h.Kod);
        k.AnlikDeger = "a2";
        h = await Assert.ThrowsAsync<AracHatasi>(() => arac.CalistirAsync(Istek(onay), default));
        Assert.Equal(-32007, h.Kod);
        k.AnlikDeger = "a1";

        var kapi = new KapiAyarlari { EnCokEleman = 6 };
        h = await Assert.ThrowsAsync<AracHatasi>(() => new OlcuEkleAraci(Yazar(k), kapi.EnCokEleman).CalistirAsync(Istek(onay), default));
        Assert.Equal(-32602, h.Kod);
        Assert.Equal(7, h.Veri!["gelen"]!.GetValue<int>());
        Assert.Equal(0, k.KapiCagrisi);

        var r = (await arac.CalistirAsync(Istek(onay), default))!;
        Assert.Equal(1, k.KapiCagrisi);
        Assert.Equal(7, r["onizlemedeDogrulanan"]!.AsArray().Count);
        Assert.False(r["modelDegisti"]!.GetValue<bool>());
    }
}
