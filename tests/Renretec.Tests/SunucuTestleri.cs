/*
 * Runs the RPC server on a loopback TCP port and checks, from a real client, its line-delimited
 * JSON-RPC framing and its error codes. Each test builds a server with three tools and a licence
 * function of its own through Sunucu, connects one or more Istemci clients, and sends requests
 * whose responses are read back one line each. AracCagrisi_LisansBelgeHataVeZamanAsimi then walks
 * tool calls through the licence gate, the belge argument check, a tool error that carries data, a
 * success and a timeout.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Renretec.Core.Duzeltme;
using Renretec.Core.Lisans;
using Renretec.Core.Sunucu;
using Xunit;

namespace Renretec.Tests;

/// <summary>RpcSunucu, gercek bir loopback TCP baglantisi uzerinden.</summary>
public class SunucuTestleri
{
    /// <summary>
    /// Licence-free writer: no first-commit tool without a licence throws an AracHatasi with data,
    /// and every first-commit writer is behind the licence gate.
    /// </summary>
    private sealed class DenemeYazici : IArac
    {
        public string Ad => "deneme_yazici";
        public string Aciklama => "deneme";
        public bool SaltOkunur => false;
        public bool LisansGerekir => false;

        public async Task<JsonNode?> CalistirAsync(JsonObject p, CancellationToken iptal)
        {
            // The test expects the server to set Beklenen from the belge argument before the tool
            // runs: the refusal test reads the same value back as data.beklenen.
            var iz = BelgeBaglami.Iz!;
            // With "bekle" the call waits until cancelled, so only the server's tool timeout can
            // end it.
            if (p["bekle"] != null) await Task.Delay(Timeout.Infinite, iptal);
            if (p["kapi"] != null)
                throw new AracHatasi(RpcHataKodu.KapiReddetti, "kapi reddetti", new JsonObject { ["beklenen"] = iz.Beklenen });
            // Setting Son is what lets the successful call return _belge.tanitici equal to the
            // belge that was sent.
            iz.Son = new BelgeKimligi(iz.Beklenen!, iz.Beklenen + "@1.a.2", "A", false);
            return new JsonObject { ["tamam"] = true };
        }
    }

    private sealed class Istemci : IDisposable
    {
        private readonly TcpClient _tcp = new();
        private StreamReader _okur = null!;
        private int _no;

        public static Istemci Bagla(int port)
        {
            var i = new Istemci();
            i._tcp.Connect(IPAddress.Loopback, port);
            i._okur = new StreamReader(i._tcp.GetStream(), Encoding.UTF8);
            return i;
        }

        public void Ham(string metin) => _tcp.GetStream().Write(Encoding.UTF8.GetBytes(metin));

        /// <summary>
        /// Blocks for at most 10 seconds, so a missing answer fails the test instead of hanging it.
        /// Null means the server closed the stream.
        /// </summary>
        public string? Satir() => _okur.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)).Result;

        public JsonObject Oku() => (JsonObject)JsonNode.Parse(Satir()!)!;

        public JsonObject Iste(string yontem, JsonObject? prm = null)
        {
            // Ids start at 1 and go up per client. The check below fails if an unrequested line,
            // such as an answer to a notification, arrives first.
            var id = ++_no;
            Ham(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = yontem, ["params"] = prm }.ToJsonString() + "\n");
            var y = Oku();
            Assert.Equal(id, (int)y["id"]!);
            return y;
        }

        public JsonObject Cagir(string ad, JsonObject arg) =>
            Iste("tools/call", new JsonObject { ["name"] = ad, ["arguments"] = arg });

        public void Dispose() => _tcp.Dispose();
    }

    private static int? Kod(JsonObject y) => (int?)y["error"]?["code"];

    private static RpcSunucu Sunucu(Func<LisansSonucu> lisans, TimeSpan zamanAsimi, out int port)
    {
        var kayit = new AracKaydi();
        var yok = new LisansSonucu(LisansDurumu.Yok, "lisans yok");
        // DurumAraci gets its own "no licence" function, separate from the licence function passed
        // to the server.
        kayit.Ekle(new DurumAraci(() => yok, () => kayit, "test"));
        // The handler fails if it ever runs, so the tests show the licence gate refusing before it
        // is reached.
        kayit.Ekle(new MarkDuzeltAraci((_, _) => Task.FromException<JsonNode>(new InvalidOperationException("cagrilmamali"))));
        kayit.Ekle(new DenemeYazici());
        // Called after every Ekle and before the registry is handed to the server.
        kayit.Dondur();
        var s = new RpcSunucu(kayit, lisans, new BosGunluk(), zamanAsimi);
        port = EklentiOrtami.BosPort();
        s.Baslat(port);
        return s;
    }

    [Fact]
    public void Protokol_InitializeListeVeCerceveHatalari()
    {
        using var s = Sunucu(() => new LisansSonucu(LisansDurumu.Yok, "yok"), TimeSpan.FromSeconds(30), out var port);
        using var c = Istemci.Bagla(port);

        var ini = c.Iste("initialize", new JsonObject { ["protocolVersion"] = "2025-03-26" });
        Assert.Equal("2025-03-26", (string)ini["result"]!["protocolVersion"]!);

        // A notification gets no answer: the next line read belongs to the ping.
        c.Ham("""{"jsonrpc":"2.0","method":"notifications/initialized"}""" + "\n");
        Assert.Equal("{}", c.Iste("ping")["result"]!.ToJsonString());

        var araclar = c.Iste("tools/list")["result"]!["tools"]!.AsArray().Select(a => a!.AsObject()).ToDictionary(a => (string)a["name"]!);
        // The tools were registered as durum, mark, deneme, but the expected order is
        // alphabetical, so tools/list sorts by name.
        Assert.Equal(["deneme_yazici", "renretec_durum", "renretec_mark_duzelt"], araclar.Keys);
        var mark = araclar["renretec_mark_duzelt"];
        Assert.Contains("belge", mark["inputSchema"]!["required"]!.AsArray().Select(x => (string)x!));
        Assert.Contains("plan", mark["inputSchema"]!["required"]!.AsArray().Select(x => (string)x!));
        Assert.False((bool)mark["annotations"]!["readOnlyHint"]!);
        Assert.Null(araclar["renretec_durum"]["inputSchema"]!["properties"]!["belge"]);

        // A body that is not JSON: -32700 with id null, and the connection still answers.
        c.Ham("{]\n");
        var bozuk = c.Oku();
        Assert.Equal(-32700, Kod(bozuk));
        Assert.Null(bozuk["id"]);
        // -32601 shows that the same connection still answers after the parse error.
        Assert.Equal(-32601, Kod(c.Iste("resources/list")));

        // A batch breaks the framing: one -32700, then the server closes the connection.
        using var c2 = Istemci.Bagla(port);
        c2.Ham("[{}]\n");
        Assert.Equal(-32700, Kod(c2.Oku()));
        Assert.Null(c2.Satir());
    }

    [Fact]
    public void AracCagrisi_LisansBelgeHataVeZamanAsimi()
    {
        var patlat = false;
        // The licence function first returns an expired status. After patlat is set to true it
        // throws IOException, and the call must still be refused.
        using var s = Sunucu(() => patlat ? throw new IOException("okunamadi") : new LisansSonucu(LisansDurumu.SuresiDoldu, "suresi doldu"),
            TimeSpan.FromMilliseconds(300), out var port);
        using var c = Istemci.Bagla(port);

        // The licence gate comes before the belge check, and a status that throws also refuses.
        Assert.Equal(-32001, Kod(c.Cagir("renretec_mark_duzelt", new JsonObject { ["plan"] = new JsonArray() })));
        patlat = true;
        Assert.Equal(-32001, Kod(c.Cagir("renretec_mark_duzelt", [])));

        // Tool arguments are an empty object here, and in the next call "pfx-1" is also rejected
        // as a belge. An unknown tool name gets -32602 as well.
        Assert.Equal(-32602, Kod(c.Cagir("deneme_yazici", [])));
        Assert.Equal(-32602, Kod(c.Cagir("deneme_yazici", new JsonObject { ["belge"] = "pfx-1" })));
        Assert.Equal(-32602, Kod(c.Cagir("yok_boyle", [])));

        const string belge = "pfx-0123456789abcdef";
        var red = c.Cagir("deneme_yazici", new JsonObject { ["belge"] = belge, ["kapi"] = true });
        Assert.Equal(-32004, Kod(red));
        Assert.Equal(belge, (string)red["error"]!["data"]!["beklenen"]!);

        var tamam = JsonNode.Parse((string)c.Cagir("deneme_yazici", new JsonObject { ["belge"] = belge })["result"]!["content"]![0]!["text"]!)!;
        Assert.Equal(belge, (string)tamam["_belge"]!["tanitici"]!);

        // The tool waits without end, so the 300 ms timeout set above ends the call with -32002.
        Assert.Equal(-32002, Kod(c.Cagir("deneme_yazici", new JsonObject { ["belge"] = belge, ["bekle"] = true })));
    }
}
