/*
 * Answers a free-text Turkish question by validating it, reading the model's floors through the
 * runner delegate and passing both to SoruYonlendirici.Yonlendir. When no tool matches, the reply
 * carries anlasildi false and a follow-up text, and nothing is run. When a tool matches, the reply
 * carries the routing. Unless only routing was asked for, it also carries the output of the first
 * tool in the injected list whose Ad equals the routed name.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sorgu;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Soru;

/// <summary>
/// Serbest Türkçe SORUYU uygun SABİT araca yönlendirir ve gerçek modele çalıştırır
/// (salt okunur). Eşlenemeyen soru TAHMİN EDİLMEZ: {"anlasildi":false}
/// döner; hiçbir araç çalışmaz.
/// </summary>
public sealed class SoruAraci : IArac
{
    /// <summary>
    /// Invoked like a delegate with a lambda over the model plus the cancellation token; the floor
    /// query below expects its awaited result to be a JSON array.
    /// </summary>
    private readonly OkuyucuCalistirici _calistir;
    /// <summary>
    /// Candidate tools for execution; a routed name that matches none of them raises an error
    /// instead of returning a partial reply.
    /// </summary>
    private readonly IReadOnlyList<IArac> _hedefler;
    public SoruAraci(OkuyucuCalistirici c, IReadOnlyList<IArac> hedefler) { _calistir = c; _hedefler = hedefler; }
    public string Ad => "renretec_soru";
    public string Aciklama =>
        "Turkce soruyu uygun sabit araca yonlendirir ve calistirir (orn. \"zemin katta kac kapi var\", " +
        "\"etiketsiz pencereler\", \"Mark tekrari var mi\", \"90 cm'den dar kapilar\", " +
        "\"kapi onunde engel var mi\"). Eslenemeyen soru tahmin edilmez: 'sorulacak' doner. " +
        "yalnizYonlendir: true ise yalniz hangi aracin hangi parametreyle cagrilacagini verir. " +
        "Salt okunur.";
    public bool SaltOkunur => true;
    public bool LisansGerekir => true;
    public JsonObject GirdiSemasi => Sema.Nesne(
        ("soru", "string", "Turkce soru.", true),
        ("yalnizYonlendir", "boolean", "true: araci calistirmaz, yalniz yonlendirmeyi verir.", false));

    public async Task<JsonNode> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        // Rejects a missing, non-string, blank or over-500-character question before the model is
        // touched.
        if (p["soru"] is not JsonValue sv || !sv.TryGetValue<string>(out var soru) ||
            string.IsNullOrWhiteSpace(soru) || soru.Length > 500)
            throw new AracHatasi(-32602, "soru 1-500 karakter dize olmali.");
        bool yalniz = false;
        // An absent key or an explicit JSON null (the indexer returns null for both) leaves yalniz
        // false; any other non-boolean value is an error.
        if (p["yalnizYonlendir"] is { } yk)
        {
            if (yk is not JsonValue yv || !yv.TryGetValue<bool>(out yalniz))
                throw new AracHatasi(-32602, "yalnizYonlendir true ya da false olmali.");
        }
        // kat bağlamı: modelden katların kimliği, adı ve kotu okunur
        var katlar = (await _calistir(o => new JsonArray(o.Katlar()
            .Select(k => (JsonNode?)new JsonObject { ["id"] = k.Id, ["ad"] = k.Ad, ["kotMm"] = k.KotMm })
            .ToArray()), iptal).ConfigureAwait(false))
            .AsArray().Select(k => new KatBilgisi(k!["id"]!.GetValue<long>(),
                k["ad"]!.GetValue<string>(), k["kotMm"]!.GetValue<double>())).ToList();

        var y = SoruYonlendirici.Yonlendir(soru, katlar);
        var yanit = new JsonObject { ["soru"] = soru };
        if (y.Arac is null)
        {
            yanit["anlasildi"] = false; yanit["sorulacak"] = y.SoruMetni;
            return yanit;
        }
        yanit["anlasildi"] = true;
        // The parameters are deep-cloned because a JsonNode can have only one parent; the original
        // stays detached and is the object handed to the target tool below.
        yanit["yonlendirme"] = new JsonObject
        {
            ["arac"] = y.Arac, ["parametreler"] = y.Parametreler.DeepClone(), ["gerekce"] = y.Gerekce
        };
        if (yalniz) return yanit;

        var hedef = _hedefler.FirstOrDefault(a => a.Ad == y.Arac)
                    ?? throw new AracHatasi(-32603, "Yonlendirilen arac kayitli degil: " + y.Arac);
        yanit["sonuc"] = await hedef.CalistirAsync(y.Parametreler, iptal).ConfigureAwait(false);
        return yanit;
    }
}
