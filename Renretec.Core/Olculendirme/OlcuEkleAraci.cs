/*
 * Validates a request, splits the plan into writable and unwritable chains, and then does all
 * model work inside the runner callback. Inside the callback it checks the view and the approval
 * code against the current model snapshot. It drops chains that already exist in the view and
 * enforces the per-call limit. It then either returns early, or passes the new dimensions through
 * the gate with the preview flag. Every dimension is read back and checked, and the results are
 * collected into one response object.
 */
using System.Text.Json.Nodes;

using Renretec.Core.Duzeltme;
using Renretec.Core.Sunucu;

// renretec_olcu_ekle: planı modele yazar.
//
// OLMAZLAR: EQ/sürülen kısıt YOK; kilitleme YOK.
// Kabul: her yeni ölçü GERİ OKUNUR, plandan ±0,5 mm; uyuşmazsa işlemdeki
// HEPSİ geri alınır ve modelde yeni hiçbir ölçü kalmaz.

namespace Renretec.Core.Olculendirme;

/// <summary>Plandaki boyutları görünüşe ölçü zinciri olarak yazar. İşlem adı
/// 'Renretec Olcu &lt;görünüş adı&gt;' (KAPI-v2).</summary>
public sealed class OlcuEkleAraci : IArac
{
    /// <summary>
    /// The whole view check and write sequence runs inside this delegate, which is the only route
    /// to the model object `y`.
    /// </summary>
    private readonly OlculendirmeYaziciCalistirici _calistir;
    /// <summary>
    /// Caps only the dimensions that would be newly created; chains skipped as already present or
    /// unwritable do not count. The default is 150, and the constructor rejects values below 1.
    /// </summary>
    private readonly int _enCok;

    public OlcuEkleAraci(OlculendirmeYaziciCalistirici c, int enCok = 150)
    {
        if (enCok < 1) throw new ArgumentOutOfRangeException(nameof(enCok));
        _calistir = c;
        _enCok = enCok;
    }

    public string Ad => "renretec_olcu_ekle";

    /// <summary>
    /// The limit is interpolated into the text, so the description always shows the same value that
    /// is checked later.
    /// </summary>
    public string Aciklama =>
        "renretec_olculendirme_plani planını modele yazar: doğrusal ölçü zincirlerini (NewDimension) görünüşe koyar. " +
        $"gorunusId, plan ve onayKodu ZORUNLU; plan değiştirilmişse ya da model plan çıkarıldıktan sonra değiştiyse reddedilir. " +
        $"onizle varsayılan TRUE (model değişmez; işlem açılıp geri alınır, yeni onayKodu döner); yazmak için onizle:false. " +
        $"Islem adi 'Renretec Olcu <görünüş adı>', KAPI-v2. Her ölçü geri okunur (±0,5 mm); uyuşmazsa hepsi geri alınır. " +
        $"Kısıt/EQ/kilit eklenmez. Görünüşte zaten olan zincir atlanır. Çağrı başına en çok {_enCok} ölçü. " +
        "Paylaşımlı modelde yalnız önizleme.";

    public bool SaltOkunur => false;
    public bool LisansGerekir => true;
    public int EnCok => _enCok;

    public AracSozlesmesi Sozlesme => new(
        "model-yazar", "yazma", true, AracSozlesmesi.TumYillar,
        new[]
        {
            "Revit icinde hic calistirilmadi; yalniz Revit'siz testler var.",
            "Yalnız X/Y doğrusal zincirler; referans türleri dis, ic, uc, aks, kenar±, merkez, yuz±. Hizalı (köşe), kesit, kot, yarıçap/yay ve etiketler yazılmaz.",
            "Referans eşlemesi (yüz/aile referansı seçimi) Revit'te doğrulanmadı; yanlış eşleme geri okumada yakalanır ve işlem geri alınır.",
            "Paylasimli (workshared) modelde bu arac YALNIZ onizleme calisir; eleman sahipligi (checkout) on denetimi henuz yok."
        },
        new[] { "olculendirme araci" });

    /// <summary>
    /// Only `gorunusId`, `plan` and `onayKodu` are required; `zincirler` and `onizle` are optional.
    /// </summary>
    public JsonObject GirdiSemasi => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["gorunusId"] = new JsonObject { ["type"] = "number",
                ["description"] = "Planın çıkarıldığı görünüş (renretec_olculendirme_plani yanıtındaki gorunus.id)." },
            ["plan"] = new JsonObject { ["type"] = "object",
                ["description"] = "renretec_olculendirme_plani yanıtındaki 'plan' nesnesi, değiştirilmeden." },
            ["onayKodu"] = new JsonObject { ["type"] = "string",
                ["description"] = "renretec_olculendirme_plani (ya da bu aracın önizleme) yanıtındaki onayKodu." },
            ["zincirler"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] = "İsteğe bağlı: yalnız bu zincir kimlikleri yazılır (varsayılan: yazılabilir hepsi). Büyük planı parçalamak için." },
            ["onizle"] = new JsonObject { ["type"] = "boolean",
                ["description"] = "Varsayılan true: model değişmez. false: kapı üzerinden yazar." }
        },
        ["required"] = new JsonArray("gorunusId", "plan", "onayKodu")
    };

    public Task<JsonNode?> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        var onizle = YazanArac.Onizle(p);
        var gid = OlcuYazim.GorunusParam(p, true)!.Value;
        // İstek planı derin kopya olarak alınır.
        if (p["plan"] is not JsonObject planJson)
            throw new AracHatasi(-32602, "plan nesne olmalı (renretec_olculendirme_plani yanıtındaki 'plan').");
        // The plan is deep-cloned before any other use. The same copy is then used for the
        // approval check and for the new approval code returned by a preview.
        var plan = (JsonObject)planJson.DeepClone();
        if (p["onayKodu"] is not JsonValue onV || !onV.TryGetValue(out string? onRaw))
            throw new AracHatasi(-32602, "onayKodu dize olmalı.");
        var onay = onRaw!;
        // The format is checked before the runner starts, so malformed codes fail without touching
        // the model.
        if (!OlcuYazim.OnayBicimi.IsMatch(onay))
            throw new AracHatasi(-32602, "onayKodu 'XXXXXX-XXXXXX' biçiminde olmalı.");
        HashSet<string>? secim = null;
        if (p["zincirler"] != null)
        {
            // An absent or JSON-null `zincirler` means all chains. An empty array or any
            // non-string element is rejected rather than treated as "all".
            if (p["zincirler"] is not JsonArray arr || arr.Count == 0
                || arr.Any(x => x is not JsonValue v || !v.TryGetValue(out string? _)))
                throw new AracHatasi(-32602, "zincirler boş olmayan dize dizisi olmalı.");
            // The set is ordinal, so duplicates collapse and ids are matched case-sensitively.
            secim = arr.Select(x => x!.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
        }
        var ayrim = OlcuYazim.Cagrilar(plan);
        if (secim is { })
        {
            // An id counts as unknown only if it appears in neither the writable nor the
            // unwritable list. The ids are sorted so the message is stable, and at most 20 are
            // listed. For example, a selection {"Z9","A1"} with neither in the plan reports "A1,
            // Z9".
            var bilinmeyen = secim.Where(s => ayrim.Yazilabilir.All(c => c.Zincir != s)
                && ayrim.Yazilamaz.All(x => x.Item1 != s)).OrderBy(s => s, StringComparer.Ordinal).ToList();
            if (bilinmeyen.Count > 0)
                throw new AracHatasi(-32602,
                    "zincirler: planda olmayan kimlik(ler): " + string.Join(", ", bilinmeyen.Take(20)));
        }

        return _calistir(y =>
        {
            var gr = y.Gorunus(gid) ?? throw new AracHatasi(-32602, $"gorunusId {gid} bulunamadı ya da görünüş değil.");
            if (gr.Sablon) throw new AracHatasi(-32602, $"gorunusId {gid} ('{gr.Ad}') görünüş şablonu; ölçü konmaz.");
            // The approval code is compared against the current snapshot, so a model changed after
            // the plan was produced fails here, before any dimension is created.
            OlcuYazim.OnayDenetle(onay, plan, gid, y.Anlik());

            var mevcut = y.MevcutOlculer(gid);
            var hedef = ayrim.Yazilabilir.Where(c => secim is null || secim.Contains(c.Zincir)).ToList();
            var yazilamaz = ayrim.Yazilamaz.Where(x => secim is null || secim.Contains(x.Item1)).ToList();
            var zatenVar = new List<(string, string)>();
            var yeni = new List<OlcuCagrisi>();
            foreach (var c in hedef)
            {
                // Each target chain is matched against the dimensions already in the view within
                // 0.5. A match goes to `zatenVar` with the existing dimension's id; anything else
                // becomes a new dimension.
                var mevcutOlcuId = OlcuYazim.AyniOlcu(mevcut, c, 0.5);
                if (mevcutOlcuId is { }) zatenVar.Add((c.Zincir, mevcutOlcuId)); else yeni.Add(c);
            }
            // The limit is applied after skipping existing chains. For example, 160 selected
            // chains with 20 already present leaves 140, which passes the default limit of 150.
            // The error is thrown before any transaction and lists the offending chain ids.
            if (yeni.Count > _enCok)
                throw new AracHatasi(-32602, $"{yeni.Count} yeni ölçü; çağrı başına en çok {_enCok}. " +
                                            "'zincirler' ile parçalara bölün. Model değişmedi.",
                    new JsonObject { ["enCok"] = _enCok, ["gelen"] = yeni.Count,
                                     ["zincirler"] = OlcuYazim.DiziS(yeni.Select(c => c.Zincir)) });

            var islemAdi = OlcuYazim.IslemAdi(gr.Ad, gid);
            // The common part of the response is built first, so the no-op, shared-model, preview
            // and write outcomes all report the same view, planned, skipped and unwritable lists.
            var sonuc = new JsonObject
            {
                ["onizle"] = onizle,
                ["gorunus"] = new JsonObject { ["id"] = gr.Id, ["ad"] = gr.Ad, ["tur"] = gr.Tur },
                ["islemAdi"] = islemAdi,
                ["yazilacak"] = new JsonArray(yeni.Select(c => (JsonNode?)new JsonObject
                {
                    ["zincir"] = c.Zincir, ["eksen"] = c.Eksen, ["refSayisi"] = c.Refs.Count,
                    ["segmentler"] = OlcuYazim.DiziD(c.Segmentler), ["hat"] = c.Hat
                }).ToArray()),
                ["atlanan"] = new JsonObject
                {
                    ["zatenVar"] = new JsonArray(zatenVar.Select(z => (JsonNode?)new JsonObject { ["zincir"] = z.Item1, ["olcu"] = z.Item2 }).ToArray()),
                    ["sayi"] = zatenVar.Count
                },
                ["yazilamaz"] = new JsonArray(yazilamaz.Select(x => (JsonNode?)new JsonObject { ["zincir"] = x.Item1, ["neden"] = x.Item2 }).ToArray()),
                ["kisit"] = "Ölçülere kısıt eklenmez (EQ ve kilit kullanılmaz)."
            };
            // With nothing new to write, the method returns without calling the gate, so no Revit
            // transaction is opened.
            if (yeni.Count == 0)
            {
                sonuc["modelDegisti"] = false;
                sonuc["revitIslemi"] = false;
                sonuc["ozet"] = $"Yazılacak yeni ölçü yok (zaten var {zatenVar.Count}, yazılamaz {yazilamaz.Count}). Model değişmedi.";
                return sonuc;
            }
            // Paylaşımlı modelde eleman sahipliği ön denetimi yok: yalnız önizleme
            // yapılır (Revit işlemi açılmaz); onizle:false reddedilir.
            if (y.Paylasimli)
            {
                // In a shared model a write request is rejected with -32004. A preview returns
                // without calling `KapidanGecir`, so reference mapping is never attempted.
                if (!onizle)
                    throw new AracHatasi(-32004,
                        "Paylasimli (workshared) modelde bu arac YALNIZ onizleme calisir; eleman " +
                        "sahipligi (checkout) on denetimi henuz yok. onizle:false reddedildi; model değişmedi.");
                sonuc["modelDegisti"] = false;
                sonuc["revitIslemi"] = false;
                sonuc["paylasimli"] = "Paylasimli (workshared) modelde bu arac YALNIZ onizleme calisir; " +
                    "eleman sahipligi (checkout) on denetimi henuz yok. Önizlemede Revit işlemi de " +
                    "açılmadı (referans eşlemesi denenmedi).";
                sonuc["ozet"] = $"Önizleme (paylaşımlı model): {yeni.Count} ölçü yazılacaktı. Model değişmedi.";
                return sonuc;
            }
            // Both lists are filled by the callback that runs inside the gate, and are read only
            // after `KapidanGecir` returns.
            var eklenen = new List<(OlcuCagrisi, OlcuEkleSonucu)>();
            var refYok = new List<(string, string)>();
            var kapi = y.KapidanGecir(islemAdi, d =>
            {
                foreach (var c in yeni)
                {
                    var r = d.OlcuEkle(gid, c);
                    // A missing reference is not fatal: it is recorded and the loop continues, so
                    // a run can add fewer dimensions than `yeni` holds.
                    if (r.Durum == OlcuEkleDurumu.ReferansYok) { refYok.Add((c.Zincir, r.Neden ?? "referans bulunamadı")); continue; }
                    // Any other status throws from inside the gate callback; the message states
                    // that none of the dimensions were added and the transaction is rolled back.
                    if (r.Durum != OlcuEkleDurumu.Eklendi)
                        throw new AracHatasi(-32004, $"{c.Zincir}: ölçü oluşturulamadı ({r.Neden}); " +
                                                    "HİÇBİRİ eklenmedi (işlem geri alınır).");
                    // The created dimension's read-back values are compared with the plan within
                    // 0.5. A non-null result describes the mismatch and aborts the whole batch in
                    // the same way.
                    var fark = OlcuYazim.GeriOkumaFarki(c, r, 0.5);
                    if (fark is { })
                        throw new AracHatasi(-32004, $"{c.Zincir}: geri okuma planla uyuşmadı ({fark}); " +
                                                    "HİÇBİRİ eklenmedi (işlem geri alınır).");
                    eklenen.Add((c, r));
                }
            }, onizle);
            sonuc["kapi"] = kapi;
            sonuc["revitIslemi"] = true;
            // The flag is true only when writing and at least one dimension was added. If every
            // chain hit `ReferansYok`, it stays false even though a Revit transaction ran.
            sonuc["modelDegisti"] = !onizle && eklenen.Count > 0;
            sonuc["referansYok"] = new JsonArray(refYok.Select(x => (JsonNode?)new JsonObject { ["zincir"] = x.Item1, ["neden"] = x.Item2 }).ToArray());
            // Read-back values are rounded to one decimal, so 1234.567 becomes 1234.6. The
            // dimension id is null in preview, because the created elements were not kept.
            var dogr = new JsonArray(eklenen.Select(e => (JsonNode?)new JsonObject
            {
                ["zincir"] = e.Item1.Zincir,
                ["olcu"] = onizle ? null : e.Item2.Id,
                ["geriOkuma"] = OlcuYazim.DiziD(e.Item2.Segmentler.Select(x => Math.Round(x, 1))),
                ["hat"] = e.Item2.Hat is null ? null : Math.Round(e.Item2.Hat.Value, 1)
            }).ToArray());
            if (onizle)
            {
                sonuc["onizlemedeDogrulanan"] = dogr;
                // A fresh approval code is computed from the same plan copy and the current
                // snapshot; the later `onizle:false` call must send this code.
                sonuc["onayKodu"] = OlcuYazim.OnayKodu(plan, gid, y.Anlik());
                sonuc["ozet"] = $"Önizleme: {eklenen.Count} ölçü oluşturulup geri okumada doğrulandı ve geri alındı; " +
                                $"referansı bulunamayan {refYok.Count}, zaten var {zatenVar.Count}, yazılamaz {yazilamaz.Count}. " +
                                "Model değişmedi. Yazmak için onizle:false ve bu yanıttaki onayKodu.";
            }
            else
            {
                // In write mode the same verified list is reported under `eklenen` instead of
                // `onizlemedeDogrulanan`.
                sonuc["eklenen"] = dogr;
                sonuc["ozet"] = $"'{islemAdi}' işlemiyle {eklenen.Count} ölçü eklendi (geri okuma ±0,5 mm doğrulandı); " +
                                $"referansı bulunamayan {refYok.Count}, zaten var {zatenVar.Count}, yazılamaz {yazilamaz.Count}. " +
                                "Revit'te tek geri al adımıdır.";
            }
            return sonuc;
        }, iptal);
    }
}
