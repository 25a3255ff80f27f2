using System.Text.Json.Nodes;
using Renretec.Core.Olculendirme;
using Xunit;

namespace Renretec.Tests;

public class OlculendirmeTestleri
{
    /// <summary>Örnek modelde iç duvarın iki yanında oda var; bu kural tek yanında oda olan iç duvar ister:
    /// tasarım girdisiyle (Revit'siz yol) çalıştırılır.</summary>
    [Fact]
    public async Task Plan_IcDuvarZinciriOdaTarafinaKonur()
    {
        // 10×6 m kabuk (200 mm), ortada kapılı 100 mm iç duvar, yalnız batıda oda; ölçek 1:50.
        var girdi = JsonNode.Parse("""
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
          "akslar": [],
          "acikliklar": [ { "id": "203", "tur": "kapi", "duvar": "105", "merkez": [5000, 3000], "genislik": 800 } ],
          "kolonlar": [],
          "odalar": [ { "id": "401", "sinir": [[100, 100], [4950, 100], [4950, 5900], [100, 5900]], "tur": "normal" } ]
        }
        """)!;
        var y = (await new OlculendirmePlaniAraci(null!).CalistirAsync(new JsonObject { ["girdi"] = girdi }, default))!;
        var ia = y["plan"]!["zincirler"]!.AsArray().Single(z => z!["id"]!.ToString() == "IA-105")!;
        Assert.Equal(["101:ic", "203:kenar-", "203:kenar+", "103:ic"], ia["refs"]!.AsArray().Select(x => x!.ToString()));
        // Zincir odanın bulunduğu tarafa (x = 5000 - 300) konur.
        Assert.Equal(4700, ia["hat"]!.GetValue<double>());
    }
}
