using System.Text.Json.Nodes;
using Renretec.Core.Olculendirme;
using Xunit;

namespace Renretec.Tests;

public class OlculendirmeTestleri
{
    /// <summary>Örnek modelde iç duvarın iki yanında oda var; bu kural tek yanında oda olan iç duvar ister:
    /// tasarım girdisiyle (Revit'siz yol) çalıştırılır. İkincide oda kuzeyde ve IX1 de 4700'de (öbür eksende):
    /// ofseti olmayan zincir istiflemeyi düşürmez.</summary>
    [Theory]
    [InlineData(100, 3000)]
    [InlineData(3500, 4700)]
    public async Task Plan_IcDuvarZinciriOdaTarafinaKonur(int odaY, int kapiY)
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
          "acikliklar": [ { "id": "203", "tur": "kapi", "duvar": "105", "merkez": [5000, KAPIY], "genislik": 800 } ],
          "kolonlar": [],
          "odalar": [ { "id": "401", "sinir": [[100, ODAY], [4950, ODAY], [4950, 5900], [100, 5900]], "tur": "normal" } ]
        }
        """.Replace("KAPIY", $"{kapiY}").Replace("ODAY", $"{odaY}"))!;
        var y = (await new OlculendirmePlaniAraci(null!).CalistirAsync(new JsonObject { ["girdi"] = girdi }, default))!;
        var ia = y["plan"]!["zincirler"]!.AsArray().Single(z => z!["id"]!.ToString() == "IA-105")!;
        Assert.Equal(["101:ic", "203:kenar-", "203:kenar+", "103:ic"], ia["refs"]!.AsArray().Select(x => x!.ToString()));
        // Zincir odanın bulunduğu tarafa (x = 5000 - 300) konur.
        Assert.Equal(4700, ia["hat"]!.GetValue<double>());
    }

    /// <summary>L odanın alt kol bandı zinciri (ON), bandı olmayan IY1'in (x = 1100) bir adım yakınına düşer.</summary>
    [Fact]
    public async Task Plan_LOdaBantZinciriBantsizZincirlerdenSonraIstiflenir()
    {
        // L kabuk ve L oda (2,2×2 m alt kol, 1,8×4 m üst kol); ölçek 1:50 (uygulama, iç "tam"), dış zincir yok.
        var girdi = JsonNode.Parse("""
        {
          "gorunus": { "tur": "plan", "olcek": 50 },
          "duvarlar": [
            { "id": "101", "a": [0, 0], "b": [2200, 0], "kalinlik": 200, "dis": false },
            { "id": "102", "a": [2200, 0], "b": [2200, 2000], "kalinlik": 200, "dis": false },
            { "id": "103", "a": [2200, 2000], "b": [1800, 2000], "kalinlik": 200, "dis": false },
            { "id": "104", "a": [1800, 2000], "b": [1800, 6000], "kalinlik": 200, "dis": false },
            { "id": "105", "a": [1800, 6000], "b": [0, 6000], "kalinlik": 200, "dis": false },
            { "id": "106", "a": [0, 6000], "b": [0, 0], "kalinlik": 200, "dis": false }
          ],
          "akslar": [], "acikliklar": [], "kolonlar": [],
          "odalar": [ { "id": "401", "sinir": [[100, 100], [2100, 100], [2100, 1900], [1700, 1900], [1700, 5900], [100, 5900]], "tur": "normal" } ]
        }
        """)!;
        var y = (await new OlculendirmePlaniAraci(null!).CalistirAsync(new JsonObject { ["girdi"] = girdi }, default))!;
        var on = y["plan"]!["zincirler"]!.AsArray().Single(z => z!["id"]!.ToString() == "ON-401-X1")!;
        Assert.Equal(["106:dis", "102:ic"], on["refs"]!.AsArray().Select(x => x!.ToString()));
        Assert.Equal(1000, on["hat"]!.GetValue<double>());
    }
}
