/*
 * Checks which element categories and view kinds may take a category tag, and applies a tag plan
 * through a gate with preview and read-back. EtiketEkleAraci.CalistirAsync parses the input and
 * resolves a view for every plan item before touching the model. Inside the _calistir callback it
 * then checks categories, views (through GorunusUygunsuz) and per-view visibility, and any failure
 * stops the whole call. Only then does it write through KapidanGecir, passing onizle along. After
 * a real write it re-reads the elements to confirm each one now shows as tagged.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Kapi;
using Renretec.Core.Sorgu;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Duzeltme;

/// <summary>Etiket konacak kategori ve gorunus kurallari.</summary>
public static class EtiketKurallari
{
    /// <summary>KAPI-v2 etiket kategorileri ile renretec_etiketsiz kategorilerinin birlesimi.</summary>
    public static readonly IReadOnlyList<string> Kabul = KapiKategorileri.EtiketV2.Union(Kategoriler.EtiketIstenen).Distinct().ToList();

    /// <summary>Yalniz KAPI-v2'de olan kategoriler.</summary>
    public static readonly IReadOnlyList<string> YalnizKapi = KapiKategorileri.EtiketV2.Except(Kategoriler.EtiketIstenen).ToList();

    /// <summary>Yalniz renretec_etiketsiz'de olan kategoriler (boru haric).</summary>
    public static readonly IReadOnlyList<string> YalnizEtiketsiz =
        Kategoriler.EtiketIstenen.Except(KapiKategorileri.EtiketV2).Where(k => k != "OST_PipeCurves").ToList();

    /// <summary>
    /// Exact, case-sensitive view type names that may take tags; GorunusUygunsuz rejects any Tur
    /// value outside this list.
    /// </summary>
    public static readonly IReadOnlyList<string> GorunusTurleri =
        new[] {"FloorPlan", "CeilingPlan", "EngineeringPlan", "AreaPlan", "Elevation", "Section", "Detail", "ThreeD"};

    /// <summary>Gorunus icin uygunluk; uygunsuzsa gerekce, uygunsa null.</summary>
    public static string GorunusUygunsuz(GorunusBilgisi g)
    {
        // The checks run in a fixed order and the first one that fails gives the reason, so a
        // template is rejected before its type is looked at. A ThreeD view that is both
        // perspective and unlocked reports only the perspective reason.
        if (g.Sablon)
        {
            return "gorunus sablonu (view template)";
        }

        if (!GorunusTurleri.Contains(g.Tur))
        {
            return $"bu gorunus turune ({g.Tur}) etiket konmaz";
        }

        // ThreeD passes the type check but must also be non-perspective and locked to be accepted.
        if (g.Tur == "ThreeD" && g.Perspektif)
        {
            return "perspektif 3B gorunus";
        }

        if (g.Tur == "ThreeD" && !g.Kilitli3B)
        {
            return "kilitsiz 3B gorunus (once kilitleyin)";
        }

        // Null means the view is usable; callers treat any non-null string as the rejection
        // reason.
        return null;
    }

    /// <summary>Plan raporu icin kategori ayrim notu.</summary>
    public static string KategoriNotu(IEnumerable<ElemanBilgisi> hedef)
    {
        // Counts only targets whose category is in one of the one-sided lists. A category found in
        // both lists, or in neither, adds to neither count.
        var yalnizKapi = hedef.Where(e => YalnizKapi.Contains(e.Kategori)).Select(e => e.Id).ToList();
        var yalnizEk = hedef.Where(e => YalnizEtiketsiz.Contains(e.Kategori)).Select(e => e.Id).ToList();
        // The category names in the text come from the static lists and are the same on every
        // call; only the two counts depend on the given targets.
        return "Kabul edilen kategoriler KAPI-v2 etiket listesi ile renretec_etiketsiz listesinin BIRLESIMI (koordinator varsayilani, denetim M2). " +
               $"Yalniz KAPI-v2'de: {string.Join(", ", YalnizKapi.Select(Kategoriler.AdiniVer))}; " +
               $"yalniz renretec_etiketsiz'de: {string.Join(", ", YalnizEtiketsiz.Select(Kategoriler.AdiniVer))}. " +
               $"Bu plandaki fark ogeleri: KAPI-v2'ye ozgu {yalnizKapi.Count}, renretec_etiketsiz'e ozgu {yalnizEk.Count}.";
    }
}

/// <summary>Verilen gorunuslerde elemanlara kategori etiketi koyar; yazma kapi uzerinden yapilir ve sonra geri okunur.</summary>
public sealed class EtiketEkleAraci : IArac
{
    /// <summary>
    /// Runs the whole body against the y object; CalistirAsync returns this delegate's task.
    /// </summary>
    private readonly YaziciCalistirici _calistir;
    /// <summary>
    /// Per-call item limit; it is passed to YazanArac.Plan and appears in the description, the
    /// schema and the result.
    /// </summary>
    private readonly int _enCok;

    public EtiketEkleAraci(YaziciCalistirici c, int enCok = 150)
    {
        // Values below 1 are rejected, so the "1-{_enCok}" range shown in the schema is never
        // empty.
        if (enCok < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(enCok));
        }

        _calistir = c;
        _enCok = enCok;
    }

    public string Ad => "renretec_etiket_ekle";
    public string Aciklama => $"renretec_duzeltme_oner (etiketsiz) planini uygular: verilen gorunuste elemanlara kategori etiketi (IndependentTag) koyar. Gorunus ZORUNLU (oge 'gorunus' ya da ust 'gorunus'). Cagri basina en cok {_enCok}. onizle varsayilan TRUE; yazmak icin onizle:false. Islem adi 'Renretec Etiket ekle', KAPI-v2. Zaten etiketli olan atlanir. Paylasimli modelde yalniz onizleme.";
    public bool SaltOkunur => false;
    public bool LisansGerekir => true;
    public int EnCok => _enCok;

    /// <summary>
    /// Built anew on each read, so the limit in the description always matches _enCok.
    /// </summary>
    public JsonObject GirdiSemasi => new()
    {
        { "type", "object" },
        { "properties", new JsonObject
            {
                { "plan", new JsonObject
                    {
                        { "type", "array" }, { "description", $"1-{_enCok} oge: {{id, gorunus?}}. renretec_duzeltme_oner (tur etiketsiz) plan.liste'si aynen verilebilir; gorunus null ise ust 'gorunus' kullanilir." },
                        { "items", new JsonObject
                            {
                                { "type", "object" },
                                { "properties", new JsonObject { { "id", new JsonObject { { "type", "number" } } }, { "gorunus", new JsonObject { { "type", new JsonArray("number", "null") } } } } },
                                { "required", new JsonArray("id") }
                            }
                        }
                    }
                },
                { "gorunus", new JsonObject { { "type", "number" }, { "description", "Varsayilan gorunus kimligi (renretec_model_bilgi etkinGorunus.id). Ogede gorunus yoksa zorunlu." } } },
                { "lider", new JsonObject { { "type", "boolean" }, { "description", "Etiket lider cizgili mi (varsayilan false)." } } },
                { "onizle", new JsonObject { { "type", "boolean" }, { "description", "Varsayilan true: model degismez. false: kapi uzerinden yazar." } } }
            }
        },
        { "required", new JsonArray("plan") }
    };

    public Task<JsonNode> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        var onizle = YazanArac.Onizle(p);
        var plan = YazanArac.Plan(p, "etiket_ekle", _enCok);
        // The top-level view is optional here; it only serves as the fallback for items that do
        // not carry their own view.
        var gorunus = p["gorunus"] is not null ? YazanArac.Kimlik(p["gorunus"], "gorunus") : (long?)null;
        var lider = false;
        // An absent lider leaves false. A present value that is not a JSON boolean, such as a
        // string or a number, is rejected instead of being coerced.
        if (p["lider"] is not null && (p["lider"] is not JsonValue lv || !lv.TryGetValue<bool>(out lider)))
        {
            throw new AracHatasi(-32602, "lider true ya da false olmali.");
        }

        // Maps element id to view id. A repeated id overwrites the earlier entry, so the last view
        // wins and the element is handled once.
        var hedefGorunus = new Dictionary<long, long>();
        var gorunussuz = new List<long>();
        foreach (var o in plan)
        {
            var id = YazanArac.Kimlik(o["id"], "plan[].id");
            // An item's own view beats the top-level one. With top-level gorunus 10, {id:5,
            // gorunus:20} maps 5 to 20, while {id:6} maps 6 to 10.
            var gor = o["gorunus"] is not null ? YazanArac.Kimlik(o["gorunus"], "plan[].gorunus") : gorunus;
            if (gor is not null)
            {
                hedefGorunus[id] = gor.Value;
            }
            else
            {
                gorunussuz.Add(id);
            }
        }

        // All items without a view are gathered first, so a single error lists up to 20 of them,
        // before anything is read from the model.
        if (gorunussuz.Count > 0)
        {
            throw new AracHatasi(-32602,
                "Gorunus secilmeli: IndependentTag.Create bir gorunus ister. Ust 'gorunus' ya da ogede 'gorunus' verin. Gorunussuz: " + string.Join(", ", gorunussuz.Take(20)));
        }

        // Taken from the dictionary keys, so duplicate plan ids are already gone.
        var ids = hedefGorunus.Keys.ToList();

        return _calistir(y =>
        {
            var o = y.Okuyucu();
            var hedef = YazanArac.Hedefler(o, ids);
            // The ids whose category is NOT accepted; any such id stops the whole call before
            // views are read.
            var kabulDisi = hedef.Values.Where(e => !EtiketKurallari.Kabul.Contains(e.Kategori)).Select(e => e.Id).ToList();
            if (kabulDisi.Count > 0)
            {
                throw new AracHatasi(-32602,
                    "Etiket istenen kategorilerde olmayan kimlik(ler): " + string.Join(", ", kabulDisi.Take(20)),
                    new JsonObject { { "kabulEdilen", new JsonArray(EtiketKurallari.Kabul.Select(k => (JsonNode)JsonValue.Create(Kategoriler.AdiniVer(k))).ToArray()) } });
            }

            // Each distinct view is checked once; the first view that is missing or unsuitable
            // aborts the call.
            foreach (var gi in hedefGorunus.Values.Distinct())
            {
                var g = y.Gorunus(gi);
                if (g is null)
                {
                    throw new AracHatasi(-32602, $"gorunus {gi} bulunamadi ya da gorunus degil.");
                }

                var neden = EtiketKurallari.GorunusUygunsuz(g);
                if (neden is not null)
                {
                    throw new AracHatasi(-32602, $"gorunus {gi} ('{g.Ad}'): {neden}.");
                }
            }

            // Elements that are already tagged are split off and reported under atlanan; only the
            // rest go on to the visibility check and the write.
            var zatenEtiketli = ids.Where(id => hedef[id].Etiketli).ToList();
            var yapilacak = ids.Where(id => !hedef[id].Etiketli).ToList();

            // Istenen gorunuste gorunmeyen ogeye etiket konamaz; her gorunus icin tek okuma.
            var gorunmeyen = new List<long>();
            // A single element that is not visible in its chosen view fails the entire call, even
            // when all the others are visible.
            foreach (var grup in yapilacak.GroupBy(id => hedefGorunus[id]))
            {
                var gor = y.GorunusteGorunenler(grup.Key, grup.ToList());
                gorunmeyen.AddRange(grup.Where(id => !gor.Contains(id)));
            }

            if (gorunmeyen.Count > 0)
            {
                throw new AracHatasi(-32602,
                    "Secilen gorunuste gorunmeyen eleman(lar) (etiket konamaz; baska gorunus secin): " + string.Join(", ", gorunmeyen.Take(20)),
                    new JsonObject { { "gorunmeyen", YazanArac.Dizi(gorunmeyen.Take(100)) }, { "sayi", gorunmeyen.Count } });
            }

            // Built before the branches, so the no-op, shared-model and write paths all return
            // these same fields.
            var sonuc = new JsonObject
            {
                { "onizle", onizle },
                { "eklenecek", YazanArac.Dizi(yapilacak) },
                { "atlanan", new JsonObject { { "zatenEtiketli", YazanArac.Dizi(zatenEtiketli) }, { "sayi", zatenEtiketli.Count } } },
                { "enCok", _enCok },
                { "not", EtiketKurallari.KategoriNotu(hedef.Values) + " KAPI-v2 etiketleri saymaz (28 kategori disi); sinir ve geri okuma bu aracta." }
            };
            // Nothing left to tag: the call returns without opening the gate or checking the
            // shared state.
            if (yapilacak.Count == 0)
            {
                sonuc["modelDegisti"] = false;
                sonuc["revitIslemi"] = false;
                return sonuc;
            }

            // Paylasimli (workshared) modelde yalniz onizleme; sahiplik durumu raporlanir.
            if (y.Paylasimli)
            {
                // In a shared model a write request fails here. A preview returns early and never
                // calls KapidanGecir.
                if (!onizle)
                {
                    throw new AracHatasi(-32004, "Paylasimli (workshared) modelde bu arac YALNIZ onizleme calisir; eleman sahipligi (checkout) on denetimi henuz yok. onizle:false reddedildi; model degismedi.");
                }

                sonuc["modelDegisti"] = false;
                sonuc["revitIslemi"] = false;
                sonuc["paylasimli"] = "Paylasimli (workshared) modelde bu arac YALNIZ onizleme calisir; eleman sahipligi (checkout) on denetimi henuz yok. Onizlemede Revit islemi de acilmadi.";
                // Ownership is asked for both the elements and their views, with duplicates
                // removed, and with sahiplikAl false.
                sonuc["sahiplik"] = SahiplikKarari.Rapor(SahiplikKarari.Ver(y.SahiplikDurumlari(yapilacak.Concat(yapilacak.Select(id => hedefGorunus[id])).Distinct().ToList()), sahiplikAl: false));
                return sonuc;
            }

            // Filled inside the gate delegate and read afterwards for the output; it maps element
            // id to the tag id that EtiketEkle returns.
            var eklenen = new Dictionary<long, long>();
            var kapi = y.KapidanGecir("Renretec Etiket ekle", d =>
            {
                var hatalar = new List<string>();
                foreach (var id in yapilacak)
                {
                    // Ordinary exceptions are collected per element so that every element is still
                    // attempted. An AracHatasi is not caught and leaves the loop at once.
                    try
                    {
                        eklenen[id] = d.EtiketEkle(id, hedefGorunus[id], lider);
                    }
                    catch (Exception ex) when (ex is not AracHatasi)
                    {
                        hatalar.Add($"{id}: {ex.Message}");
                    }
                }

                // Runs only when every tag was created. After Yenile, each new tag is checked to
                // point at its own element.
                if (hatalar.Count == 0)
                {
                    d.Yenile();
                    hatalar.AddRange(eklenen.Where(kv => !d.EtiketliyorMu(kv.Value, kv.Key)).Select(kv => $"{kv.Key}: etiket elemani gostermiyor"));
                }

                // Throwing inside the delegate makes the gate call itself fail. The count covers
                // all failures, but the message shows at most 10 of them.
                if (hatalar.Count > 0)
                {
                    throw new AracHatasi(-32004, $"{hatalar.Count} etiket konamadi; HICBIRI eklenmedi (islem geri alinir): " + string.Join(" | ", hatalar.Take(10)));
                }
            }, onizle, null);

            sonuc["kapi"] = kapi;
            sonuc["revitIslemi"] = true;
            // During a preview the gate still runs, so revitIslemi is true while modelDegisti
            // stays false.
            sonuc["modelDegisti"] = !onizle;
            if (!onizle)
            {
                // Sorted by element id so that the output order is stable.
                sonuc["etiketler"] = new JsonArray(eklenen.OrderBy(kv => kv.Key).Select(kv => (JsonNode)new JsonObject { { "id", kv.Key }, { "etiket", kv.Value } }).ToArray());
                // A second check with a fresh reader after the gate. With 3 elements planned and 1
                // read back untagged, dogrulandi is false and etiketli is 2.
                var son = y.Okuyucu().ElemanlarKimlikle(yapilacak).ToDictionary(e => e.Id, e => e.Etiketli);
                var dogrulanmayan = yapilacak.Where(id => !son.TryGetValue(id, out var et) || !et).ToList(); // okunamayan = kanitsiz = dogrulanmadi
                sonuc["geriOkuma"] = new JsonObject { { "dogrulandi", dogrulanmayan.Count == 0 }, { "etiketli", yapilacak.Count - dogrulanmayan.Count }, { "etiketsizKalan", YazanArac.Dizi(dogrulanmayan.Take(100)) } };
            }

            return sonuc;
        }, iptal);
    }
}
