/*
 * Builds a JSON snapshot of part of a Revit model, with lengths in millimetres, for the correction
 * toolbox. Model resolves the requested elements by unique id and numeric id, then widens that set
 * with every instance of their categories, their hosts and nearby elements. It then gathers
 * levels, plan views, types, tag types and existing tags around that set. Each collected element
 * becomes a record through Eleman, which reads a fixed map of canonical parameter names via Bul
 * and Oku and adds wall, floor, pipe/duct and worksharing details. The dictionary secili, filled
 * only through Ekle, is the shared element set that drives view membership, type listing and
 * record output. Cancellation is checked in the long loops, where it throws
 * OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Renretec.Core;
using Renretec.Core.Duzeltme;
using Renretec.Core.Sunucu;
using System.Text.Json.Nodes;

namespace Renretec.Revit.Araclar
{
    /// <summary>
    /// Düzeltme alet kutusunun okuma bacağı: seçim ve belge modelini Revit'ten JSON olarak
    /// çıkarır. Uzunluklar mm'ye çevrilir; parametre adları kanonik İNGİLİZCE'dir.
    /// </summary>
    public class RevitDuzeltmeKaynagi : IDuzeltmeKaynagi
    {
        /// <summary>
        /// Millimetres per foot, Revit's internal length unit; Mm multiplies by it and the
        /// neighbour margin divides by it to get back to feet.
        /// </summary>
        private const double MmFt = 304.8;

        /// <summary>
        /// Ceiling on instances visited in the category sweep; reaching instance 5001 stops the
        /// sweep and marks the dump as truncated.
        /// </summary>
        private const int EnCokAyniKategori = 5000;
        /// <summary>
        /// Ceiling on neighbours visited per resolved element, so three resolved elements can bring
        /// in up to 600 neighbours.
        /// </summary>
        private const int EnCokKomsu = 200;
        /// <summary>
        /// Margin grown on every side of each resolved element's box before the neighbour search:
        /// 500 / 304.8 ≈ 1.64 ft.
        /// </summary>
        private const double KomsuPayiMm = 500.0;
        /// <summary>
        /// Only the first 300 non-template plan views are asked which collected elements they show.
        /// </summary>
        private const int EnCokGorunus = 300;
        /// <summary>
        /// Fixed tag size reported with every tag type; it is not measured from the model.
        /// </summary>
        private const double EtiketGenislikMm = 12.0;
        private const double EtiketYukseklikMm = 5.0;

        protected readonly Document Belge;
        private readonly Yapilandirma _ayar;
        /// <summary>
        /// Factory that computes the identity of a document; it is called again on every read of
        /// Kimlik.
        /// </summary>
        private readonly Func<Document, BelgeKimligi> _kimlik;
        protected readonly CancellationToken Iptal;

        public RevitDuzeltmeKaynagi(
            Document belge, Yapilandirma ayar, Func<Document, BelgeKimligi> kimlik,
            CancellationToken iptal)
        {
            Belge = belge;
            _ayar = ayar;
            _kimlik = kimlik;
            Iptal = iptal;
        }

        /// <summary>
        /// Nothing is cached, so each read goes back to the injected factory with the current
        /// document.
        /// </summary>
        public BelgeKimligi Kimlik => _kimlik(Belge);

        // ============================ Parametreler ============================

        /// <summary>
        /// Kanonik (İNGİLİZCE) parametre adı → aday sırası; ilk bulunan aday kullanılır.
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, BuiltInParameter[]> Parametreler =
            new Dictionary<string, BuiltInParameter[]>
            {
                ["Sill Height"] = [BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, BuiltInParameter.WINDOW_SILL_HEIGHT, BuiltInParameter.WALL_RIDGE_HEIGHT],
                ["IfcGUID"] = [BuiltInParameter.IFC_GUID],
                ["IfcExportAs"] = [BuiltInParameter.IFC_EXPORT_ELEMENT_AS],
                ["IfcPredefinedType"] = [BuiltInParameter.IFC_EXPORT_TYPE_TO],
                ["Mark"] = [BuiltInParameter.ALL_MODEL_MARK],
                ["Comments"] = [BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS],
                ["Family and Type"] = [BuiltInParameter.ELEM_TYPE_PARAM, BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM],
                ["Phase Created"] = [BuiltInParameter.PHASE_CREATED],
                ["System Type"] = [BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM],
                ["System Name"] = [BuiltInParameter.RBS_SYSTEM_NAME_PARAM],
                ["Fire Rating"] = [BuiltInParameter.FIRE_RATING],
                ["Structural"] = [BuiltInParameter.STRUCTURAL],
                ["Location Line"] = [BuiltInParameter.WALL_KEY_REF_PARAM],
                ["Offset from Host"] = [BuiltInParameter.ELEM_OFFSET_PARAM],
                ["Offset"] = [BuiltInParameter.FACEHOST_OFFSET_PARAM],
                ["Base Level"] = [BuiltInParameter.FACEHOST_HOST_LEVEL_PARAM],
                ["Base Offset"] = [
                    BuiltInParameter.WALL_BASE_OFFSET, BuiltInParameter.FACEHOST_HOST_LEVEL_OFFSET_PARAM],
                ["Height Offset From Level"] = [
                    BuiltInParameter.WALL_USER_HEIGHT_PARAM, BuiltInParameter.INSTANCE_ELEVATION_PARAM],
            };

        internal static readonly BuiltInParameter[] SeviyeParametreleri =
        [
            BuiltInParameter.SCHEDULE_BASE_LEVEL_PARAM,
            BuiltInParameter.SCHEDULE_LEVEL_PARAM,
            BuiltInParameter.RBS_START_LEVEL_PARAM,
            BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM,
            BuiltInParameter.FAMILY_LEVEL_PARAM,
            BuiltInParameter.WALL_BASE_CONSTRAINT,
        ];

        /// <summary>
        /// Returns the first candidate parameter the element actually has, in table order. For
        /// example, "Base Offset" on a wall resolves to WALL_BASE_OFFSET, while a face-hosted
        /// family falls through to FACEHOST_HOST_LEVEL_OFFSET_PARAM. A name missing from the table,
        /// or an element with none of the candidates, gives null.
        /// </summary>
        internal static Parameter? Bul(Element e, string kanonik)
        {
            if (!Parametreler.TryGetValue(kanonik, out var adaylar)) return null;
            foreach (var bip in adaylar)
            {
                var p = e.get_Parameter(bip);
                if (p is not null) return p;
            }
            return null;
        }

        /// <summary>Parametre değerini JSON'a; ondalık değerler (iç birim fit) mm'ye çevrilir.</summary>
        internal static JsonNode? Oku(Parameter p) => p.StorageType switch
        {
            StorageType.String => string.IsNullOrEmpty(p.AsString())
                ? null : JsonValue.Create(p.AsString()),
            StorageType.Double => JsonValue.Create(Mm(p.AsDouble())),
            StorageType.Integer => JsonValue.Create(p.AsInteger()),
            StorageType.ElementId => p.AsElementId() is { } id && id != ElementId.InvalidElementId
                ? JsonValue.Create(id.Value) : null,
            _ => null,
        };

        /// <summary>
        /// Rounds to three decimals after conversion: 10 ft gives 3048, and 0.0011 ft gives
        /// 0.33528, which becomes 0.335.
        /// </summary>
        internal static double Mm(double ft) => Math.Round(ft * MmFt, 3);

        /// <summary>
        /// Point as a three-number array [x, y, z] in millimetres, in model coordinates.
        /// </summary>
        private static JsonArray Nokta(XYZ n) => [Mm(n.X), Mm(n.Y), Mm(n.Z)];

        /// <summary>
        /// Gives the enum name of the built-in category, such as OST_Walls. Elements without a
        /// category, or with one whose built-in value is INVALID, give null.
        /// </summary>
        internal static string? Kategori(Element e) =>
            e.Category is { } k && k.BuiltInCategory != BuiltInCategory.INVALID
                ? k.BuiltInCategory.ToString() : null;

        // ============================ Doküm ============================

        internal static string TipAnahtari(ElementType t) =>
            string.IsNullOrEmpty(t.FamilyName) ? t.Name : $"{t.FamilyName}: {t.Name}";

        /// <summary>
        /// The order of steps matters. Tags can only be tracked once secili is complete, and view
        /// membership, type listing and record output all read the final secili, so every
        /// element-adding step comes first.
        /// </summary>
        public JsonObject Model(DuzeltmeDokumIstegi istek)
        {
            var belge = Belge;

            // Seçim çözümü — silinmiş/erişilmez olanlar sessizce düşer
            Dictionary<long, Element> secili = [];
            // Keeps every resolved element, views included, while secili only receives what Ekle
            // accepts. This list alone drives the category sweep, the host lookup and the
            // neighbour search.
            List<Element> cozulmus = [];
            foreach (var uid in istek.Uidler)
            {
                // Unknown or deleted unique ids come back null and are dropped without error.
                var e = belge.GetElement(uid);
                if (e is not null) cozulmus.Add(e);
            }

            foreach (var kimlik in istek.Kimlikler)
            {
                // Numeric ids are wrapped into ElementId; an id that resolves to nothing is
                // dropped the same way.
                var e = belge.GetElement(new ElementId(kimlik));
                if (e is not null) cozulmus.Add(e);
            }

            foreach (var e in cozulmus)
            {
                Ekle(e, ref secili);
            }

            // Seçilen kategorilerin TÜM örnekleri; toplam ekleme TAVANI EnCokAyniKategori
            bool dokumKesik = false;
            // Views are left out so that selecting a view does not sweep in its whole category.
            // INVALID built-in categories are filtered, and Distinct keeps one entry per category.
            var kategoriler = cozulmus.Where(e => e.Category is not null && e is not View)
                .Select(e => e.Category.BuiltInCategory)
                .Where(b => b != BuiltInCategory.INVALID).Distinct().ToList();

            if (kategoriler.Count > 0)
            {
                var tavan = 0;
                foreach (var e in new FilteredElementCollector(belge)
                    .WherePasses(new ElementMulticategoryFilter(kategoriler))
                    .WhereElementIsNotElementType())
                {
                    Iptal.ThrowIfCancellationRequested();
                    // The counter increments before the add, so it also counts instances already
                    // in secili. At most 5000 visits pass, and the flag is set only when a 5001st
                    // exists.
                    if (++tavan > EnCokAyniKategori)
                    {
                        dokumKesik = true;
                        break;
                    }
                    Ekle(e, ref secili);
                }
            }

            // Seçimin host'ları ve komşuları (kutu çevresinde 500 mm pay)
            foreach (var kaynak in cozulmus)
            {
                Iptal.ThrowIfCancellationRequested();

                // The host is added even when its category is outside the selection, for example a
                // wall hosting a selected door.
                switch (kaynak)
                {
                    case FamilyInstance { Host: { } host }:
                        Ekle(host, ref secili);
                        break;
                }

                // Passing a null view gives the model-wide box. Elements without one skip the
                // neighbour search entirely.
                var kutu = kaynak.get_BoundingBox(null);
                if (kutu is not null)
                {
                    var pay = new XYZ(KomsuPayiMm / MmFt, KomsuPayiMm / MmFt, KomsuPayiMm / MmFt);
                    // Neighbours come only from the categories the quality gate checks, as its K04 does:
                    // a room's box holds everything in it and would be a clash for every change.
                    var komsular = new FilteredElementCollector(belge)
                        .WhereElementIsNotElementType()
                        .WherePasses(new ElementMulticategoryFilter(RevitKapiToplayici.Kategoriler(_ayar.Kapi)))
                        .WherePasses(new BoundingBoxIntersectsFilter(new Outline(kutu.Min - pay, kutu.Max + pay)));
                    // The cap restarts for each resolved element, and any hit past it marks the
                    // dump as truncated.
                    var tavan = 0;
                    foreach (var e in komsular)
                    {
                        if (++tavan > EnCokKomsu)
                        {
                            dokumKesik = true;
                            break;
                        }
                        Ekle(e, ref secili);
                    }
                }
            }

            // Mevcut etiketler: görünüş başına etiketlenen kategoriler toplanır; seçimdeki bir
            // elemanı etiketleyenler (etiket başına bir kez) takip edilir
            Dictionary<long, SortedSet<string>> goruntuEtKat = [];
            // Tags whose target ended up in secili, each paired with that target's id.
            List<(IndependentTag t, long hedef)> takipEdilen = [];
            // Every tag in the document is scanned, not only tags in plan views, because the
            // per-view category map needs all of them.
            foreach (var t in new FilteredElementCollector(belge).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
            {
                Iptal.ThrowIfCancellationRequested();

                foreach (var etiketlenen in t.GetTaggedLocalElementIds())
                {
                    // The category set is recorded for every tagged element that still exists and
                    // has a valid category, whether or not it was collected.
                    if (belge.GetElement(etiketlenen) is { } eler && Kategori(eler) is { } ek)
                    {
                        // An ordinal sorted set makes each view's category list deduplicated and
                        // emitted in a stable order.
                        if (!goruntuEtKat.TryGetValue(t.OwnerViewId.Value, out var k))
                            goruntuEtKat[t.OwnerViewId.Value] = k = new(StringComparer.Ordinal);
                        k.Add(ek);
                    }

                    // The Any check keeps one entry per tag. A tag with several collected targets
                    // is linked only to the first one it reports.
                    if (secili.ContainsKey(etiketlenen.Value) && !takipEdilen.Any(x => x.t.Id == t.Id))
                    {
                        takipEdilen.Add((t, etiketlenen.Value));
                    }
                }
            }

            // ------------- Belge özellikleri (§21.9/.17) -------------
            var seviyeler = new JsonArray();
            // Levels are listed from lowest to highest elevation, with their elevation in
            // millimetres.
            foreach (var sv in new FilteredElementCollector(belge).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.Elevation))
            {
                seviyeler.Add(new JsonObject
                {
                    ["uid"] = sv.UniqueId,
                    ["ad"] = sv.Name,
                    ["kot"] = Mm(sv.Elevation),
                });
            }

            // Ids of views placed on sheets, taken from every viewport; a plan view counts as on a
            // sheet when its id is in this set.
            HashSet<long> paftada = [.. new FilteredElementCollector(belge).OfClass(typeof(Viewport))
                .Cast<Viewport>().Select(v => v.ViewId.Value)];
            // Materialised once because it is iterated twice: for the view list and for the
            // membership queries.
            var planlar = new FilteredElementCollector(belge).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().ToList();

            var goruntuler = new JsonArray();
            foreach (var vp in planlar)
            {
                var og = new JsonObject
                {
                    ["uid"] = vp.UniqueId,
                    ["ad"] = vp.Name,
                    ["tur"] = vp.ViewType.ToString(),
                };
                // Templates carry only the template flag; sheet placement, scale and tagged
                // categories are written for real views only.
                if (vp.IsTemplate)
                {
                    og["sablon"] = true;
                }
                else
                {
                    og["paftada"] = paftada.Contains(vp.Id.Value);
                    og["olcek"] = vp.Scale;
                    // A view with no tags gets an empty array rather than a missing key.
                    og["etiketlenenKategoriler"] = new JsonArray(
                        (goruntuEtKat.TryGetValue(vp.Id.Value, out var k) ? k : new())
                            .Select(x => (JsonNode)x).ToArray());
                }
                goruntuler.Add(og);
            }

            // Element → görünüşler; sınır: en çok 300 plan görünüşü sorgusu
            Dictionary<long, List<string>> elGorunus = [];
            // Ids of every collected element; when empty, the per-view queries are skipped and no
            // record gets a view list.
            var secimId = secili.Keys.Select(i => new ElementId(i)).ToList();
            if (secimId.Count > 0)
            {
                // Take applies after templates are removed, so the 300 limit counts only real plan
                // views, in collector order.
                foreach (var vp in planlar.Where(v => !v.IsTemplate).Take(EnCokGorunus))
                {
                    Iptal.ThrowIfCancellationRequested();

                    // The view-scoped collector returns only those collected ids that are visible
                    // in this view. Each hit appends this view's unique id to the element's list.
                    foreach (var e in new FilteredElementCollector(belge, vp.Id)
                        .WherePasses(new ElementIdSetFilter(secimId)).ToElementIds())
                    {
                        if (!elGorunus.TryGetValue(e.Value, out var l))
                            elGorunus[e.Value] = l = [];
                        l.Add(vp.UniqueId);
                    }
                }
            }

            // ------------- Tipler + etiket düzeyleri (§21.18) -------------
            var tipler = new JsonObject();
            // Uses the categories of the whole collected set, including hosts and neighbours,
            // unlike the earlier sweep, which used only the resolved selection.
            var tipKategorileri =
                secili.Values.Where(e => e is not View).Select(e => e.Category.BuiltInCategory)
                    .Where(b => b != BuiltInCategory.INVALID).Distinct().ToList();
            if (tipKategorileri.Count > 0)
            {
                foreach (var tip in new FilteredElementCollector(belge)
                    .WherePasses(new ElementMulticategoryFilter(tipKategorileri))
                    .WhereElementIsElementType().Cast<ElementType>())
                {
                    var anahtar = TipAnahtari(tip);
                    // Types are keyed by "Family: Name". When two types share a key, the first one
                    // met keeps the entry.
                    if (tipler.ContainsKey(anahtar)) continue;
                    tipler[anahtar] = new JsonObject
                    {
                        ["id"] = tip.Id.Value,
                        ["aile"] = tip.FamilyName,
                        ["kategori"] = Kategori(tip),
                    };
                }
            }

            // Etiket tipleri: dökümdeki her kategorinin, VARSA, etiket kategorisinin varsayılan
            // (yoksa ilk) tipi; bu tip de tipler listesine eklenir
            var etiket = new JsonObject();
            foreach (var b in tipKategorileri)
            {
                // Categories with no matching tag category get no tag-type entry.
                if (EtiketKategorisi(b) is not { } ebic) continue;

                // Prefers the document's default type for the tag category. When that yields no
                // ElementType, the first type the collector returns is used instead.
                var vt = belge.GetElement(belge.GetDefaultFamilyTypeId(new ElementId(ebic))) as ElementType
                    ?? new FilteredElementCollector(belge).OfCategory(ebic).WhereElementIsElementType()
                        .Cast<ElementType>().FirstOrDefault();
                if (vt is null) continue;

                etiket[b.ToString()] = new JsonObject
                {
                    ["tip"] = TipAnahtari(vt),
                    ["id"] = vt.Id.Value,
                    ["genislikMm"] = EtiketGenislikMm,
                    ["yukseklikMm"] = EtiketYukseklikMm,
                };
                // Keeps the tag type referable from the type list, without replacing an entry
                // already made for the same key.
                if (!tipler.ContainsKey(TipAnahtari(vt)))
                {
                    tipler[TipAnahtari(vt)] = new JsonObject
                    {
                        ["id"] = vt.Id.Value, ["aile"] = vt.FamilyName, ["kategori"] = Kategori(vt),
                    };
                }
            }

            // ------------- Elemanlar -------------
            var elemanlar = new JsonArray();
            // Records are ordered by numeric id so output for the same model comes out in the same
            // order.
            foreach (var e in secili.Values.OrderBy(e => e.Id.Value))
            {
                Iptal.ThrowIfCancellationRequested();
                elemanlar.Add(Eleman(e, elGorunus));
            }

            // Takip edilen mevcut etiketler ETIKET kaydı olarak eklenir
            foreach (var (t, hedef) in takipEdilen)
            {
                // Each tracked tag becomes a record with category "ETIKET". The record points at
                // its target's unique id, which secili is sure to hold because tracking required
                // it.
                var etiketTipi = belge.GetElement(t.GetTypeId()) as ElementType;
                var etiketGorunus = belge.GetElement(t.OwnerViewId) as View;
                elemanlar.Add(new JsonObject
                {
                    ["uid"] = t.UniqueId,
                    ["id"] = t.Id.Value,
                    ["kategori"] = "ETIKET",
                    ["etiketHedef"] = secili[hedef].UniqueId,
                    ["tip"] = etiketTipi is not null ? TipAnahtari(etiketTipi) : null,
                    ["gorunusler"] = new JsonArray(etiketGorunus is not null
                        ? [(JsonNode)etiketGorunus.UniqueId] : []),
                    ["pinned"] = t.Pinned,
                });
            }

            // An unsaved document's path is written as an empty string. acikIslem reports
            // IsModifiable, which is true while a transaction is open.
            var belgeObj = new JsonObject
            {
                ["ad"] = belge.Title,
                ["yol"] = belge.PathName ?? "",
                ["paylasimli"] = belge.IsWorkshared,
                ["korumali"] = _ayar.KorumaliMi(belge.PathName),
                ["saltOkunur"] = belge.IsReadOnly,
                ["acikIslem"] = belge.IsModifiable,
            };
            // The truncation key appears only when a category or neighbour cap was hit.
            if (dokumKesik) belgeObj["dokumKesik"] = true;

            // The parameter-kind map declares only "Sill Height" as a length.
            return new JsonObject
            {
                ["belge"] = belgeObj,
                ["seviyeler"] = seviyeler,
                ["gorunusler"] = goruntuler,
                ["tipler"] = tipler,
                ["etiketTipleri"] = etiket,
                ["parametreTurleri"] = new JsonObject { ["Sill Height"] = "uzunluk" },
                ["elemanlar"] = elemanlar,
            };
        }

        /// <summary>
        /// Kategori → etiket kategorisi: sırayla 'Curves'→'Tags', çoğul 's'→'Tags' ve ad+'Tags'
        /// denenir; var olan ve kategorinin kendisi olmayan ilk aday döner.
        /// </summary>
        internal static BuiltInCategory? EtiketKategorisi(BuiltInCategory b)
        {
            // Tries candidate names in order. OST_DuctCurves yields OST_DuctTags from its first
            // candidate, and OST_Walls has no first candidate, so the second gives OST_WallTags.
            // The first name that parses to a different enum value wins.
            var ad = b.ToString();
            string?[] adaylar =
            [
                ad.EndsWith("Curves", StringComparison.Ordinal) ? ad[..^"Curves".Length] + "Tags" : null,
                ad.EndsWith('s') ? ad[..^1] + "Tags" : null,
                ad + "Tags",
            ];

            foreach (var aday in adaylar)
            {
                // The inequality check stops a candidate that parses to the same category from
                // being returned as its own tag category.
                if (aday is not null && Enum.TryParse(aday, out BuiltInCategory c) && c != b) return c;
            }

            return null;
        }

        /// <summary>
        /// Builds one element record. Optional keys are added only when their data exists, so
        /// readers must treat absent keys as no data.
        /// </summary>
        private JsonObject Eleman(Element e, Dictionary<long, List<string>> elGorunus)
        {
            var belge = Belge;

            var eleman = new JsonObject
            {
                ["uid"] = e.UniqueId,
                ["id"] = e.Id.Value,
                ["kategori"] = Kategori(e) ?? "",
            };

            // Type key in the same "Family: Name" form used by the type list, so records can be
            // matched against it.
            if (belge.GetElement(e.GetTypeId()) is ElementType tip)
                eleman["tip"] = TipAnahtari(tip);

            // Seviyesiz MEP eğrilerinde başvuru seviyesi kullanılır
            var levelId = e.LevelId;
            // When the element has no level, an MEP curve falls back to its reference level.
            if (levelId == null || levelId == ElementId.InvalidElementId)
                if (e is MEPCurve mepCurve && mepCurve.ReferenceLevel != null) levelId = mepCurve.ReferenceLevel.Id;
            // The level is written as its unique id, matching the uid entries in the level list.
            if (levelId != null && levelId != ElementId.InvalidElementId && belge.GetElement(levelId) is Level lv)
                eleman["seviye"] = lv.UniqueId;

            // Konum: nokta ya da eğrinin orta noktası (boru/kanal ekseni aşağıda)
            if (e.Location is LocationPoint lp) eleman["konum"] = Nokta(lp.Point);
            else if (e.Location is LocationCurve lc)
                eleman["konum"] = Nokta(lc.Curve.Evaluate(0.5, true));

            // Six numbers: min x, y, z and then max x, y, z, in millimetres.
            if (e.get_BoundingBox(null) is { } kutu)
            {
                eleman["kutu"] = new JsonArray(
                    Mm(kutu.Min.X), Mm(kutu.Min.Y), Mm(kutu.Min.Z), Mm(kutu.Max.X), Mm(kutu.Max.Y), Mm(kutu.Max.Z));
            }

            // Bilinen parametre adları (ön harita)
            var parametreler = new JsonObject();
            // Canonical names whose found parameter is read-only, listed so edits to them can be
            // refused.
            var saltOkunur = new JsonArray();
            foreach (var kanonik in Parametreler.Keys)
            {
                if (Bul(e, kanonik) is not { } prm) continue;
                // A parameter that exists but has no usable value, such as an empty string or an
                // invalid id, is stored as JSON null, so the key is still present.
                parametreler[kanonik] = Oku(prm);
                if (prm.IsReadOnly) saltOkunur.Add(kanonik);
            }

            eleman["p"] = parametreler;
            if (saltOkunur.Count > 0) eleman["saltOkunurP"] = saltOkunur;

            // Sabitlenmiş ve grup içindeki elemanlar işaretlenir
            if (e.Pinned) eleman["pinned"] = true;
            // Grouped elements are those with a valid group id.
            if (e.GroupId != null && e.GroupId != ElementId.InvalidElementId) eleman["grupta"] = true;

            // Çalışma paylaşımı sahipliği — kilitli/başkasının tespiti (§21.5)
            if (belge.IsWorkshared)
            {
                // Reads the checkout status and owning user name; the name key is added only when
                // the owner is non-empty.
                var durum = WorksharingUtils.GetCheckoutStatus(belge, e.Id, out var sahip);
                eleman["sahip"] = durum.ToString();
                eleman["guncellik"] = WorksharingUtils.GetModelUpdatesStatus(belge, e.Id).ToString();
                if (!string.IsNullOrEmpty(sahip)) eleman["sahipAdi"] = sahip;
            }

            // Only elements found in one of the queried plan views get a view list.
            if (elGorunus.TryGetValue(e.Id.Value, out var gl))
                eleman["gorunusler"] = new JsonArray(gl.Select(x => (JsonNode)x).ToArray());

            // Odalar: yerleşik ↔ yerleşik değil ayrımı
            if (Kategori(e) == "OST_Rooms")
                eleman["yerlesik"] = e.Location is not null;

            // Boru/kanal: eksen, kesit, yalıtım, MEP sistemi ve uç bağlantıları
            if (e is MEPCurve mc && mc.Location is LocationCurve mepLoc)
            {
                // Curve endpoints in 3D, start then end.
                eleman["eksen"] = new JsonArray(Nokta(mepLoc.Curve.GetEndPoint(0)), Nokta(mepLoc.Curve.GetEndPoint(1)));

                // HatadaSifir turns an API exception into 0. A zero or failed diameter is treated
                // as a rectangular section.
                var cap = HatadaSifir(() => mc.Diameter);
                // A positive diameter means a round section. Otherwise width and height are read,
                // each becoming 0 if Revit throws, so a failing rectangular read still yields a
                // section with zeros.
                eleman["kesit"] = cap > 0
                    ? new JsonObject { ["bicim"] = "DAIRE", ["cap"] = Mm(cap) }
                    : new JsonObject
                    {
                        ["bicim"] = "DIKDORTGEN",
                        ["genislik"] = Mm(HatadaSifir(() => mc.Width)),
                        ["yukseklik"] = Mm(HatadaSifir(() => mc.Height)),
                    };

                // Insulation thickness is written only when it is greater than zero.
                if (mc.get_Parameter(BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS) is { } izo
                    && izo.AsDouble() > 0)
                    eleman["yalitim"] = Mm(izo.AsDouble());

                if (mc.MEPSystem is { } mepSistem) eleman["sistem"] = mepSistem.Name;

                var uclar = new JsonArray();
                SortedSet<string> bagli = new(StringComparer.Ordinal);
                // The index counts every end connector in Id order, connected or not. A pipe whose
                // second end is free reports acikUclar [1].
                var sira = 0;
                foreach (var conn in mc.ConnectorManager.Connectors.Cast<Connector>()
                    .Where(c => c.ConnectorType == ConnectorType.End).OrderBy(c => c.Id))
                {
                    if (!conn.IsConnected) uclar.Add(sira);
                    else
                    {
                        // Collects owners of every connector joined at this end, leaving out the
                        // curve itself and system elements. The ordinal sorted set removes
                        // duplicates and gives a stable order.
                        foreach (Connector o in conn.AllRefs)
                        {
                            if (o.Owner != null && o.Owner.Id != mc.Id && o.Owner is not MEPSystem)
                                bagli.Add(o.Owner.UniqueId);
                        }
                    }

                    sira++;
                }

                eleman["acikUclar"] = uclar;
                if (bagli.Count > 0)
                    eleman["bagliOlanlar"] = new JsonArray(bagli.Select(x => (JsonNode)x).ToArray());
            }

            // Duvar: eksen, kalınlık, kutunun alt/üst kotu ve taşıyıcı bayrağı
            if (e is Wall wallRef && wallRef.Location is LocationCurve wCurve)
            {
                // Wall data needs the bounding box for its bottom and top elevations, so a wall
                // without one gets no wall block.
                var wb = e.get_BoundingBox(null);
                if (wb is not null)
                {
                    var p0 = wCurve.Curve.GetEndPoint(0);
                    var p1 = wCurve.Curve.GetEndPoint(1);
                    // The axis is written in plan only (x, y). Height comes from the box, not from
                    // level or offset parameters.
                    eleman["duvar"] = new JsonObject
                    {
                        ["eksen"] = new JsonArray(
                            new JsonArray(Mm(p0.X), Mm(p0.Y)),
                            new JsonArray(Mm(p1.X), Mm(p1.Y))),
                        ["kalinlik"] = Mm(wallRef.Width),
                        ["altKot"] = Mm(wb.Min.Z),
                        ["ustKot"] = Mm(wb.Max.Z),
                    };
                    // The flag is set only when the parameter reads exactly 1.
                    if (e.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT) is { } trp && trp.AsInteger() == 1)
                        eleman["tasiyici"] = true;
                }
            }

            // Döşeme: kalınlık (yoksa kutu yüksekliği), plan sınırı, üst kot ve taşıyıcı bayrağı
            if (e is Floor floorRef)
            {
                if (e.get_BoundingBox(null) is { } dosemeKutusu)
                {
                    // Uses the type thickness parameter when present. Otherwise it falls back to
                    // box height, for example a box from z = 0 to z = 0.656 ft gives 200 mm.
                    var kalinlikFt = floorRef.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble()
                             ?? dosemeKutusu.Max.Z - dosemeKutusu.Min.Z;
                    eleman["doseme"] = new JsonObject
                    {
                        ["kalinlik"] = Mm(kalinlikFt),
                        ["sinir"] = new JsonArray(Mm(dosemeKutusu.Min.X), Mm(dosemeKutusu.Min.Y), Mm(dosemeKutusu.Max.X), Mm(dosemeKutusu.Max.Y)),
                        ["ustKot"] = Mm(dosemeKutusu.Max.Z),
                    };

                    if (e.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL) is { } frp && frp.AsInteger() == 1)
                        eleman["tasiyici"] = true;
                }
            }

            // Bağlı host (ör. duvara yerleşik aile örnekleri)
            if (e is FamilyInstance { Host: { } host })
                eleman["iliski"] = new JsonObject { ["host"] = host.UniqueId };

            return eleman;
        }

        /// <summary>
        /// Runs a getter and turns a Revit application exception or an InvalidOperationException
        /// into 0. Any other exception still propagates.
        /// </summary>
        private static double HatadaSifir(Func<double> f)
        {
            try
            {
                return f();
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
            }
            catch (System.InvalidOperationException)
            {
            }

            return 0.0;
        }

        private static void Ekle(Element e, ref Dictionary<long, Element> secili)
        {
            // Element types, tags and elements without a category never enter the set. Tags are
            // reported separately through tracking instead.
            if (e is null || e is ElementType || e is IndependentTag || e.Category is null) return;

            // TryAdd keeps the first object stored for an id, so repeated adds from overlapping
            // steps are harmless.
            secili.TryAdd(e.Id.Value, e);
        }
    }
}
