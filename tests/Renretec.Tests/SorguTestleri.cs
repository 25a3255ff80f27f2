using System.Text.Json.Nodes;
using Renretec.Core.Kapi;
using Renretec.Core.Sorgu;
using Renretec.Core.Sorgu.BuyukModel;
using Renretec.Core.Soru;
using Renretec.Core.Sunucu;
using Xunit;

namespace Renretec.Tests;

public class SorguTestleri
{
    /// <summary>Revit okuyucusu (003 RevitModelOkuyucu) derlemede olmadığından: yalnız bu testlerin
    /// eriştiği üyeler veri verir, öbürleri NotSupportedException atar.</summary>
    private sealed class SahteModel : IModelOkuyucu
    {
        public List<ElemanBilgisi> Eleman = [];
        public List<AciklikBilgisi> Pencere = [];
        public List<KutuElemani> Kutulu = [];

        public string Baslik => "sahte";
        public IReadOnlyList<KatBilgisi> Katlar() => Katlar_;
        public IReadOnlyList<ElemanBilgisi> Elemanlar(IReadOnlyCollection<string> k) =>
            Eleman.Where(e => k == null || k.Contains(e.Kategori)).ToList();
        public IReadOnlyList<AciklikBilgisi> Acikliklar(string kategori, long? katId, out int atlanan)
        {
            atlanan = 0;
            return kategori == "OST_Windows" ? Pencere : [];
        }
        // Kutuyla kesişen (üç eksende de örtüşen) elemanlar.
        public IReadOnlyList<KutuElemani> KutuyaGirenler(IReadOnlyCollection<string> k, Nokta min, Nokta max) =>
            Kutulu.Where(e => k.Contains(e.Kategori) && e.Min.X <= max.X && e.Max.X >= min.X
                && e.Min.Y <= max.Y && e.Max.Y >= min.Y && e.Min.Z <= max.Z && e.Max.Z >= min.Z).ToList();
        public IReadOnlyDictionary<long, IReadOnlyDictionary<string, string>> TipParametreleri(
            IReadOnlyCollection<long> kimlikler, IReadOnlyCollection<string> adlar) =>
            new Dictionary<long, IReadOnlyDictionary<string, string>>();

        public IReadOnlyList<UyariBilgisi> Uyarilar() => throw new NotSupportedException();
        public IReadOnlyList<DuvarKesisimi> DuvarKesisimleri(IReadOnlyCollection<string> k, long? katId, out DuvarTaramaSayaci s) => throw new NotSupportedException();
        public IReadOnlyDictionary<long, double> AltKenarlar(IReadOnlyCollection<long> k) => throw new NotSupportedException();
        public IReadOnlyList<ElemanBilgisi> ElemanlarKimlikle(IReadOnlyCollection<long> k) => throw new NotSupportedException();
        public IReadOnlyList<DosemeKesisimi> ArmaturDosemeKesisimleri(long? katId) => throw new NotSupportedException();
        public double? ProjeBilgisiSayi(string ad) => throw new NotSupportedException();
        public IReadOnlyList<MerdivenBilgisi> Merdivenler(long? katId) => throw new NotSupportedException();
        public IReadOnlyList<ElemanOlcusu> Olculer(IReadOnlyCollection<string> k, long? katId, string olcu) => throw new NotSupportedException();
        public IReadOnlyList<KolonBilgisi> Kolonlar(long? katId, IReadOnlyList<string> c, IReadOnlyList<(string, string)> b) => throw new NotSupportedException();
        public IReadOnlyList<KorkulukBilgisi> Korkuluklar(long? katId) => throw new NotSupportedException();
    }

    private static readonly KatBilgisi[] Katlar_ = [new(1, "Zemin Kat", 0), new(2, "1. Kat", 3000)];

    private static OkuyucuCalistirici Okur(SahteModel m) => (is_, iptal) => Task.FromResult(is_(m));

    /// <summary>Parametreler JSON metninden okunur (telden gelen sayılar gibi).</summary>
    private static async Task<JsonObject> Calistir(IArac a, string json) =>
        (JsonObject)(await a.CalistirAsync(JsonNode.Parse(json)!.AsObject(), default))!;

    /// <summary>n etiketsiz kapı, kimlikleri 1..n; aile adı uzunluğu yanıt boyunu belirler.</summary>
    private static SahteModel Kapilar(int n, int aileUzunlugu = 1) => new()
    {
        Eleman = Enumerable.Range(1, n).Select(i =>
            new ElemanBilgisi(i, "OST_Doors", new string('K', aileUzunlugu), "T", 1, "M" + i, false)).ToList(),
    };

    private static List<long> Idler(JsonNode? liste, string alan = "id") =>
        liste!.AsArray().Select(x => x![alan]!.GetValue<long>()).ToList();

    [Fact]
    public async Task Sayfalama_AzamiAtlaSonrakiAtla_SonuGecenVeListesizAtlaReddedilir()
    {
        var etiketsiz = new EtiketsizAraci(Okur(Kapilar(250)));

        var ilk = await Calistir(etiketsiz, """{"azami": 100}""");
        Assert.Equal(250, ilk["toplam"]!.GetValue<int>());
        Assert.Equal(100, ilk["listelenen"]!.GetValue<int>());
        Assert.True(ilk["kesildi"]!.GetValue<bool>());
        Assert.Equal(100, ilk["sonrakiAtla"]!.GetValue<int>());
        Assert.Equal(1, Idler(ilk["liste"])[0]);

        // Son sayfa: 200'den 50 öğe, sonrakiAtla null (döngü biter).
        var son = await Calistir(etiketsiz, """{"azami": 100, "atla": 200}""");
        Assert.Equal(50, son["listelenen"]!.GetValue<int>());
        Assert.Equal(201, Idler(son["liste"])[0]);
        Assert.False(son["kesildi"]!.GetValue<bool>());
        Assert.Null(son["sonrakiAtla"]);

        // Varsayılan azami 100; atla son öğeyi (249) gösterebilir, 250 gösteremez.
        var sonOge = await Calistir(etiketsiz, """{"atla": 249}""");
        Assert.Equal([250L], Idler(sonOge["liste"]));
        var gecti = await Assert.ThrowsAsync<AracHatasi>(() => Calistir(etiketsiz, """{"atla": 250}"""));
        Assert.Equal(-32602, gecti.Kod);
        foreach (var kotu in new[] { """{"azami": 0}""", """{"azami": 501}""", """{"azami": 20.5}""", """{"atla": -1}""" })
            Assert.Equal(-32602, (await Assert.ThrowsAsync<AracHatasi>(() => Calistir(etiketsiz, kotu))).Kod);

        // eleman_say liste döndürmez: atla 0 geçer, sıfırdan büyük atla reddedilir.
        var say = new ElemanSayAraci(Okur(Kapilar(5)));
        Assert.Equal(5, (await Calistir(say, """{"atla": 0}"""))["toplam"]!.GetValue<int>());
        var listesiz = await Assert.ThrowsAsync<AracHatasi>(() => Calistir(say, """{"atla": 1}"""));
        Assert.Equal(-32602, listesiz.Kod);
        Assert.Contains("liste yok", listesiz.Message);
    }

    [Fact]
    public async Task YanitButcesi_AsanListeyiSigdirir_SayilarVeSonrakiAtlaTutarli()
    {
        // 300 kapı, 200 harflik aile adı: varsayılan 100 öğe 15000 baytlık bütçeyi (azami yok) aşar.
        var etiketsiz = new EtiketsizAraci(Okur(Kapilar(300, 200)));
        var y = await Calistir(etiketsiz, "{}");
        int n = y["yanitButcesi"]!["azami"]!.GetValue<int>();
        Assert.InRange(n, 1, 99);
        Assert.Equal(n, y["listelenen"]!.GetValue<int>());
        Assert.Equal(n, y["liste"]!.AsArray().Count);
        Assert.Equal(300, y["toplam"]!.GetValue<int>());
        Assert.True(y["kesildi"]!.GetValue<bool>());
        Assert.Equal(n, y["sonrakiAtla"]!.GetValue<int>());
        Assert.False(y["yanitButcesi"]!["butceAsildi"]!.GetValue<bool>());
        Assert.True(YanitButcesi.Olc(y) <= 15000);

        // azami verilince bütçe 62500: aynı 100 öğe kısaltılmaz.
        var genis = await Calistir(etiketsiz, """{"azami": 100}""");
        Assert.Equal(100, genis["listelenen"]!.GetValue<int>());
        Assert.Null(genis["yanitButcesi"]);
    }

    [Fact]
    public void SoruYonlendirici_FarkliSorulariDogruAracaGonderir()
    {
        var say = SoruYonlendirici.Yonlendir("Zemin katta kaç kapı var?", Katlar_);
        Assert.Equal("renretec_eleman_say", say.Arac);
        Assert.Equal("Kapı", say.Parametreler["kategori"]!.GetValue<string>());
        Assert.Equal("Zemin Kat", say.Parametreler["kat"]!.GetValue<string>());

        var etiket = SoruYonlendirici.Yonlendir("etiketi olmayan pencereler", Katlar_);
        Assert.Equal("renretec_etiketsiz", etiket.Arac);
        Assert.Equal("Pencere", etiket.Parametreler["kategori"]!.GetValue<string>());

        Assert.Equal("renretec_gaz_cihazi", SoruYonlendirici.Yonlendir("Kombiler hermetik mi?", Katlar_).Arac);

        // Eşlenemeyen soru tahmin edilmez: araç yok, sorulacak metin var.
        var bos = SoruYonlendirici.Yonlendir("bugün hava nasıl", Katlar_);
        Assert.Null(bos.Arac);
        Assert.NotNull(bos.SoruMetni);
    }

    [Fact]
    public async Task PencereEsigi_900AltiKorkuluksuzIhlal_900Uygun_KorkulukluAyriListe()
    {
        static AciklikBilgisi P(long id, double x, double esik) =>
            new(id, "P" + id, new Nokta(x, 0, 0), new Nokta(1, 0, 0), 200, 1000, 1, 0, esik, 2100, null, null);
        var m = new SahteModel
        {
            Pencere = [P(11, 0, 899), P(12, 5000, 900), P(13, 10000, 500)],
            // Pencere 13'ün önünde, duvar yüzünden 250-300 mm ötede 1100 mm'lik korkuluk.
            Kutulu = [new(90, "OST_Railings", "Korkuluk", "K1", new Nokta(9400, -400, 0), new Nokta(10600, -350, 1100), true, false)],
        };
        var y = await Calistir(new PencereEsikAraci(Okur(m)), "{}");
        Assert.Equal([11L], Idler(y["liste"], "pencereId"));
        Assert.Equal(2, y["esigiAlcak"]!.GetValue<int>());
        Assert.Equal([13L], Idler(y["korkulukVar"]!["liste"], "pencereId"));
        Assert.Equal(3, y["pencereSayisi"]!.GetValue<int>());
    }

    [Fact]
    public async Task GazCihazi_KatAdedi10Ustu_InsaatAlani250VeUstu_KurallariUygular()
    {
        var m = new SahteModel
        {
            Eleman =
            [
                new(21, "OST_MechanicalEquipment", "Kombi", "Atmosferik 24 kW", 1, "K1", true),
                new(22, "OST_MechanicalEquipment", "Kombi", "Hermetik Yogusmali 24 kW", 1, "K2", true),
                new(23, "OST_MechanicalEquipment", "Pompa", "P", 1, "P1", true),
            ],
        };
        var gaz = new GazCihaziAraci(Okur(m));

        var alti = await Calistir(gaz, """{"katAdedi": 10, "insaatAlaniM2": 249.9}""");
        Assert.Equal(2, alti["cihazSayisi"]!.GetValue<int>());
        foreach (var k in alti["kurallar"]!.AsArray())
        {
            Assert.False(k!["uygulanir"]!.GetValue<bool>());
            Assert.Equal(0, k["ihlal"]!["toplam"]!.GetValue<int>());
        }

        var ustu = await Calistir(gaz, """{"katAdedi": 11, "insaatAlaniM2": 250}""");
        var kurallar = ustu["kurallar"]!.AsArray();
        Assert.Equal(["IMAR-33-07-02", "BEP-13-04-01"], kurallar.Select(k => k!["id"]!.GetValue<string>()));
        foreach (var k in kurallar)
        {
            Assert.True(k!["uygulanir"]!.GetValue<bool>());
            Assert.Equal([21L], Idler(k["ihlal"]!["liste"]));
            Assert.Equal(1, k["uygun"]!.GetValue<int>());
        }
        Assert.Equal(-32602, (await Assert.ThrowsAsync<AracHatasi>(() => Calistir(gaz, """{"katAdedi": 10.5, "insaatAlaniM2": 300}"""))).Kod);
    }
}
