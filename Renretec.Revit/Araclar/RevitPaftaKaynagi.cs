/*
 * Reads a Revit document into a PaftaDokumu snapshot of sheets, viewport placements, views,
 * revisions, title block types and levels, converting internal feet to millimetres. Dokum first
 * walks the sheets in id order, recording each sheet, its title block and its viewports, and along
 * the way fills a map from view id to the sheets that place it. The later view pass reads that
 * map, so the sheet pass must run first. The cancellation token given at construction is checked
 * once per sheet and once per view.
 */
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Renretec.Core.Pafta;

namespace Renretec.Revit.Araclar;

/// <summary>
/// Revit belgesinden pafta dökümü: paftalar, yerleşimler, revizyonlar, görünüşler, antet tipleri ve seviyeler.
///
/// Pafta pafta dolaşılır ve yerleşim oradan yürür.
/// </summary>
public sealed class RevitPaftaKaynagi : IPaftaKaynagi
{
    /// <summary>
    /// Millimetres per foot, Revit's internal length unit; 2 ft becomes 609.6 mm.
    /// </summary>
    private const double Mm = 304.8;

    /// <summary>Paftadan okunan antet parametreleri.</summary>
    private static readonly (string Ad, BuiltInParameter P)[] AntetParametreleri =
    {
        ("SHEET_DRAWN_BY", BuiltInParameter.SHEET_DRAWN_BY),
        ("SHEET_CHECKED_BY", BuiltInParameter.SHEET_CHECKED_BY),
        ("SHEET_DESIGNED_BY", BuiltInParameter.SHEET_DESIGNED_BY),
        ("SHEET_APPROVED_BY", BuiltInParameter.SHEET_APPROVED_BY),
        ("SHEET_ISSUE_DATE", BuiltInParameter.SHEET_ISSUE_DATE),
    };

    private readonly Document _b;
    private readonly CancellationToken _iptal;

    public RevitPaftaKaynagi(Document belge, CancellationToken iptal)
    {
        _b = belge;
        _iptal = iptal;
    }

    /// <summary>İç birimden (feet) mm.</summary>
    private static double? Uzunluk(Parameter? p) =>
        p is { HasValue: true, StorageType: StorageType.Double } ? Math.Round(p.AsDouble() * Mm, 1) : null;

    private string? ElemanKimligi(ElementId i) => _b.GetElement(i)?.UniqueId;
    private Element? Eleman(ElementId i) => _b.GetElement(i);

    /// <summary>
    /// Views whose discipline read throws InvalidOperationException, or that have no discipline,
    /// give null instead of failing the whole dump.
    /// </summary>
    private static string? Disiplin(View v)
    {
        try { return v.HasViewDiscipline() ? v.Discipline.ToString() : null; }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return null; }
    }

    /// <summary>Görünüşün dış çerçevesinin boyutu, mm — varsa.</summary>
    private static (double? W, double? H) Kagit(View v)
    {
        // The outline is in sheet U/V feet, so a 2.76 by 1.95 ft outline yields about 841.2 by
        // 594.4 mm; zero or negative extents or a Revit exception give (null, null).
        try
        {
            var u = v.Outline;
            var w = (u.Max.U - u.Min.U) * Mm;
            var h = (u.Max.V - u.Min.V) * Mm;
            return w > 0 && h > 0 ? (w, h) : (null, null);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return (null, null); }
    }

    /// <summary>
    /// A box exists only when both corners do; X and Y are scaled to mm and Z is dropped.
    /// </summary>
    private static PaftaKutusu? Kutu(XYZ? min, XYZ? max) =>
        min is not null && max is not null ? new PaftaKutusu(min.X * Mm, min.Y * Mm, max.X * Mm, max.Y * Mm) : null;

    public PaftaDokumu Dokum()
    {
        var paftalar = new List<PaftaKaydi>();
        var yerlesim = new List<YerlesimKaydi>();
        // Filled while viewports are read, so each later view record can list the sheets that host
        // it.
        var kullanan = new Dictionary<long, List<long>>(); // görünüş → paftalar

        // Pafta pafta dolaş.
        foreach (var m in new FilteredElementCollector(_b).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                     .Where(s => !s.IsPlaceholder && !s.IsTemplate).OrderBy(s => s.Id.Value))
        {
            // Placeholder sheets and templates are excluded above, and ordering by id gives a
            // deterministic output order.
            _iptal.ThrowIfCancellationRequested();

            // Antet: paftadaki ilk antet (kimliğe göre).
            var antet = new FilteredElementCollector(_b, m.Id).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType().OfType<FamilyInstance>().OrderBy(f => f.Id.Value).FirstOrDefault();
            // The box is taken in the sheet's view and stays null when the sheet has no title
            // block.
            var kutu = antet?.get_BoundingBox(m);

            var antetDegerleri = new Dictionary<string, string?>(StringComparer.Ordinal);
            // Every listed key ends up in the map, holding null when the sheet lacks the
            // parameter.
            foreach (var (ad, bip) in AntetParametreleri)
                antetDegerleri[ad] = m.get_Parameter(bip)?.AsString();

            // Revizyonlar: benzersiz kimlikleriyle.
            var revizyonlar = m.GetAllRevisionIds().Select(ElemanKimligi).Where(u => u is not null).Select(u => u!).ToList();

            paftalar.Add(new PaftaKaydi(
                m.Id.Value, m.SheetNumber, m.Name,
                antet is null ? null : $"{antet.Symbol.FamilyName} : {antet.Symbol.Name}",
                antet?.GetTypeId().Value,
                kutu is null ? null : Kutu(kutu.Min, kutu.Max),
                antetDegerleri, revizyonlar));

            foreach (var vpId in m.GetAllViewports())
            {
                // Ids that do not resolve to a viewport, or viewports whose view does not resolve,
                // are skipped rather than recorded.
                if (Eleman(vpId) is not Viewport vp) continue;
                if (Eleman(vp.ViewId) is not View v) continue;
                var ko = vp.GetBoxOutline();
                var kot = (v as ViewPlan)?.GenLevel?.Name; // kot görünüşün seviyesinden
                yerlesim.Add(new YerlesimKaydi(
                    vp.Id.Value, m.Id.Value, m.SheetNumber,
                    v.Id.Value, v.UniqueId, v.Name, v.ViewType.ToString(), v.Scale,
                    ko is null ? null : Kutu(ko.MinimumPoint, ko.MaximumPoint),
                    kot, Disiplin(v)));
                // A view placed on several sheets collects each sheet id in the order the sheets
                // are visited.
                if (!kullanan.TryGetValue(v.Id.Value, out var l)) kullanan[v.Id.Value] = l = new();
                l.Add(m.Id.Value);
            }
        }

        // Görünüşler (paftalar, tarayıcılar ve iç görünüşler hariç).
        var gorunusler = new List<GorunusKaydi>();
        foreach (var v in new FilteredElementCollector(_b).OfClass(typeof(View)).Cast<View>().OrderBy(v => v.Id.Value))
        {
            _iptal.ThrowIfCancellationRequested();
            // Sheets, browsers, internal and undefined view types are left out, so ordinary views
            // and templates remain.
            if (v is ViewSheet || v.ViewType is ViewType.Undefined or ViewType.DrawingSheet or ViewType.ProjectBrowser
                                  or ViewType.SystemBrowser or ViewType.Internal)
                continue;
            var (kw, kh) = Kagit(v);
            // Templates get scale 0 in place of their own scale, and views never placed on a sheet
            // get an empty sheet list.
            gorunusler.Add(new GorunusKaydi(
                v.Id.Value, v.UniqueId, v.Name, v.ViewType.ToString(),
                v.IsTemplate ? 0 : v.Scale, v.IsTemplate,
                (v as ViewPlan)?.GenLevel?.Name, Disiplin(v), kw, kh,
                kullanan.TryGetValue(v.Id.Value, out var ks) ? ks : new List<long>()));
        }

        // Revizyon tablosu.
        var revizyonlar2 = Revision.GetAllRevisionIds(_b).Select(i => _b.GetElement(i)).OfType<Revision>()
            .Select(r => new RevizyonKaydi(r.UniqueId, r.SequenceNumber, r.RevisionNumber ?? "",
                r.RevisionDate ?? "", r.Description ?? "", r.Issued)).ToList();

        // Antet tipleri — ebat.
        var antetTipleri = new FilteredElementCollector(_b).OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsElementType().OfType<FamilySymbol>().OrderBy(t => t.Id.Value)
            .Select(t => new AntetTipiKaydi(t.Id.Value, $"{t.FamilyName} : {t.Name}",
                Uzunluk(t.get_Parameter(BuiltInParameter.SHEET_WIDTH)), Uzunluk(t.get_Parameter(BuiltInParameter.SHEET_HEIGHT))))
            .ToList();

        // Seviyeler — kat bayrağı Revit'in parametresinden; parametre yoksa kat sayılır.
        var seviyeler = new FilteredElementCollector(_b).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation)
            .Select(l => new SeviyeKaydi(l.Id.Value, l.Name, Math.Round(l.Elevation * Mm, 1),
                l.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY) is not { } b || b.AsInteger() != 0))
            .ToList();

        // The revision, title block and level lists are document-wide rather than per sheet.
        // Missing revision texts become empty strings. Levels are sorted by elevation and count as
        // stories unless LEVEL_IS_BUILDING_STORY exists and is zero.
        return new PaftaDokumu(_b.Title, paftalar, yerlesim, revizyonlar2, gorunusler, antetTipleri, seviyeler);
    }
}
