/*
 * Creates drawing sheets in a Revit model from a request of 1 to 50 sheets, each with a name, its
 * views and an optional number and title block. CalistirAsync checks the parameters and the
 * request. Inside the runner callback, Planla checks the request against one read of the model and
 * produces a plan. The plan sets a number, a title block and a centre point in sheet millimetres
 * for each view. Sheets that already exist with the same views are skipped. The rest are written
 * through the gated transaction and then read back from a new read of the model, unless the
 * request is a preview or the model is shared.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Duzeltme;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Pafta;

public sealed class PaftaOlusturAraci : IArac
{
    /// <summary>
    /// Runner that receives the callback taking the model handle y. Every model read and the gated
    /// write happen inside that callback, and its task is the tool's result.
    /// </summary>
    private readonly PaftaYaziciCalistirici _calistir;
    /// <summary>
    /// Transaction name passed to KapidanGecir.
    /// </summary>
    public const string IslemAdi = "Renretec Pafta olustur";
    /// <summary>
    /// Limits the number of sheets per call in Istekler. NoDenetle also uses it as the maximum
    /// length of a sheet number.
    /// </summary>
    public const int EnCokPafta = 50;

    // Revit'in yasak karakterleri: no icin tum liste, ad icin ek olarak '\' ve ':'.
    public static readonly char[] YasakNo = "{}[]|;<>?`~".ToCharArray();
    /// <summary>
    /// Same set as YasakNo plus backslash and colon. It is applied to sheet names only.
    /// </summary>
    public static readonly char[] YasakAd = "\\:{}[]|;<>?`~".ToCharArray();

    // Revit'te Viewport ile paftaya yerlesebilen gorunus turleri.
    public static readonly string[] YerlesenTurler = ["FloorPlan", "CeilingPlan", "EngineeringPlan", "AreaPlan", "Section", "Elevation", "Detail", "DraftingView", "ThreeD", "Legend", "Rendering"];

    /// <summary>
    /// The runner is the only dependency; the tool keeps no other state between calls.
    /// </summary>
    public PaftaOlusturAraci(PaftaYaziciCalistirici c) => _calistir = c;

    public string Ad => "renretec_pafta_olustur";
    public string Aciklama => "Pafta olusturur (YAZAN): her pafta icin antet tipiyle ViewSheet ve gorunuslerini raf yerlesimiyle (renretec_pafta_oner yerlestir ile ayni kural) Viewport olarak koyar. Numara verilmezse dolu numaralari atlayarak onerilir (TR '{asama}-{sira:2}', SERBEST '{onek}{grup}{sira:2}'). Mevcut numarayla cakisma reddedilir (ayni numara ayni gorunuslerle varsa atlanir). onizle varsayilan TRUE (model degismez; plan ve kapi raporu doner); yazmak icin onizle:false. Islem adi 'Renretec Pafta olustur', KAPI-v2. Paylasimli modelde yalniz onizleme.";
    public bool SaltOkunur => false;
    public bool LisansGerekir => true;
    public AracSozlesmesi Sozlesme => new("model-yazar", "yazma", true, AracSozlesmesi.TumYillar,
        BilinenSinirlar: ["Revit tarafi (ViewSheet.Create, Viewport.Create) yalniz derlendi; Revit icinde hic calistirilmadi.",
            "Viewport merkezi = yerlesim kutusu merkezi; gorunus basligi (LabelOffset) tasinmaz.",
            "Paylasimli modelde yalniz onizleme.",
            "Revit icinde hic calistirilmadi; yalniz Revit'siz testler var."],
        ["renretec_pafta_olustur"]);

    /// <summary>
    /// Describes the parameter shapes. The count limits named in the descriptions (1-50 sheets,
    /// 1-100 views) are enforced by Istekler, not by the schema.
    /// </summary>
    public JsonObject GirdiSemasi => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["paftalar"] = new JsonObject
            {
                ["type"] = "array", ["description"] = $"1-{EnCokPafta} pafta: {{ad, gorunusler: [gorunus kimligi...], no?, antetTipi?, onek?, grup?}}. Gorunusler girdi sirasiyla yerlesir.",
                ["items"] = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["ad"] = new JsonObject { ["type"] = "string" },
                        ["no"] = new JsonObject { ["type"] = "string" },
                        ["gorunusler"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "number" } },
                        ["antetTipi"] = new JsonObject { ["type"] = "number" },
                        ["onek"] = new JsonObject { ["type"] = "string" },
                        ["grup"] = new JsonObject { ["type"] = "string" },
                    },
                    ["required"] = new JsonArray { "ad", "gorunusler" },
                },
            },
            ["antetTipi"] = new JsonObject { ["type"] = "number", ["description"] = "Varsayilan antet (title block) tip kimligi (paftada antetTipi yoksa zorunlu)." },
            ["profil"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray { "TR", "SERBEST" }, ["description"] = "Numara onerisi icin; varsayilan TR." },
            ["asama"] = new JsonObject { ["type"] = "string", ["description"] = "TR numara asamasi (varsayilan UP)." },
            ["bicim"] = new JsonObject { ["type"] = "string", ["description"] = "Numara bicimi ({sira:n} zorunlu)." },
            ["onizle"] = new JsonObject { ["type"] = "boolean", ["description"] = "Varsayilan true: model degismez. false: kapi uzerinden yazar." },
        },
        ["required"] = new JsonArray { "paftalar" },
    };

    // Pafta numarasi: bos, bas/son bosluk, kontrol karakteri, uzunluk ve yasak karakter denetimi.
    public static void NoDenetle(string no, string yer)
    {
        // A number such as " A-01" fails the Trim comparison, and a 51-character number fails the
        // length check. Both cases give one combined message.
        if (string.IsNullOrWhiteSpace(no) || no != no.Trim() || no.Any(char.IsControl) || no.Length > EnCokPafta)
            throw PaftaArac.Hata($"{yer} bos olamaz, bas/son bosluk ve kontrol karakteri tasiyamaz, en cok 50 karakter: '{no}'.");
        // Forbidden characters are checked separately so the message can list them.
        if (no.IndexOfAny(YasakNo) >= 0)
            throw PaftaArac.Hata($"{yer} Revit'in yasak karakterlerini iceremez ({new string(YasakNo)}): '{no}'.");
    }

    /// <summary>
    /// Turns the raw paftalar array into Istek records in input order and throws at the first bad
    /// item, naming its index. Planla later uses these list positions as keys for skipped and
    /// numbered sheets.
    /// </summary>
    private static List<Istek> Istekler(JsonObject p)
    {
        // Rejects a missing, non-array or empty value with the same message.
        if (p["paftalar"] is not JsonArray dizi || dizi.Count == 0) throw PaftaArac.Hata("paftalar bos olmayan dizi olmali.");
        // The error data carries both the limit and the received count.
        if (dizi.Count > EnCokPafta) throw PaftaArac.Hata($"paftalar {dizi.Count} oge; cagri basina en cok {EnCokPafta}.", new JsonObject { ["enCok"] = EnCokPafta, ["gelen"] = dizi.Count });
        var liste = new List<Istek>();
        for (var i = 0; i < dizi.Count; i++)
        {
            if (dizi[i] is not JsonObject o) throw PaftaArac.Hata($"paftalar[{i}] nesne olmali.");
            var ad = PaftaArac.MetinParam(o, "ad") ?? throw PaftaArac.Hata($"paftalar[{i}].ad zorunlu.");
            // char.IsControl also catches newlines, which is why multi-line names fall under this
            // check. Names may be up to 200 characters, unlike the 50 allowed for numbers.
            if (string.IsNullOrWhiteSpace(ad) || ad.Any(char.IsControl) || ad.Length > 200)
                throw PaftaArac.Hata($"paftalar[{i}].ad bos, cok satirli ya da 200 karakterden uzun olamaz.");
            if (ad.IndexOfAny(YasakAd) >= 0) throw PaftaArac.Hata($"paftalar[{i}].ad Revit'in yasak karakterlerini iceremez: {new string(YasakAd)}");
            var no = PaftaArac.MetinParam(o, "no");
            // A null number is allowed and means Planla will suggest one.
            if (no is not null) NoDenetle(no, $"paftalar[{i}].no");
            var gorunusler = PaftaArac.DiziParam(o, "gorunusler") ?? throw PaftaArac.Hata($"paftalar[{i}].gorunusler zorunlu.");
            // Accepts 1 to 100 views per sheet; 0 and 101 are both rejected.
            if (gorunusler.Count is > 100 or 0) throw PaftaArac.Hata($"paftalar[{i}].gorunusler 1-100 oge olmali.");
            var idler = gorunusler.Select(x => YazanArac.Kimlik(x, $"paftalar[{i}].gorunusler[]")).ToList();
            // Duplicates are only checked inside one sheet. The same view on two sheets is handled
            // later through cokPafta.
            if (idler.Distinct().Count() != idler.Count) throw PaftaArac.Hata($"paftalar[{i}]: ayni gorunus iki kez.");
            // The per-sheet title block is optional and falls back to the top-level antetTipi.
            var ap = o["antetTipi"] is null ? (long?)null : YazanArac.Kimlik(o["antetTipi"], $"paftalar[{i}].antetTipi");
            liste.Add(new Istek(ad, no, idler, ap, PaftaArac.MetinParam(o, "onek"), PaftaArac.MetinParam(o, "grup")));
        }
        return liste;
    }

    /// <summary>
    /// Checks the parameters before any model access. Planning, the shared-model guard, the write
    /// and the read-back then all run inside one runner callback.
    /// </summary>
    public Task<JsonNode> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        var onizle = YazanArac.Onizle(p);
        var profil = PaftaArac.Profil(p);
        var asama = PaftaArac.Asama(p);
        // The default format depends on the profile; an explicit bicim overrides both defaults.
        var bicim = PaftaArac.MetinParam(p, "bicim") ?? (profil == "TR" ? "{asama}-{sira:2}" : "{onek}{grup}{sira:2}");
        // Only one digit is allowed after the colon. For example, "{sira:2}" passes, while
        // "{sira:10}" and "{sira}" are rejected.
        if (!System.Text.RegularExpressions.Regex.IsMatch(bicim, @"\{sira:\d\}")) throw PaftaArac.Hata("bicim '{sira:n}' icermeli.");
        var ustAntet = p["antetTipi"] is null ? (long?)null : YazanArac.Kimlik(p["antetTipi"], "antetTipi");
        var istekler = Istekler(p);
        // Guarantees that every sheet has a title block, either its own or the top-level one. This
        // is why ustAntet!.Value in Planla cannot be null.
        if (istekler.Any(i => i.AntetTipi is null) && ustAntet is null)
            throw PaftaArac.Hata("antetTipi verilmeli (ust duzeyde ya da her paftada).");
        // Normalize edilmis numaralar karsilastirilir: 'P-XX' ve 'PXX' ayni numara sayilir.
        var tekrar = istekler.Where(i => i.No is not null).GroupBy(i => PaftaUretim.NormNo(i.No)).Where(g => g.Count() > 1)
            .Select(g => g.First().No!).ToList();
        // Only the first spelling in each duplicate group is reported. For example, with "P-01"
        // and "P01" only "P-01" is listed.
        if (tekrar.Count > 0) throw PaftaArac.Hata("Istekte ayni (normalize) numara iki kez: " + string.Join(", ", tekrar));
        // Istekte birden cok paftada gecen gorunusler; Legend disindakiler planlamada reddedilir.
        var cokPafta = istekler.SelectMany(i => i.Gorunusler).GroupBy(x => x).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        // Everything below reads the model through y, so any planning error is thrown before a
        // transaction is opened.
        return _calistir(y =>
        {
            // Throws on conflicts, unplaceable views, bad title blocks or overflowing layouts; no
            // partial plan is returned.
            var plan = Planla(y.Kaynak().Dokum(), istekler, ustAntet, profil, asama, bicim, cokPafta);
            // Skipped sheets stay in the returned plan with the reason but are not written.
            var yapilacak = plan.Where(l => !l.Atla).ToList();
            var cikti = new JsonObject { ["onizle"] = onizle, ["plan"] = PaftaPy.JDizi(plan.Select(m => new JsonObject
            {
                ["no"] = m.No, ["ad"] = m.Ad, ["antetTipi"] = m.AntetTipi,
                ["durum"] = m.Atla ? "atlandi" : "olusturulacak", ["neden"] = m.Neden,
                ["gorunusler"] = PaftaPy.JDizi(m.Yerlesim.Select(v => (JsonNode)new JsonObject { ["id"] = v.Gorunus, ["ad"] = v.GorunusAd, ["cx"] = PaftaPy.R1J(v.Cx), ["cy"] = PaftaPy.R1J(v.Cy) })),
            })), ["not"] = "Yerlesim pafta.md §2 raf kurali (kenar sol 20/sag 10/ust 10/alt 10 mm, antet bandi sagda 180 mm, aralik 15 mm, baslik bandi 12 mm alt hiza); merkezler pafta koordinati (mm). Gorunus basligi konumu tasinmaz." };
            // When every sheet is skipped, the plan is returned without opening a transaction.
            if (yapilacak.Count == 0) { cikti["modelDegisti"] = false; cikti["revitIslemi"] = false; return cikti; }
            // In a shared model no transaction is opened, even for a preview.
            if (y.Paylasimli)
            {
                // A write request is refused with -32004. A preview returns the plan with both
                // flags false.
                if (!onizle)
                    // Eleman sahipligi (checkout) denetimi olmadan paylasimli modelde yazilmaz;
                    // yalniz onizleme.
                    throw new AracHatasi(-32004,
                        "Paylasimli (workshared) modelde bu arac YALNIZ onizleme calisir; eleman sahipligi (checkout) on denetimi henuz yok. onizle:false reddedildi; model degismedi.");
                cikti["modelDegisti"] = false; cikti["revitIslemi"] = false;
                cikti["paylasimli"] = "Paylasimli (workshared) modelde bu arac YALNIZ onizleme calisir; eleman sahipligi (checkout) on denetimi henuz yok. Onizlemede Revit islemi de acilmadi.";
                return cikti;
            }
            // Collects the number and new element id of each sheet created by the delegate.
            var olusan = new List<(string No, long Id)>();
            // The same delegate serves both preview and write; onizle is passed to the gate
            // together with the transaction name.
            var kapi = y.KapidanGecir(IslemAdi, dg =>
            {
                // Cleared at the start so the list reflects only the latest run of the delegate.
                olusan.Clear();
                foreach (var r in yapilacak)
                {
                    // Each sheet is created, then its views are placed at the planned centres in
                    // plan order.
                    var id = dg.PaftaOlustur(r.AntetTipi, r.No, r.Ad);
                    foreach (var v in r.Yerlesim) dg.GorunusYerlestir(id, v.Gorunus, v.Cx, v.Cy);
                    var (oNo, oAd, oG) = dg.PaftaOku(id);
                    // View ids are compared after sorting, so placement order does not matter;
                    // only the number, the name and the view set must match exactly.
                    if (oNo != r.No || oAd != r.Ad || !oG.OrderBy(i => i).SequenceEqual(r.Yerlesim.Select(v => v.Gorunus).OrderBy(i => i)))
                        throw new AracHatasi(-32004, $"Pafta {r.No} geri okunamadi (numara/ad/gorunusler tutmuyor); islem geri alinir.");
                    olusan.Add((r.No, id));
                }
            }, onizle);
            // The gate's report is returned as is under kapi.
            cikti["kapi"] = kapi;
            cikti["revitIslemi"] = true;
            // In a preview a transaction is opened but the model is reported unchanged.
            cikti["modelDegisti"] = !onizle;
            // After a real write, a fresh read of the model checks each written sheet
            // independently of the in-transaction read-back.
            if (!onizle)
            {
                // Geri okuma: her yazilan pafta modelde ayni gorunuslerle var mi bakilir.
                var yeni = y.Kaynak().Dokum();
                var uyusmayan = new List<string>();
                foreach (var x in yapilacak)
                {
                    // The lookup uses the exact number, not the normalized form.
                    var m = yeni.Paftalar.FirstOrDefault(q => q.No == x.No);
                    if (m is not null
                        && yeni.Yerlesimler.Where(v => v.PaftaId == m.Id).Select(v => v.GorunusId).OrderBy(i => i)
                            .SequenceEqual(x.Yerlesim.Select(v => v.Gorunus).OrderBy(i => i)))
                        continue;
                    // A sheet that is missing, or whose view set differs, is listed as mismatched.
                    uyusmayan.Add(x.No);
                }
                cikti["olusan"] = PaftaPy.JDizi(olusan.Select(o => new JsonObject { ["no"] = o.No, ["id"] = o.Id }));
                // For example, 3 written sheets with 1 mismatch give dogrulanan 2 and dogrulandi
                // false.
                cikti["geriOkuma"] = new JsonObject { ["dogrulandi"] = uyusmayan.Count == 0, ["dogrulanan"] = yapilacak.Count - uyusmayan.Count, ["uyusmayan"] = PaftaPy.JMetinler(uyusmayan) };
            }
            return cikti;
        }, iptal);
    }

    /// <summary>
    /// Builds the plan in stages that each throw on failure: number conflicts, placeable views,
    /// title block checks, number suggestions, then a shelf layout per sheet. The result has one
    /// entry per request, in request order.
    /// </summary>
    private static List<Plan> Planla(PaftaDokumu d, List<Istek> istekler, long? ustAntet, string profil, string asama, string bicim, List<long> cokPafta)
    {
        // Model sheets are keyed by normalized number with ordinal comparison. When two model
        // sheets share a normalized number, the first one wins.
        var mevcutNo = d.Paftalar.GroupBy(x => PaftaUretim.NormNo(x.No)).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Maps a request index to its skip reason.
        var atla = new Dictionary<int, string>();
        var cakisan = new List<string>();
        for (var i = 0; i < istekler.Count; i++)
        {
            var no = istekler[i].No;
            // Requests without a number, or with a number not yet in the model, cannot conflict.
            if (no is null || !mevcutNo.TryGetValue(PaftaUretim.NormNo(no), out var mevcut)) continue;
            // Gets the sorted view ids already placed on the matching model sheet, so they can be
            // compared with the requested set.
            var gorunusler = d.Yerlesimler.Where(v => v.PaftaId == mevcut.Id).Select(v => v.GorunusId).OrderBy(x => x).ToList();
            // Ayni numarali pafta ayni gorunuslerle zaten varsa atlanir; aksi halde cakismadir.
            if (mevcut.No == no && gorunusler.SequenceEqual(istekler[i].Gorunusler.OrderBy(x => x)))
            { atla[i] = "ayni numarali pafta ayni gorunuslerle zaten var"; continue; }
            // All conflicts are collected first so that one error reports every one of them.
            cakisan.Add($"{no} (modeldeki '{mevcut.No}' - '{mevcut.Ad}')");
        }
        if (cakisan.Count > 0) throw PaftaArac.Hata("Mevcut pafta numarasiyla cakisma (normalize: buyuk harf, '-', '.', bosluk yok sayilir); yeni numara verin ya da no'yu bos birakin: " + string.Join(", ", cakisan),
            new JsonObject { ["cakisan"] = PaftaPy.JMetinler(cakisan) });

        // Atlanmayan paftalarin gorunusleri Revit'te Viewport ile paftaya konabilmeli.
        var neden = new List<string>();
        // Only views of sheets that will be written are checked, each id once.
        foreach (var id in istekler.Where((x, i) => !atla.ContainsKey(i)).SelectMany(i => i.Gorunusler).Distinct())
        {
            var g = d.Gorunusler.FirstOrDefault(x => x.Id == id);
            // The first failing check decides the reason, in this order: missing or template, view
            // type, paper size, already on a sheet, requested on several sheets. Legends skip the
            // last two checks, so one legend may appear on many sheets.
            string? sorun =
                g is not { Sablon: false }
                    ? (g is null ? "modelde yok ya da gorunus degil" : "gorunus sablonu")
                : !YerlesenTurler.Contains(g.Tur, StringComparer.Ordinal)
                    ? $"bu tur ({g.Tur}) Viewport ile paftaya konmaz"
                : g.KagitGen is not (> 0) || g.KagitYuk is not (> 0)
                    ? "kagit boyutu yok (bos gorunus)"
                : (g.Tur != "Legend" && g.Paftalar.Count > 0) ? "zaten bir paftada (Revit plan/kesiti ikinci paftaya koydurmaz)"
                : (g.Tur != "Legend" && cokPafta.Contains(id)) ? "istekte birden cok paftada"
                : null;
            // The view name is added only when the view was found.
            if (sorun is not null) neden.Add($"{id}{(g is not null ? $" ('{g.Ad}')" : "")}: {sorun}");
        }
        // The message lists at most 20 reasons; the data carries the full count.
        if (neden.Count > 0) throw PaftaArac.Hata("Paftaya konamayan gorunus(ler): " + string.Join(" | ", neden.Take(20)), new JsonObject { ["sayi"] = neden.Count });

        // Kullanilan antet tipleri once dogrulanir.
        foreach (var t in istekler.Select(i => i.AntetTipi ?? ustAntet!.Value).Distinct()) PaftaOnerAraci.AntetKutusu(d, t, null);

        // Numarasiz istekler icin numara onerilir; onerilen numaralar da denetlenir.
        var kalan = istekler.Select((x, i) => (x, i)).Where(t => t.x.No is null).ToList();
        // Maps a request index to its suggested number.
        var atadi = new Dictionary<int, string>();
        if (kalan.Count > 0)
        {
            // Suggestions must avoid both the model's numbers and the numbers given explicitly in
            // this request.
            var mevcutHepsi = d.Paftalar.Select(x => x.No)
                .Concat(istekler.Where(x => x.No is not null).Select(x => x.No!)).ToList();
            // The numbering input holds one object per numberless request in kalan order, so
            // numaralar[n] belongs to kalan[n].
            var girdi = new JsonObject
            {
                ["bicim"] = bicim,
                ["asama"] = asama,
                ["mevcut"] = PaftaPy.JMetinler(mevcutHepsi),
                ["istekler"] = PaftaPy.JDizi(kalan.Select(t =>
                {
                    // Only fields that were given are sent; the numbering code receives no null
                    // entries.
                    var o = new JsonObject();
                    if (t.x.Onek is not null) o["onek"] = t.x.Onek;
                    if (t.x.Grup is not null) o["grup"] = t.x.Grup;
                    return (JsonNode)o;
                })),
            };
            var numaralar = PaftaArac.Koru("numara", () => PaftaUretim.Numarala(girdi))["numaralar"]!.AsArray();
            for (var n = 0; n < kalan.Count; n++)
            {
                atadi[kalan[n].i] = PaftaPy.Metin(numaralar[n]);
                // Suggested numbers go through the same check as numbers given by the user.
                NoDenetle(atadi[kalan[n].i], "onerilen numara");
            }
        }

        // Skipped requests also get a layout, so the preview shows where their views would sit.
        var plan = new List<Plan>();
        for (var i = 0; i < istekler.Count; i++)
        {
            var x = istekler[i];
            // The top-level fallback cannot be null here because of the check in CalistirAsync.
            var tip = x.AntetTipi ?? ustAntet!.Value;
            // atadi holds an entry for every request that had no number.
            var no = x.No ?? atadi[i];
            var antetKutusu = PaftaOnerAraci.AntetKutusu(d, tip, null);
            // Fixed margins, title band, a 15 mm gap and the header band go in, together with the
            // views' paper sizes, matching the rule in the note.
            var girdi = new JsonObject
            {
                ["antetKutusu"] = PaftaOnerAraci.Kutu(antetKutusu),
                ["kenar"] = PaftaOnerAraci.Kenar(),
                ["antetBandi"] = PaftaOnerAraci.AntetBandi(),
                ["aralik"] = 15L,
                ["baslik"] = PaftaOnerAraci.Baslik(),
                ["gorunusler"] = PaftaOnerAraci.GorunusGirdisi(d, x.Gorunusler),
            };
            // Yerlestir may add notes. Any note counts as a failure, just like a status other than
            // YERLESTI.
            var notlar = new List<string>();
            var yer = (JsonObject)PaftaArac.Koru("yerlesim", () => PaftaUretim.Yerlestir(girdi, notlar, no));
            // No sheet is split automatically: a layout that does not fit throws with the full
            // layout result in the error data.
            if (PaftaPy.Metin(yer["durum"]) != "YERLESTI" || notlar.Count > 0)
                throw PaftaArac.Hata($"Pafta {no} ('{x.Ad}'): gorunusler bir paftaya sigmadi ({PaftaPy.Metin(yer["durum"])}{(yer["neden"] is { } n0 ? ", " + PaftaPy.Metin(n0) : "")}). renretec_pafta_oner islem yerlestir (bol) ile bolun ya da olcegi degistirin.",
                    new JsonObject { ["pafta"] = no, ["yerlesim"] = yer });
            // The centres returned by the layout are keyed by view id for the lookup below.
            var merk = yer["merkezler"]!.AsArray().ToDictionary(m => (long)PaftaPy.Sayi(m!["id"]), m => (Cx: PaftaPy.Sayi(m!["cx"]), Cy: PaftaPy.Sayi(m!["cy"])));
            // Views keep their input order with their names and centres, and the skip flag and
            // reason come from atla.
            plan.Add(new Plan(no, x.Ad, tip, x.Gorunusler.Select(id => (id, d.Gorunusler.First(v => v.Id == id).Ad, merk[id].Cx, merk[id].Cy)).ToList(),
                atla.ContainsKey(i), atla.TryGetValue(i, out var n) ? n : null));
        }
        return plan;
    }

    /// <summary>
    /// One validated input sheet; a null No means a number will be suggested, and a null AntetTipi
    /// means the top-level title block is used.
    /// </summary>
    private sealed record Istek(string Ad, string? No, List<long> Gorunusler, long? AntetTipi, string? Onek, string? Grup);
    /// <summary>
    /// One planned sheet with its resolved number and title block and its view placements. When
    /// Atla is true, Neden holds the reason and the sheet is not written.
    /// </summary>
    private sealed record Plan(string No, string Ad, long AntetTipi, List<(long Gorunus, string GorunusAd, double Cx, double Cy)> Yerlesim, bool Atla, string? Neden);
}
