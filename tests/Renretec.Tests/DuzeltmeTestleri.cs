using System.Text.Json.Nodes;
using Renretec.Core.Duzeltme.Plan;
using Xunit;

namespace Renretec.Tests;

public class DuzeltmeTestleri
{
    /// <summary>
    /// Kos casts the plan's reply to JsonObject, so a reply that is not an object fails the cast
    /// before any assertion runs.
    /// </summary>
    private static JsonObject Kos(JsonObject g) => (JsonObject)new DuzeltmePlani("").Kos(g);

    [Fact]
    public void DurumMakinesi_YasalGecisleriYapar_YasakGecisiReddeder()
    {
        (string Durum, string Olay, string? Yeni)[] ciftler =
        [
            ("ONERILDI", "ONIZLE", "ONIZLENDI"), ("ONERILDI", "REDDET", "REDDEDILDI"),
            ("ONIZLENDI", "ONIZLE", "ONIZLENDI"), ("ONIZLENDI", "REDDET", "REDDEDILDI"),
            ("ONAYLANDI", "ONIZLE", "ONIZLENDI"), ("ONAYLANDI", "REDDET", "REDDEDILDI"),
            ("ONAYLANDI", "UYGULA_CAKISMA", "ONERILDI"), ("ONAYLANDI", "UYGULA_HATA", "ONERILDI"),
            ("ONAYLANDI", "UYGULA_TAMAM", "UYGULANDI"), ("UYGULANDI", "GERI_AL_CAKISMA", "UYGULANDI"),
            ("UYGULANDI", "GERI_AL_KISMI", "GERI_ALINDI"), ("UYGULANDI", "GERI_AL_TAMAM", "GERI_ALINDI"),
            ("UYGULANDI", "REDDET", null),
        ];
        // The pairs are sent as [state, event] arrays, and the results are read back by index, so
        // sonuclar must keep the input order.
        var s = Kos(new JsonObject
        {
            ["islev"] = "gecis_tablosu",
            ["ciftler"] = new JsonArray(ciftler.Select(c => (JsonNode)new JsonArray(c.Durum, c.Olay)).ToArray()),
        })["sonuclar"]!.AsArray();
        for (int i = 0; i < ciftler.Length; i++)
        {
            // A null expected state marks a forbidden transition, which must return hata DZ-GECIS
            // and no new state.
            if (ciftler[i].Yeni is { } y) Assert.Equal(y, (string?)s[i]!["yeni"]);
            else Assert.Equal("DZ-GECIS", (string?)s[i]!["hata"]);
        }
    }

    [Fact]
    public void Birlestir_CagiraninDegeriniTutar_VerilmeyeniVarsayilanlaDoldurur()
    {
        // enCokIslem 10 verilir; k01 ve enCokEtiket varsayilandan gelir (yoksa Parcala okuyamaz).
        JsonNode Say(string id, int n) => new JsonObject { ["planId"] = id, ["islem"] = n, ["yeniEleman"] = 1, ["etiket"] = 0 };
        var r = Kos(new JsonObject
        {
            ["islev"] = "parcala", ["sinir"] = new JsonObject { ["enCokIslem"] = 10 },
            ["sayilar"] = new JsonArray(Say("A", 6), Say("B", 5), Say("C", 4)),
        });
        // With enCokIslem 10, A (6) stands alone because 6 + 5 = 11 > 10, while B and C share a
        // part at 5 + 4 = 9.
        Assert.Equal("[[\"A\"],[\"B\",\"C\"]]", r["parcalar"]!.ToJsonString());
        Assert.Null(r["hata"]);
    }

    [Fact]
    public void EtiketRecetesi_KonumuOlmayanElemanda_KutuOrtasiniKullanir()
    {
        // A floor has a box but no position: the tag goes above the box centre (x 2000).
        var r = Kos(EklentiOrtami.J("""
            {"islev":"recete","model":{"elemanlar":[{"uid":"E1","id":1,"kategori":"OST_Floors","kutu":[0,0,0,4000,3000,150],"gorunusler":["V1"],"p":{}}],
             "gorunusler":[{"uid":"V1","ad":"Plan","tur":"FloorPlan","paftada":true,"olcek":100}],
             "etiketTipleri":{"OST_Floors":{"genislikMm":20,"yukseklikMm":5}},"seviyeler":[],"tipler":{}},
             "bulgular":[{"bulguId":"B1","kod":"D03","altTur":"ETIKETSIZ","uid":"E1"}]}
            """));
        // The floor's box spans x 0 to 4000, so its centre x is 2000; the tag's y of 3450 lies
        // above the box top at 3000.
        Assert.Equal("[2000,3450]", r["planlar"]![0]!["adaylar"]![0]!["islemler"]![0]!["nokta"]!.ToJsonString());
    }
}
