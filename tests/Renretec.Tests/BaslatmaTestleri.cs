using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Renretec.Tests;

/// <summary>
/// J0: the add-in starts the way stubs/RevitHost starts it (manifest, OnStartup on the example model,
/// the external-event loop on its own thread) and its server answers over TCP.
/// </summary>
[Collection("Eklenti")]
public class BaslatmaTestleri
{
    [Fact]
    public void J0_Eklenti_ManifesttenBaslar_SunucuCevaplar_KapanincaPortuBirakir()
    {
        int port;
        using (var e = new EklentiOrtami())
        {
            port = e.Port;
            var gunluk = File.ReadAllText(Path.Combine(e.Veri, "gunluk.txt"));
            Assert.Contains("[bilgi] Lisans (", gunluk);
            Assert.DoesNotContain("Baslatma hatasi", gunluk);

            using var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            var okur = new StreamReader(tcp.GetStream(), Encoding.UTF8);
            var no = 0;
            JsonObject Iste(string yontem, JsonObject? prm = null)
            {
                var istek = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = ++no, ["method"] = yontem, ["params"] = prm };
                tcp.GetStream().Write(Encoding.UTF8.GetBytes(istek.ToJsonString() + "\n"));
                return (JsonObject)JsonNode.Parse(okur.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).Result!)!;
            }
            JsonObject Cagir(string ad) =>
                Iste("tools/call", new JsonObject { ["name"] = ad, ["arguments"] = new JsonObject() });

            var ini = Iste("initialize", new JsonObject { ["protocolVersion"] = "2025-06-18" });
            Assert.Equal("Renretec", (string)ini["result"]!["serverInfo"]!["name"]!);
            var araclar = Iste("tools/list")["result"]!["tools"]!.AsArray();
            Assert.Equal(46, araclar.Select(a => (string)a!["name"]!).Distinct().Count());

            // No licence exists on this machine: the status tool says so and keeps the tools shut.
            var durum = JsonNode.Parse((string)Cagir("renretec_durum")["result"]!["content"]![0]!["text"]!)!;
            Assert.Equal("Yok", (string)durum["lisans"]!["durum"]!);
            Assert.False((bool)durum["lisans"]!["araclarAcik"]!);
            Assert.Equal(46, durum["araclar"]!.AsArray().Count);
            Assert.Equal(-32001, (int)Cagir("renretec_kat_listesi")["error"]!["code"]!);
        }

        // OnShutdown (in Dispose) let the port go: it can be bound again.
        var dinleyici = new TcpListener(IPAddress.Loopback, port);
        dinleyici.Start();
        dinleyici.Stop();
    }
}
