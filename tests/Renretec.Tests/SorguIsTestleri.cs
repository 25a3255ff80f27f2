using System.Text.Json.Nodes;
using Renretec.Core.Sorgu.BuyukModel;
using Xunit;
using static Renretec.Tests.EklentiOrtami;

namespace Renretec.Tests;

/// <summary>J4-J13: query tools from the start on the example model (stubs/RevitHost/ornek_model.json),
/// behind the licence gate; each asserts the findings the model was written to have.</summary>
[Collection("Eklenti")]
public class SorguIsTestleri(EklentiOrtami e) : IClassFixture<EklentiOrtami>
{
    private Task<JsonObject> C(string arac, string json = "{}") => e.Cagir("renretec_" + arac, J(json));

    private async Task<int> Red(string arac, string json) => (await e.Hata("renretec_" + arac, J(json))).Kod;

    /// <summary>
    /// Parses the node's JSON text as an invariant-culture double and then casts, so integer and
    /// fractional nodes both work and a fraction is cut toward zero, e.g. 2.9 becomes 2.
    /// </summary>
    private static int I(JsonNode? n) => (int)double.Parse(n!.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public async Task J4_ModelOzeti_KatListesi()
    {
        var oz = await C("model_ozeti");
        Assert.Equal(40, I(oz["elemanSayisi"]));
        var kapi = oz["kategoriler"]!.AsArray().Single(k => (string)k!["anahtar"]! == "OST_Doors")!;
        Assert.Equal((3, 2), (I(kapi["sayi"]), I(kapi["etiketsiz"]))); // 110 has a tag
        Assert.Equal(2, I(oz["uyarilar"]!["toplam"]));
        Assert.NotNull(oz["_belge"]?["anlik"]);

        var kl = await C("kat_listesi");
        // 26 and 14 add up to the 40 elements of the summary.
        Assert.Equal(["Zemin Kat:0:26", "1. Kat:3000:14"],
            kl["katlar"]!.AsArray().Select(k => $"{k!["ad"]}:{k["kotMm"]}:{k["elemanSayisi"]}"));
    }

    [Fact]
    public async Task J5_ElemanSay_Topla()
    {
        var say = await C("eleman_say", """{"kategori": "Kapı", "kat": "Zemin Kat"}""");
        Assert.Equal(2, I(say["toplam"]));
        Assert.Equal(1, I((await C("eleman_say", """{"kategori": "kiris"}"""))["toplam"]));
        // eleman_say builds no list: atla 0 passes, a positive atla is refused.
        Assert.Equal(40, I((await C("eleman_say", """{"atla": 0}"""))["toplam"]));
        Assert.Contains("liste yok", (await e.Hata("renretec_eleman_say", J("""{"atla": 1}"""))).Message);
        // An unknown category and an unknown level are refused with -32602 rather than counted as
        // zero.
        Assert.Equal(-32602, await Red("eleman_say", """{"kategori": "Uzay gemisi"}"""));
        Assert.Equal(-32602, await Red("eleman_say", """{"kat": "Bodrum"}"""));

        var g = (await C("topla", """{"kategori": "Kapı", "olcu": "genislik"}"""))["genel"]!;
        // Three door widths total 2600, with 800 the smallest and 900 the largest, so the third
        // door is also 900: 800 + 900 + 900.
        Assert.Equal((2600, 800, 900, 3), (I(g["toplam"]), I(g["enKucuk"]), I(g["enBuyuk"]), I(g["okunan"])));
        var kat = await C("topla", """{"grupla": "kat"}""");
        // The kat grouping repeats the 26 and 14 of kat_listesi.
        Assert.Equal([26, 14], kat["liste"]!.AsArray().Select(x => I(x!["sayi"])));
        // A measure without a category is refused.
        Assert.Equal(-32602, await Red("topla", """{"olcu": "genislik"}"""));
    }

    [Fact]
    public async Task J6_OlcuSorgu()
    {
        var dar = await C("olcu_sorgu", """{"soru": "90 cm'den dar kapılar"}""");
        Assert.Equal([111L], Idler(dar["eslesen"]!["liste"]));
        // The other two of the three doors are reported only as a non-matching count.
        Assert.Equal(2, I(dar["eslesmeyen"]));
        Assert.Equal(145, I((await C("olcu_sorgu", """{"soru": "toplam oda alanı"}"""))["toplam"]));
        // A question of only whitespace is refused.
        Assert.Equal(-32602, await Red("olcu_sorgu", """{"soru": " "}"""));
    }

    [Fact]
    public async Task J7_Soru_YonlendiripCalistirir()
    {
        var say = await C("soru", """{"soru": "Zemin katta kaç kapı var?"}""");
        Assert.Equal("renretec_eleman_say", (string)say["yonlendirme"]!["arac"]!);
        Assert.Equal(2, I(say["sonuc"]!["toplam"]));

        var etiket = await C("soru", """{"soru": "etiketi olmayan pencereler"}""");
        Assert.Equal("renretec_etiketsiz", (string)etiket["yonlendirme"]!["arac"]!);
        Assert.Equal([121L, 122L], Idler(etiket["sonuc"]!["liste"]));

        // yalnizYonlendir returns the routing without running the tool, so no sonuc is present.
        var gaz = await C("soru", """{"soru": "Kombiler hermetik mi?", "yalnizYonlendir": true}""");
        Assert.Equal("renretec_gaz_cihazi", (string)gaz["yonlendirme"]!["arac"]!);
        Assert.Null(gaz["sonuc"]);

        // An unmatched question is not guessed: no tool, a question back.
        var bos = await C("soru", """{"soru": "bugün hava nasıl"}""");
        Assert.False(bos["anlasildi"]!.GetValue<bool>());
        Assert.NotNull(bos["sorulacak"]);
        Assert.Equal(-32602, await Red("soru", "{}"));
    }

    [Fact]
    public async Task J8_ModelHijyeni_VeSayfalama()
    {
        // Paging through a real list: 19 untagged elements.
        var ilk = await C("etiketsiz", """{"azami": 5}""");
        // With 19 items and azami 5, the first page lists 5, is marked as cut and points the next
        // call at atla 5.
        Assert.Equal((19, 5, true, 5), (I(ilk["toplam"]), I(ilk["listelenen"]), ilk["kesildi"]!.GetValue<bool>(), I(ilk["sonrakiAtla"])));
        Assert.Contains(111L, Idler(ilk["liste"]));
        var son = await C("etiketsiz", """{"azami": 5, "atla": 15}""");
        // atla 15 leaves the last 4 of 19, and with nothing after them sonrakiAtla is absent.
        Assert.Equal(4, I(son["listelenen"]));
        Assert.Null(son["sonrakiAtla"]);
        Assert.Single(Idler((await C("etiketsiz", """{"atla": 18}"""))["liste"]));
        // Refused: atla 19, which is past the last of 19 items, azami 0 and 501, a fractional
        // azami and a negative atla.
        foreach (var kotu in new[] { """{"atla": 19}""", """{"azami": 0}""", """{"azami": 501}""", """{"azami": 2.5}""", """{"atla": -1}""" })
            Assert.Equal(-32602, await Red("etiketsiz", kotu));

        var mark = await C("mark_denetimi");
        // 110 and 112 share a Mark; the same pair is the DuplicateValue warning group checked
        // below.
        Assert.Equal("[110,112]", mark["markTekrar"]!["liste"]![0]!["idler"]!.ToJsonString());
        Assert.Contains(122L, Idler(mark["markBos"]!["liste"]));
        var sistemsiz = await C("sistemsiz");
        Assert.Equal([181L, 191L], Idler(sistemsiz["liste"]));
        var acik = await C("acik_uc");
        // Sorted before comparing, so the tool's listing order does not matter.
        Assert.Equal([180L, 181L, 182L, 191L], Idler(acik["liste"]).Order());
        // Four elements carry 6 open ends between them.
        Assert.Equal(6, I(acik["bostaUcToplam"]));
        var uy = await C("uyari_ozeti");
        Assert.Equal(2, I(uy["uyariSayisi"]));
        Assert.Equal("[110,112]", uy["gruplar"]!.AsArray().Single(g => (string?)g!["tur"] == "GeneralFailures.DuplicateValue")!["idler"]!.ToJsonString());
    }

    [Fact]
    public async Task J9_CakismaVeOnBolge()
    {
        // Single fails the test unless each clash list has exactly one entry.
        var duvar = (await C("duvara_giren"))["liste"]!.AsArray().Single()!;
        Assert.Equal((192, "[104]"), (I(duvar["id"]), duvar["duvarlar"]!.ToJsonString()));
        var doseme = (await C("doseme_armatur"))["liste"]!.AsArray().Single()!;
        Assert.Equal((191, 171), (I(doseme["id"]), I(doseme["dosemeId"])));
        var kapi = (await C("kapi_onu"))["liste"]!.AsArray().Single()!;
        Assert.Equal((182, 110), (I(kapi["elemanId"]), I(kapi["kapiId"])));
        var pencere = (await C("pencere_onu"))["liste"]!.AsArray().Single()!;
        Assert.Equal((198, 120), (I(pencere["elemanId"]), I(pencere["pencereId"])));
        // An accepted element (istisna) is counted, not listed.
        var kabul = await C("kapi_onu", """{"istisna": [182]}""");
        Assert.Equal((0, 1), (I(kabul["toplam"]), I(kabul["kabul"])));
        // An exception list holding id 0 is refused.
        Assert.Equal(-32602, await Red("kapi_onu", """{"istisna": [0]}"""));
    }

    [Fact]
    public async Task J10_YonetmelikOlculeri()
    {
        var kapi = await C("kapi_olcu");
        Assert.Equal([111L], Idler(kapi["liste"], "kapiId"));
        // Sill 600 (121) is below 900; 900 (120, 122) is not.
        var esik = await C("pencere_esigi");
        Assert.Equal([121L], Idler(esik["liste"], "pencereId"));
        Assert.Equal((3, 1), (I(esik["pencereSayisi"]), I(esik["esigiAlcak"])));
        // Riser 190 > 180 and tread 260 < 270 for 140; 142 (riser 170) passes only with a lift.
        var m = await C("merdiven_olcu");
        Assert.Equal([140L], Idler(m["liste"], "merdivenId"));
        // Both rule ids are expected for 140, in this order.
        Assert.Equal(["IMAR-31-02-02", "IMAR-31-03-03"], m["liste"]![0]!["ihlaller"]!.AsArray().Select(x => (string)x!["kural"]!));
        Assert.Equal([142L], Idler(m["asansoreBagli"]!["liste"], "merdivenId"));
        var k = await C("korkuluk_yuksekligi");
        Assert.Equal([151L], Idler(k["liste"], "korkulukId"));
        Assert.Equal(1, I(k["uygun"]));
        // Limiting the check to id 150 gives an empty list, which leaves 151 as the only failing
        // railing.
        Assert.Empty((await C("korkuluk_yuksekligi", """{"kimlikler": [150]}"""))["liste"]!.AsArray());
    }

    [Fact]
    public async Task J11_KolonKesit()
    {
        // 161 (250x500) is under 300 mm: without ductility only listed, with high ductility a violation.
        var bilinmez = await C("kolon_kesit");
        Assert.Empty(bilinmez["liste"]!.AsArray());
        Assert.Equal([161L], Idler(bilinmez["sunekligeBagli"]!["liste"], "kolonId"));
        var yuksek = await C("kolon_kesit", """{"sunekligiYuksek": true}""");
        Assert.Equal([161L], Idler(yuksek["liste"], "kolonId"));
    }

    [Fact]
    public async Task J12_SayacKotu_GazCihazi_SinirinIkiYani()
    {
        var sayac = await C("sayac_kotu");
        Assert.Equal([197L], Idler(sayac["ihlal"]!["liste"]));
        Assert.Equal(1, I(sayac["uygun"]));

        // Project Information: 12 storeys, 1850 m2. 194 is open-flue and conventional, 195 an atmospheric water heater.
        var proje = await C("gaz_cihazi");
        // With no katAdedi in the call, the storey count is read from Project Information.
        Assert.Equal("proje bilgisi", (string)proje["katAdediKaynak"]!);
        var kurallar = proje["kurallar"]!.AsArray();
        Assert.Equal(["IMAR-33-07-02", "BEP-13-04-01"], kurallar.Select(k => (string)k!["id"]!));
        // 194 and 195 break the first rule; only 194 breaks the second.
        Assert.Equal([194L, 195L], Idler(kurallar[0]!["ihlal"]!["liste"]));
        Assert.Equal([194L], Idler(kurallar[1]!["ihlal"]!["liste"]));

        // Both values cross their boundary together between these two calls, so the pair shows
        // both rules off at 10 storeys and 249.9 m2 and on at 11 and 250, without telling which
        // value switches which rule.
        var alti = await C("gaz_cihazi", """{"katAdedi": 10, "insaatAlaniM2": 249.9}""");
        Assert.All(alti["kurallar"]!.AsArray(), k => Assert.Equal((false, 0), (k!["uygulanir"]!.GetValue<bool>(), I(k["ihlal"]!["toplam"]))));
        var ustu = await C("gaz_cihazi", """{"katAdedi": 11, "insaatAlaniM2": 250}""");
        Assert.All(ustu["kurallar"]!.AsArray(), k => Assert.True(k!["uygulanir"]!.GetValue<bool>()));
        // A fractional storey count is refused.
        Assert.Equal(-32602, await Red("gaz_cihazi", """{"katAdedi": 10.5}"""));
    }

    [Fact]
    public async Task J13_ModelDenetim_ToplamlarTam_ButceyeSigdirir()
    {
        var tum = await C("model_denetim");
        Assert.Equal((16, 0), (I(tum["kuralSayisi"]), I(tum["hataliKural"])));
        // Maps each rule's tool to the toplam values of its lists, joined by commas in the order
        // the lists appear.
        var toplam = tum["kurallar"]!.AsArray().ToDictionary(r => (string)r!["arac"]!,
            r => string.Join(",", r!["listeler"]!.AsObject().Select(l => I(l.Value!["toplam"]))));
        // 19 matches the untagged total paged in J8.
        Assert.Equal("19", toplam["renretec_etiketsiz"]);
        Assert.Equal("7,1", toplam["renretec_mark_denetimi"]);
        Assert.Equal("2,0,1,0", toplam["renretec_gaz_cihazi"]);
        // Each of these tools reported a single finding in J9 or J10, so its first total starts
        // with 1.
        foreach (var ad in new[] { "duvara_giren", "kapi_onu", "pencere_onu", "doseme_armatur", "kapi_olcu", "merdiven_olcu", "korkuluk_yuksekligi" })
            Assert.StartsWith("1", toplam["renretec_" + ad]);

        // Without azami the budget is 15000 bytes: lists are cut to the largest n that fits, counts stay whole.
        var kurallar = """["renretec_etiketsiz","renretec_mark_denetimi","renretec_acik_uc","renretec_kapi_olcu","renretec_gaz_cihazi","renretec_sayac_kotu","renretec_korkuluk_yuksekligi","renretec_pencere_esigi","renretec_uyari_ozeti","renretec_kolon_kesit","renretec_sistemsiz","renretec_pencere_onu","renretec_duvara_giren"]""";
        var kes = await C("model_denetim", "{\"kurallar\": " + kurallar + "}");
        var b = kes["yanitButcesi"]!;
        int n = I(b["azami"]);
        // n is the azami chosen to fit the budget and is expected between 2 and 18 of the 19
        // untagged items.
        Assert.InRange(n, 2, 18);
        Assert.False(b["butceAsildi"]!.GetValue<bool>());
        // _belge is removed before measuring, so the 15000 limit applies to the rest of the
        // response.
        Assert.True(kes.Remove("_belge") && YanitButcesi.Olc(kes) <= 15000);
        var et = kes["kurallar"]![0]!["sonuc"]!;
        // The first rule, etiketsiz, keeps its full total of 19 while listing n items and pointing
        // sonrakiAtla at n.
        Assert.Equal((19, n, n, n), (I(et["toplam"]), I(et["listelenen"]), et["liste"]!.AsArray().Count, I(et["sonrakiAtla"])));
        // The top-level sonrakiAtla carries the same n.
        Assert.Equal(n, I(kes["sonrakiAtla"]));
        // With azami the budget is 62500: nothing is cut.
        var tam = await C("model_denetim", "{\"azami\": 20, \"kurallar\": " + kurallar + "}");
        // No yanitButcesi block appears when nothing was cut, and all 19 are listed.
        Assert.Null(tam["yanitButcesi"]);
        Assert.Equal(19, I(tam["kurallar"]![0]!["sonuc"]!["listelenen"]));
        // An unknown rule name is refused.
        Assert.Equal(-32602, await Red("model_denetim", """{"kurallar": ["renretec_yok"]}"""));
    }
}
