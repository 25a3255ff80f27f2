/*
 * Builds the settings for a dimension plan by copying the request's `ayar` object over a fresh set
 * of defaults. Keys present in the request replace defaults and unknown keys are added. The typed
 * readers then look values up in the merged `Ham` object.
 */
using System.Text.Json.Nodes;

// Ölçü ayar nesnesi. İstekte `ayar` anahtarı varsa belgelenmiş varsayılanlar
// üstüne birleşir; yoksa varsayılanlar kullanılır.

namespace Renretec.Core.Olculendirme;

/// <summary>Ölçü plânı ayarları; mesafeler kâğıt biriminde.</summary>
public sealed class OlcuAyar
{
    public readonly JsonObject Ham;
    private OlcuAyar(JsonObject ham) => Ham = ham;

    public static JsonObject Varsayilan() => new()
    {
        ["ilkMesafeKagit"] = 10.0, ["aralikKagit"] = 7.0, ["icMesafeKagit"] = 5.0,
        ["birlesTol"] = 1.0, ["yakinKagit"] = 0.5,
        ["karakterGenKagit"] = 1.8, ["metinPayKagit"] = 0.5, ["metinYukKagit"] = 2.5,
        ["disYuz"] = "bitmis", ["aciklikRef"] = "kenar",
        ["karsiCepheTekrar"] = false,
        ["tercihTaraf"] = new JsonObject { ["X"] = "G", ["Y"] = "B" },
        ["uclariKirp"] = true, ["girintiEsikKagit"] = 30.0,
        ["aciliDuvar"] = "hizali", ["egriDuvar"] = "yay",
        ["cokBlok"] = "birlikte", ["gizliCephe"] = "yerel",
        ["ozelHacim"] = "yerel", ["lKol"] = "yerel", ["lKolMinMm"] = 300.0
    };

    public static OlcuAyar Al(JsonObject g)
    {
        // A new default object is built on each call, so merging request values never changes
        // defaults used by another call.
        var d = Varsayilan();
        if (OlcuPy.Al(g, "ayar") is JsonObject a)
            foreach (var k in a) d[k.Key] = k.Value?.DeepClone();
        return new OlcuAyar(d);
    }

    public double S(string k) => OlcuPy.F(Ham[k]);
    public bool Esit(string k, string s) => OlcuPy.DizeEsit(Ham[k], s);
    public bool D(string k) => OlcuPy.Dogru(Ham[k]);
    public double Tol => S("birlesTol");
    /// <summary>
    /// Reads the preferred side for an axis from the nested object; with the defaults, "X" gives
    /// "G" and "Y" gives "B".
    /// </summary>
    public string Tercih(string eks) => OlcuPy.Dize(Ham["tercihTaraf"]?[eks]);
}
