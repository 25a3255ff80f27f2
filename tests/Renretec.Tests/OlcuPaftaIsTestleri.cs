using System.Reflection;
using System.Text.Json.Nodes;
using Renretec.Core.Olculendirme;
using Renretec.Core.Sunucu;
using Xunit;
using static Renretec.Tests.EklentiOrtami;

namespace Renretec.Tests;

/// <summary>J21 dimensioning and J22 sheets, from the start on the example model (active view 300, sheets A-101/A-102).</summary>
[Collection("Eklenti")]
public class OlcuPaftaIsTestleri(EklentiOrtami e) : IClassFixture<EklentiOrtami>
{
    private static string[] Dizi(JsonNode? n) => n!.AsArray().Select(x => x!.ToString()).ToArray();

    [Fact]
    public async Task J21_Olculendirme_PlanOnizleEkleDenetim()
    {
        // Plan of the active view: overall X chain from the west wall's outer face (a face across the chain)
        // to the east one's, grid chain A-B-C; the opposite facade's repeat is dropped.
        var p = await e.Cagir("renretec_olculendirme_plani");
        Assert.Equal("300", p["gorunus"]!["id"]!.ToString());
        var z = p["plan"]!["zincirler"]!.AsArray().ToDictionary(x => x!["id"]!.ToString());
        Assert.Equal(["103:dis", "101:dis"], Dizi(z["G1"]!["refs"]));
        Assert.Equal(["360:aks", "361:aks", "362:aks"], Dizi(z["G3"]!["refs"]));
        Assert.Contains("K1:KARSI_CEPHE", Dizi(p["plan"]!["dusen"]));
        JsonObject Ekle(string onay, bool onizle) => new()
        { ["gorunusId"] = 300, ["plan"] = p["plan"]!.DeepClone(), ["onayKodu"] = onay, ["onizle"] = onizle };

        // Preview: every chain is made and read back, then rolled back; the audit still sees only dimension 370
        // (grids A-C), so grid B, the Y grids, the openings and the totals are reported.
        var on = await e.Cagir("renretec_olcu_ekle", Ekle(p["onayKodu"]!.ToString(), true));
        Assert.Equal(14, on["onizlemedeDogrulanan"]!.AsArray().Count);
        Assert.Empty(on["referansYok"]!.AsArray());
        var d = await e.Cagir("renretec_olcu_denetimi");
        Assert.Equal(["O01:361", "O01:363", "O01:364", "O07:110", "O07:120", "O07:121", "O07:122", "O09:X", "O09:Y"],
            Dizi(d["denetim"]!["bulgular"]));

        // Refused: unknown view, wrong onayKodu, more new dimensions than the kapi.enCokEleman of the settings
        // (the registered tool's runner, limit 5).
        var belge = on["_belge"]!["anlik"]!.ToString();
        var onay = on["onayKodu"]!.ToString();
        Assert.Equal(-32602, (await e.Hata("renretec_olculendirme_plani", new() { ["gorunusId"] = 999 })).Kod);
        Assert.Equal(-32602, (await e.Hata("renretec_olcu_ekle", Ekle("0A0A0A-0A0A0A", false), belge)).Kod);
        Assert.True(e.Kayit.Bul("renretec_olcu_ekle", out var arac));
        var kosucu = (OlculendirmeYaziciCalistirici)typeof(OlcuEkleAraci)
            .GetField("_calistir", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(arac)!;
        var h = await Assert.ThrowsAsync<AracHatasi>(() => new OlcuEkleAraci(kosucu, 5).CalistirAsync(Ekle(onay, false), default));
        Assert.Equal("-32602 14", $"{h.Kod} {h.Veri!["gelen"]}");

        // The write with the preview's anlik passes only if the refusals left the document as it was: one gated
        // step; the audit now finds only the east window undimensioned, and the old onayKodu is stale.
        var w = await e.Cagir("renretec_olcu_ekle", Ekle(onay, false), belge);
        Assert.Equal("kaydedildi", w["kapi"]!["sonuc"]!.ToString());
        Assert.Equal(14, w["eklenen"]!.AsArray().Count);
        d = await e.Cagir("renretec_olcu_denetimi");
        Assert.Equal(["O07:121"], Dizi(d["denetim"]!["bulgular"]));
        Assert.Equal(-32007, (await e.Hata("renretec_olcu_ekle", Ekle(onay, false))).Kod);
    }

    [Fact]
    public async Task J22_Pafta_OnerOlusturDenetim()
    {
        // Suggest: TR numbering starts the phase (the model's A-101/A-102 are not UP-nn); plan 300 (1:50) does
        // not fit the A3 sheet A-102, 1:100 is suggested.
        var n = await e.Cagir("renretec_pafta_oner", J("""{"islem": "numarala", "istekler": [{}]}"""));
        Assert.Equal(["UP-01"], Dizi(n["cikti"]!["numaralar"]));
        var y = (await e.Cagir("renretec_pafta_oner", J("""{"islem": "yerlestir", "gorunusler": [300], "pafta": "A-102"}""")))["cikti"]!;
        Assert.Equal(("SIGMADI", "100"), (y["durum"]!.ToString(), y["olcekOnerisi"]![0]!["oneri"]!.ToString()));
        Assert.Equal(-32602, (await e.Hata("renretec_pafta_oner", J("""{"islem": "bilinmez"}"""))).Kod);

        // Preview: A-101 with its own view is skipped, the new sheet takes UP-01.
        const string Paftalar = """ "antetTipi": 38, "paftalar": [{"ad": "Zemin", "no": "A-101", "gorunusler": [300]}, {"ad": "Tesisat", "gorunusler": [303]}] """;
        var on = await e.Cagir("renretec_pafta_olustur", J("{" + Paftalar + "}"));
        Assert.Equal(["atlandi", "olusturulacak"], on["plan"]!.AsArray().Select(x => x!["durum"]!.ToString()));
        Assert.Equal(("UP-01", "onizleme_geri_alindi"), (on["plan"]![1]!["no"]!.ToString(), on["kapi"]!["sonuc"]!.ToString()));
        // Check after the preview: still two sheets and two viewports; plans at 1:50 and 1:100 in one set (P11).
        var d = await e.Cagir("renretec_pafta_denetim");
        Assert.Equal("2 2", $"{d["paftaSayisi"]} {d["viewportSayisi"]}");
        Assert.Equal("[50,100]", d["denetimler"]!.AsArray().Single(x => x!["kod"]!.ToString() == "P11")!["cikti"]!["bulgular"]![0]!["olcekler"]!.ToJsonString());

        // Refused: A-101 (normalized) for another view, a number twice in the request.
        var belge = on["_belge"]!["anlik"]!.ToString();
        var h = await e.Hata("renretec_pafta_olustur", J("""{"antetTipi": 38, "onizle": false, "paftalar": [{"ad": "T", "no": "a.101", "gorunusler": [303]}]}"""), belge);
        Assert.Contains("cakisma", h.Message);
        h = await e.Hata("renretec_pafta_olustur", J("""{"antetTipi": 38, "onizle": false, "paftalar": [{"ad": "A", "no": "UP-05", "gorunusler": [303]}, {"ad": "B", "no": "UP05", "gorunusler": [302]}]}"""), belge);
        Assert.Contains("numara iki kez", h.Message);

        // The write (with the preview's anlik: the refusals changed nothing) is read back; later reads see UP-01.
        var w = await e.Cagir("renretec_pafta_olustur", J("{" + Paftalar + ", \"onizle\": false}"), belge);
        Assert.Equal("kaydedildi", w["kapi"]!["sonuc"]!.ToString());
        Assert.True((bool)w["geriOkuma"]!["dogrulandi"]!);
        d = await e.Cagir("renretec_pafta_denetim");
        Assert.Equal("3 3", $"{d["paftaSayisi"]} {d["viewportSayisi"]}");
        n = await e.Cagir("renretec_pafta_oner", J("""{"islem": "numarala", "istekler": [{}]}"""));
        Assert.Equal(["UP-02"], Dizi(n["cikti"]!["numaralar"]));
    }
}
