using System.Text.Json.Nodes;
using Xunit;

namespace Renretec.Tests;

/// <summary>J1, J3: status and document info, from the start on the example model.</summary>
[Collection("Eklenti")]
public class DurumIsTestleri(EklentiOrtami e) : IClassFixture<EklentiOrtami>
{
    [Fact]
    public async Task J3_ModelBilgi_AcikBelgeyiVerir()
    {
        var r = await e.Cagir("renretec_model_bilgi");
        Assert.Contains("Ornek Konut", r.ToJsonString());
        Assert.NotNull(r["_belge"]?["anlik"]);
    }
}
