/*
 * Checks a plan that rewrites element Marks and, when the caller allows it, applies it.
 * CalistirAsync first parses the plan outside the model into an id→new Mark map and an optional
 * id→expected old Mark map, rejecting bad new Marks at once. Inside the writer callback it loads
 * the targets and rejects the whole plan in this order: a target outside the known categories, a
 * stale plan, then any duplicate trimmed Mark found by MarkOnDenetimi.Denetle. It then builds one
 * report object. Shared models get a preview only; otherwise the writes go through KapidanGecir,
 * and after a real write the Marks are read back again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Renretec.Core.Sorgu;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Duzeltme
{
    /// <summary>KAPI-v2 K01/K02 Mark on denetimi — saf çekirdek. Mark anahtarı kırpılmış biçimiyle
    /// (baş/son boşluk atılmış, büyük/küçük harf ayrı) karşılaştırılır.</summary>
    public static class MarkOnDenetimi
    {
        /// <summary>
        /// One duplicate group: the category, the trimmed Mark they share, and the member ids in
        /// ascending order.
        /// </summary>
        public sealed record Ihlal(string Kategori, string Mark, IReadOnlyList<long> Elemanlar);

        /// <summary>plan: (kategori, mark) → eleman kimlikleri. 2+ elemanlı gruplardan en az
        /// birinde plan değiştirilen kimlikler varsa ihlal.</summary>
        public static List<Ihlal> Denetle(IEnumerable<ElemanBilgisi> kategoridekiler,
            IReadOnlyDictionary<long, string> plan)
        {
            // Deduplicates by Id and keeps the first occurrence, because the caller concatenates
            // targets onto the category list and an element can appear twice. It then applies
            // planned Marks, drops blanks and groups by (category, trimmed Mark). Example:
            // unplanned A has " K1 " and planned B gets "K1" in the same category; the group (cat,
            // "K1") has 2 members and contains B, so it is reported. Duplicates among unplanned
            // elements only are ignored.
            return kategoridekiler.GroupBy(e => e.Id).Select(g => g.First())
                .Select(e => (e.Id, e.Kategori, mark: plan.TryGetValue(e.Id, out var yeni) ? yeni : e.Mark))
                .ToList()
                .Where(e => !string.IsNullOrWhiteSpace(e.mark))
                .GroupBy(e => (e.Kategori, Mark: e.mark.Trim()))
                .Where(g => g.Count() > 1 && g.Any(e => plan.ContainsKey(e.Id)))
                .OrderBy(g => g.Key.Kategori, StringComparer.Ordinal)
                .ThenBy(g => g.Key.Mark, StringComparer.Ordinal)
                .Select(g => new Ihlal(g.Key.Kategori, g.Key.Mark, g.Select(e => e.Id).OrderBy(i => i).ToList()))
                .ToList();
        }

        /// <summary>KAPI-v2 K01: boş, 100 karakterin üstü, baş/son boşluklu ya da kontrol
        /// karakteri içeren Mark geçersizdir.</summary>
        public static string GecersizNeden(string m)
        {
            // Blank is tested first so the later checks never see null. A null return means valid;
            // any other value is the reason text.
            if (string.IsNullOrWhiteSpace(m)) return "bos";
            if (m.Length > 100) return "100 karakterden uzun";
            // "K1 " fails here, so every accepted new Mark is already in trimmed form.
            if (m != m.Trim()) return "basinda ya da sonunda bosluk var (KAPI-v2 K02 kirpmadan karsilastirir)";
            if (m.Any(char.IsControl)) return "kontrol karakteri (satir sonu vb.) var";
            return null;
        }
    }

    /// <summary>renretec_mark_duzelt (yazıcı): renretec_duzeltme_oner planını uygular — elemanların
    /// Mark'ını değiştirir. Varsayılan ONİZLE:TRUE: model değişmez; plan + önden denetim +
    /// kapı raporu. Paylaşımlı modelde yalnız önizleme. İşlem adı "Renretec Mark duzelt".
    /// MarkOnDenetimi ile KAPI-v2 K01 (bos, >100, bas/son bosluk, kontrol) + K02 (kategoride ayni
    /// kirpilmis deger) on denetimi yapilir; eskiMark verilirse bayatlik denetlenir (canli Mark
    /// eskiMark'tan farkli → plan bayat, kapi acilmaz). Yalniz bilinen kategorilerdeki elemanlar
    /// kabul edilir.</summary>
    public sealed class MarkDuzeltAraci : IArac
    {
        /// <summary>
        /// Runs the body with the writer context and supplies the returned Task.
        /// </summary>
        private readonly YaziciCalistirici _calistir;
        public MarkDuzeltAraci(YaziciCalistirici c) => _calistir = c;

        public string Ad => "renretec_mark_duzelt";
        public string Aciklama =>
            $"renretec_duzeltme_oner (mark_tekrar / mark_bos) planini uygular: elemanlarin Mark'ini degistirir. onizle varsayilan TRUE (model degismez; plan, on denetim ve kapi raporu doner); yazmak icin onizle:false. Tekrar ureten plan reddedilir. Islem adi 'Renretec Mark duzelt', KAPI-v2. Paylasimli modelde yalniz onizleme.";
        public bool SaltOkunur => false;
        public bool LisansGerekir => true;
        public JsonObject GirdiSemasi => new()
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["plan"] = new JsonObject
                {
                    ["type"] = "array", ["description"] =
                        "1-500 oge: {id, yeniMark, eskiMark?}. renretec_duzeltme_oner plan.liste'si aynen verilebilir. eskiMark verilirse modeldeki Mark ile ayni olmali (plan bayatsa reddedilir).",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["id"] = new JsonObject { ["type"] = "number" },
                            ["yeniMark"] = new JsonObject { ["type"] = "string" },
                            ["eskiMark"] = new JsonObject { ["type"] = new JsonArray("string", "null") }
                        },
                        ["required"] = new JsonArray("id", "yeniMark")
                    }
                },
                ["onizle"] = new JsonObject { ["type"] = "boolean", ["description"] = "Varsayilan true: model degismez. false: kapi uzerinden yazar." }
            },
            ["required"] = new JsonArray("plan")
        };

        public Task<JsonNode> CalistirAsync(JsonObject p, CancellationToken iptal)
        {
            bool onizle = YazanArac.Onizle(p);
            // Plan items are fetched with an upper bound of 500.
            var liste = YazanArac.Plan(p, "mark_degistir", 500);
            var plan = new Dictionary<long, string>();
            var eski = new Dictionary<long, string>();
            foreach (var o in liste)
            {
                long id = YazanArac.Kimlik(o["id"], "plan[].id");
                // A missing or non-string yeniMark becomes null, which GecersizNeden reports as
                // "bos", so the whole call fails with -32602.
                string mark = ((o["yeniMark"] as JsonValue)?.TryGetValue<string>(out var v) ?? false) ? v : null;
                string neden = MarkOnDenetimi.GecersizNeden(mark);
                if (neden != null) throw new AracHatasi(-32602, $"plan id {id}: yeniMark gecersiz ({neden}).");
                // A repeated id overwrites the earlier entry, so the last one wins and ids holds
                // each id once.
                plan[id] = mark;
                // An absent eskiMark skips the staleness check for that id. An explicit null is
                // stored and later compared as "", so it matches a null or empty live Mark.
                if (o.ContainsKey("eskiMark"))
                {
                    var en = o["eskiMark"];
                    if (en == null) eski[id] = null;
                    else if ((en as JsonValue)?.TryGetValue<string>(out var s) ?? false) eski[id] = s;
                    else throw new AracHatasi(-32602, $"plan id {id}: eskiMark dize ya da null olmali.");
                }
            }
            var ids = plan.Keys.ToList();
            return _calistir(y =>
            {
                var ok = y.Okuyucu();
                // hedef is indexed by every plan id further down, both in the staleness check and
                // in the report.
                var hedef = YazanArac.Hedefler(ok, ids);
                var kapsam = new HashSet<string>(Sorgu.Kategoriler.Bilinen.Select(k => k.Anahtar),
                    StringComparer.Ordinal);
                // One target outside the known category keys rejects the whole plan; the message
                // lists at most 20 ids.
                var disarida = hedef.Values.Where(e => !kapsam.Contains(e.Kategori))
                    .Select(e => e.Id).ToList();
                if (disarida.Count > 0)
                    throw new AracHatasi(-32602,
                        "Mark'i bu aracla degistirilmeyen kategori (bilinen kategoriler disi): "
                        + string.Join(", ", disarida.Take(20)));
                // Both sides map null to "" before an ordinal comparison. Any mismatch means the
                // plan was built from an older model state.
                var bayat = eski.Where(kv => (hedef[kv.Key].Mark ?? "") != (kv.Value ?? ""))
                    .Select(kv => kv.Key).ToList();
                if (bayat.Count > 0)
                    throw new AracHatasi(-32602,
                        "Plan bayat: modeldeki Mark eskiMark'tan farkli (renretec_duzeltme_oner'i yeniden calistirin): "
                        + string.Join(", ", bayat.Take(20)),
                        new JsonObject { ["bayat"] = YazanArac.Dizi(bayat.Take(100)), ["sayi"] = bayat.Count });

                // KAPI-v2 K02: hedef elemanların kategorilerinde kırpılmış Mark tekrarı üretilemez.
                var tumu = ok.Elemanlar(hedef.Values.Select(e => e.Kategori).Distinct().ToList());
                // Targets are added so they take part even if the category query leaves one out.
                // Denetle keeps the first copy by Id, and the planned Mark replaces the live one
                // in either case.
                var ihlaller = MarkOnDenetimi.Denetle(tumu.Concat(hedef.Values), plan);
                // The error payload caps output at 50 groups and 50 ids per group, but "sayi"
                // carries the full group count.
                if (ihlaller.Count > 0)
                    throw new AracHatasi(-32004,
                        $"On denetim reddetti: plan uygulanirsa {ihlaller.Count} grupta Mark tekrari olur (kirpilmis, buyuk/kucuk harf ayri). Model degismedi.",
                        new JsonObject
                        {
                            ["tekrarlar"] = new JsonArray(ihlaller.Take(50).Select(i => (JsonNode)new JsonObject
                            {
                                ["kategori"] = Sorgu.Kategoriler.AdiniVer(i.Kategori), ["mark"] = i.Mark,
                                ["idler"] = YazanArac.Dizi(i.Elemanlar.Take(50))
                            }).ToArray()),
                            ["sayi"] = ihlaller.Count
                        });

                // Built before any write, so eskiMark here is the live value read at validation
                // time.
                var degisiklikler = new JsonArray(ids.Select(id => (JsonNode)new JsonObject
                {
                    ["id"] = id,
                    ["kategori"] = Sorgu.Kategoriler.AdiniVer(hedef[id].Kategori),
                    ["eskiMark"] = hedef[id].Mark,
                    ["yeniMark"] = plan[id]
                }).ToArray());

                // Plandaki elemanlardan eski Mark'ında baş/son boşluk olanlar
                var eskiKenarBosluklu = hedef.Values.Where(e => e.Mark != null && e.Mark != e.Mark.Trim()).Select(e => e.Id).ToList();

                // The same object is returned for preview, shared-model and written runs; later
                // branches add keys to it.
                var toplu = new JsonObject
                {
                    ["onizle"] = onizle, ["degisiklikler"] = degisiklikler,
                    ["onDenetim"] = new JsonObject { ["gecti"] = true, ["kural"] = "kategoride (kirpilmis) Mark tekrari uretmez; plana dokunmayan eski tekrarlar engellemez" },
                    ["not"] = "Esitlik farki: bu arac ve renretec_mark_denetimi Mark'i KIRPARAK karsilastirir, KAPI-v2 K02 KIRPMADAN (\" K1 \" ile \"K1\" K02'ye gore farkli). Yeni Mark basinda/sonunda bosluk tasiyamaz."
                        + (eskiKenarBosluklu.Count > 0 ? $" Plandaki {eskiKenarBosluklu.Count} elemanin ESKI Mark'inda bas/son bosluk var." : "")
                };

                // In a shared model, onizle:false throws before any write. Preview returns with
                // modelDegisti and revitIslemi false and an ownership report for the plan ids.
                if (y.Paylasimli)
                {
                    if (!onizle)
                        throw new AracHatasi(-32004,
                            "Paylasimli (workshared) modelde bu arac YALNIZ onizleme calisir; eleman sahipligi (checkout) on denetimi henuz yok. onizle:false reddedildi; model degismedi.");
                    toplu["modelDegisti"] = false; toplu["revitIslemi"] = false;
                    toplu["paylasimli"] = "Paylasimli (workshared) modelde bu arac YALNIZ onizleme calisir; eleman sahipligi (checkout) on denetimi henuz yok. Onizlemede Revit islemi de acilmadi (on denetim yalniz Core'da).";
                    toplu["sahiplik"] = SahiplikKarari.Rapor(SahiplikKarari.Ver(y.SahiplikDurumlari(ids), false));
                    return toplu;
                }

                // The callback writes every Mark, then reads each one back through the same
                // handle. Throwing on a mismatch is how failure is signalled from inside the gate;
                // the message states the operation is rolled back.
                var kapi = y.KapidanGecir("Renretec Mark duzelt", d =>
                {
                    foreach (var id in ids) d.MarkYaz(id, plan[id]);
                    var kacan = ids.Where(id => d.MarkOku(id) != plan[id]).ToList();
                    if (kacan.Count > 0)
                        throw new AracHatasi(-32004, "Yazilan Mark geri okunamadi (islem geri alinir): "
                            + string.Join(", ", kacan.Take(20)));
                }, onizle, ids);
                // The gate's own result is embedded unchanged.
                toplu["kapi"] = kapi;
                toplu["revitIslemi"] = true;
                // A preview through the gate still counts as a Revit operation but leaves the
                // model unchanged.
                toplu["modelDegisti"] = !onizle;
                if (!onizle)
                {
                    // A fresh reader confirms what was stored. An id missing from the result
                    // counts as a mismatch, the same as a different Mark.
                    var son = y.Okuyucu().ElemanlarKimlikle(ids).ToDictionary(e => e.Id, e => e.Mark);
                    var uyusmayan = ids.Where(id => !son.TryGetValue(id, out var v) || v != plan[id]).ToList();
                    toplu["geriOkuma"] = new JsonObject
                    {
                        ["dogrulandi"] = uyusmayan.Count == 0,
                        ["dogrulanan"] = ids.Count - uyusmayan.Count,
                        ["uyusmayan"] = YazanArac.Dizi(uyusmayan.Take(100))
                    };
                }
                // A normal return here means validation passed; every rejection above leaves the
                // method through an AracHatasi instead.
                return toplu;
            }, iptal);
        }
    }
}
