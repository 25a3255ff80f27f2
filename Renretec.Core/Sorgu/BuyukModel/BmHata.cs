using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Sorgu.BuyukModel;

/// <summary>
/// Büyük model yolunun hata kabukları: -32008/-32006'da
/// <c>veri.yenidenBasla: true</c> varsayılı.
/// </summary>
public static class BmHata
{
    /// <summary>veri.sebep taşıyan hata; -32008/-32006'da
    /// yenidenBasla varsayılan.</summary>
    public static AracHatasi Yeni(int kod, string sebep)
    {
        var veri = new JsonObject { ["sebep"] = sebep };
        // Only these two codes get yenidenBasla; other codes carry just sebep.
        if (kod == -32008 || kod == -32006)
            veri["yenidenBasla"] = true;
        return new AracHatasi(kod, sebep, veri);
    }

    /// <summary>AracHatasi'nın sebebi (veri.sebep yoksa mesaj).</summary>
    public static string Sebep(AracHatasi h)
    {
        // Falls back to the exception message when veri is absent or sebep is not a string.
        return h.Veri?["sebep"] is JsonValue v && v.TryGetValue(out string? s) ? s : h.Message;
    }

    /// <summary>Yanıt-nesnesi kabuğu ("hata": {"kod","sebep"}).</summary>
    public static JsonObject Nesne(AracHatasi h)
    {
        return new JsonObject
        {
            ["hata"] = new JsonObject { ["kod"] = h.Kod, ["sebep"] = Sebep(h) }
        };
    }

    /// <summary>Geçersiz parametre (-32602, sebepli).</summary>
    public static AracHatasi Parametre(string sebep) => Yeni(RpcHataKodu.GecersizParametre, sebep);
}
