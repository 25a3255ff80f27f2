using System.Text.Json.Nodes;
using Xunit;
using static Renretec.Tests.EklentiOrtami;

namespace Renretec.Tests;

/// <summary>J17-J20 on the example model, through the tools OnStartup registered (behind the licence gate).
/// Each writer job has its own class, so its fixture starts from the unchanged model.</summary>
[Collection("Eklenti")]
public class DuzeltmeOneriIsTestleri(EklentiOrtami e) : IClassFixture<EklentiOrtami>
{
    [Fact]
    public async Task J17_DuzeltmeOner_ModeldenPlanCikarir_TurYoksaReddeder()
    {
        async Task<JsonNode> Liste(string tur) => (await e.Cagir("renretec_duzeltme_oner", new() { ["tur"] = tur }))["plan"]!["liste"]!;
        // K-01 twice (110, 112): the smaller id keeps it.
        Assert.Equal("112:K-01-2", string.Join(" ", (await Liste("mark_tekrar")).AsArray().Select(x => $"{x!["id"]}:{x["yeniMark"]}")));
        var etiketsiz = Idler(await Liste("etiketsiz"));
        Assert.Contains(111L, etiketsiz);
        Assert.DoesNotContain(110L, etiketsiz); // tagged in the floor plan
        Assert.Equal("181:kapak_ya_da_bagla 182:kapak_ya_da_bagla 180:kapak_ya_da_bagla 191:incele",
            string.Join(" ", (await Liste("acik_uc")).AsArray().Select(x => $"{x!["id"]}:{x["islem"]}")));
        // Called with no tur, the call fails with the JSON-RPC invalid-params code.
        Assert.Equal(-32602, (await e.Hata("renretec_duzeltme_oner")).Kod);
    }
}

[Collection("Eklenti")]
public class MarkDuzeltIsTestleri(EklentiOrtami e) : IClassFixture<EklentiOrtami>
{
    [Fact]
    public async Task J18_MarkDuzelt_OnizlerVeYazar_TekrarUretenPlanReddedilir()
    {
        var oneri = await e.Cagir("renretec_duzeltme_oner", new() { ["tur"] = "mark_tekrar" });
        // As the client sends it back: parsed JSON.
        JsonObject P(bool onizle) => new() { ["plan"] = JsonNode.Parse(oneri["plan"]!["liste"]!.ToJsonString()), ["onizle"] = onizle };
        async Task<int> Tekrar() => (int)(await e.Cagir("renretec_mark_denetimi"))["markTekrar"]!["toplam"]!;

        var on = await e.Cagir("renretec_mark_duzelt", P(true));
        Assert.Equal("onizleme_geri_alindi", (string?)on["kapi"]!["sonuc"]);
        // The preview was rolled back, so the one duplicate is still there.
        Assert.Equal(1, await Tekrar());
        // 111 has K-02: refused before any transaction.
        Assert.Equal(-32004, (await e.Hata("renretec_mark_duzelt", J("""{"plan":[{"id":112,"yeniMark":"K-02"}]}"""))).Kod);

        var yaz = await e.Cagir("renretec_mark_duzelt", P(false), Anlik(on));
        Assert.Equal("kaydedildi", (string?)yaz["kapi"]!["sonuc"]);
        Assert.Equal(0, await Tekrar());
    }
}

[Collection("Eklenti")]
public class EtiketEkleIsTestleri(EklentiOrtami e) : IClassFixture<EklentiOrtami>
{
    [Fact]
    public async Task J19_EtiketEkle_PlanGorunusundeEtiketler_GorunussuzReddedilir()
    {
        var p = J("""{"plan":[{"id":111},{"id":121},{"id":110}],"gorunus":300}""");
        async Task<List<long>> Etiketsiz() => Idler((await e.Cagir("renretec_etiketsiz"))["liste"]);
        // Without gorunus the request is refused with invalid params.
        Assert.Equal(-32602, (await e.Hata("renretec_etiket_ekle", J("""{"plan":[{"id":111}]}"""))).Kod);

        var on = await e.Cagir("renretec_etiket_ekle", p);
        // 110 is already tagged in the floor plan, so it is skipped rather than tagged twice.
        Assert.Equal("[111,121] [110]", on["eklenecek"]!.ToJsonString() + " " + on["atlanan"]!["zatenEtiketli"]!.ToJsonString());
        // The preview changes nothing, so 121 is still untagged.
        Assert.Contains(121L, await Etiketsiz());

        // The same request with onizle false is the write.
        p["onizle"] = false;
        var yaz = await e.Cagir("renretec_etiket_ekle", p, Anlik(on));
        Assert.Equal("kaydedildi", (string?)yaz["kapi"]!["sonuc"]);
        Assert.Empty((await Etiketsiz()).Intersect([111L, 121L]));
    }
}

[Collection("Eklenti")]
public class DuzeltmePlaniIsTestleri(EklentiOrtami e) : IClassFixture<EklentiOrtami>
{
    [Fact]
    public async Task J20_PlanUygulaGeriAl_PencereEsigi_YanlisOnayKoduVeBilinmeyenKayitReddedilir()
    {
        // The permit pre-check's finding: window 121 sill 600 mm < 900 mm.
        var b = J("""{"bulgular":[{"bulguId":"B1","kod":"D22","uid":121,"kuralId":"IMAR-38-01-02","olcu":{"esik":600}}]}""");
        // Each request gets its own copy of b, so nothing done to a sent object reaches b or the
        // later Uygula requests.
        var plan = await e.Cagir("renretec_duzeltme_plani", (JsonObject)b.DeepClone());
        var fark = plan["onizleme"]!["planlar"]![0]!["fark"]![0]!;
        Assert.Equal("p:Sill Height 600 -> 900", $"{fark["alan"]} {fark["eski"]} -> {fark["yeni"]}");
        JsonObject Uygula(string kod)
        {
            var u = (JsonObject)b.DeepClone();
            // The apply request repeats the findings and carries back the plan's planAnligi and
            // planOzeti.
            foreach (var a in new[] { "planAnligi", "planOzeti" }) u[a] = plan[a]!.DeepClone();
            u["onayKodu"] = kod; u["kapsam"] = J("""{"sira":[1]}"""); u["onizle"] = false;
            return u;
        }
        async Task<List<long>> Alcak() => Idler((await e.Cagir("renretec_pencere_esigi"))["liste"], "pencereId");

        // A wrong approval code is refused with DZ-ONAY-KOD.
        var h = await e.Hata("renretec_duzeltme_uygula", Uygula("0000-0000"), Anlik(plan));
        Assert.Equal("DZ-ONAY-KOD", (string?)h.Veri!["hata"]);
        // Window 121 is still below the threshold after the refused write.
        Assert.Equal([121L], await Alcak());
        // Same belge: the refused write left the document as it was.
        var uy = await e.Cagir("renretec_duzeltme_uygula", Uygula((string)plan["onayKodu"]!), Anlik(plan));
        Assert.Equal("kaydedildi", (string?)uy["kapi"]!["sonuc"]);
        Assert.Empty(await Alcak());

        // An unknown record id is refused with DZ-KAYIT-YOK.
        h = await e.Hata("renretec_duzeltme_geri_al", new() { ["kayitId"] = "K-9" });
        Assert.Equal("DZ-KAYIT-YOK", (string?)h.Veri!["hata"]);
        // Without onizle false this is the preview; it hands out the geriAlmaKodu that the real
        // undo must send.
        var on = await e.Cagir("renretec_duzeltme_geri_al", new() { ["kayitId"] = uy["kayitId"]!.DeepClone() });
        await e.Cagir("renretec_duzeltme_geri_al", new()
        {
            ["kayitId"] = uy["kayitId"]!.DeepClone(), ["geriAlmaKodu"] = on["geriAlmaKodu"]!.DeepClone(), ["onizle"] = false,
        }, Anlik(on));
        // After the undo, window 121 is back at 600 mm and counts as low again.
        Assert.Equal([121L], await Alcak());
    }
}
