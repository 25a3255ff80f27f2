/*
 * Tests the sheet tools without a host. Arac takes the tool list from PaftaAraclari.Hepsi and
 * gives it a runner that applies each tool's work function straight to an in-memory SahteModel,
 * wrapping the result in a completed task. Kos parses a JSON parameter string, runs the named tool
 * and returns its output for the test to inspect. The model's Dokum returns the sheets and views a
 * test sets, plus one A1 title-block type with id 7, so parameters that name antetTipi 7 resolve
 * against it.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Pafta;
using Renretec.Core.Sunucu;
using Xunit;

namespace Renretec.Tests;

public class PaftaTestleri
{
    // Ornek modelde olmayan numara/gorunus/antet durumlari icin bellekteki bir dokum.
    private sealed class SahteModel : IPaftaKaynagi
    {
        public List<PaftaKaydi> Paftalar = [];
        public List<GorunusKaydi> Gorunusler = [];

        /// <summary>
        /// Paftalar is copied on each call while Gorunusler is passed as it is; the 841 x 594
        /// title-block size matches the frame the Pafta helper gives a sheet.
        /// </summary>
        public PaftaDokumu Dokum() => new("Test", Paftalar.ToList(), [], [], Gorunusler,
            [new AntetTipiKaydi(7, "A1", 841, 594)], []);
    }

    /// <summary>
    /// antetli false leaves the frame null, which the audit test uses for UP-02; a null antet
    /// becomes an empty parameter map.
    /// </summary>
    private static PaftaKaydi Pafta(long id, string no, Dictionary<string, string>? antet = null, bool antetli = true)
        => new(id, no, "Pafta " + no, "A1", 7, antetli ? new(0, 0, 841, 594) : null, antet ?? [], []);

    private static GorunusKaydi Plan(long id, double gen, double yuk)
        => new(id, "u" + id, "Kat " + id, "FloorPlan", 50, false, "Kat", null, gen, yuk, []);

    /// <summary>
    /// Single throws unless exactly one tool carries the given name.
    /// </summary>
    private static IArac Arac(SahteModel m, string ad) => PaftaAraclari.Hepsi(
        (is_, _) => Task.FromResult(is_(m)), null!).Single(a => a.Ad == ad);

    private static async Task<JsonNode> Kos(SahteModel m, string ad, string p)
        => (await Arac(m, ad).CalistirAsync(JsonNode.Parse(p)!.AsObject(), default))!;

    private static string[] Metinler(JsonNode? n) => n!.AsArray().Select(x => x!.ToString()).ToArray();

    [Fact]
    public async Task Numarala_Sunus_Liste_TrKurallariyla()
    {
        var m = new SahteModel { Paftalar = [Pafta(1, "UP-01"), Pafta(2, "up.03")] };
        // Dolu numaralar (normalize) atlanir; grup harfi ve OP = ÖP.
        var n = await Kos(m, "renretec_pafta_oner", """
            {"islem": "numarala", "istekler": [{}, {}, {"grup": "A", "bicim": "{asama}-{grup}-{sira:2}"}, {"asama": "OP"}]}
            """);
        // The first two plain requests skip the taken 01 and 03, giving UP-02 and UP-04; the group
        // request follows its own bicim and starts its group at 01.
        Assert.Equal(["UP-02", "UP-04", "UP-A-01", "ÖP-01"], Metinler(n["cikti"]!["numaralar"]));

        // MO Md. 3 sunus sirasi: vaziyet, planlar kot sirasiyla, kesit, sistem detayi kendi grubunda.
        var s = await Kos(m, "renretec_pafta_oner", """
            {"islem": "sunus", "girdi": {"asama": "UP", "mevcut": ["UP-01"], "paftalar": [
              {"id": 1, "kategori": "kesit"}, {"id": 2, "kategori": "plan", "kot": 3},
              {"id": 3, "kategori": "vaziyet"}, {"id": 4, "kategori": "plan", "kot": 0},
              {"id": 5, "kategori": "sistemDetayi", "grup": "B"}]}}
            """);
        var sp = s["cikti"]!["paftalar"]!.AsArray();
        // Expected order: vaziyet (3), plan at kot 0 (4), plan at kot 3 (2), kesit (1), then the
        // group B detail (5); numbering continues after the existing UP-01 while group B restarts
        // at 01.
        Assert.Equal(["3", "4", "2", "1", "5"], sp.Select(x => x!["id"]!.ToString()));
        Assert.Equal(["UP-02", "UP-03", "UP-04", "UP-05", "UP-B-01"], sp.Select(x => x!["no"]!.ToString()));

        // Liste: disiplin sirasi (oneksiz TR = A), grupsuz once, sayi degeriyle (9 < 10).
        var l = await Kos(m, "renretec_pafta_oner", """
            {"islem": "liste", "girdi": {"disiplinSirasi": ["A", "M"], "paftalar": ["UP-10", "M-UP-01", "UP-A-02", "UP-9", "UP-A-01"]}}
            """);
        Assert.Equal(["UP-9", "UP-10", "UP-A-01", "UP-A-02", "M-UP-01"], Metinler(l["cikti"]!["paftalar"]));
    }

    [Fact]
    public async Task Olcek_PlanGorunusuIcin_TercihKabaVeUstSinir()
    {
        // A1: kullanilabilir 631 x 574, baslik bandi 12 ile 631 x 562. Kagit boyutlari 1/50'de.
        var m = new SahteModel { Gorunusler = [Plan(10, 400, 300), Plan(11, 800, 600), Plan(12, 1600, 1200)] };
        async Task<JsonNode> Olcek(int id) =>
            (await Kos(m, "renretec_pafta_oner", $$"""{"islem": "olcek", "gorunus": {{id}}, "antetTipi": 7, "asama": "UP"}"""))["cikti"]!;
        // Traced with the 631 x 562 area: view 10 fits at 1:50; view 11 is 800 x 600 at 1:50, too
        // large, but 400 x 300 at 1:100; view 12 is still 800 x 600 at 1:100.
        var a = await Olcek(10);
        Assert.Equal(("TERCIH", 50L), (a["durum"]!.ToString(), a["olcek"]!.GetValue<long>()));
        var b = await Olcek(11);
        Assert.Equal(("KABA", 100L), (b["durum"]!.ToString(), b["olcek"]!.GetValue<long>()));
        // 1/200'de sigar ama UP evresinin ust siniri 1/100.
        var c = await Olcek(12);
        Assert.Equal("SIGMADI", c["durum"]!.ToString());
        Assert.Null(c["olcek"]);
    }

    [Fact]
    public async Task Antet_EksikAlaniBildirir_DenetimAntetsizPaftayiAtlar()
    {
        var m = new SahteModel
        {
            Paftalar =
            [
                Pafta(1, "UP-01", new() { ["SHEET_DRAWN_BY"] = "Author", ["SHEET_CHECKED_BY"] = "Ali", ["SHEET_DESIGNED_BY"] = "Can" }),
                Pafta(2, "UP-02", antetli: false),
            ],
        };
        var a = (await Kos(m, "renretec_pafta_oner", """
            {"islem": "antet", "pafta": "UP01", "degerler": {"cizen": "Ayse", "kontrol": "Veli", "tarih": "31.02.2024"}}
            """))["cikti"]!;
        // Only cizen is expected to be written, even though SHEET_DRAWN_BY already holds a value;
        // kontrol, whose SHEET_CHECKED_BY is filled, is skipped, and tarih, given as 31.02.2024,
        // which is not a calendar date, shows up both as skipped and as missing.
        Assert.Equal(["cizen"], a["yazilacak"]!.AsArray().Select(x => x!["anahtar"]!.ToString()));
        Assert.Equal(["kontrol", "tarih"], a["atlanacak"]!.AsArray().Select(x => x!["anahtar"]!.ToString()));
        Assert.Equal(["onaylayan", "tarih"], Metinler(a["eksik"]));

        // Denetim: TR'de varsayilan kodlar P13 yerine P21; antetsiz pafta P14'te not olur.
        var d = await Kos(m, "renretec_pafta_denetim", "{}");
        var kodlar = d["denetimler"]!.AsArray().Select(x => x!["kod"]!.ToString()).ToList();
        Assert.Contains("P21", kodlar);
        Assert.DoesNotContain("P13", kodlar);
        Assert.Contains("UP-02", Metinler(d["notlar"]).Single(x => x.StartsWith("P14")));
    }
}
