/*
 * Gathers the Revit-side facts a clearance check needs and passes them to a shared decision
 * engine. Category names from the settings become Revit categories, which drive both the
 * bounding-box snapshot and the main gathering pass. The gathering pass takes the created and
 * changed ids and keeps those with a bounding box. Unless too many new elements arrived, it then
 * adds mark lists, intersection pairs with connection and join flags, short-segment sizes and
 * parallel-pipe spacing violations. Lengths leave here in millimetres, converted from Revit's
 * internal feet.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Renretec.Core.Kapi;
using Renretec.Core.Sorgu;

namespace Renretec.Revit;

/// <summary>Kapı denetimi için gerçek çiftleri ve 3B düzeni toplar; kararları paylaşılan motora devreder.</summary>
internal static class RevitKapiToplayici
{
    /// <summary>
    /// A fixed list of piping, fabrication, mechanical equipment and insulation categories,
    /// separate from the settings-driven list that Kategoriler builds.
    /// </summary>
    public static readonly BuiltInCategory[] KategorilerV2 =
    {
        BuiltInCategory.OST_PipeCurves,
        BuiltInCategory.OST_FlexPipeCurves,
        BuiltInCategory.OST_PipeFitting,
        BuiltInCategory.OST_PipeAccessory,
        BuiltInCategory.OST_FabricationHangers,
        BuiltInCategory.OST_MechanicalEquipment,
        BuiltInCategory.OST_MechanicalEquipmentSet,
        BuiltInCategory.OST_PipeSegments,
        BuiltInCategory.OST_FabricationPipework,
        BuiltInCategory.OST_FabricationPipeworkLining,
        BuiltInCategory.OST_FabricationPipeworkCut,
        BuiltInCategory.OST_FabricationPipeworkEnd,
        BuiltInCategory.OST_FabricationHangerElement,
        BuiltInCategory.OST_PipeInsulations,
    };

    /// <summary>
    /// Revit stores lengths in decimal feet, and one foot is 304.8 mm, so 0.5 ft becomes 152.4 mm.
    /// </summary>
    private static double Mm(double fit) => fit * 304.8;

    public static List<BuiltInCategory> Kategoriler(KapiAyarlari a)
    {
        var liste = new List<BuiltInCategory>();
        // Names that do not parse as a BuiltInCategory are dropped without error, so a misspelt
        // setting leaves that category out.
        foreach (var ad in a.EtkinKategoriler())
            if (Enum.TryParse<BuiltInCategory>(ad, out var b)) liste.Add(b);
        return liste;
    }

    public static Dictionary<long, KutuTip> AnlikGoruntu(Document belge, KapiAyarlari a)
    {
        var sozluk = new Dictionary<long, KutuTip>();
        var kategoriler = Kategoriler(a);
        // With no usable category the snapshot stays empty and no multi-category filter is built.
        if (kategoriler.Count == 0) return sozluk;
        var kolektor = new FilteredElementCollector(belge)
            .WhereElementIsNotElementType()
            .WherePasses(new ElementMulticategoryFilter(kategoriler));
        foreach (var e in kolektor)
        {
            var kutu = KutuTipi(e);
            // Keyed by the numeric element id, and elements without a bounding box are left out.
            if (kutu is not null) sozluk[e.Id.Value] = kutu;
        }
        return sozluk;
    }

    public static KutuTip? KutuTipi(Element e)
    {
        // Passing null asks for the model-space box rather than a box tied to a view.
        var bb = e.get_BoundingBox(null);
        if (bb is null) return null;
        return new KutuTip(e.GetTypeId().Value,
            new Nokta(Mm(bb.Min.X), Mm(bb.Min.Y), Mm(bb.Min.Z)),
            new Nokta(Mm(bb.Max.X), Mm(bb.Max.Y), Mm(bb.Max.Z)));
    }

    public static KapiGirdisi Topla(Document belge, IReadOnlyCollection<ElementId> olusan, IReadOnlyCollection<ElementId> degisen, KapiAyarlari a, IReadOnlyCollection<long>? markKonusu = null)
    {
        var okuyucu = new RevitModelOkuyucu(belge, CancellationToken.None);
        var kategoriler = Kategoriler(a);
        var kategoriKumesi = new HashSet<string>(kategoriler.Select(b => b.ToString()), StringComparer.Ordinal);
        // An id found in both lists is handled once, and ids whose element is missing or has no
        // bounding box are dropped before reading.
        var adayIdleri = olusan.Concat(degisen).Distinct()
            .Where(id => belge.GetElement(id)?.get_BoundingBox(null) is not null)
            .ToList();
        var adaylar = okuyucu.Kimlikle(adayIdleri, kategoriKumesi);
        var olusanSet = olusan.Select(i => i.Value).ToHashSet();
        // Only newly created candidates count as refreshed; a merely changed element is still
        // checked but is not counted against the limit.
        var tazelenenler = adaylar.Where(e => olusanSet.Contains(e.Id)).Select(e => e.Id).ToHashSet();
        var hizli = new KapiGirdisi(adaylar, Array.Empty<ElemanBilgisi>(), Array.Empty<KesisimCifti>(),
            Array.Empty<ParalelBoruCifti>(), null, tazelenenler, null, null);
        // Above the limit, the result carries only the candidates and the refreshed set, and every
        // geometric query below is skipped.
        if (tazelenenler.Count > a.EnCokEleman) return hizli;

        var adaySet = adaylar.Select(e => e.Id).ToHashSet();
        IReadOnlyList<ElemanBilgisi> mark = Array.Empty<ElemanBilgisi>();
        var desenKonusu = markKonusu is { Count: > 0 } ? okuyucu.ElemanlarKimlikle(markKonusu) : null;
        if (a.MarkDenetimi)
        {
            // Mark lists are requested once per category found among the candidates and the
            // optional pattern elements.
            var aileHedefleri = adaylar.Concat(desenKonusu ?? Array.Empty<ElemanBilgisi>())
                .Select(e => e.Kategori).Distinct().ToList();
            if (aileHedefleri.Count > 0) mark = okuyucu.MarkListesi(aileHedefleri);
        }

        var kesisimler = new List<KesisimCifti>();
        var kategoriHaritasi = new Dictionary<long, string>();
        if (a.KesisimDenetimi && kategoriler.Count > 0)
        {
            var kategoriFiltresi = new ElementMulticategoryFilter(kategoriler);
            foreach (var eb in adaylar)
            {
                var e = belge.GetElement(new ElementId(eb.Id));
                var bb = e?.get_BoundingBox(null);
                if (e is null || bb is null) continue;
                ElementIntersectsElementFilter geometri;
                // Building the filter throws for elements whose geometry cannot back it, and such
                // an element is skipped instead of ending the pass.
                try { geometri = new ElementIntersectsElementFilter(e); }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { continue; }
                // The category and bounding-box filters narrow the set before the solid-geometry
                // intersection test runs.
                var candidates = new FilteredElementCollector(belge)
                    .WhereElementIsNotElementType()
                    .WherePasses(kategoriFiltresi)
                    .WherePasses(new BoundingBoxIntersectsFilter(new Outline(bb.Min, bb.Max)))
                    .Excluding(new List<ElementId> { e.Id })
                    .WherePasses(geometri);
                foreach (var digerE in candidates)
                {
                    if (digerE.Category is null) continue;
                    // Adayların kendi aralarındaki her çift yalnız bir kez alınır.
                    if (adaySet.Contains(digerE.Id.Value) && digerE.Id.Value < e.Id.Value) continue;
                    // Maps the other element's id to its category name, and a later pair with the
                    // same element writes the same value again.
                    kategoriHaritasi[digerE.Id.Value] = digerE.Category.BuiltInCategory.ToString();
                    // End joining is tested in both directions because UctanBirlesik only reads
                    // joins from a wall or structural framing element.
                    kesisimler.Add(new KesisimCifti(e.Id.Value, digerE.Id.Value, HostMu(e, digerE), BagliMi(e, digerE),
                        UctanBirlesik(e, digerE) || UctanBirlesik(digerE, e), JoinedMi(belge, e, digerE)));
                }
            }
        }

        // Only candidates that are MEP curves feed the short-segment and parallel-spacing checks.
        var borular = adaylar.Select(d => belge.GetElement(new ElementId(d.Id))).OfType<MEPCurve>().ToList();

        var kisalar = new List<KisaParcaOlcusu>();
        if (a.KisaParcaDenetimi)
        {
            foreach (var b in borular)
            {
                var kisa = KisaParca(belge, b);
                if (kisa is not null) kisalar.Add(kisa);
            }
        }

        var paraleller = new List<ParalelBoruCifti>();
        if (a.ParalelAralikDenetimi && borular.Count > 0 && kategoriler.Count > 0)
        {
            // Each entry holds the curve, its two endpoints in millimetres and its radius in
            // millimetres.
            var icerikBorulari = new List<(MEPCurve b, Nokta a0, Nokta a1, double y)>();
            var kolektor = new FilteredElementCollector(belge)
                .WhereElementIsNotElementType()
                .WherePasses(new ElementMulticategoryFilter(kategoriler));
            foreach (var e in kolektor)
            {
                // Only straight curves with a bounding box are compared, so arcs and elements
                // without a line location are ignored.
                if (e is not MEPCurve mc || mc.Location is not LocationCurve lc || lc.Curve is not Line line || mc.get_BoundingBox(null) is null) continue;
                icerikBorulari.Add((
                    mc,
                    N(line.GetEndPoint(0)),
                    N(line.GetEndPoint(1)),
                    Mm(Yari(mc))));
            }
            foreach (var b in borular)
            {
                if (b.Location is not LocationCurve lc || lc.Curve is not Line line) continue;
                var a0 = N(line.GetEndPoint(0));
                var a1 = N(line.GetEndPoint(1));
                var yaricap = Mm(Yari(b));
                foreach (var (dig, c0, c1, digerYaricap) in icerikBorulari)
                {
                    if (dig.Id == b.Id) continue;
                    // Applies the same once-per-pair rule as the intersections, using element id
                    // order.
                    if (adaySet.Contains(dig.Id.Value) && dig.Id.Value < b.Id.Value) continue;
                    var aralik = KapiKurallari.ParalelAralikMm(a0, a1, c0, c1);
                    // A null result from the spacing rule skips the pair.
                    if (aralik is not double mesafe) continue;
                    // Connected pipes are not reported, even when they are closer than the allowed
                    // gap.
                    if (KapiKurallari.ParalelIhlal(mesafe, yaricap, digerYaricap, a.ParalelBoslukMm) && !BagliMi(b, dig))
                        paraleller.Add(new ParalelBoruCifti(b.Id.Value, dig.Id.Value, mesafe, yaricap, digerYaricap));
                }
            }
        }

        // Unlike the early return, the category map and short-segment list are always non-null
        // here, though either may be empty.
        return new KapiGirdisi(adaylar, mark, kesisimler, paraleller, kategoriHaritasi, tazelenenler, kisalar, desenKonusu);
    }

    private static Nokta N(XYZ p) => new(Mm(p.X), Mm(p.Y), Mm(p.Z));

    /// <summary>
    /// Returns a radius in feet, and callers apply Mm. A round curve gives half its diameter.
    /// Otherwise it gives half the larger of width and height, so 0.5 ft by 0.3 ft gives 0.25 ft,
    /// or 76.2 mm after conversion. It gives 0 when neither can be read.
    /// </summary>
    public static double Yari(MEPCurve c)
    {
        try { if (c.Diameter > 0) return c.Diameter / 2; }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
        try { return Math.Max(c.Width, c.Height) / 2; }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return 0; }
    }

    /// <summary>
    /// Each end connector's origin is replaced by the location point of an attached mechanical
    /// fitting, so the length of the first two ends runs fitting centre to fitting centre. Without
    /// any attached fitting, or with fewer than two end connectors, there is no result. The type
    /// name is upper-cased, so "pvc" in any letter case sets the flag.
    /// </summary>
    private static KisaParcaOlcusu? KisaParca(Document belge, MEPCurve e)
    {
        var uclar = new List<XYZ>();
        var baglantiVar = false;
        foreach (Connector con in e.ConnectorManager.Connectors)
        {
            if (con.ConnectorType != ConnectorType.End) continue;
            var uc = con.Origin;
            foreach (Connector karsiBaglayici in con.AllRefs)
            {
                if (karsiBaglayici.Owner is FamilyInstance aile && aile.MEPModel is MechanicalFitting)
                {
                    if (aile.Location is LocationPoint yer)
                    {
                        uc = yer.Point;
                        baglantiVar = true;
                    }
                }
            }
            uclar.Add(uc);
        }
        if (!baglantiVar || uclar.Count < 2) return null;
        var pvc = (belge.GetElement(e.GetTypeId())?.Name ?? "").ToUpperInvariant().Contains("PVC", StringComparison.Ordinal);
        return new KisaParcaOlcusu(e.Id.Value, Mm(uclar[0].DistanceTo(uclar[1])),
            Mm(Yari(e) * 2), pvc);
    }

    /// <summary>
    /// True when either element is a family instance hosted by the other.
    /// </summary>
    private static bool HostMu(Element a, Element b)
    {
        if (a is FamilyInstance fi1 && fi1.Host?.Id == b.Id) return true;
        if (b is FamilyInstance fi2 && fi2.Host?.Id == a.Id) return true;
        return false;
    }

    private static bool JoinedMi(Document belge, Element a, Element b)
    {
        // An ArgumentException from the join query counts as not joined.
        try { return JoinGeometryUtils.AreElementsJoined(belge, a, b); }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { return false; }
    }

    private static IEnumerable<Connector> Baglayicilar(Element e)
    {
        // Only MEP curves and family instances with an MEP model expose connectors, and anything
        // else yields none.
        ConnectorManager? cm = e switch
        {
            MEPCurve mc => mc.ConnectorManager,
            FamilyInstance fi => fi.MEPModel?.ConnectorManager,
            _ => null
        };
        if (cm is null) yield break;
        foreach (Connector c in cm.Connectors) yield return c;
    }

    /// <summary>
    /// Checked both ways: true as soon as any connector of one element references a connector owned
    /// by the other.
    /// </summary>
    private static bool BagliMi(Element a, Element b)
    {
        foreach (var (a1, b1) in new[] { (a, b), (b, a) })
        {
            foreach (Connector c in Baglayicilar(a1))
                foreach (Connector d in c.AllRefs)
                    if (d.Owner is not null && d.Owner.Id == b1.Id) return true;
        }
        return false;
    }

    private static bool UctanBirlesik(Element a, Element b)
    {
        // Only walls and structural framing with a location curve are considered, and indexes 0
        // and 1 cover the curve's two ends.
        if (a.Location is not LocationCurve lc) return false;
        if (a is not Wall && a.Category?.BuiltInCategory != BuiltInCategory.OST_StructuralFraming) return false;
        for (int i = 0; i < 2; i++)
            foreach (Element e in lc.get_ElementsAtJoin(i))
                if (e.Id == b.Id) return true;
        return false;
    }
}
