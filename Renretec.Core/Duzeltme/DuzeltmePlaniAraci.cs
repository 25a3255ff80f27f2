/*
 * Turns findings into a correction plan and previews it without writing to the model.
 * CalistirAsync reads the findings, settings, paging values and the optional inline model from the
 * input. When a model is supplied it answers at once with kaynak "model". Otherwise it asks the
 * source runner to collect a Revit model for the needed items, along with the document identity.
 * Yanit then computes the plan, builds one page of the approval summary and assembles the response
 * the apply tool later needs back.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Duzeltme.Plan;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Duzeltme;

/// <summary>
/// Duzeltme PLANINI olusturan ve onizleyen bakim araci: salt okunur, lisans gerektirir.
/// Istege bagli 'model' verilirse Revit'e gidilmez; aksi halde model Revit kaynagindan toplanir.
/// </summary>
public sealed class DuzeltmePlaniAraci : IArac
{
    /// <summary>
    /// Plan core passed to Hesapla for every request, whichever source supplied the model.
    /// </summary>
    private readonly DuzeltmePlani _dz;
    /// <summary>
    /// Runner invoked with a callback and the cancellation token; used only when the input carries
    /// no 'model'.
    /// </summary>
    private readonly DuzeltmeKaynakCalistirici _kaynak;

    public DuzeltmePlaniAraci(DuzeltmePlani dz, DuzeltmeKaynakCalistirici kaynak)
    { _dz = dz; _kaynak = kaynak; }

    public string Ad => "renretec_duzeltme_plani";
    public string Aciklama =>
        "Bulgulari duzeltme PLANINA cevirir ve onizler (model DEGISMEZ): recete (adaylar, islemler), onizleme (fark, risk, geri " +
        "alinabilirlik, kapi), Turkce onay ozeti ve onayKodu (XXXX-XXXX) + planAnligi. Uygulamak icin renretec_duzeltme_uygula'ya " +
        "ayni bulgular, onayKodu ve planAnligi verilir. urunYazimi: plan urunde Revit'e yazilabilir mi (yazilan turler: PARAM_ATA, " +
        "ETIKET_EKLE, TASI, TIP_DEGISTIR, SEVIYE_ATA). Istege bagli 'model' (duzeltme.md §1.5 bicimi) verilirse Revit'e gidilmez. " +
        "Salt okunur.";
    public bool SaltOkunur => true;
    public bool LisansGerekir => true;
    public AracSozlesmesi Sozlesme => new(
        YanEtki: "yok", Izin: "okuma", BelgeKullanir: true, RevitYillari: AracSozlesmesi.TumYillar,
        BilinenSinirlar:
        [
            "Revit dokumu best-effort: gecis (bosluk) geometrisi, sistem/baglanti ve etiket kutulari " +
            "yaklasik [CIKARIM].",
            "Revit icinde hic calistirilmadi; yalniz Revit'siz testler var.",
        ],
        Testler: ["renretec_duzeltme_plani"]);

    public JsonObject GirdiSemasi
    {
        get
        {
            // Only 'bulgular' is required; every other key is optional and falls back to a
            // default.
            var s = DuzeltmePlanAraclari.Semasi(
                ("bulgular", DuzeltmePlanAraclari.BulguSemasi()),
                ("ayar", DuzeltmePlanAraclari.T_("object",
                    "Cekirdek ayarlari (duzeltme.md §13; orn. onEk, markBicimi, secim {planId: adayNo}). Verilmeyen anahtar " +
                    "cekirdek varsayilanini alir.")),
                ("azami", DuzeltmePlanAraclari.T_("integer",
                    "Onay ozeti sayfa boyu 1-100 (varsayilan ayar.azami = 20).")),
                ("atla", DuzeltmePlanAraclari.T_("integer", "Onay ozetinde atlanacak plan sayisi (varsayilan 0).")),
                ("ayrinti", DuzeltmePlanAraclari.T_("boolean",
                    "Varsayilan true: recete ve onizleme tam doner. false: yalniz ozet, onayKodu, urunYazimi.")),
                ("model", DuzeltmePlanAraclari.T_("object",
                    "Istege bagli sahte model (duzeltme.md §1.5). Verilirse Revit'e gidilmez; cikti cekirdegin referans " +
                    "ciktisiyla aynidir.")));
            s["required"] = new JsonArray("bulgular");
            return s;
        }
    }

    public Task<JsonNode> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        var bulgular = DuzeltmePlanAraclari.Bulgular(p);
        var ayar = DuzeltmePlanAraclari.Ayar(p);
        var b = DuzeltmePlanAraclari.Model(p);
        // An absent 'ayrinti' means true, so full output is the default.
        bool ayrinti = DuzeltmePlanAraclari.Bool(p, "ayrinti") ?? true;
        // The paging nodes are cloned because a System.Text.Json node already attached to the
        // input cannot be placed under another parent. An absent 'azami' stays null so the summary
        // code picks its own default.
        JsonNode? azami = p["azami"]?.DeepClone();
        JsonNode atla = p["atla"]?.DeepClone() ?? DzPy.I(0);
        // The inline-model path passes no document identity, so planAnligi comes out null.
        if (b is not null)
            return Task.FromResult<JsonNode>(Yanit(b, bulgular, ayar, azami, atla, ayrinti, null, "model"));
        var istek = DuzeltmePlanAraclari.Toplanacak(bulgular);
        // The model and the identity are both read from the same source inside the callback.
        // Toplanacak narrows what is collected to what the findings ask for.
        return _kaynak(k => Yanit(k.Model(istek), bulgular, ayar, azami, atla, ayrinti, k.Kimlik, "revit"), iptal);
    }

    private JsonObject Yanit(JsonObject mj, JsonArray bulgular, JsonObject ayar, JsonNode? azami, JsonNode atla,
        bool ayrinti, BelgeKimligi? kim, string kaynak)
    {
        // The result bundles the model (M), the preview (On) and the recipe used below.
        var h = DuzeltmePlanAraclari.Hesapla(_dz, mj, bulgular, ayar);
        var ozet = DuzeltmePlani.OnayOzeti(h.M, h.On, azami, atla, ayar);
        // Invalid paging comes back from OnayOzeti as a 'hata' key rather than an exception. It is
        // turned into an error carrying DZ-SAYFA here, for example atla equal to the plan count.
        if (ozet["hata"] is not null)
            throw DuzeltmePlanAraclari.Gecersiz("azami 1-100 ve 0 <= atla < plan sayisi tam sayi olmali (DZ-SAYFA).",
                new JsonObject { ["hata"] = "DZ-SAYFA" });
        var yanit = new JsonObject
        {
            ["kaynak"] = kaynak,
            ["belge"] = DzPy.K(h.On["belge"]),
            ["planAnligi"] = kim?.Anlik,
            ["onayKodu"] = DzPy.K(h.On["onayKodu"]),
            ["planOzeti"] = DuzeltmePlanAraclari.PlanOzeti(h.Recete["planlar"]),
            ["ozet"] = ozet,
            ["urunYazimi"] = DuzeltmePlanAraclari.UrunYazimi(h),
        };
        // When ayrinti is false, only the summary, the approval code and urunYazimi remain in the
        // response.
        if (ayrinti) { yanit["recete"] = DzPy.K(h.Recete); yanit["onizleme"] = DzPy.K(h.On); }
        // Added last, so it appears after all other keys in the response.
        yanit["sonrakiAdim"] =
            "Onay icin renretec_duzeltme_uygula: ayni bulgular ve ayar, onayKodu, planAnligi, planOzeti, kapsam (\"HEPSI\" " +
            "ya da {sira, kodlar}); once onizle (varsayilan), sonra onizle:false.";
        return yanit;
    }
}
