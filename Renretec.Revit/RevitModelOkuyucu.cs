/*
 * Reads a Revit document without changing it and turns its elements into plain records: levels,
 * elements, wall openings, wall and floor intersections, stairs, columns, railings, type
 * parameters and warnings. Most lengths are converted from Revit internal feet to millimetres on
 * the way out. Each public query builds a FilteredElementCollector, narrows it by category or
 * class, and can filter by level through KatKimligi or a query-specific fallback chain. Each
 * element is then mapped through shared helpers such as Bilgi, CiftMm and N. All queries share the
 * cancellation token and the running counter used by Denetle, plus a per-instance cache of tagged
 * element ids that is filled on first use. A static cache of warning names is shared by every
 * instance.
 */
using System.Globalization;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Renretec.Core.Kapi;
using Renretec.Core.Sorgu;
using Arc = Autodesk.Revit.DB.Architecture;

namespace Renretec.Revit;

/// <summary>
/// Revit belgesinden salt-okunur sorgu verilerini çıkarır.
/// </summary>
public sealed partial class RevitModelOkuyucu : IModelOkuyucu
{
    /// <summary>
    /// A curve counts as horizontal when its rise divided by its horizontal run is below this
    /// ratio. For example, a 40 mm rise over a 1000 mm run gives 0.04 and counts as horizontal,
    /// while a 60 mm rise gives 0.06 and does not.
    /// </summary>
    private const double YatayEgimSiniri = 0.05;

    /// <summary>
    /// Every query reads from this document, and nothing here writes to it.
    /// </summary>
    private readonly Document _belge;

    // İptal her 256 elemanda bir denetlenir.
    private readonly CancellationToken _iptal;
    /// <summary>
    /// Counts Denetle calls across all queries on this instance and is never reset, so the 256-step
    /// cadence carries over from one query to the next.
    /// </summary>
    private int _sayac;
    /// <summary>
    /// Stays null until Etiketliler first runs. After that it holds the tagged ids for the rest of
    /// this instance's life, so tags added later are not seen.
    /// </summary>
    private HashSet<long>? _etiketliler;
    /// <summary>
    /// This cache is static, so one map of failure GUIDs to names built by UyariAdlari serves every
    /// instance.
    /// </summary>
    private static Dictionary<Guid, string>? _uyariAdlari;

    /// <summary>
    /// With the default token, cancellation is never requested, so Denetle never throws.
    /// </summary>
    public RevitModelOkuyucu(Document belge, CancellationToken iptal = default)
    {
        _belge = belge;
        _iptal = iptal;
    }

    private void Denetle()
    {
        // Increments first, then keeps the low 8 bits; the result is zero on the 256th, 512th and
        // later calls, so the token is read only then. Up to 255 further elements can be processed
        // after cancellation before it is noticed.
        if ((++_sayac & 0xFF) == 0)
            _iptal.ThrowIfCancellationRequested();
    }

    /// <summary>Açık modelin başlığı.</summary>
    public string Baslik => _belge.Title;

    /// <summary>
    /// Revit stores lengths in feet, so 1 internal unit comes out as 304.8 mm.
    /// </summary>
    private static double Mm(double fit) =>
        UnitUtils.ConvertFromInternalUnits(fit, UnitTypeId.Millimeters);

    /// <summary>Kategori verilmediğinde taranan kategoriler.</summary>
    public static readonly BuiltInCategory[] KategoriListesi =
    {
        BuiltInCategory.OST_Doors,
        BuiltInCategory.OST_Windows,
        BuiltInCategory.OST_Walls,
        BuiltInCategory.OST_Floors,
        BuiltInCategory.OST_Ceilings,
        BuiltInCategory.OST_Stairs,
        BuiltInCategory.OST_Ramps,
        BuiltInCategory.OST_Railings,
        BuiltInCategory.OST_Columns,
        BuiltInCategory.OST_StructuralColumns,
        BuiltInCategory.OST_Rooms,
        BuiltInCategory.OST_GenericModel,
        BuiltInCategory.OST_Casework,
        BuiltInCategory.OST_Furniture,
        BuiltInCategory.OST_FurnitureSystems,
        BuiltInCategory.OST_SpecialityEquipment,
        BuiltInCategory.OST_MechanicalEquipment,
        BuiltInCategory.OST_PlumbingFixtures,
        BuiltInCategory.OST_Sprinklers,
        BuiltInCategory.OST_LightingFixtures,
        BuiltInCategory.OST_ElectricalFixtures,
        BuiltInCategory.OST_ElectricalCircuit,
        BuiltInCategory.OST_DuctCurves,
        BuiltInCategory.OST_FabricationDuctwork,
        BuiltInCategory.OST_PipeCurves,
        BuiltInCategory.OST_FabricationPipework,
        BuiltInCategory.OST_CableTray,
        BuiltInCategory.OST_Conduit,
        BuiltInCategory.OST_ElectricalEquipment,
        BuiltInCategory.OST_LightingDevices,
        BuiltInCategory.OST_PipeFitting,
        BuiltInCategory.OST_PipeAccessory,
        BuiltInCategory.OST_DuctFitting,
        BuiltInCategory.OST_DuctAccessory,
        BuiltInCategory.OST_DuctTerminal,
        BuiltInCategory.OST_CableTrayFitting,
        BuiltInCategory.OST_Roofs,
        BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_StructuralFoundation,
        BuiltInCategory.OST_Cornices,
        BuiltInCategory.OST_DataDevices,
        BuiltInCategory.OST_CommunicationDevices,
        BuiltInCategory.OST_FireAlarmDevices,
        BuiltInCategory.OST_ConduitFitting,
    };

    /// <summary>
    /// Returns every Level in the document with its Elevation in mm. AltKenar, by contrast,
    /// measures against ProjectElevation.
    /// </summary>
    public IReadOnlyList<KatBilgisi> Katlar() =>
        new FilteredElementCollector(_belge)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .Select(l => new KatBilgisi(
                l.Id.Value, l.Name, Mm(l.Elevation)))
            .ToList();

    /// <summary>
    /// A null collection selects the whole KategoriListesi. Names that are valid enum names but not
    /// in that list are ignored, and an empty collection yields an empty result.
    /// </summary>
    public IReadOnlyList<ElemanBilgisi> Elemanlar(
        IReadOnlyCollection<string>? kategoriler)
    {
        // Kategori adı BuiltInCategory enum adıyla eşleştirilir.
        var secili = new List<BuiltInCategory>();
        // Matching uses the enum's ToString form, such as "OST_Doors", and Contains uses whatever
        // comparer the caller's collection has.
        foreach (var bic in KategoriListesi)
            if (kategoriler is null || kategoriler.Contains(bic.ToString()))
                secili.Add(bic);

        // Returns before a multicategory filter is built from an empty list.
        if (secili.Count == 0)
            return Array.Empty<ElemanBilgisi>();

        var sonuc = new List<ElemanBilgisi>();
        var filtre = new ElementMulticategoryFilter(secili);
        // Only instances are visited. Bilgi then drops elements that are view-specific or have no
        // category.
        foreach (var e in new FilteredElementCollector(_belge)
                     .WhereElementIsNotElementType()
                     .WherePasses(filtre))
        {
            // Cancellation is polled through the shared counter rather than on every element.
            Denetle();
            if (Bilgi(e) is { } b)
                sonuc.Add(b);
        }
        return sonuc;
    }

    /// <summary>
    /// Verilen kimliklerden izinli kategorideki elemanların bilgileri.
    /// Tipler ve kategorisi olmayan elemanlar atlanır.
    /// </summary>
    public List<ElemanBilgisi> Kimlikle(
        IEnumerable<ElementId> kimlikler, ISet<string> izinliKategoriler)
    {
        var sonuc = new List<ElemanBilgisi>();
        // Unlike the other id-based queries, this loop never calls Denetle, so cancellation is not
        // checked here. Repeated ids produce repeated records.
        foreach (var kid in kimlikler)
        {
            if (_belge.GetElement(kid) is not { } e
                || e is ElementType
                || e.Category is null)
                continue;
            // Filters on the same enum name string that Elemanlar uses, compared with the set's
            // own comparer.
            if (!izinliKategoriler.Contains(e.Category.BuiltInCategory.ToString()))
                continue;
            if (Bilgi(e) is { } b)
                sonuc.Add(b);
        }
        return sonuc;
    }

    /// <summary>
    /// Verilen kimliklerin eleman bilgileri. Tip kimlikleri ve modelde
    /// bulunmayan kimlikler atlanır.
    /// </summary>
    public IReadOnlyList<ElemanBilgisi> ElemanlarKimlikle(
        IReadOnlyCollection<long> kimlikler)
    {
        // Applies no category allowlist, so any non-type element that has a category is returned.
        // Ids not found in the model are skipped silently, and duplicates are repeated.
        var sonuc = new List<ElemanBilgisi>();
        foreach (var kid in kimlikler)
        {
            Denetle();
            if (_belge.GetElement(new ElementId(kid)) is not { } e
                || e is ElementType
                || e.Category is null)
                continue;
            if (Bilgi(e) is { } b)
                sonuc.Add(b);
        }
        return sonuc;
    }

    /// <summary>Seçili kategorilerdeki elemanların yalnız kimlik, kategori
    /// ve işaret (Mark) değerleri.</summary>
    public List<ElemanBilgisi> MarkListesi(IReadOnlyCollection<string> kategoriler)
    {
        // Uses Enum.TryParse instead of KategoriListesi, so any parsable BuiltInCategory name is
        // accepted and unparsable names are dropped without error.
        var secili = new List<BuiltInCategory>();
        foreach (var ad in kategoriler)
            if (Enum.TryParse<BuiltInCategory>(ad, out var bic))
                secili.Add(bic);

        var sonuc = new List<ElemanBilgisi>();

        if (secili.Count == 0)
            return sonuc;

        foreach (var e in new FilteredElementCollector(_belge)
                     .WhereElementIsNotElementType()
                     .WherePasses(new ElementMulticategoryFilter(secili)))
        {
            Denetle();
            // Applies the same exclusions as Bilgi, so the two lists agree on which elements
            // exist.
            if (e.ViewSpecific || e.Category is null)
                continue;
            // Only the id, category and mark are filled. The positions Bilgi uses for family,
            // type, level, tagged flag, length, horizontal flag, connection state, open-end count
            // and height difference get null, false or 0, which skips the tag scan and the
            // connector walk.
            sonuc.Add(new ElemanBilgisi(
                e.Id.Value,
                e.Category.BuiltInCategory.ToString(),
                null,
                null,
                null,
                e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(),
                false,
                null,
                false,
                null,
                0,
                null));
        }
        return sonuc;
    }

    /// <summary>
    /// Builds the full record for one element. Its first call on an instance also triggers the full
    /// tag scan in Etiketliler.
    /// </summary>
    private ElemanBilgisi? Bilgi(Element e)
    {
        if (e.ViewSpecific)
            return null;
        if (e.Category is null)
            return null;

        var kategori = e.Category.BuiltInCategory.ToString();
        // For an element without a valid type id, GetElement returns null, and the family and type
        // names come out null.
        var tip = _belge.GetElement(e.GetTypeId()) as ElementType;
        var mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();

        double? uzunluk = null;
        double? yukseklikFarki = null;
        bool yatay = false;
        // Only curve-located elements such as walls, pipes, ducts and beams get length and slope
        // data. Point-based elements keep a null length and height and a false horizontal flag.
        if (e.Location is LocationCurve lc && lc.Curve is not null)
        {
            // The length is the full curve length, so for an arc it is longer than the chord that
            // the slope test below uses.
            uzunluk = Mm(lc.Curve.Length);
            var bas = lc.Curve.GetEndPoint(0);
            var son = lc.Curve.GetEndPoint(1);
            // The horizontal distance between the two end points, ignoring Z.
            double yatayUzunluk = Math.Sqrt(
                (son.X - bas.X) * (son.X - bas.X) + (son.Y - bas.Y) * (son.Y - bas.Y));
            // Example: ends at (0,0,0) and (10,0,0.3) ft give a run of 10 and a ratio of 0.03, so
            // the curve is horizontal. A vertical curve has a run near 0, and the 1e-9 guard makes
            // it non-horizontal instead of dividing by zero.
            yatay = yatayUzunluk > 1e-9
                && Math.Abs(son.Z - bas.Z) / yatayUzunluk < YatayEgimSiniri;
            // Uses the absolute difference, so the direction of travel does not matter. In the
            // example above, 0.3 ft becomes 91.44 mm.
            yukseklikFarki = Mm(Math.Abs(son.Z - bas.Z));
        }

        // Returns (null, 0) for elements that have no MEP connectors.
        var (bagliMi, bagsizSayisi) = Baglantilar(e);

        return new ElemanBilgisi(
            e.Id.Value,
            kategori,
            tip?.FamilyName,
            tip?.Name,
            KatKimligi(e),
            mark,
            Etiketliler().Contains(e.Id.Value),
            uzunluk,
            yatay,
            bagliMi,
            bagsizSayisi,
            yukseklikFarki);
    }

    /// <summary>
    /// Returns only the ids for which AltKenar produced a value, so the key is missing rather than
    /// null for anything else. A duplicate id simply overwrites its own key.
    /// </summary>
    public IReadOnlyDictionary<long, double> AltKenarlar(
        IReadOnlyCollection<long> kimlikler)
    {
        var sonuc = new Dictionary<long, double>();
        foreach (var kid in kimlikler)
        {
            Denetle();
            if (_belge.GetElement(new ElementId(kid)) is { } e
                && AltKenar(e, KatKimligi(e)) is { } d)
                sonuc[kid] = d;
        }
        return sonuc;
    }

    /// <summary>
    /// Aile örneğinin sınır kutusu alt kenarının kat kotuna göre yüksekliği (mm).
    /// </summary>
    private double? AltKenar(Element e, long? katId)
    {
        // Only family instances that have a resolved level are measured.
        if (e is not FamilyInstance || katId is not { } finalKatId)
            return null;

        // KatKimligi can return an id taken from a parameter, so the element is checked to be a
        // Level before use.
        if (_belge.GetElement(new ElementId(finalKatId)) is not Level kat)
            return null;

        // get_BoundingBox(null) gives the model-space box, and it is null for elements without
        // geometry.
        if (e.get_BoundingBox(null) is not { } bb)
            return null;
        // Example: a box bottom at 3.5 ft on a level at 3.0 ft gives 0.5 ft, which is 152.4 mm.
        // Elements below their level give negative values.
        var altKenar = bb.Min.Z - kat.ProjectElevation;

        return Mm(altKenar);
    }

    /// <summary>
    /// Seçili kategorilerdeki aile örneklerinin geometrik olarak kesiştiği duvarlar.
    /// </summary>
    public IReadOnlyList<DuvarKesisimi> DuvarKesisimleri(
        IReadOnlyCollection<string> kategoriler, long? katId, out DuvarTaramaSayaci sayac)
    {
        // Assigning the out counter first means callers get all zeros even when no category name
        // parses.
        sayac = new DuvarTaramaSayaci(0, 0, 0, 0);
        // Every scanned element lands in exactly one of these counters, so katDisi + atlanan +
        // denetlenen equals the number of scanned elements.
        int katDisi = 0, atlanan = 0, denetlenen = 0;
        var secili = new List<BuiltInCategory>();
        foreach (var ad in kategoriler)
            if (Enum.TryParse<BuiltInCategory>(ad, out var bic))
                secili.Add(bic);

        var sonuc = new List<DuvarKesisimi>();

        if (secili.Count == 0)
            return sonuc;

        // The list is materialised so its Count can go into the counter and so the inner wall
        // collectors do not run while this collector is still iterating.
        var elemanlar = new FilteredElementCollector(_belge)
                     .WhereElementIsNotElementType()
                     .WherePasses(new ElementMulticategoryFilter(secili))
                     .OfClass(typeof(FamilyInstance))
                     .Cast<FamilyInstance>()
                     .ToList();

        foreach (var eleman in elemanlar)
        {
            // The token is checked on every element rather than through Denetle, because each
            // element runs a full geometric intersection query.
            _iptal.ThrowIfCancellationRequested();

            // Seçili kat tanımlıysa, bu elemanın katı farklı ise atla
            if (katId is not null && (KatKimligi(eleman) != katId))
            {
                // When a level is requested, elements with no resolvable level also land here.
                katDisi++;
                continue;
            }

            if (eleman.ViewSpecific)
            {
                atlanan++;
                continue;
            }

            // The element's box is used below to prefilter walls cheaply before the exact solid
            // test.
            if (eleman.get_BoundingBox(null) is not { } elemanBb)
            {
                atlanan++;
                continue;
            }

            ElementIntersectsElementFilter ortoKesisim;
            try
            {
                ortoKesisim = new ElementIntersectsElementFilter(eleman);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // Kesişim filtresi kurulamayan eleman denetlenmemiş sayılır.
                atlanan++;
                continue;
            }

            // An element counts as checked even when no wall intersects it.
            denetlenen++;

            // The quick bounding-box filter narrows the candidate walls before the exact
            // ElementIntersectsElementFilter, and a wall must pass both.
            var ortuskenDuvarlar = new FilteredElementCollector(_belge)
                .OfCategory(BuiltInCategory.OST_Walls)
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(new Outline(elemanBb.Min, elemanBb.Max)))
                .WherePasses(ortoKesisim);

            // Elemanın barındırıcısı (host) olan duvar ayrıca işaretlenir.
            var barindirici = eleman.Host?.Id.Value;

            // Emits one row per element-and-wall pair. The flag is true only for the wall that
            // hosts the element, so a hosted window yields its host row plus any other walls it
            // cuts.
            foreach (var duvar in ortuskenDuvarlar)
            {
                sonuc.Add(new DuvarKesisimi(
                    eleman.Id.Value, duvar.Id.Value, duvar.Id.Value == barindirici));
            }
        }

        // Reported only after the loop finishes normally. If cancellation throws, the caller keeps
        // the all-zero value from the start.
        sayac = new DuvarTaramaSayaci(elemanlar.Count, katDisi, atlanan, denetlenen);

        return sonuc;
    }

    /// <summary>XYZ'yi mm'ye çevir (core Nokta).</summary>
    private static Nokta N(XYZ p) => new(Mm(p.X), Mm(p.Y), Mm(p.Z));

    /// <summary>Uzunluk parametresini mm'ye çevir; değer yoksa null.</summary>
    private static double? ParMm(Parameter? p)
        => p is null || p.StorageType != StorageType.Double || !p.HasValue
            ? null : Mm(p.AsDouble());

    /// <summary>
    /// Duvara yerleşmiş pencere ya da kapıların konum, duvar yönü, duvar
    /// kalınlığı ve boyut bilgileri. Duvarda olmayan elemanlar atlanır.
    /// </summary>
    /// <param name="kategori">"OST_Windows" | "OST_Doors".</param>
    /// <param name="katId">Verilirse yalnız bu kattaki elemanlar.</param>
    /// <param name="atlanan">Duvara yerleşmemiş ya da konumu olmayan eleman sayısı.</param>
    public IReadOnlyList<AciklikBilgisi> Acikliklar(string kategori, long? katId, out int atlanan)
    {
        // Any value other than exactly "OST_Windows", including null or a misspelling, is treated
        // as doors.
        atlanan = 0;
        var kat = kategori == "OST_Windows"
            ? BuiltInCategory.OST_Windows : BuiltInCategory.OST_Doors;
        var sonuc = new List<AciklikBilgisi>();

        var elemanlar = new FilteredElementCollector(_belge)
                     .OfCategory(kat)
                     .WhereElementIsNotElementType()
                     .OfClass(typeof(FamilyInstance))
                     .Cast<FamilyInstance>();

        foreach (var eleman in elemanlar)
        {
            Denetle();

            // Elements on another level are dropped without being counted in atlanan.
            if (katId is not null && KatKimligi(eleman) != katId)
                continue;

            // Duvar üzerine yerleşmemiş elemanlar hariç tutulur
            if (eleman.Host is not Wall wall)
            {
                // Elements hosted on roofs, floors or faces, or not hosted at all, are counted
                // here.
                atlanan++;
                continue;
            }

            // Duvarın konum eğrisi doğru değilse atla
            if ((wall.Location as LocationCurve)?.Curve is not Line duvarEkseni)
            {
                // Curved walls are skipped, because the record stores a single straight wall
                // direction.
                atlanan++;
                continue;
            }

            // Konum noktası yoksa atla
            if (eleman.Location is not LocationPoint lp)
            {
                // Counted elements are hosted on a straight wall but have no point location.
                atlanan++;
                continue;
            }

            // For windows, the width is looked up first as the type's "Width" parameter, then the
            // instance's, then WINDOW_WIDTH. For doors, it is DOOR_WIDTH on the type, then the
            // type's "Width". ParMm turns a missing or non-length result into null.
            var parametre = kat == BuiltInCategory.OST_Windows
                ? eleman.Symbol.LookupParameter("Width")
                    ?? eleman.LookupParameter("Width")
                    ?? eleman.Symbol.get_Parameter(BuiltInParameter.WINDOW_WIDTH)
                : eleman.Symbol.get_Parameter(BuiltInParameter.DOOR_WIDTH)
                    ?? eleman.Symbol.LookupParameter("Width");

            // Reads LevelId directly, unlike the KatKimligi filter above, so the level fields can
            // be null even for an element that passed the level filter.
            var level = _belge.GetElement(eleman.LevelId) as Level;

            // The box can be null, and then the min and max points in the record are null.
            var bb = eleman.get_BoundingBox(null);

            // The wall direction is the unit vector of the axis and is not converted. The wall
            // width is the thickness in mm. Door height comes from DOOR_HEIGHT or the type's
            // "Height" parameter, while windows get null there.
            sonuc.Add(new AciklikBilgisi(
                eleman.Id.Value,
                eleman.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(),
                N(lp.Point),
                new Nokta(duvarEkseni.Direction.X, duvarEkseni.Direction.Y, duvarEkseni.Direction.Z),
                Mm(wall.Width),
                ParMm(parametre),
                level?.Id.Value,
                level is null ? null : Mm(level.Elevation),
                ParMm(eleman.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)),
                ParMm(eleman.get_Parameter(BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM)),
                bb is null ? null : N(bb.Min),
                bb is null ? null : N(bb.Max),
                kat == BuiltInCategory.OST_Doors
                    ? ParMm(eleman.Symbol.get_Parameter(BuiltInParameter.DOOR_HEIGHT)
                        ?? eleman.Symbol.LookupParameter("Height"))
                    : null));
        }

        return sonuc;
    }

    /// <summary>
    /// Verilen kutu (mm) ile sınır kutusu kesişen, seçili kategorilerdeki elemanlar.
    /// </summary>
    public IReadOnlyList<KutuElemani> KutuyaGirenler(IReadOnlyCollection<string> kategoriler,
            Nokta min, Nokta max)
    {
        // The box corners arrive in millimetres, and category names are parsed with Enum.TryParse.
        var secili = new List<BuiltInCategory>();
        foreach (var ad in kategoriler)
            if (Enum.TryParse<BuiltInCategory>(ad, out var bic))
                secili.Add(bic);
        var sonuc = new List<KutuElemani>();

        // An empty category list or an inverted box in any axis returns an empty list before any
        // Outline is built.
        if (secili.Count == 0 || min.X > max.X || min.Y > max.Y || min.Z > max.Z)
            return sonuc;

        // Dividing by 304.8 converts mm back to internal feet, the inverse of Mm. For example,
        // 3048 mm becomes 10 ft.
        var kutu = new Outline(
            new XYZ(min.X / 304.8, min.Y / 304.8, min.Z / 304.8),
            new XYZ(max.X / 304.8, max.Y / 304.8, max.Z / 304.8)
        );

        // Unlike DuvarKesisimleri, this is not limited to family instances, so walls, floors and
        // other system elements are returned as well.
        var elemanlar = new FilteredElementCollector(_belge)
                    .WherePasses(new ElementMulticategoryFilter(secili))
                    .WhereElementIsNotElementType()
                    .WherePasses(new BoundingBoxIntersectsFilter(kutu));
        foreach (var e in elemanlar)
        {
            Denetle();
            // Elements without geometry or category are skipped, even though the box filter
            // matched them.
            if (e.get_BoundingBox(null) is not { } bb || e.Category is null)
                continue;

            var fi = e as FamilyInstance;
            // The family name is filled only for family instances. The last flag is true for
            // instances nested inside another family, meaning they have a SuperComponent.
            sonuc.Add(new KutuElemani(
                e.Id.Value,
                e.Category.BuiltInCategory.ToString(),
                fi?.Symbol.FamilyName,
                e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(),
                N(bb.Min),
                N(bb.Max),
                fi is not null,
                fi?.SuperComponent is not null));
        }

        return sonuc;
    }

    /// <summary>
    /// Tesisat armatürlerinin ve onlara bağlı boruların döşemelerle
    /// kesişimleri; kesişen her eleman çifti için bir satır.
    /// </summary>
    public IReadOnlyList<DosemeKesisimi> ArmaturDosemeKesisimleri(long? katId)
    {
        var sonuc = new List<DosemeKesisimi>();

        // OfClass(FamilyInstance) already excludes types, so no separate instance filter is used.
        var armaturler = new FilteredElementCollector(_belge)
                    .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>();

        foreach (var armatur in armaturler)
        {
            // Checked per fixture, because each one can run several intersection queries.
            _iptal.ThrowIfCancellationRequested();
            if (katId is not null && KatKimligi(armatur) != katId)
                continue;

            // Armatürün kendisi ve bağlayıcılarına doğrudan bağlı MEP eğrileri.
            var kaynaklar = new List<Element> { armatur };
            // Follows connections only one hop out. Only MEP curves directly attached to the
            // fixture are added, not fittings or pipes further along.
            if (armatur.MEPModel?.ConnectorManager is { } baglayicilar)
                foreach (Connector con in baglayicilar.Connectors)
                    foreach (Connector bag in con.AllRefs)
                    {
                        var kk = bag.Owner;
                        // The Id check stops a curve touching two of the fixture's connectors from
                        // being tested twice.
                        if (kk is MEPCurve mc && !kaynaklar.Any(z => z.Id == mc.Id))
                            kaynaklar.Add(mc);
                    }

            // Kesişim filtresi kurulamayan elemanlar atlanır.
            foreach (var kaynak in kaynaklar)
            {
                // Sources without a bounding box cannot be prefiltered and are skipped.
                var bb = kaynak.get_BoundingBox(null);
                if (bb is null) continue;
                ElementIntersectsElementFilter kesisim;
                try { kesisim = new ElementIntersectsElementFilter(kaynak); }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { continue; }
                // Runs a fresh floor query for each source, using its box as a quick prefilter and
                // then the exact solid test.
                foreach (var dosemeE in new FilteredElementCollector(_belge)
                    .OfClass(typeof(Floor))
                    .WhereElementIsNotElementType()
                    .WherePasses(new BoundingBoxIntersectsFilter(new Outline(bb.Min, bb.Max)))
                    .WherePasses(kesisim))
                {
                        // Each row holds the fixture, the element that hit the floor (the fixture
                        // itself or one of its pipes), and the floor. A floor crossed by both a
                        // fixture and its pipe yields two rows.
                        sonuc.Add(new DosemeKesisimi(armatur.Id.Value, kaynak.Id.Value, dosemeE.Id.Value));
                }
            }
        }

        return sonuc;
    }

    /// <summary>
    /// Verilen kimlik → {parametre adı → ham metin}. Parametreler elemanın
    /// tipinden (ElementType) okunur.
    /// </summary>
    public IReadOnlyDictionary<long, IReadOnlyDictionary<string, string?>>
        TipParametreleri(IReadOnlyCollection<long> kimlikler, IReadOnlyCollection<string> adlar)
    {
        // An id appears in the result only if its element and type both exist. Its inner map
        // contains only the names whose parameter exists on the type.
        var sonuc = new Dictionary<long, IReadOnlyDictionary<string, string?>>();

        foreach (var kid in kimlikler)
        {
            Denetle();
            if (_belge.GetElement(new ElementId(kid)) is not { } e)
                continue;

            if (_belge.GetElement(e.GetTypeId()) is not ElementType tip)
                continue;

            // Keys are compared ordinally, so "Width" and "width" are different entries.
            var harita = new Dictionary<string, string?>(StringComparer.Ordinal);
            foreach (var ad in adlar)
            {
                // Only type parameters are read. A parameter that exists only on the instance is
                // treated as absent and left out of the map.
                if (tip.LookupParameter(ad) is not { } parametre)
                    continue;

                // A parameter that exists but has no value is stored as null, which tells it apart
                // from a missing name, which has no key at all.
                if (!parametre.HasValue)
                {
                    harita[ad] = null;
                    continue;
                }

                switch (parametre.StorageType)
                {
                    // Integers become invariant digits, and empty strings become null.
                    case StorageType.Integer: harita[ad] = parametre.AsInteger().ToString(CultureInfo.InvariantCulture); break;
                    case StorageType.String:  harita[ad] = string.IsNullOrEmpty(parametre.AsString()) ? null : parametre.AsString(); break;
                    // Doubles keep Revit internal units with round-trip formatting, so a 1 ft
                    // length comes out as "1" and not as millimetres.
                    case StorageType.Double:  harita[ad] = parametre.AsDouble().ToString("R", CultureInfo.InvariantCulture); break;
                    // ElementId ve diğerleri: görünen metin.
                    default: harita[ad] = parametre.AsValueString(); break;
                }
            }

            sonuc[kid] = harita;
        }

        return sonuc;
    }

    /// <summary>
    /// Proje bilgisinden bir sayı değerini güvenli çeker; alan değerleri m²'ye çevrilir.
    /// </summary>
    public double? ProjeBilgisiSayi(string ad)
    {
        // Returns null when ProjectInformation, the named parameter or its value is missing.
        if (_belge.ProjectInformation?.LookupParameter(ad) is not { } parametre || !parametre.HasValue)
            return null;

        switch (parametre.StorageType)
        {
            // Integer-stored values, including yes/no flags, are returned as doubles.
            case StorageType.Integer: return parametre.AsInteger();
            // Only area values are scaled, by FitKareM2. Every other double, including lengths, is
            // returned in internal units.
            case StorageType.Double: double d = parametre.AsDouble(); return parametre.Definition.GetDataType() == SpecTypeId.Area ? d * FitKareM2 : d;
            case StorageType.String: return SayiMetni.Oku(parametre.AsString());
            default: return null;
        }
    }

    public IReadOnlyList<MerdivenBilgisi> Merdivenler(long? katId)
    {
        var sonuc = new List<MerdivenBilgisi>();
        var merdivenler = new FilteredElementCollector(_belge)
            .OfClass(typeof(Arc.Stairs))
            .WhereElementIsNotElementType()
            .Cast<Arc.Stairs>();

        foreach (var m in merdivenler)
        {
            Denetle();
            // Stairs whose level cannot be resolved from KatKimligi fall back to their base level
            // parameter.
            var k = KatKimligi(m);
            if (k is null
                && m.get_Parameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM)?.AsElementId() is { } taban
                && taban != ElementId.InvalidElementId)
                k = taban.Value;

            // When a level is requested, stairs with no resolvable level are excluded.
            if (katId is not null && k != katId)
                continue;

            double? yukseklik = null, derinlik = null;
            int? basamakSayisi = null;

            // If one property throws, values already assigned before it keep their values and the
            // rest stay null.
            try
            {
                yukseklik = Mm(m.ActualRiserHeight);
                derinlik = Mm(m.ActualTreadDepth);
                basamakSayisi = m.ActualRisersNumber;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                // Basamak değerleri okunamazsa null kalır.
            }

            // Keeps the narrowest positive run width. For example, runs of 1200 and 1000 mm give
            // 1000 mm, and stairs without runs give null.
            double? merdivenGenisligi = null;
            foreach (var rid in m.GetStairsRuns())
            {
                if (_belge.GetElement(rid) is Arc.StairsRun ns)
                {
                    double runW = Mm(ns.ActualRunWidth);
                    if (runW > 0 && (merdivenGenisligi is null || runW < merdivenGenisligi))
                        merdivenGenisligi = runW;
                }
            }

            sonuc.Add(new MerdivenBilgisi(
                m.Id.Value,
                m.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(),
                k,
                yukseklik,
                derinlik,
                basamakSayisi,
                merdivenGenisligi));
        }

        return sonuc;
    }

    /// <summary>
    /// Taşıyıcı kolonlar: kat, tip, malzeme ve kesit ölçüleri. Çap adları
    /// sırayla denenir; çap bulunamazsa en/boy ad çiftleri denenir.
    /// </summary>
    public IReadOnlyList<KolonBilgisi> Kolonlar(long? katId,
        IReadOnlyList<string> capAdlari, IReadOnlyList<(string, string)> boyutAdlari)
    {
        var sonuc = new List<KolonBilgisi>();
        var kolonlar = new FilteredElementCollector(_belge)
            .OfCategory(BuiltInCategory.OST_StructuralColumns)
            .WhereElementIsNotElementType()
            .OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>();

        foreach (var kolon in kolonlar)
        {
            Denetle();
            // Level resolution order is the column's LevelId, then its base level parameter, then
            // KatKimligi.
            long? k = kolon.LevelId != ElementId.InvalidElementId ? kolon.LevelId.Value : null;
            if (k is null
                && kolon.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.AsElementId() is { } taban
                && taban != ElementId.InvalidElementId)
                k = taban.Value;
            k ??= KatKimligi(kolon);

            if (katId is not null && k != katId)
                continue;

            var tid = kolon.GetTypeId();
            var tip = tid is not null && tid != ElementId.InvalidElementId ? _belge.GetElement(tid) : null;

            // Checks the instance first and then the type. Only length-stored parameters with a
            // value count.
            double? Oku(string ad) =>
                CiftMm(kolon.LookupParameter(ad))
                    ?? (tip is null ? null : CiftMm(tip.LookupParameter(ad)));

            double? cap = null, en = null, boy = null;
            string? olcuKaynagi = null;

            // The first diameter name that resolves wins, and its name is recorded as the
            // measurement source.
            foreach (var ad in capAdlari)
            {
                if (Oku(ad) is { } c)
                {
                    cap = c;
                    olcuKaynagi = ad;
                    break;
                }
            }

            if (cap is null)
            {
                // A pair is used only when both names resolve. For example, ("b","h") with 300 and
                // 500 mm gives en 300, boy 500 and source "b/h".
                foreach (var (enAdi, boyAdi) in boyutAdlari)
                {
                    if (Oku(enAdi) is { } x && Oku(boyAdi) is { } y)
                    {
                        en = x;
                        boy = y;
                        olcuKaynagi = enAdi + "/" + boyAdi;
                        break;
                    }
                }
            }

            // Material types not listed here are reported as "belirsiz".
            var malzeme = kolon.StructuralMaterialType switch
            {
                StructuralMaterialType.Concrete => "beton",
                StructuralMaterialType.PrecastConcrete => "prekast",
                StructuralMaterialType.Steel => "celik",
                StructuralMaterialType.Wood => "ahsap",
                StructuralMaterialType.Aluminum => "aluminyum",
                _ => "belirsiz",
            };

            sonuc.Add(new KolonBilgisi(
                kolon.Id.Value,
                kolon.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(),
                k,
                tip?.Name,
                malzeme,
                cap,
                en,
                boy,
                olcuKaynagi));
        }

        return sonuc;
    }

    /// <summary>
    /// Korkuluklar: kat, tip, üst küpeşte yüksekliği, taban ofseti ve
    /// barındırıcı eleman.
    /// </summary>
    public IReadOnlyList<KorkulukBilgisi> Korkuluklar(long? katId)
    {
        var sonuc = new List<KorkulukBilgisi>();
        var korkuluklar = new FilteredElementCollector(_belge)
            .OfClass(typeof(Arc.Railing))
            .WhereElementIsNotElementType()
            .Cast<Arc.Railing>();

        foreach (var korkuluk in korkuluklar)
        {
            Denetle();
            // Falls back only to the railing base level parameter. Unlike columns, there is no
            // KatKimligi step.
            long? k = korkuluk.LevelId != ElementId.InvalidElementId ? korkuluk.LevelId.Value : null;
            if (k is null
                && korkuluk.get_Parameter(BuiltInParameter.STAIRS_RAILING_BASE_LEVEL_PARAM)?.AsElementId() is { } taban
                && taban != ElementId.InvalidElementId)
                k = taban.Value;

            if (katId is not null && k != katId)
                continue;

            var tid = korkuluk.GetTypeId();
            var tip = tid is not null && tid != ElementId.InvalidElementId
                ? _belge.GetElement(tid) as Arc.RailingType
                : null;

            double? ustYukseklik = null;
            // When the type has no top-rail parameter, the null result is not equal to 0, so the
            // top rail height is still read.
            if (tip is not null
                && tip.get_Parameter(BuiltInParameter.RAILING_SYSTEM_HAS_TOP_RAIL)?.AsInteger() != 0)
                ustYukseklik = Mm(tip.TopRailHeight);

            // The host id is null for free-standing railings.
            long? barindirici = korkuluk.HasHost && korkuluk.HostId != ElementId.InvalidElementId
                ? korkuluk.HostId.Value
                : null;

            sonuc.Add(new KorkulukBilgisi(
                korkuluk.Id.Value,
                korkuluk.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(),
                k,
                tip?.Name,
                ustYukseklik,
                CiftMm(korkuluk.get_Parameter(BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET)),
                barindirici));
        }

        return sonuc;
    }

    /// <summary>
    /// Each element's level comes from OlcuKati. The olcu argument is passed to OlcuOku along with
    /// the element and its type.
    /// </summary>
    public IReadOnlyList<ElemanOlcusu> Olculer(
        IReadOnlyCollection<string> kategoriler, long? katId, string? olcu)
    {
        var secili = new List<BuiltInCategory>();
        foreach (var ad in kategoriler)
            if (Enum.TryParse<BuiltInCategory>(ad, out var bic)) secili.Add(bic);

        var sonuc = new List<ElemanOlcusu>();

        if (secili.Count == 0) return sonuc;

        foreach (var e in new FilteredElementCollector(_belge)
            .WhereElementIsNotElementType()
            .WherePasses(new ElementMulticategoryFilter(secili)))
        {
            Denetle();
            // Unlike Bilgi, view-specific elements are not excluded here.
            if (e.Category is null) continue;

            var k = OlcuKati(e);
            if (katId is not null && k != katId)
                continue;

            var tip = e.GetTypeId() is { } tid && tid != ElementId.InvalidElementId ? _belge.GetElement(tid) : null;

            sonuc.Add(new ElemanOlcusu(
                e.Id.Value,
                e.Category.BuiltInCategory.ToString(),
                k,
                e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(),
                tip?.Name,
                OlcuOku(e, tip, olcu)));
        }
        return sonuc;
    }

    /// <summary>Ölçü için kat: 1) LevelId, 2) barındırıcının katı,
    /// 3) kat parametresi; bulunamazsa null.</summary>
    private long? OlcuKati(Element e)
    {
        // Uses the host's own LevelId only, not the host's further fallbacks.
        if (e.LevelId != ElementId.InvalidElementId) return e.LevelId.Value;
        if (e is FamilyInstance host && host.Host is { } h && h.LevelId != ElementId.InvalidElementId)
            return h.LevelId.Value;
        return e.get_Parameter(BuiltInParameter.LEVEL_PARAM)
            ?.AsElementId() is { } id && id != ElementId.InvalidElementId
                ? id.Value : null;
    }

    /// <summary>
    /// Returns null for a missing parameter, a parameter with no value or one not stored as a
    /// double, and mm otherwise.
    /// </summary>
    private static double? CiftMm(Parameter? p)
        => p is null || !p.HasValue || p.StorageType != StorageType.Double ? null : Mm(p.AsDouble());

    /// <summary>Verilen yerleşik parametrelerden ilk dolu olanı (mm); önce
    /// elemanda, sonra tipinde aranır.</summary>
    private static double? IlkCiftMm(BuiltInParameter[] adlar, Element e, Element? tip)
    {
        // All names are tried on the element before any name is tried on the type. With names [A,
        // B], B on the instance wins over A on the type.
        foreach (var ad in adlar)
            if (CiftMm(e.get_Parameter(ad)) is { } d)
                return d;
        if (tip is not null)
            foreach (var ad in adlar)
                if (CiftMm(tip.get_Parameter(ad)) is { } d)
                    return d;
        return null;
    }

    /// <summary>Verilen adlardaki parametrelerden ilk dolu olanı (mm); önce
    /// elemanda, sonra tipinde aranır.</summary>
    private static double? IlkCiftMm(string[] adlar, Element e, Element? tip)
    {
        foreach (var ad in adlar)
            if (CiftMm(e.LookupParameter(ad)) is { } d)
                return d;
        if (tip is not null)
            foreach (var ad in adlar)
                if (CiftMm(tip.LookupParameter(ad)) is { } d)
                    return d;
        return null;
    }

    /// <summary>İki adlı parametrenin küçüğü (mm); biri yoksa null.</summary>
    private static double? KucukCiftMm(string birinci, string ikinci, Element e, Element? tip)
    {
        // Each name is resolved independently, element first and then type. For example, 300 and
        // 250 mm give 250, and if either is missing the result is null.
        if (IlkCiftMm(new[] { birinci }, e, tip) is { } x
            && IlkCiftMm(new[] { ikinci }, e, tip) is { } y)
            return Math.Min(x, y);
        return null;
    }

    /// <summary>
    /// Elemanın kat kimliği: LevelId, MEP eğrilerinde referans kat, sonra
    /// aile kat parametresi ya da çizelge katı.
    /// </summary>
    private static long? KatKimligi(Element e)
    {
        // Resolution order: LevelId, then the MEP curve's reference level, then the family level
        // parameter, then the schedule-only level.
        if (e.LevelId != ElementId.InvalidElementId) return e.LevelId.Value;
        if (e is MEPCurve mc && mc.ReferenceLevel is { } rl)
            return rl.Id.Value;
        // The schedule level is tried only when the family level parameter is absent. If it exists
        // but holds InvalidElementId, the result is null.
        var id = e.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)?.AsElementId()
            ?? e.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM)?.AsElementId();
        if (id is not null && id != ElementId.InvalidElementId)
            return id.Value;
        return null;
    }

    /// <param name="e">Bağlantısı denetlenen eleman</param>
    /// <returns>
    /// Elemanın bir MEP sistemine bağlı olup olmadığı (kablo kanalları ve
    /// bağlantısı olmayan elemanlar için null) ve açıkta kalan uç bağlayıcı sayısı.
    /// </returns>
    private static (bool? BagliMi, int BagsizSayisi) Baglantilar(Element e)
    {
        // Connectors come from an MEP curve or from a family instance's MEP model. Anything else
        // has neither and returns (null, 0).
        var m = (e as MEPCurve)?.ConnectorManager ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager;
        if (m is null) return (null, 0);
        bool mepli = false, sistemli = false;
        int bagsiz = 0;
        foreach (Connector c in m.Connectors)
        {
            // Only HVAC, piping and cable tray/conduit connectors count. An element with only
            // electrical connectors returns (null, 0).
            if (c.Domain is Domain.DomainHvac
                or Domain.DomainPiping or Domain.DomainCableTrayConduit)
            {
                mepli = true;
                // Cable tray and conduit connectors do not make the element count as belonging to
                // a system.
                if (c.Domain != Domain.DomainCableTrayConduit && c.MEPSystem is not null)
                    sistemli = true;
                // Open ends are End-type connectors that are not connected.
                if (c.ConnectorType == ConnectorType.End && !c.IsConnected)
                    bagsiz++;
            }
        }
        if (!mepli) return (null, 0);
        // An MEP curve that belongs to a system counts as connected even when none of its
        // connectors report one.
        if (e is MEPCurve seg && seg.MEPSystem is not null) sistemli = true;
        // Cable trays and cable tray fittings report null for the connected flag but still return
        // their open-end count.
        return (e is CableTray || e.Category?.BuiltInCategory == BuiltInCategory.OST_CableTrayFitting
            ? (bool?)null : sistemli, bagsiz);
    }

    private HashSet<long> Etiketliler()
    {
        // Returns the cached set after the first scan.
        if (_etiketliler is not null) return _etiketliler;
        var s = new HashSet<long>();
        foreach (var it in new FilteredElementCollector(_belge)
                     .OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
        {
            Denetle();
            // Only elements local to this document are collected, so tags pointing into linked
            // models are not included.
            foreach (var id in it.GetTaggedLocalElementIds())
                s.Add(id.Value);
        }
        return _etiketliler = s;
    }

    /// <summary>
    /// Modeldeki uyarılar. Uyarı türü adı BuiltInFailures'tan
    /// ("Grup.Ad") çözülür; bilinmeyen türde ad null kalır.
    /// </summary>
    public IReadOnlyList<UyariBilgisi> Uyarilar()
    {
        var adlar = UyariAdlari();
        var sonuc = new List<UyariBilgisi>();
        foreach (var m in _belge.GetWarnings())
        {
            // The failure definition GUID is the key into the reflected name map.
            var guid = m.GetFailureDefinitionId().Guid;
            sonuc.Add(new UyariBilgisi(
                adlar.TryGetValue(guid, out var ad) ? ad : null,
                m.GetDescriptionText(),
                m.GetSeverity() == FailureSeverity.Warning ? "uyari" : "hata",
                m.GetFailingElements().Select(x => x.Value).ToList()));
        }
        return sonuc;
    }

    private static Dictionary<Guid, string> UyariAdlari()
    {
        // Returns the cached map after the first build.
        if (_uyariAdlari is { }) return _uyariAdlari;
        var sozluk = new Dictionary<Guid, string>();
        // Walks BuiltInFailures' public nested group types and their public static properties, and
        // names each entry "Group.Property".
        foreach (var grup in typeof(BuiltInFailures).GetNestedTypes(BindingFlags.Public))
            foreach (var alan in grup.GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                if (alan.PropertyType != typeof(FailureDefinitionId)) continue;
                // Properties whose getter throws are skipped, so one bad entry does not stop the
                // scan.
                try
                {
                    // TryAdd keeps the first name found when two properties share a GUID.
                    if (alan.GetValue(null) is FailureDefinitionId fid)
                        sozluk.TryAdd(fid.Guid, grup.Name + "." + alan.Name);
                }
                catch (TargetInvocationException) { }
            }
        return _uyariAdlari = sozluk;
    }
}
