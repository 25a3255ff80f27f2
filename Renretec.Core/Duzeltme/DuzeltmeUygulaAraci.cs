/*
 * Applies fix plans that an earlier planning call approved. It either dry-runs them or writes them
 * to the model in one gated transaction. CalistirAsync validates the input through Oku. A supplied
 * fake model goes straight to Calis with no writer; otherwise Calis runs inside the _yazici
 * delegate with the writer's model and document identity. Calis recomputes the plan, requires the
 * approval code, plan summary and snapshot to match, and dry-runs Uygula on a model copy to
 * collect write blockers. Previews return that result. Writes pass the gate and record the applied
 * entry in the per-document log.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Duzeltme.Plan;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Duzeltme;

public sealed class DuzeltmeUygulaAraci : IArac
{
    /// <summary>
    /// Planning engine, handed to Hesapla on every run to rebuild the plan from the current model.
    /// </summary>
    private readonly DuzeltmePlani _dz;
    /// <summary>
    /// Delegate that runs a callback with a live writer and returns its result as a Task. The
    /// cancellation token is passed through to it.
    /// </summary>
    private readonly DuzeltmeYaziciCalistirici _yazici;
    /// <summary>
    /// Per-document application log keyed by document identifier: read via GunlukKopya before the
    /// dry run and appended via UygulamaEkle after a successful write.
    /// </summary>
    private readonly DuzeltmeGunlukDeposu _gunluk;

    public DuzeltmeUygulaAraci(DuzeltmePlani dz, DuzeltmeYaziciCalistirici yazici,
                               DuzeltmeGunlukDeposu gunluk)
    { _dz = dz; _yazici = yazici; _gunluk = gunluk; }

    public string Ad => "renretec_duzeltme_uygula";

    public string Aciklama =>
        "renretec_duzeltme_plani'nin onayladigi planlari uygular. onizle varsayilan TRUE: model " +
        "degismez, cekirdek KURU kosumu (onay sonucu, fark, kapi, islem adi) doner. onizle:false: " +
        "onayKodu, planAnligi ve planOzeti ZORUNLU; plan anindan sonra model degistiyse reddedilir; " +
        "yazma YALNIZ kapidan (KAPI-v2), tek Revit islemi 'Renretec Duzelt <kodlar> x<n>'. Urunde " +
        "yazilan turler: PARAM_ATA, ETIKET_EKLE, TASI, TIP_DEGISTIR, SEVIYE_ATA; baska tur (SIL, " +
        "OLUSTUR, KAPAK_KOY, SISTEM_TIPI_ATA, ODA_YERLESTIR) iceren onay BUTUNUYLE reddedilir. " +
        "Paylasimli modelde yalniz onizleme. Gunluk bellekte (geri alma: renretec_duzeltme_geri_al).";

    /// <summary>
    /// False because the non-preview path changes the model.
    /// </summary>
    public bool SaltOkunur => false;
    public bool LisansGerekir => true;

    /// <summary>
    /// Built anew on every read; the notes mirror the limits enforced in Calis (allowed kinds,
    /// single part, preview only on shared models).
    /// </summary>
    public AracSozlesmesi Sozlesme => new AracSozlesmesi(
        "model-yazar", "yazma", true, AracSozlesmesi.TumYillar,
        new[]
        {
            "Yazilan turler yalniz PARAM_ATA, ETIKET_EKLE, TASI, TIP_DEGISTIR, SEVIYE_ATA; tek " +
                "parca, HEPSI_YA_DA_HICBIRI.",
            "Uygulama gunlugu BELLEKTE tutulur (belge basina); Revit kapaninca kaybolur, diske " +
                "yazilmaz. Ondan sonra geri alma yalniz Revit'in kendi Geri Al'i ile.",
            "Paylasimli (workshared) modelde bu arac YALNIZ onizleme calisir; eleman sahipligi " +
                "(checkout) on denetimi henuz yok.",
            "Revit icinde hic calistirilmadi; yalniz Revit'siz testler var."
        },
        new[] { "renretec_duzeltme_uygula" });

    public JsonObject GirdiSemasi
    {
        get
        {
            // Shared definition for the three index-list fields. Each use gets a DeepClone because
            // a JsonNode can have only one parent, and attaching the same instance twice would
            // throw.
            var diziTanim = new JsonObject
            {
                ["type"] = "array",
                ["description"] = "Sira numaralari ya da \"a-b\" araliklari (onay ozetindeki sira)."
            };
            var s = DuzeltmePlanAraclari.Semasi(
                ("bulgular", DuzeltmePlanAraclari.BulguSemasi()),
                ("ayar", DuzeltmePlanAraclari.T_("object",
                    "renretec_duzeltme_plani'na verilen ayarin AYNISI.")),
                ("onayKodu", DuzeltmePlanAraclari.T_("string", "renretec_duzeltme_plani yanitindaki onayKodu (XXXX-XXXX).")),
                ("planAnligi", DuzeltmePlanAraclari.T_("string",
                    "renretec_duzeltme_plani yanitindaki planAnligi. onizle:false iken ZORUNLU; " +
                    "belge o andan beri degistiyse reddedilir.")),
                ("planOzeti", DuzeltmePlanAraclari.T_("string",
                    "renretec_duzeltme_plani yanitindaki planOzeti. onizle:false iken ZORUNLU; ayni " +
                    "bulgulardan baska islemler cikarsa reddedilir.")),
                ("kapsam", new JsonObject
                {
                    ["description"] = "\"HEPSI\" (yalniz otomatik + tek tek onay istemeyen) ya da " +
                        "{sira: [3, \"5-8\"], kodlar: [\"D03\"]}."
                }),
                ("tekTekOnay", (JsonObject)diziTanim.DeepClone()),
                ("reddet", (JsonObject)diziTanim.DeepClone()),
                ("muhendisOnayi", (JsonObject)diziTanim.DeepClone()),
                ("mod", DuzeltmePlanAraclari.T_("string",
                    "HEPSI_YA_DA_HICBIRI (varsayilan; urunde yazilan tek mod) ya da PLAN_BAZINDA " +
                    "(yalniz onizleme).")),
                ("parcala", DuzeltmePlanAraclari.T_("boolean",
                    "Onizlemede parcalamaya izin (urunde birden cok parca yazilmaz).")),
                ("onizle", DuzeltmePlanAraclari.T_("boolean", "Varsayilan true: model degismez. false: kapi uzerinden yazar.")),
                ("model", DuzeltmePlanAraclari.T_("object",
                    "Yalniz onizlemede: sahte model (duzeltme.md §1.5); Revit'e gidilmez."))
            );
            // Only bulgular and onayKodu are schema-required; planAnligi and planOzeti become
            // mandatory in Oku only when onizle is false.
            s["required"] = new JsonArray("bulgular", "onayKodu");
            return s;
        }
    }

    /// <summary>
    /// Parsed input. OnayIstegi carries only approval fields (onayKodu, kapsam, index lists) and
    /// UygulaIstegi only mod and parcala, so each core call sees just its own keys.
    /// </summary>
    private sealed record Girdi(JsonArray Bulgular, JsonObject Ayar, string OnayKodu,
        string? PlanAnligi, string? PlanOzeti, JsonObject OnayIstegi, JsonObject UygulaIstegi,
        bool Onizle, JsonObject? Model);

    /// <summary>
    /// Validates in a fixed order and throws the Gecersiz error at the first problem, so the caller
    /// gets one message per attempt.
    /// </summary>
    private static Girdi Oku(JsonObject p)
    {
        bool onizle = YazanArac.Onizle(p);
        var bulgular = DuzeltmePlanAraclari.Bulgular(p);
        var ayar = DuzeltmePlanAraclari.Ayar(p);
        string onayKodu = DuzeltmePlanAraclari.Dize(p, "onayKodu")
            ?? throw DuzeltmePlanAraclari.Gecersiz("onayKodu zorunlu (renretec_duzeltme_plani yanitindaki onayKodu).");
        string? planAnligi = DuzeltmePlanAraclari.Dize(p, "planAnligi");
        // planAnligi is optional for previews, but if present it must pass the document-context
        // format check.
        if (planAnligi is not null && !BelgeBaglami.GecerliBicim(planAnligi))
            throw DuzeltmePlanAraclari.Gecersiz("planAnligi 'pfx-…@…' bicimi olmali (renretec_duzeltme_plani yanitindaki planAnligi).");
        var model = DuzeltmePlanAraclari.Model(p);
        // A fake model is accepted only with onizle true; a write request with a model is rejected
        // before anything runs.
        if (model is not null && !onizle)
            throw DuzeltmePlanAraclari.Gecersiz("model yalniz onizlemede verilir (sahte modele yazilmaz); onizle:false Revit modeline yazar.");
        // For a real write the snapshot must contain '@', because Calis compares the part after it
        // against the document's current snapshot.
        if (model is null && !onizle && (planAnligi is null || !planAnligi.Contains('@')))
            throw DuzeltmePlanAraclari.Gecersiz("onizle:false iken planAnligi zorunlu (renretec_duzeltme_plani yanitindaki planAnligi; 'pfx-…@…').");
        string? planOzeti = DuzeltmePlanAraclari.Dize(p, "planOzeti");
        if (model is null && !onizle && planOzeti is null)
            throw DuzeltmePlanAraclari.Gecersiz("onizle:false iken planOzeti zorunlu (renretec_duzeltme_plani yanitindaki planOzeti).");

        // Onay istegi: yalniz onay alanlari.
        var onayIstegi = new JsonObject { ["onayKodu"] = onayKodu };
        // kapsam is either any JSON object or the exact string "HEPSI"; numbers, other strings,
        // arrays and booleans throw. It is deep-cloned because the node still belongs to p.
        if (p["kapsam"] is { } kapsam)
        {
            if (kapsam is not JsonObject &&
                !(kapsam is JsonValue v && v.TryGetValue<string>(out var hepsi) && hepsi == "HEPSI"))
                throw DuzeltmePlanAraclari.Gecersiz("kapsam \"HEPSI\" ya da {sira, kodlar} olmali.");
            onayIstegi["kapsam"] = kapsam.DeepClone();
        }
        // Each index list is copied only if present; a non-array value throws, and an absent key
        // is simply omitted from the approval request.
        foreach (var ad in new[] { "tekTekOnay", "reddet", "muhendisOnayi" })
        {
            if (p[ad] is { } dizi)
            {
                if (dizi is not JsonArray)
                    throw DuzeltmePlanAraclari.Gecersiz($"{ad} dizi olmali (sira numaralari ya da \"a-b\").");
                onayIstegi[ad] = dizi.DeepClone();
            }
        }

        // Uygulama istegi: yalniz uygulama alanlari.
        var uygula = new JsonObject();
        string? mod = DuzeltmePlanAraclari.Dize(p, "mod");
        if (mod is not null)
        {
            // Any other mode string throws here; PLAN_BAZINDA passes validation but later becomes
            // a write blocker in Calis.
            if (mod is not ("HEPSI_YA_DA_HICBIRI" or "PLAN_BAZINDA"))
                throw DuzeltmePlanAraclari.Gecersiz("mod HEPSI_YA_DA_HICBIRI ya da PLAN_BAZINDA olmali.");
            uygula["mod"] = mod;
        }
        // Set only when Bool yields a value, so an absent or non-boolean parcala leaves the key
        // out.
        if (DuzeltmePlanAraclari.Bool(p, "parcala") is { } parcala) uygula["parcala"] = parcala;

        return new Girdi(bulgular, ayar, onayKodu, planAnligi, planOzeti, onayIstegi, uygula,
            onizle, model);
    }

    /// <summary>
    /// Not async, so validation errors from Oku are thrown directly to the caller rather than
    /// stored in the returned Task.
    /// </summary>
    public Task<JsonNode?> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        var g = Oku(p);
        // Fake-model path: no writer and no identity, so the snapshot check and the log lookup in
        // Calis are skipped.
        if (g.Model is not null)
            return Task.FromResult<JsonNode?>(Calis(null, g.Model, null, g));            // sahte modelde yalniz onizleme
        // The request computed from the findings is handed to the writer's Model call to obtain
        // the model JSON that the plan is recomputed from.
        var istek = DuzeltmePlanAraclari.Toplanacak(g.Bulgular);
        return _yazici(y => Calis(y, y.Model(istek), y.Kimlik, g), iptal);
    }

    /// <summary>
    /// Shared by preview and write. Everything up to the onizle branch is a dry run on copies, so
    /// the model is touched only in the gate callback near the end.
    /// </summary>
    private JsonObject Calis(IDuzeltmeYazici? y, JsonObject mj, BelgeKimligi? kim, Girdi g)
    {
        // Plan anligi denetimi: belge kimligi + plan anindan sonraki degisiklik.
        if (g.PlanAnligi is not null && y is not null)
        {
            // Identity is required only when a snapshot is given with a live writer; without it
            // neither the document nor the time can be checked.
            if (kim is null)
                throw new AracHatasi(-32004, "Belge kimligi okunamadi; planAnligi denetlenemedi. Model degismedi.");
            // Document part first, e.g. "pfx-a@7" yields "pfx-a", which must equal kim.Tanitici
            // exactly; a mismatch means the plan was made for another document.
            if (!string.Equals(BelgeKimlikDuz(g.PlanAnligi), kim.Tanitici, StringComparison.Ordinal))
                throw new AracHatasi(-32006,
                    $"planAnligi baska bir belgeye ait (etkin: '{kim.Baslik}'). Is CALISTIRILMADI; " +
                    "renretec_duzeltme_plani'ni bu belgede yeniden calistirin.");
            // Then the whole snapshot string must equal kim.Anlik; any save or edit since planning
            // changes it and blocks the run.
            if (g.PlanAnligi.Contains('@') && !string.Equals(g.PlanAnligi, kim.Anlik, StringComparison.Ordinal))
                throw new AracHatasi(-32007,
                    "Belge plan anindan sonra degisti (kaydedildi ya da duzenlendi). Is CALISTIRILMADI; " +
                    "renretec_duzeltme_plani'ni yeniden calistirip yeni onayKodu ve planAnligi ile deneyin.");
        }
        // Recomputes the plan from the current model, findings and settings, so the code and
        // summary below are compared against today's result, not the caller's copy.
        var h = DuzeltmePlanAraclari.Hesapla(_dz, mj, g.Bulgular, g.Ayar);
        if (!string.Equals(DzPy.S(h.On["onayKodu"]), g.OnayKodu, StringComparison.Ordinal))
            throw DuzeltmePlanAraclari.Gecersiz(
                "onayKodu bu onizlemeyle uyusmuyor (DZ-ONAY-KOD): bulgular, ayar ya da modelin planin okudugu alanlari degisti. renretec_duzeltme_plani'ni yeniden calistirin.",
                new JsonObject { ["hata"] = "DZ-ONAY-KOD" });
        // planOzeti: ayni bulgulardan bugun baska islemler cikiyorsa reddedilir.
        if (g.PlanOzeti is not null &&
            !string.Equals(DuzeltmePlanAraclari.PlanOzeti(h.Recete["planlar"]), g.PlanOzeti, StringComparison.Ordinal))
            throw DuzeltmePlanAraclari.Gecersiz(
                "planOzeti bu planla uyusmuyor (DZ-PLAN-DEGISTI): ayni bulgulardan bugun baska " +
                "islemler cikiyor. renretec_duzeltme_plani'ni yeniden calistirin.",
                new JsonObject { ["hata"] = "DZ-PLAN-DEGISTI" });
        // Approval starts from the initial states. The request is cloned so the stored
        // g.OnayIstegi is not changed by the call.
        var durumlar = DuzeltmePlanAraclari.IlkDurumlar(h.On);
        var onay = DuzeltmePlani.Onayla(h.On, durumlar, (JsonObject)g.OnayIstegi.DeepClone());
        // A rejected approval surfaces the core's error code and list in the error data.
        if (!DzPy.T(onay["kabul"]))
            throw DuzeltmePlanAraclari.Gecersiz($"Onay istegi reddedildi ({DzPy.S(onay["hata"])}).",
                new JsonObject { ["hata"] = DzPy.K(onay["hata"]), ["hatalar"] = DzPy.K(DzPy.G(onay, "hatalar")) });

        // Null on the fake-model path, so the dry run starts from an empty log instead of the
        // document's log.
        string? tanitici = y is null ? null : kim?.Tanitici;
        var gunlukMevcut = tanitici is not null ? _gunluk.GunlukKopya(tanitici) : new JsonArray();
        // Uygula works on a copy m, keeping h.M as the before-state for Fark and for the later Yaz
        // call.
        var m = h.M.Kopya();
        var uy = DuzeltmePlani.Uygula(m, h.On, h.Planlar, (JsonObject)onay["durumlar"]!.DeepClone(),
            (JsonObject)g.UygulaIstegi.DeepClone(), g.Ayar, gunlukMevcut);
        // Approved plan ids; planlarById is keyed by planId with ordinal comparison, and
        // ToDictionary throws if two plans share an id.
        var onaylanan = DzPy.A(onay["onaylanan"]).Select(DzPy.Sz).ToList();
        var planlarById = DzPy.A(h.On["planlar"]).OfType<JsonObject>()
            .ToDictionary(r => DzPy.Sz(r["planId"])!, StringComparer.Ordinal);

        var engeller = new List<JsonObject>();
        // Collects per-plan blockers for the candidate chosen for each approved plan. Indexing
        // planlarById throws if an approved id has no plan.
        foreach (string pid in onaylanan)
            engeller.AddRange(DuzeltmeYazimi.AdayEngelleri(h.M, pid, DuzeltmePlanAraclari.SecilenAday(h.Planlar, pid, planlarById[pid]["secilenAday"])));
        // A missing mode counts as HEPSI_YA_DA_HICBIRI; any other mode adds a plan-independent
        // blocker.
        if ((DzPy.S(DzPy.G(g.UygulaIstegi, "mod")) ?? "HEPSI_YA_DA_HICBIRI") != "HEPSI_YA_DA_HICBIRI")
            engeller.Add(new JsonObject { ["planId"] = null, ["tur"] = "mod",
                ["neden"] = "üründe yalnız HEPSI_YA_DA_HICBIRI yazılır" });
        // More than one part adds a blocker, so a write happens only when the dry run produced
        // exactly one part.
        if (DzPy.Ad(uy["parcalar"]).Count > 1)
            engeller.Add(new JsonObject { ["planId"] = null, ["tur"] = "parca",
                ["neden"] = "birden çok parça üründe yazılmıyor (her parça ayrı Geri Al adımı olurdu); daha az bulguyla çağırın" });
        // The transaction name is taken only from a single part; zero or several parts leave it
        // null.
        string? islemAdi = DzPy.Ad(uy["parcalar"]).Count == 1 ? DzPy.S(uy["parcalar"]![0]!["islemAdi"]) : null;
        // yazilabilir is true only with no blockers and a dry-run result of UYGULANDI, which the
        // write path checks separately below.
        var sonuc = new JsonObject
        {
            ["onizle"] = g.Onizle,
            ["belge"] = DzPy.K(h.On["belge"]),
            ["onayKodu"] = DzPy.K(h.On["onayKodu"]),
            ["onay"] = onay,
            ["uygulama"] = uy,
            ["degisecek"] = DuzeltmePlani.Fark(h.M, m),
            ["islemAdi"] = islemAdi,
            ["yazilabilir"] = engeller.Count == 0 && DzPy.S(uy["sonuc"]) == "UYGULANDI",
            ["yazmaEngelleri"] = DzPy.Dizi(engeller)
        };
        // Preview ends here; nothing was written, and a shared model gets only an informational
        // note rather than an error.
        if (g.Onizle)
        {
            sonuc["modelDegisti"] = false;
            sonuc["revitIslemi"] = false;
            sonuc["not"] = "Onizleme cekirdegin KURU kosumudur (Revit islemi acilmadi). Yazmak icin ayni girdiyle onizle:false ve planAnligi.";
            if (DzPy.T(h.M.Belge["paylasimli"]))
                sonuc["paylasimli"] = "Paylasimli (workshared) modelde bu arac YALNIZ onizleme calisir; eleman sahipligi (checkout) on denetimi henuz yok.";
            return sonuc;
        }

        // Write checks run in order: live writer and identity, not shared, at least one approval,
        // no blockers, then a clean dry run.
        if (y is null || tanitici is null) throw new AracHatasi(-32004, "Yazma yalniz Revit belgesinde.");
        if (DzPy.T(h.M.Belge["paylasimli"]))
            throw new AracHatasi(-32004,
                "Paylasimli (workshared) modelde bu arac YALNIZ onizleme calisir; eleman sahipligi " +
                "(checkout) on denetimi henuz yok. onizle:false reddedildi; model degismedi.");
        if (onaylanan.Count == 0)
            throw DuzeltmePlanAraclari.Gecersiz("Onaylanan plan yok (kapsam/tekTekOnay bos ya da hepsi atlandi); model degismedi.",
                new JsonObject { ["atlanan"] = DzPy.K(onay["atlanan"]) });
        // The message lists each distinct "kind (planId)" pair, e.g. "mod" for a plan-independent
        // blocker and "TASI (p3)" for a plan-specific one.
        if (engeller.Count > 0)
            throw DuzeltmePlanAraclari.Gecersiz("bu işlem türü üründe henüz yazılmıyor: " +
                string.Join(", ", engeller.Select(e => $"{DzPy.PyStr(e["tur"])}{(DzPy.S(e["planId"]) is { } pid ? " ("+pid+")" : "")}").Distinct()) +
                ". Plan BUTUNUYLE reddedildi; hicbir sey yazilmadi (kismi yazma yok).",
                new JsonObject { ["yazmaEngelleri"] = DzPy.K(sonuc["yazmaEngelleri"]) });
        // A null islemAdi also stops the write, since the gate transaction needs a name.
        if (DzPy.S(uy["sonuc"]) != "UYGULANDI" || islemAdi is null)
            throw new AracHatasi(-32004, $"Kuru kosum reddetti ({DzPy.PyStr(uy["hata"])}); model degismedi.",
                new JsonObject { ["sonuc"] = DzPy.K(uy["sonuc"]), ["hata"] = DzPy.K(uy["hata"]),
                    ["cakisma"] = DzPy.K(DzPy.G(uy, "cakisma")), ["basarisiz"] = DzPy.K(DzPy.G(uy, "basarisiz")),
                    ["parcalar"] = DzPy.K(DzPy.G(uy, "parcalar")) });

        // The last entry of the dry run's log supplies both what Yaz writes and the operations
        // passed to MarkKonusu.
        var kayit = DzPy.O(DzPy.A(uy["gunluk"]).Last());
        var onayIslemleri = DzPy.A(kayit["planlar"]).SelectMany(pk => DzPy.A(pk!["islemler"]))
            .Select(i => DzPy.O(i!["islem"])!).ToList();

        // esle is cleared at the start of the callback, so each invocation by the gate fills the
        // mapping from empty.
        var esle = new Dictionary<string, string>(StringComparer.Ordinal);
        var kapi = y.KapidanGecir(islemAdi, d =>
        { esle.Clear(); DuzeltmeYazimi.Yaz(d, h.M, kayit, esle); }, false, DuzeltmeYazimi.MarkKonusu(onayIslemleri));
        // The log entry is mapped through esle, tagged with the gate result, and stored with the
        // dry run's states under this document.
        var doku = DuzeltmeYazimi.Esle(kayit, esle);
        doku["revitKapi"] = DzPy.K(kapi);
        _gunluk.UygulamaEkle(tanitici, doku, DzPy.O(uy["durumlar"]));

        sonuc["modelDegisti"] = true;
        sonuc["revitIslemi"] = true;
        sonuc["kapi"] = kapi;
        sonuc["kayitId"] = DzPy.K(doku["kayitId"]);
        sonuc["olusturulan"] = DzPy.K(doku["olusturulan"]);
        // The full dry-run object is replaced by its result, parts, warnings and states.
        sonuc["uygulama"] = new JsonObject
        {
            ["sonuc"] = DzPy.K(uy["sonuc"]), ["parcalar"] = DzPy.K(uy["parcalar"]),
            ["uyarilar"] = DzPy.K(uy["uyarilar"]), ["durumlar"] = DzPy.K(uy["durumlar"])
        };
        sonuc["not"] = "Uygulama gunlugu BELLEKTE tutulur (belge basina); Revit kapaninca kaybolur, " +
            "diske yazilmaz. Ondan sonra geri alma yalniz Revit'in kendi Geri Al'i ile. Geri almak icin " +
            "renretec_duzeltme_geri_al {kayitId}.";
        return sonuc;
    }

    /// Plan anliginin belge tanitici kismi: '@'dan oncesi.
    private static string BelgeKimlikDuz(string anlik)
    {
        int b = anlik.IndexOf('@');
        // No '@' returns the string unchanged: "pfx-1@9" gives "pfx-1", and "pfx-1" stays "pfx-1".
        return b < 0 ? anlik : anlik[..b];
    }
}
