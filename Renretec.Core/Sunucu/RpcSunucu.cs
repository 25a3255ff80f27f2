using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Renretec.Core.Lisans;

namespace Renretec.Core.Sunucu;

/// <summary>
/// JSON-RPC 2.0 / MCP sunucusu: 127.0.0.1 üzerinde TCP dinler, her bağlantıyı JsonCerceveOkuyucu ile
/// mesajlara ayırır; initialize, ping, tools/list ve tools/call yanıtlar. Lisans kapısı yalnız buradadır.
/// </summary>
public sealed class RpcSunucu : IDisposable
{
    /// <summary>
    /// Protocol versions that carry tool annotations; the first is offered when the client asks for
    /// another.
    /// </summary>
    private static readonly string[] Surumler = ["2025-06-18", "2025-03-26"];

    /// <summary>
    /// Compact, non-ASCII written raw: the form the byte budgets of the tools are measured on.
    /// </summary>
    private static readonly JsonSerializerOptions Yazim = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly AracKaydi _kayit;
    private readonly Func<LisansSonucu> _lisans;
    private readonly IGunluk _gunluk;
    private readonly TimeSpan _zamanAsimi;
    private readonly CancellationTokenSource _kapat = new();
    private readonly ConcurrentDictionary<TcpClient, byte> _baglantilar = new();
    private TcpListener? _dinleyici;
    private int _kapandi;

    public RpcSunucu(AracKaydi kayit, Func<LisansSonucu> lisans, IGunluk gunluk, TimeSpan aracZamanAsimi)
    {
        _kayit = kayit;
        _lisans = lisans;
        _gunluk = gunluk;
        _zamanAsimi = aracZamanAsimi;
    }

    /// <summary>
    /// Binds synchronously, so a busy port throws to the caller; connections are then accepted in the
    /// background. Loopback only: there is no authentication and some tools run arbitrary code.
    /// </summary>
    public void Baslat(int port)
    {
        _dinleyici = new TcpListener(IPAddress.Loopback, port);
        _dinleyici.Start();
        Gunluk("bilgi", $"RPC sunucusu 127.0.0.1:{port} dinliyor ({_kayit.Hepsi.Count()} arac).");
        _ = KabulAsync(_dinleyici);
    }

    private async Task KabulAsync(TcpListener dinleyici)
    {
        while (!_kapat.IsCancellationRequested)
        {
            TcpClient istemci;
            try { istemci = await dinleyici.AcceptTcpClientAsync(_kapat.Token).ConfigureAwait(false); }
            catch (Exception) when (_kapat.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                Gunluk("uyari", "Baglanti kabul edilemedi: " + ex.Message);
                await Task.Delay(100).ConfigureAwait(false);
                continue;
            }
            _ = BaglantiAsync(istemci);
        }
    }

    private async Task BaglantiAsync(TcpClient istemci)
    {
        _baglantilar[istemci] = 0;
        var yazKilidi = new SemaphoreSlim(1, 1);
        var bekleyen = new List<Task>();
        try
        {
            if (_kapat.IsCancellationRequested) return;
            istemci.NoDelay = true;
            var akis = istemci.GetStream();
            var cerceve = new JsonCerceveOkuyucu();
            var tampon = new byte[65536];
            while (true)
            {
                int n = await akis.ReadAsync(tampon, _kapat.Token).ConfigureAwait(false);
                if (n == 0) break;
                List<byte[]> govdeler;
                try { govdeler = cerceve.Besle(tampon.AsSpan(0, n)); }
                catch (JsonCerceveOkuyucu.CerceveHatasi ex)
                {
                    // The framer keeps its broken buffer and cannot recover: one error, then the
                    // connection closes.
                    await YazAsync(akis, yazKilidi, Hata(null, RpcHataKodu.AyristirmaHatasi, ex.Message)).ConfigureAwait(false);
                    break;
                }
                foreach (var govde in govdeler)
                {
                    JsonNode? istek;
                    try { istek = JsonNode.Parse(govde); }
                    catch (JsonException ex)
                    {
                        // The frame boundary is still sound, so the connection stays open.
                        await YazAsync(akis, yazKilidi, Hata(null, RpcHataKodu.AyristirmaHatasi, "Gecersiz JSON: " + ex.Message)).ConfigureAwait(false);
                        continue;
                    }
                    // Each request runs in its own task, so a long tool call does not hold up the
                    // others; ids correlate the answers, which may leave out of order.
                    bekleyen.RemoveAll(t => t.IsCompleted);
                    bekleyen.Add(Task.Run(async () =>
                    {
                        var yanit = await YanitAsync(istek).ConfigureAwait(false);
                        if (yanit != null) await YazAsync(akis, yazKilidi, yanit).ConfigureAwait(false);
                    }));
                }
            }
            // A client that stops sending still gets the answers of the requests it already sent.
            await Task.WhenAll(bekleyen).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
        catch (Exception ex) { Gunluk("hata", "Baglanti hatasi: " + ex); }
        finally
        {
            _baglantilar.TryRemove(istemci, out _);
            istemci.Dispose();
        }
    }

    /// <summary>Null: no answer (a message without id is a notification).</summary>
    private async Task<JsonObject?> YanitAsync(JsonNode? dugum)
    {
        if (dugum is not JsonObject istek || !istek.TryGetPropertyValue("id", out var id)) return null;
        if (id != null && (id is not JsonValue iv || iv.GetValueKind() is not (JsonValueKind.String or JsonValueKind.Number)))
            return Hata(null, RpcHataKodu.GecersizIstek, "id dize, sayi ya da null olmali.");
        id = id?.DeepClone();
        if (istek["jsonrpc"] is not JsonValue sv || !sv.TryGetValue<string>(out var surum) || surum != "2.0"
            || istek["method"] is not JsonValue mv || !mv.TryGetValue<string>(out var yontem))
            return Hata(id, RpcHataKodu.GecersizIstek, "JSON-RPC 2.0 istegi degil (jsonrpc \"2.0\" ve method dizesi gerekli).");
        try
        {
            switch (yontem)
            {
                case "initialize":
                    var istenen = istek["params"]?["protocolVersion"] is JsonValue pv && pv.TryGetValue<string>(out var s) ? s : null;
                    return Yanit(id, new JsonObject
                    {
                        ["protocolVersion"] = Surumler.Contains(istenen) ? istenen : Surumler[0],
                        // The registry is frozen before the server starts, so the list never changes.
                        ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
                        ["serverInfo"] = new JsonObject
                        {
                            ["name"] = Urun.Ad,
                            ["version"] = typeof(RpcSunucu).Assembly.GetName().Version?.ToString() ?? "?",
                        },
                    });
                case "ping":
                    return Yanit(id, new JsonObject());
                case "tools/list":
                    var araclar = new JsonArray();
                    foreach (var a in _kayit.Hepsi)
                    {
                        araclar.Add(new JsonObject
                        {
                            ["name"] = a.Ad,
                            ["description"] = a.Aciklama,
                            // Same schema renretec_durum shows: writers list belge as required.
                            ["inputSchema"] = a.Sozlesme.BelgeKullanir
                                ? BelgeBaglami.SemayaEkle(a.GirdiSemasi ?? Sema.Nesne(), !a.SaltOkunur)
                                : (a.GirdiSemasi ?? Sema.Nesne()).DeepClone(),
                            ["annotations"] = a.Sozlesme.McpIpuclari(a.SaltOkunur),
                        });
                    }
                    return Yanit(id, new JsonObject { ["tools"] = araclar });
                case "tools/call":
                    return await CagirAsync(id, istek["params"]).ConfigureAwait(false);
                default:
                    return Hata(id, RpcHataKodu.YontemYok, "Bilinmeyen yontem: " + yontem);
            }
        }
        catch (Exception ex)
        {
            Gunluk("hata", $"{yontem}: {ex}");
            return Hata(id, RpcHataKodu.IcHata, ex.Message);
        }
    }

    private async Task<JsonObject> CagirAsync(JsonNode? id, JsonNode? prm)
    {
        if (prm is not JsonObject p || p["name"] is not JsonValue av || !av.TryGetValue<string>(out var ad))
            return Hata(id, RpcHataKodu.GecersizParametre, "tools/call: params.name (arac adi) gerekli.");
        if (!_kayit.Bul(ad, out var arac) || arac == null)
            return Hata(id, RpcHataKodu.GecersizParametre, "Bilinmeyen arac: " + ad);
        var ham = p["arguments"];
        if (ham != null && ham is not JsonObject)
            return Hata(id, RpcHataKodu.GecersizParametre, "arguments bir nesne olmali.");
        // Detached from the request, so a tool may put its arguments into its own result.
        p.Remove("arguments");
        var argumanlar = (JsonObject?)ham ?? new JsonObject();

        if (arac.LisansGerekir)
        {
            // Read on every call, so a licence activated or expired meanwhile is seen; a status that
            // cannot be read refuses the call (fail closed).
            LisansSonucu? lisans = null;
            try { lisans = _lisans(); }
            catch (Exception ex) { Gunluk("hata", $"Lisans durumu okunamadi ({ad}): {ex.Message}"); }
            if (lisans is not { AraclarAcik: true })
                return Hata(id, RpcHataKodu.LisansGecersiz,
                    $"Lisans gecerli degil; {ad} calistirilmadi. {lisans?.Aciklama ?? "Lisans durumu okunamadi."} Ayrinti: renretec_durum.",
                    new JsonObject { ["durum"] = lisans?.Durum.ToString() });
        }

        // Checked here because Denetle accepts a missing expectation and would report a malformed
        // one as a different document.
        string? belge = null;
        if (argumanlar[BelgeBaglami.ParametreAdi] is { } bd)
        {
            if (bd is not JsonValue bv || !bv.TryGetValue<string>(out belge) || !BelgeBaglami.GecerliBicim(belge))
                return Hata(id, RpcHataKodu.GecersizParametre,
                    "belge gecersiz: bir onceki Revit yanitindaki _belge.tanitici ya da _belge.anlik bekleniyor.");
        }
        else if (arac.Sozlesme.BelgeKullanir && !arac.SaltOkunur)
            return Hata(id, RpcHataKodu.GecersizParametre,
                $"belge ZORUNLU: {ad} modele yazar; bir onceki Revit yanitindaki _belge.tanitici ya da _belge.anlik verin (orn. renretec_model_bilgi).");

        var iz = BelgeBaglami.Baslat(belge);
        using var sure = CancellationTokenSource.CreateLinkedTokenSource(_kapat.Token);
        sure.CancelAfter(_zamanAsimi);
        try
        {
            // The tool's task is awaited, never raced against a timer: a job already running in Revit
            // owns its answer, and only the token tells the tool the time is up.
            var sonuc = await arac.CalistirAsync(argumanlar, sure.Token).ConfigureAwait(false);
            if (iz.Son is { } son && sonuc is JsonObject o) o["_belge"] = son.Json();
            return Yanit(id, new JsonObject
            {
                ["content"] = new JsonArray(new JsonObject
                {
                    ["type"] = "text",
                    ["text"] = sonuc?.ToJsonString(Yazim) ?? "null",
                }),
            });
        }
        catch (OperationCanceledException) when (sure.IsCancellationRequested)
        {
            return Hata(id, RpcHataKodu.ZamanAsimi,
                $"{ad} {_zamanAsimi.TotalSeconds:0.#} sn icinde bitmedi (ayarlar.json aracZamanAsimiSn).");
        }
        catch (AracHatasi h)
        {
            return Hata(id, h.Kod, h.Message, h.Veri?.DeepClone());
        }
        catch (Exception ex)
        {
            Gunluk("hata", $"{ad}: {ex}");
            return Hata(id, RpcHataKodu.IcHata, $"{ad} beklenmeyen hata: {ex.Message}");
        }
        finally
        {
            BelgeBaglami.Bitir();
        }
    }

    private static JsonObject Yanit(JsonNode? id, JsonNode sonuc) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = sonuc };

    private static JsonObject Hata(JsonNode? id, int kod, string mesaj, JsonNode? veri = null)
    {
        var hata = new JsonObject { ["code"] = kod, ["message"] = mesaj };
        // data travels only when the tool gave one.
        if (veri != null) hata["data"] = veri;
        return new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = hata };
    }

    /// <summary>
    /// One line of compact JSON per answer. An answer over the framer's limit is not sent: the client
    /// gets -32005 under the same id instead.
    /// </summary>
    private async Task YazAsync(NetworkStream akis, SemaphoreSlim kilit, JsonObject yanit)
    {
        string metin;
        try { metin = yanit.ToJsonString(Yazim); }
        catch (Exception ex)
        {
            Gunluk("hata", "Yanit yazilamadi: " + ex);
            metin = Hata(yanit["id"]?.DeepClone(), RpcHataKodu.IcHata, "Yanit yazilamadi: " + ex.Message).ToJsonString(Yazim);
        }
        var bayt = Encoding.UTF8.GetByteCount(metin);
        if (bayt > JsonCerceveOkuyucu.VarsayilanAzamiBayt)
            metin = Hata(yanit["id"]?.DeepClone(), RpcHataKodu.YanitCokBuyuk,
                $"Yanit {bayt} bayt; {JsonCerceveOkuyucu.VarsayilanAzamiBayt} bayt sinirini asti ve gonderilmedi (sonucu kucultun).").ToJsonString(Yazim);
        var veri = Encoding.UTF8.GetBytes(metin + "\n");
        await kilit.WaitAsync().ConfigureAwait(false);
        try { await akis.WriteAsync(veri).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { }
        finally { kilit.Release(); }
    }

    /// <summary>A log that cannot be written never stops the server.</summary>
    private void Gunluk(string seviye, string mesaj)
    {
        try { _gunluk.Yaz(seviye, mesaj); }
        catch (Exception) { }
    }

    /// <summary>
    /// Stops listening, cancels the calls in flight (their tokens are linked to the server's) and
    /// closes every connection. Safe to call twice; never throws.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _kapandi, 1) != 0) return;
        try { _kapat.Cancel(); } catch (Exception) { }
        try { _dinleyici?.Stop(); } catch (Exception) { }
        foreach (var istemci in _baglantilar.Keys)
        {
            try { istemci.Dispose(); } catch (Exception) { }
        }
    }
}
