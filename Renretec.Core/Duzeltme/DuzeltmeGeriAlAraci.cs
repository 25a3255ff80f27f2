/*
 * Undoes an earlier apply record (kayitId) from the per-document journal held in memory.
 * CalistirAsync checks the input, builds the request `ist` and passes `Calis` to `_yazici`.
 * `Calis` builds a model from only the elements the record touched. It then runs `GeriAl` as a
 * forced preview to get decisions and a `geriAlmaKodu`. When `onizle` is false and the caller's
 * code matches, it runs `GeriAl` again on a fresh copy, writes the reverse operations through
 * `KapidanGecir` and stores the outcome back in `_gunluk`.
 */
namespace Renretec.Core.Duzeltme;

using System.Text.Json.Nodes;
using Renretec.Core.Duzeltme.Plan;
using Renretec.Core.Sunucu;

/// <summary>
/// renretec_duzeltme_geri_al (duzeltme.md §5.3; duzeltme_arac.py durum_geri_al) — uygulama kaydini (kayitId)
/// geri alir. Onizleme varsayilan TRUE (model yok); onizle:false geriAlmaKodu zorunlu, ve yalniz onun
/// alinmasiyla kapidan gecer. Gunluk bu oturumun BELLEGINDE. Eski degerler yalniz gunlukten: model yalniz
/// geri alinacak elemanlardan okunur. Paylasimli belgede onizleme serbest; kapiya itme engelli.
/// </summary>
public sealed class DuzeltmeGeriAlAraci : IArac
{
    /// <summary>
    /// Delegate called with a callback and the cancellation token; the callback gets the
    /// `IDuzeltmeYazici` that `Calis` reads the model from and writes through.
    /// </summary>
    private readonly DuzeltmeYaziciCalistirici _yazici;
    /// <summary>
    /// Journal keyed by the document's `Tanitici`. It supplies the apply record, its states and a
    /// journal copy, and `GeriAlmaYaz` receives the undo result.
    /// </summary>
    private readonly DuzeltmeGunlukDeposu _gunluk;

    public DuzeltmeGeriAlAraci(DuzeltmeYaziciCalistirici yazici, DuzeltmeGunlukDeposu gunluk)
    {
        _yazici = yazici;
        _gunluk = gunluk;
    }

    public string Ad => "renretec_duzeltme_geri_al";

    public string Aciklama =>
        "renretec_duzeltme_uygula kaydini (kayitId) geri alir: gunlukteki eski degerlerden ters islemler. "
        + "onizle varsayilan TRUE: model degismez; her islem icin TAMAM / ZATEN / CAKISMA / GERI_ALINAMAZ "
        + "karari ve geriAlmaKodu doner. onizle:false: geriAlmaKodu ZORUNLU; ters islemler yalniz kapidan, "
        + "tek Revit islemi 'Renretec Geri al <kodlar> x<n>' (hepsi ZATEN ise islem acilmaz). Gunluk bellekte; "
        + "Revit kapaninca kaybolur. Paylasimli modelde yalniz onizleme.";

    public bool SaltOkunur => false;
    public bool LisansGerekir => true;

    public AracSozlesmesi? Sozlesme => new(
        "model-yazar", "yazma", true, AracSozlesmesi.TumYillar,
        new[]
        {
            "Uygulama gunlugu BELLEKTE tutulur (belge basina); Revit kapaninca kaybolur, diske yazilmaz. "
            + "Ondan sonra geri alma yalniz Revit'in kendi Geri Al'i ile.",
            "Paylasimli (workshared) modelde bu arac YALNIZ onizleme calisir; eleman sahipligi (checkout) "
            + "on denetimi henuz yok.",
            "Revit icinde hic calistirilmadi; yalniz Revit'siz testler var.",
        },
        new[] { "renretec_duzeltme_geri_al" });

    public JsonObject GirdiSemasi
    {
        get
        {
            var sema = DuzeltmePlanAraclari.Semasi(
                ("kayitId", DuzeltmePlanAraclari.T_("string", "renretec_duzeltme_uygula yanitindaki kayitId (K-n).")),
                ("planlar", new JsonObject { ["type"] = "array", ["description"] = "Istege bagli: yalniz bu planId'ler." }),
                ("kismiGeriAlma", DuzeltmePlanAraclari.T_(
                    "boolean", "Geri alinamaz islem iceren planda geri alinabilenleri al (duzeltme.md §5.3).")),
                ("geriAlmaKodu", DuzeltmePlanAraclari.T_(
                    "string", "onizle:false iken ZORUNLU: onizleme yanitindaki geriAlmaKodu.")),
                ("onizle", DuzeltmePlanAraclari.T_("boolean",
                    "Varsayilan true: model degismez. false: kapi uzerinden yazar.")));
            sema["required"] = new JsonArray("kayitId");
            return sema;
        }
    }

    /// <summary>
    /// All input checks run here, before `_yazici` is called. A missing `kayitId`, or
    /// `onizle:false` without a code, throws before any model access. `ist` carries only `kayitId`,
    /// `planlar` and `kismiGeriAlma` on to `GeriAl`.
    /// </summary>
    public Task<JsonNode> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        var onizle = YazanArac.Onizle(p);
        var kayitId = DuzeltmePlanAraclari.Dize(p, "kayitId")
            ?? throw DuzeltmePlanAraclari.Gecersiz("kayitId zorunlu (renretec_duzeltme_uygula yanitindaki kayitId).");
        var kod = DuzeltmePlanAraclari.Dize(p, "geriAlmaKodu");
        if (!onizle && kod is null)
        {
            throw DuzeltmePlanAraclari.Gecersiz("onizle:false iken geriAlmaKodu zorunlu (once onizleyin).");
        }
        var ist = new JsonObject { ["kayitId"] = kayitId };
        var pl = p["planlar"];
        if (pl is not null)
        {
            // A non-array value rejects the input. So does an array with any element for which
            // `DzPy.S` gives null.
            if (pl is not JsonArray dizi || dizi.Any(x => Plan.DzPy.S(x) is null))
            {
                throw DuzeltmePlanAraclari.Gecersiz("planlar planId dizileri olmali.");
            }
            // The node is cloned because a `JsonNode` that already has a parent in `p` cannot be
            // attached to `ist`.
            ist["planlar"] = pl.DeepClone();
        }
        // `kismiGeriAlma` is set only when the caller supplied it, so when it is absent `GeriAl`
        // applies its own default.
        if (DuzeltmePlanAraclari.Bool(p, "kismiGeriAlma") is { } k)
        {
            ist["kismiGeriAlma"] = k;
        }
        return _yazici(y => Calis(y, ist, kayitId, kod, onizle), iptal);
    }

    private JsonObject Calis(IDuzeltmeYazici y, JsonObject ist, string kayitId, string? kod, bool onizle)
    {
        // The journal is looked up by document identity, so without `Kimlik` nothing can be found
        // and the call fails with -32004.
        var kimlik = y.Kimlik ?? throw new AracHatasi(-32004, "Belge kimligi okunamadi; gunluk bulunamaz.");
        var kayit = _gunluk.Kayit(kimlik.Tanitici, kayitId);
        // Only records whose `tur` is `UYGULAMA` can be undone here; any other record type reports
        // `DZ-KAYIT-YOK` like a missing record.
        if (kayit is null || Plan.DzPy.S(kayit["tur"]) != "UYGULAMA")
        {
            throw DuzeltmePlanAraclari.Gecersiz(
                $"Bu belgede bu Revit oturumunda '{kayitId}' uygulama kaydi yok (DZ-KAYIT-YOK). "
                + "Uygulama gunlugu BELLEKTE tutulur (belge basina); Revit kapaninca kaybolur, diske yazilmaz. "
                + "Ondan sonra geri alma yalniz Revit'in kendi Geri Al'i ile.",
                new JsonObject { ["hata"] = "DZ-KAYIT-YOK" });
        }
        // The ordinal sorted set removes duplicates across plans and keeps the request order
        // stable. Both each operation's `hedef` and every element it created are collected, so the
        // model contains just those elements.
        var kimlikler = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var pk in Plan.DzPy.A(kayit["planlar"]))
        {
            foreach (var ad in Plan.DzPy.A(pk["islemler"]))
            {
                if (Plan.DzPy.S(ad["hedef"]) is { } h)
                {
                    kimlikler.Add(h);
                }
                foreach (var o in Plan.DzPy.Ad(ad["olusturulan"]))
                {
                    kimlikler.Add(Plan.DzPy.Sz(o));
                }
            }
        }
        var model = Plan.DuzeltmePlani.ModelKur(y.Model(new DuzeltmeDokumIstegi(kimlikler.ToList(), System.Array.Empty<long>())));
        var durumlar = _gunluk.Durumlar(kimlik.Tanitici, kayitId);
        var gunlukKopya = _gunluk.GunlukKopya(kimlik.Tanitici);
        // The first pass forces `onizle` to true even in write mode. It runs on `model.Kopya()`
        // and a deep clone of the journal, so `model` and `gunlukKopya` stay unchanged for the
        // second pass.
        var geriIstek = (JsonObject)ist.DeepClone();
        geriIstek["onizle"] = true;
        var onizleme = Plan.DuzeltmePlani.GeriAl(
            model.Kopya(), (JsonArray)gunlukKopya.DeepClone(), durumlar, geriIstek, new JsonObject());
        // Errors whose code starts with `DZ-BELGE` map to -32004; every other rejection maps to
        // -32602.
        if (Plan.DzPy.S(onizleme["sonuc"]) == "REDDEDILDI")
        {
            var h = Plan.DzPy.S(onizleme["hata"]);
            throw new AracHatasi(
                h is not null && h.StartsWith("DZ-BELGE", System.StringComparison.Ordinal) ? -32004 : -32602,
                $"Geri alma reddedildi ({Plan.DzPy.PyStr(onizleme["hata"])}); model degismedi.",
                new JsonObject { ["hata"] = Plan.DzPy.K(onizleme["hata"]) });
        }
        // Built from the preview result. In write mode most of these fields are overwritten
        // further down with the second pass's values.
        var rapor = new JsonObject
        {
            ["onizle"] = onizle,
            ["kayitId"] = kayitId,
            ["kararlar"] = Plan.DzPy.K(onizleme["kararlar"]),
            ["engellenen"] = Plan.DzPy.K(onizleme["engellenen"]),
            ["geriAlmaKodu"] = Plan.DzPy.K(onizleme["geriAlmaKodu"]),
        };
        if (onizle)
        {
            rapor["sonuc"] = "ONIZLEME";
            rapor["modelDegisti"] = false;
            rapor["revitIslemi"] = false;
            rapor["sonrakiAdim"] = "Geri almak icin ayni girdiyle onizle:false ve geriAlmaKodu.";
            // On a shared document the preview still succeeds; it only adds a note.
            if (Plan.DzPy.T(model.Belge["paylasimli"]))
            {
                rapor["paylasimli"] =
                    "Paylasimli (workshared) modelde bu arac YALNIZ onizleme calisir; "
                    + "eleman sahipligi (checkout) on denetimi henuz yok.";
            }
            return rapor;
        }
        // This check sits after the preview branch, so shared documents can still be previewed
        // while writes are refused.
        if (Plan.DzPy.T(model.Belge["paylasimli"]))
        {
            throw new AracHatasi(-32004,
                "Paylasimli (workshared) modelde bu arac YALNIZ onizleme calisir; eleman sahipligi (checkout) "
                + "on denetimi henuz yok. onizle:false reddedildi; model degismedi.");
        }
        // Compares the caller's code, ordinally, with the one the forced preview just produced
        // from the current model and journal. Any difference rejects the call before anything is
        // written.
        if (!string.Equals(kod, Plan.DzPy.S(onizleme["geriAlmaKodu"]), System.StringComparison.Ordinal))
        {
            throw DuzeltmePlanAraclari.Gecersiz(
                "geriAlmaKodu bu onizlemeyle uyusmuyor (DZ-ONAY-KOD): model onizlemeden sonra degisti. Yeniden onizleyin.",
                new JsonObject { ["hata"] = "DZ-ONAY-KOD" });
        }
        var onay = (JsonObject)ist.DeepClone();
        onay["geriAlmaKodu"] = kod;
        var calisma = model.Kopya();
        var gunlukUzunluk = gunlukKopya.Count;
        // This pass receives `gunlukKopya` itself, not a clone, together with the confirmation
        // carrying the code.
        var calistirma = Plan.DuzeltmePlani.GeriAl(calisma, gunlukKopya, durumlar, onay, new JsonObject());
        if (Plan.DzPy.S(calistirma["sonuc"]) == "REDDEDILDI")
        {
            throw new AracHatasi(-32004,
                $"Geri alma reddedildi ({Plan.DzPy.PyStr(calistirma["hata"])}); model degismedi.",
                new JsonObject { ["hata"] = Plan.DzPy.K(calistirma["hata"]), ["kararlar"] = Plan.DzPy.K(Plan.DzPy.G(calistirma, "kararlar")), ["engellenen"] = Plan.DzPy.K(Plan.DzPy.G(calistirma, "engellenen")) });
        }
        // Reverse operations are derived from the stored record and the second pass's decisions.
        var ters = DuzeltmeYazimi.TersListesi(kayit, Plan.DzPy.O(calistirma["kararlar"]));
        var engeller = DuzeltmeYazimi.TersEngelleri(ters, model);
        // If any reverse operation type cannot be written, the whole call is rejected with the
        // distinct types listed, and nothing is written.
        if (engeller.Count > 0)
        {
            throw DuzeltmePlanAraclari.Gecersiz(
                "bu işlem türü üründe henüz yazılmıyor (ters islem): "
                + string.Join(", ", engeller.Select(e => Plan.DzPy.Sz(e["tur"])).Distinct()) + "; hicbir sey yazilmadi.");
        }
        var islemAdi = Plan.DzPy.S(calistirma["islemAdi"]);
        JsonObject? kapi = null;
        // With no `islemAdi` the gate is not called at all, and `modelDegisti`/`revitIslemi` are
        // reported false.
        if (islemAdi is not null)
        {
            // All reverse writes go through one named gate call. The Mark subject list is taken
            // from the second element of each reverse entry.
            kapi = y.KapidanGecir(islemAdi, d => DuzeltmeYazimi.TersYaz(d, model, kayit, ters), false,
                DuzeltmeYazimi.MarkKonusu(ters.Select(x => x.Item2)));
        }
        // The journal is updated after the gate returns, even when no transaction was opened, with
        // the second pass's journal and states.
        _gunluk.GeriAlmaYaz(kimlik.Tanitici, Plan.DzPy.A(calistirma["gunluk"]), kayitId, Plan.DzPy.O(calistirma["durumlar"]));
        rapor["sonuc"] = Plan.DzPy.K(calistirma["sonuc"]);
        rapor["hata"] = Plan.DzPy.K(calistirma["hata"]);
        rapor["kararlar"] = Plan.DzPy.K(calistirma["kararlar"]);
        rapor["engellenen"] = Plan.DzPy.K(calistirma["engellenen"]);
        rapor["islemAdi"] = islemAdi;
        rapor["durumlar"] = Plan.DzPy.K(calistirma["durumlar"]);
        // Example: if the copy had 3 entries and the result has 4, the 4th entry's `kayitId` is
        // reported; if both counts are equal, the value is null.
        rapor["geriAlmaKaydi"] = Plan.DzPy.A(calistirma["gunluk"]).Count > gunlukUzunluk
            ? Plan.DzPy.K(Plan.DzPy.A(calistirma["gunluk"]).Last()["kayitId"]) : null;
        rapor["modelDegisti"] = islemAdi is not null;
        rapor["revitIslemi"] = islemAdi is not null;
        if (kapi is not null)
        {
            rapor["kapi"] = kapi;
        }
        return rapor;
    }
}
