/*
 * Audits the linear dimensions already present in a view without touching the model, taking its
 * data either from a caller-supplied audit input or from the document. Both paths build one JSON
 * input object, pass it to OlcuYazim.Kos and wrap the result with Yanit, which adds the view
 * header, a text summary and any notes. The document path runs inside the _calistir delegate,
 * whose context object's Dok call yields the view's collected input, its existing dimensions and
 * its notes.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Olculendirme;

/// <summary>renretec_olcu_denetimi: bir görünüşteki mevcut doğrusal ölçüleri denetler. Yalnız okuma;
/// model değişmez.</summary>
public sealed class OlcuDenetimiAraci : IArac
{
    /// <summary>
    /// Runner that executes a lambda against the document context and returns its result as the
    /// tool's task; only the document path uses it.
    /// </summary>
    private readonly OlculendirmeCalistirici _calistir;
    public OlcuDenetimiAraci(OlculendirmeCalistirici c) => _calistir = c;

    public string Ad => "renretec_olcu_denetimi";
    public string Aciklama =>
        "Bir plan görünüşündeki MEVCUT doğrusal ölçüleri denetler (salt okunur): O01 eksik aks ölçüsü, O02 " +
        "tekrar, O03 ara toplam, O04 kopuk zincir, O05 metin çakışması, O06 çakışan hat, O07 ölçüsüz " +
        "açıklık, O08 sıfır segment, O09 toplam yok. gorunusId verilmezse etkin görünüş. İsteğe bağlı " +
        "'girdi' (islem denetim) ile Revit'siz koşar.";
    public bool SaltOkunur => true;
    public bool LisansGerekir => true;
    public AracSozlesmesi Sozlesme => new("yok", "okuma", true, AracSozlesmesi.TumYillar,
        new[] { "Revit icinde hic calistirilmadi; yalniz Revit'siz testler var.",
                "Yalnız yatay/düşey doğrusal ölçüler denetlenir; hizalı/açılı ve doğrusal olmayan ölçüler atlanır (notlar'da sayılır).",
                "Mevcut ölçünün referans türü bilinmez ('<ElementId>:?'); denetim eleman kimliğiyle yapılır (tasarım §7)." },
        new[] { "olculendirme araci" });

    public JsonObject GirdiSemasi => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["gorunusId"] = new JsonObject { ["type"] = "number",
                ["description"] = "Görünüş kimliği (ElementId). Verilmezse etkin görünüş." },
            ["ayar"] = new JsonObject { ["type"] = "object",
                ["description"] = "Denetim ayarları (ör. birlesTol, metinYukKagit). Verilmeyen varsayılanı alır." },
            ["girdi"] = new JsonObject { ["type"] = "object",
                ["description"] = "Gelişmiş/test: tasarım §7 denetim girdisi (islem denetim). " +
                    "gorunusId/ayar ile birlikte verilmez." }
        }
    };

    public Task<JsonNode?> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        // A non-null result means the caller supplied its own audit input; it is read with
        // Islemler, whose only entry is denetim, and with gorunusId and ayar as the keys the
        // schema says must not come with it.
        var g = OlcuYazim.Girdi(p, Islemler, new[] { "gorunusId", "ayar" });
        if (g != null)
        {
            // The operation is overwritten to denetim so the input is always audited; this path
            // has no view or notes, so Yanit gets null and an empty list.
            g["islem"] = "denetim";
            return Task.FromResult<JsonNode?>(Yanit("girdi", null, g, OlcuYazim.Kos(g), Array.Empty<string>()));
        }
        long? gid = OlcuYazim.GorunusParam(p, false);
        var ayar = OlcuYazim.Ayar(p);
        // Everything that reads the document happens inside this lambda; the view id and settings
        // are taken from p beforehand.
        return _calistir(k =>
        {
            var d = k.Dok(gid);
            // Each part is deep-cloned because a System.Text.Json node that already has a parent
            // cannot be added to another object, and cloning leaves d unchanged. Missing wall,
            // grid and opening lists become empty arrays, and the existing dimensions come from
            // d.Mevcut rather than from d.Girdi.
            var c = new JsonObject
            {
                ["islem"] = "denetim",
                ["gorunus"] = d.Girdi["gorunus"]?.DeepClone(),
                ["duvarlar"] = d.Girdi["duvarlar"]?.DeepClone() ?? new JsonArray(),
                ["akslar"] = d.Girdi["akslar"]?.DeepClone() ?? new JsonArray(),
                ["acikliklar"] = d.Girdi["acikliklar"]?.DeepClone() ?? new JsonArray(),
                ["olculer"] = d.Mevcut.DeepClone()
            };
            // Settings are attached only when given; otherwise the key is absent.
            if (ayar != null) c["ayar"] = ayar;
            return Yanit("revit", d.Gorunus, c, OlcuYazim.Kos(c), d.Notlar);
        }, iptal);
    }

    private static readonly string[] Islemler = { "denetim" };
    private static JsonObject Yanit(string kaynak, OlcuGorunusu? gor, JsonObject g, JsonObject c,
        IReadOnlyList<string> notlar)
    {
        // The view section inside the input is the scale source when no document view is known, as
        // on the supplied-input path.
        var gor2 = g["gorunus"] as JsonObject;
        // Number of dimensions handed to the audit; 0 when the input has no olculer array.
        int adet = (g["olculer"] as JsonArray)?.Count ?? 0;
        string? gorAd = gor?.Ad;
        // The scale comes from the document view when there is one, otherwise from the input's
        // gorunus.olcek, which may be null.
        JsonNode? gorOlcek = gor != null ? JsonValue.Create(gor.Olcek) : gor2?["olcek"];
        // On the supplied-input path the view id is null and only the input's scale is echoed,
        // cloned so it stays attached to g.
        var sonuc = new JsonObject
        {
            ["kaynak"] = kaynak,
            ["gorunus"] = gor != null
                ? new JsonObject { ["id"] = gor.Id, ["ad"] = gor.Ad, ["tur"] = gor.Tur, ["olcek"] = gor.Olcek }
            : new JsonObject { ["id"] = null, ["olcek"] = gor2?["olcek"]?.DeepClone() },
            ["ozet"] = OlcuYazim.DenetimOzeti(c, OlcuYazim.GorunusMetni(gorAd, gorOlcek), adet),
            ["denetim"] = c,
        };
        // The notes key is added only when at least one note exists, so the supplied-input path
        // never has it.
        if (notlar.Count > 0) sonuc["notlar"] = OlcuYazim.DiziS(notlar);
        return sonuc;
    }
}
