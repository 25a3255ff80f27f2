/*
 * Gathers plan-view geometry from a Revit document as JSON for dimensioning: walls, straight
 * grids, doors and windows, columns, rooms and existing linear dimensions, all in millimetres on
 * the view's right/up plane. Dok checks the view through PlanGorunusu and builds one Cerceve that
 * every collector shares, so all coordinates agree. Walls are gathered first because the axes they
 * record are what door and window positions are projected onto. Elements that cannot be read are
 * counted and reported as notes rather than raised as errors. Model changes go through
 * KapidanGecir, which runs the caller's body inside the gate with a RevitOlcuDegistirici.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Renretec.Core.Olculendirme;
using R_Document = Autodesk.Revit.DB.Document;
using R_View     = Autodesk.Revit.DB.View;
using R_ViewType = Autodesk.Revit.DB.ViewType;
using Renretec.Core.Sunucu;

namespace Renretec.Revit.Araclar;

/// <summary>
/// Ölçülendirmenin Revit tarafı: yürütmeleri <see cref="IslemKapisi"/> üzerinden geçirir; belgenin anlık imzasını verir.
/// Çerçeve: gövde görünüşün XY düzleminde toplanır — görünüş sağı→+x, yukarısı→+y (mm).
/// </summary>
public sealed class RevitOlculendirmeKaynagi : IOlculendirmeYazici, IOlculendirmeKaynagi
{
    /// <summary>
    /// Revit's internal lengths are in feet, so every length and coordinate is multiplied by this
    /// value to get millimetres.
    /// </summary>
    private const double Mm = 304.8; // ft→mm

    private readonly R_Document _belge;
    /// <summary>
    /// Used only when no view id is given; PlanGorunusu reports it as missing when it is null.
    /// </summary>
    private readonly R_View _etkin;
    private readonly IslemKapisi _kapi;
    /// <summary>
    /// Produces the document signature returned by Anlik; the signature is computed elsewhere.
    /// </summary>
    private readonly Func<R_Document, string> _anlik;
    /// <summary>
    /// Checked once per wall in Dok and passed on to every RevitOlcuDegistirici that KapidanGecir
    /// creates.
    /// </summary>
    private readonly CancellationToken _iptal;

    public RevitOlculendirmeKaynagi(R_Document belge, R_View etkin, IslemKapisi kapi,
        Func<R_Document, string> anlik, CancellationToken iptal)
    {
        _belge = belge;
        _etkin = etkin;
        _kapi = kapi;
        _anlik = anlik;
        _iptal = iptal;
    }

    public bool Paylasimli => _belge.IsWorkshared;

    public string Anlik() => _anlik(_belge);

    private static string Id(ElementId i) => i.Value.ToString(Inv);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Plan görünüşü: gorunusId verilmemişse etkin görünüş; plan olmayan (ör. kesit) görünüş
    /// ya da görünüş şablonu reddedilir.</summary>
    private R_View PlanGorunusu(long? id)
    {
        // An explicit id takes priority; an id whose element is not a view becomes null through
        // the 'as' cast.
        var v = id.HasValue
            ? _belge.GetElement(new ElementId(id.Value)) as R_View
            : _etkin;
        if (v == null)
            throw new AracHatasi(-32602, id == null
                ? "Etkin görünüş yok; gorunusId verin."
                : $"gorunusId {id} bulunamadı ya da görünüş değil.");
        // Templates are rejected before the type check, so a plan template gets the template
        // message.
        if (v.IsTemplate)
            throw new AracHatasi(-32602, $"'{v.Name}' görünüş şablonu.");
        // Only the four types in PlanTurleri pass; sections and elevations are rejected here.
        if (!PlanTurleri.Contains(v.ViewType))
            throw new AracHatasi(-32602,
                $"'{v.Name}' ({v.ViewType}) plan görünüşü değil. Bu sürümde Revit'ten yalnız plan görünüşü toplanır; kesit/görünüş için 'girdi' verin.");
        return v;
    }

    /// <summary>Plan türleri: normal plan, tavan planı, yapı planı, alan planı.</summary>
    private static readonly HashSet<R_ViewType> PlanTurleri = new HashSet<R_ViewType>
    {
        R_ViewType.FloorPlan, R_ViewType.CeilingPlan, R_ViewType.EngineeringPlan, R_ViewType.AreaPlan
    };

    /// <summary>
    /// Unlike PlanGorunusu, this never throws: it returns null for a non-view and accepts templates
    /// and non-plan views.
    /// </summary>
    public OlcuGorunusu? Gorunus(long gorunusId)
    {
        if (_belge.GetElement(new ElementId(gorunusId)) is not R_View v) return null;
        return new OlcuGorunusu(v.Id.Value, v.Name, v.ViewType.ToString(), v.IsTemplate, v.Scale);
    }

    private static JsonArray P(double u, double v) => OlcuDokumYardimci.Nokta(u, v);

    public OlcuDokumu Dok(long? gorunusId)
    {
        // Throws AracHatasi when the view is missing, is a template or is not a plan.
        var v = PlanGorunusu(gorunusId);
        // A single frame is shared by every collector below and by Mevcut, so all output uses the
        // same axes.
        var cf = new Cerceve(v);
        var notlar = new List<string>();

        var gorunus = new JsonObject { ["tur"] = "plan", ["olcek"] = v.Scale };
        if (Kirpma(v, cf) is { } kp) gorunus["kirpma"] = kp;

        // Duvarlar: id → eksen (iki uç; yay ise merkez ve yarıçap) — açıklıklar bu eksene izdüşürülür.
        var dArr = new JsonArray();
        // Maps each recorded wall id to its shifted axis; for arcs it also holds the projected
        // centre and the adjusted radius.
        var eksenler = new Dictionary<long, (double ax, double ay, double bx, double by, (double mx, double my, double r)? ark)>();
        int duvarAtlanan = 0;
        // A view-scoped collector returns only elements visible in view v.
        foreach (var w in new FilteredElementCollector(_belge, v.Id).OfClass(typeof(Wall)).Cast<Wall>())
        {
            _iptal.ThrowIfCancellationRequested();
            // A failed wall is counted and its axis is not stored, so openings hosted by it are
            // skipped later.
            if (Duvar(w, cf, out var eksen) is { } dj)
            { dArr.Add(dj); eksenler[w.Id.Value] = eksen; }
            else duvarAtlanan++;
        }
        if (duvarAtlanan > 0)
            notlar.Add($"{duvarAtlanan} duvar alınmadı (konum eğrisi yok/çizgi-yay değil, düşey değil ya da eksen çevrilemedi).");

        // Aksler: yalnız doğrusal olanlar.
        var akArr = new JsonArray();
        int aksAtlanan = 0;
        foreach (var ak in new FilteredElementCollector(_belge, v.Id).OfClass(typeof(Grid)).Cast<Grid>())
        {
            // Curved grids and grids whose curve is not a Line are counted and skipped.
            if (ak.IsCurved || ak.Curve is not Line l) { aksAtlanan++; continue; }
            var p = cf.Iz(l.GetEndPoint(0)); var q = cf.Iz(l.GetEndPoint(1));
            akArr.Add(new JsonObject { ["id"] = Id(ak.Id), ["a"] = P(p.u, p.v), ["b"] = P(q.u, q.v) });
        }
        if (aksAtlanan > 0)
            notlar.Add($"{aksAtlanan} eğri aks alınmadı.");

        // Kapı/pencere: yalnız barındıran duvarı bu görünüşte toplanmış olanlar.
        var acArr = new JsonArray();
        int acikligAtlanan = 0;
        // The category is passed on because Aciklik uses it to pick the width parameter and the
        // 'kapi'/'pencere' label.
        foreach (var kat in new[] { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows })
        {
            foreach (FamilyInstance fi in new FilteredElementCollector(_belge, v.Id).OfCategory(kat)
                .WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                // Depends on eksenler being filled by the wall loop above, so the walls must be
                // collected first.
                if (Aciklik(fi, kat, cf, eksenler) is { } ac) acArr.Add(ac);
                else acikligAtlanan++;
            }
        }
        if (acikligAtlanan > 0)
            notlar.Add($"{acikligAtlanan} kapı/pencere alınmadı (barındıran duvar görünüşte yok, konum ya da genişlik okunamadı).");

        // Kolonlar / taşıyıcı kolonlar: görünüşte XY alanı sıfırdan büyük, sınır kutusu okunur olanlar.
        var kArr = new JsonArray();
        int kolonAtlanan = 0;
        foreach (var kat in new[] { BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns })
        {
            foreach (FamilyInstance fi in new FilteredElementCollector(_belge, v.Id).OfCategory(kat)
                .WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                if (Kolon(fi, v, cf) is { } kj) kArr.Add(kj);
                else kolonAtlanan++;
            }
        }
        if (kolonAtlanan > 0)
            notlar.Add($"{kolonAtlanan} kolon alınmadı (konum ya da sınır kutusu yok).");

        var oArr = new JsonArray();
        int odaAtlanan = 0;
        // Finish means room boundaries follow wall finish faces, not wall centrelines.
        var secenek = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
        foreach (var r in new FilteredElementCollector(_belge, v.Id)
            .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>())
        {
            if (Oda(r, cf, secenek) is { } oj) oArr.Add(oj);
            else odaAtlanan++;
        }
        if (odaAtlanan > 0)
            notlar.Add($"{odaAtlanan} oda alınmadı (yerleşmemiş, alanı 0 ya da sınırı okunamadı).");

        // This note is always added, because stairs are never gathered.
        notlar.Add("Merdivenler bu sürümde Revit'ten toplanmaz (merdiven zinciri/etiketi üretilmez).");

        var govde = new JsonObject
        {
            ["islem"] = "plan",
            ["gorunus"] = gorunus,
            ["duvarlar"] = dArr,
            ["akslar"] = akArr,
            ["acikliklar"] = acArr,
            ["kolonlar"] = kArr,
            ["odalar"] = oArr,
        };

        // Receives the same frame and notes list, so skipped existing dimensions are reported in
        // the same notes.
        JsonArray mevcut = Mevcut(v, cf, notlar);
        return new OlcuDokumu(new OlcuGorunusu(v.Id.Value, v.Name, v.ViewType.ToString(), v.IsTemplate, v.Scale),
            govde, mevcut, notlar);
    }

    /// <summary>Görünüş kırpması (XY sınırı) — kırpma etkin ve okunursa.</summary>
    private static JsonObject? Kirpma(R_View v, Cerceve c)
    {
        try
        {
            // Returns null when cropping is off; any Revit API exception in this block also gives
            // null.
            if (!v.CropBoxActive) return null;
            var cb = v.CropBox; var tr = cb.Transform;
            var ux = new List<double>(); var vy = new List<double>();
            foreach (double x in new[] { cb.Min.X, cb.Max.X })
                foreach (double y in new[] { cb.Min.Y, cb.Max.Y })
                {
                    // Crop box corners are in the box's own coordinates; its Transform moves them
                    // into model space. Only the Min.Z face is used.
                    var w = tr.OfPoint(new XYZ(x, y, cb.Min.Z));
                    // The four projected corners are reduced to a min/max box aligned with the
                    // view frame.
                    ux.Add(c.Uk(w)); vy.Add(c.Vk(w));
                }
            return new JsonObject
            {
                ["x0"] = OlcuDokumYardimci.R3(ux.Min()), ["y0"] = OlcuDokumYardimci.R3(vy.Min()),
                ["x1"] = OlcuDokumYardimci.R3(ux.Max()), ["y1"] = OlcuDokumYardimci.R3(vy.Max())
            };
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }
    }

    /// <summary>Duvarın konum çizgisi → <see cref="OlcuDokumYardimci.KonumKaymasi"/> kodu. Bilinmeyen kod 0.</summary>
    private static int KonumKodu(Wall w)
    {
        // The location-line setting is read as an integer and checked against WallLocationLine;
        // anything undefined or missing becomes 0.
        int? kod = w.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM)?.AsInteger();
        return kod.HasValue && Enum.IsDefined(typeof(WallLocationLine), kod.Value) ? kod.Value : 0;
    }

    /// <summary>Duvar: düz ya da yay; eksen konum eğrisinden, konum çizgisine göre kaydırılarak çıkarılır.
    /// Yay için iki uç, orta nokta, merkez ve yarıçap verilir.</summary>
    private static JsonObject? Duvar(Wall w, Cerceve c, out (double ax, double ay, double bx, double by, (double mx, double my, double r)? ark) eksen)
    {
        // Assigned first so the out value is defined on every early return.
        eksen = default;
        if (w.Location is not LocationCurve lc) return null;
        var wt = w.WallType;
        // Curtain walls skip the compound structure, so they get no layer data.
        bool per = wt.Kind == WallKind.Curtain;
        double kalinlikMm = w.Width * Mm;
        var yon = c.Yon2(w.Orientation); // dışarı yönü görünüş düzleminde
        // The outward direction is projected into the view plane; if it has no in-plane part, the
        // wall is skipped.
        if (yon.u == 0 && yon.v == 0) return null;
        // katman yapısı: her katmanın kalınlığı ve çekirdekte olup olmadığı
        List<(double, bool)>? katOz = null;
        var cs = per ? null : wt.GetCompoundStructure();
        if (cs != null)
        {
            int ilk = cs.GetFirstCoreLayerIndex(); int son = cs.GetLastCoreLayerIndex();
            // A layer counts as core when its index lies in the inclusive core range. Example:
            // four layers with core 1..2 give (false, true, true, false).
            katOz = cs.GetLayers().Select((l, i) => (l.Width * Mm, i >= ilk && i <= son)).ToList();
        }
        // KonumKaymasi gives the axis offset d in mm; null means the offset cannot be derived, and
        // the wall is dropped.
        if (OlcuDokumYardimci.KonumKaymasi(KonumKodu(w), kalinlikMm, katOz) is not { } d) return null;
        var j = new JsonObject { ["id"] = Id(w.Id), ["kalinlik"] = OlcuDokumYardimci.R3(kalinlikMm) };

        var egri = lc.Curve;
        if (egri is Line l)
        {
            // d is turned back into feet for the model-space shift. Example: d = 100 mm is about
            // 0.328 ft, moved against the outward orientation.
            var disOfs = w.Orientation * (d / Mm);
            var a = c.Iz(l.GetEndPoint(0) - disOfs); var b = c.Iz(l.GetEndPoint(1) - disOfs);
            j["a"] = P(a.u, a.v); j["b"] = P(b.u, b.v);
            j["disYon"] = P(yon.u, yon.v); // dışarı yönü (görünüş düzlemi)
            eksen = (a.u, a.v, b.u, b.v, null);
        }
        else if (egri is Arc arc)
        {
            // Yay: uçlar merkezden geçen doğrultuda kaydırılır; yön, ilk ucun duvar yönelimine göre işaretinden.
            var m = arc.Center;
            // +1 when the start point's radial direction agrees with the wall orientation,
            // otherwise -1. This decides whether shifting moves points toward or away from the
            // centre.
            double isaret = (egri.GetEndPoint(0) - m).Normalize().DotProduct(w.Orientation) >= 0 ? 1 : -1;
            // Moves a point along its radius by isaret·d; with isaret = +1 the point moves toward
            // the centre.
            XYZ Kaydir(XYZ q) => (q - (q - m).Normalize() * (isaret * d / Mm));
            var p = c.Iz(Kaydir(egri.GetEndPoint(0))); var q = c.Iz(Kaydir(egri.GetEndPoint(1)));
            // The midpoint uses normalised parameter 0.5, so it sits halfway along the arc, not at
            // the chord midpoint.
            var orta = c.Iz(Kaydir(arc.Evaluate(0.5, true)));
            // The outward direction for arcs comes from the chord endpoints and the projected
            // orientation through KirisNormali.
            var (nu, nv) = OlcuDokumYardimci.KirisNormali(p.u, p.v, q.u, q.v, yon.u, yon.v);
            j["a"] = P(p.u, p.v); j["b"] = P(q.u, q.v); j["egri"] = true;
            j["yayOrta"] = P(orta.u, orta.v);
            j["disYon"] = P(nu, nv);
            var mk = c.Iz(m);
            // The stored radius matches the radial shift. Example: radius 5000 mm, d = 100, isaret
            // = +1 gives 4900.
            eksen = (p.u, p.v, q.u, q.v, (mk.u, mk.v, arc.Radius * Mm - isaret * d));
        }
        else return null;

        bool dis;
        // Reading Function can throw; any Revit API exception is treated as not exterior.
        try { dis = !per && wt.Function == WallFunction.Exterior; }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { dis = false; }
        // perde duvarda işlev tip parametresinden okunur
        if (per)
        {
            // For curtain walls, the function is read from the type's FUNCTION_PARAM integer and
            // accepted only if it is a defined WallFunction value.
            int? fn = wt.get_Parameter(BuiltInParameter.FUNCTION_PARAM)?.AsInteger();
            dis = fn.HasValue && Enum.IsDefined(typeof(WallFunction), fn.Value) && (WallFunction)fn.Value == WallFunction.Exterior;
            j["tur"] = "perde";
        }
        j["dis"] = dis;
        // Layers are written only when there is more than one.
        if (katOz != null && katOz.Count > 1)
            j["katmanlar"] = new JsonArray(katOz.Select(k => (JsonNode)new JsonObject { ["kalinlik"] = OlcuDokumYardimci.R3(k.Item1), ["cekirdek"] = k.Item2 }).ToArray());
        return j;
    }

    /// <summary>Verilen parametrelerden ilk pozitif uzunluk (mm).</summary>
    private static double? ParamMm(Element e, params BuiltInParameter[] bips)
    {
        // Parameters are tried in the given order; the first one that has a positive double value
        // wins, so order sets priority.
        foreach (var bip in bips)
        {
            var pa = e.get_Parameter(bip);
            if (pa != null && pa.HasValue && pa.StorageType == StorageType.Double && pa.AsDouble() > 0)
                return pa.AsDouble() * Mm;
        }
        return null;
    }

    private JsonObject? Kolon(FamilyInstance fi, R_View v, Cerceve c)
    {
        // Columns without a point location are skipped, because the centre comes from that point.
        if (fi.Location is not LocationPoint lp) return null;
        // The view-specific bounding box is preferred; the model bounding box is the fallback.
        var bb = fi.get_BoundingBox(v) ?? fi.get_BoundingBox(null);
        if (bb == null) return null;
        var us = new List<double>(); var vs = new List<double>();
        // All eight corners are projected, so width (right) and depth (up) are the extents of the
        // box as seen in the view frame.
        foreach (double x in new[] { bb.Min.X, bb.Max.X })
            foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                {
                    var w = new XYZ(x, y, z);
                    us.Add(c.Uk(w)); vs.Add(c.Vk(w));
                }
        double en = us.Max() - us.Min(), boy = vs.Max() - vs.Min();
        // A zero extent in either direction skips the column.
        if (en <= 0 || boy <= 0) return null;
        // The centre is the location point, not the centre of the box.
        var m = c.Iz(lp.Point);
        return new JsonObject
        {
            ["id"] = Id(fi.Id), ["merkez"] = P(m.u, m.v),
            ["en"] = OlcuDokumYardimci.R3(en), ["boy"] = OlcuDokumYardimci.R3(boy)
        };
    }

    private JsonObject? Aciklik(FamilyInstance fi, BuiltInCategory kat, Cerceve c,
        Dictionary<long, (double ax, double ay, double bx, double by, (double mx, double my, double r)? ark)> eksenler)
    {
        // The host must be a wall whose axis was recorded in this view, and the opening needs a
        // point location.
        if (fi.Host is not Wall duvar || !eksenler.TryGetValue(duvar.Id.Value, out var ek) || fi.Location is not LocationPoint lp) return null;
        var bips = new[]
        {
            BuiltInParameter.FAMILY_ROUGH_WIDTH_PARAM, BuiltInParameter.FAMILY_WIDTH_PARAM,
            kat == BuiltInCategory.OST_Doors ?
                BuiltInParameter.DOOR_WIDTH : BuiltInParameter.WINDOW_WIDTH
        };
        double? gen = ParamMm(fi, bips); // önce örnek, yoksa tip parametresi
        // If the instance has no usable width, the same parameter list is tried on its type
        // element.
        gen = gen ?? (_belge.GetElement(fi.GetTypeId()) is Element tip ? ParamMm(tip, bips) : null);
        if (gen is not { } g) return null;
        var ip = c.Iz(lp.Point);
        (double u, double v) m;
        if (ek.ark is { } arc)
        {
            // On arc walls the insertion point is pushed radially onto the shifted circle.
            // Example: centre (0,0), r = 4900, point (3000,4000): dn = 5000, so m = (2940,3920).
            var dx = ip.u - arc.mx; var dy = ip.v - arc.my; var dn = Math.Sqrt(dx * dx + dy * dy);
            // A point at the centre has no radial direction, so the opening is skipped.
            if (dn < 1e-6) return null;
            m = (arc.mx + dx / dn * arc.r, arc.my + dy / dn * arc.r);
        }
        else
        {
            // eksen doğrusuna dik izdüşüm
            double ex = ek.bx - ek.ax, ey = ek.by - ek.ay, ue = ex * ex + ey * ey;
            // A zero-length axis cannot be projected onto.
            if (ue < 1e-9) return null;
            // t is not clamped, so the foot point can lie beyond the axis ends. Example: axis
            // (0,0)→(1000,0) with point (1200,50) gives t = 1.2 and m = (1200,0).
            var t = ((ip.u - ek.ax) * ex + (ip.v - ek.ay) * ey) / ue;
            m = (ek.ax + t * ex, ek.ay + t * ey);
        }
        return new JsonObject
        {
            ["id"] = Id(fi.Id), ["tur"] = kat == BuiltInCategory.OST_Doors ? "kapi" : "pencere",
            ["duvar"] = Id(duvar.Id), ["merkez"] = P(m.u, m.v), ["genislik"] = OlcuDokumYardimci.R3(g)
        };
    }

    private JsonObject? Oda(Room r, Cerceve c, SpatialElementBoundaryOptions secenek)
    {
        // Writing !(Area > 0) also rejects a NaN area; unplaced rooms have a null Location.
        if (r.Location == null || !(r.Area > 0)) return null; // yerleşmemiş/üretilmemiş
        var sinirlar = r.GetBoundarySegments(secenek);
        if (sinirlar == null || sinirlar.Count == 0) return null;
        var pts = new JsonArray();
        // Only the first boundary loop is read, and each segment adds its start point.
        foreach (var seg in sinirlar[0])
        {
            var ucu = seg.GetCurve().GetEndPoint(0);
            var p = c.Iz(ucu);
            pts.Add(P(p.u, p.v));
        }
        // Fewer than three points cannot form a polygon.
        if (pts.Count < 3) return null;
        var j = new JsonObject { ["id"] = Id(r.Id), ["sinir"] = pts, ["tur"] = OlcuDokumYardimci.OdaTuru(r.Name) };
        if (r.Level != null)
        {
            // A missing lower offset counts as 0; kot is the level's project elevation plus that
            // offset, in mm.
            double offs = r.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET)?.AsDouble() ?? 0;
            j["kot"] = OlcuDokumYardimci.R3((r.Level.ProjectElevation + offs) * Mm);
        }
        return j;
    }

    /// <summary>Mevcut ölçüler: görünüşteki doğrusal ölçüleri salt-okunur toplar.</summary>
    public JsonArray MevcutOlculer(long gorunusId) => Mevcut(PlanGorunusu(gorunusId), null, null);

    private JsonArray Mevcut(R_View v, Cerceve? c0, List<string>? notlar)
    {
        // Called from MevcutOlculer with no frame, so one is built here for the view.
        var c = c0 ?? new Cerceve(v);
        var arr = new JsonArray();
        int atlanan = 0;
        foreach (var dim in new FilteredElementCollector(_belge, v.Id).OfClass(typeof(Dimension)).Cast<Dimension>())
        {
            // The view-scoped collector can return dimensions owned by other views; those are
            // skipped.
            if (dim.OwnerViewId != v.Id) continue; // yalnız bu görünüşe ait ölçüler
            if (dim.DimensionShape != DimensionShape.Linear || dim.Curve is not Line l) { atlanan++; continue; }
            var yon = l.Direction;
            string eksen;
            XYZ olcuYonu, dikYon;
            // 0.9999 allows about 0.8° of deviation from the view's right or up axis; anything
            // else is skipped.
            if (Math.Abs(yon.DotProduct(c.R)) > 0.9999) { eksen = "X"; olcuYonu = c.R; dikYon = c.U; }
            else if (Math.Abs(yon.DotProduct(c.U)) > 0.9999) { eksen = "Y"; olcuYonu = c.U; dikYon = c.R; }
            else { atlanan++; continue; }
            // koordinat artan sırada normalle; refs da aynı sırada (hat üzerindeki sırasıyla)
            double isaret = yon.DotProduct(olcuYonu) >= 0 ? 1 : -1;
            // The coordinates run along the measuring axis, in mm.
            var koord = new List<double>(); bool tamam = true;
            if (dim.NumberOfSegments == 0)
            {
                if (dim.Value is not { } dVal) { atlanan++; continue; }
                // Single-value dimension: the two ends are the origin ± half the value. Example:
                // origin 2000 mm and value 1000 mm give 1500 and 2500.
                double m0 = dim.Origin.DotProduct(olcuYonu) * Mm, yar = dVal * Mm / 2.0;
                koord.Add(m0 - isaret * yar); koord.Add(m0 + isaret * yar);
            }
            else
                foreach (DimensionSegment s in dim.Segments)
                {
                    // One unreadable segment drops the whole dimension through tamam.
                    if (s.Value is not { } sv) { tamam = false; break; }
                    double m = s.Origin.DotProduct(olcuYonu) * Mm, yar = sv * Mm / 2.0;
                    // The first segment adds its start and every segment adds its end, so n
                    // segments give n+1 coordinates.
                    if (koord.Count == 0) koord.Add(m - isaret * yar);
                    koord.Add(m + isaret * yar);
                }
            if (!tamam) { atlanan++; continue; }
            var refs = new List<string>();
            // Each reference is written as the element id followed by ':?'.
            foreach (Reference rf in dim.References) refs.Add(Id(rf.ElementId) + ":?");
            // References must pair one-to-one with coordinates, or the dimension is skipped.
            if (refs.Count != koord.Count) { atlanan++; continue; }
            // When the dimension line points against the frame axis, both lists are reversed
            // together so coordinates ascend and stay paired.
            if (isaret < 0) { koord.Reverse(); refs.Reverse(); } // artan sırada kal
            arr.Add(new JsonObject
            {
                ["id"] = Id(dim.Id), ["eksen"] = eksen, ["hat"] = OlcuDokumYardimci.R3(l.Origin.DotProduct(dikYon) * Mm),
                ["refs"] = OlcuYazim.DiziS(refs), ["koord"] = OlcuYazim.DiziD(koord.Select(OlcuDokumYardimci.R3))
            });
        }
        if (atlanan > 0)
            notlar?.Add($"{atlanan} mevcut ölçü alınmadı (doğrusal değil, yatay/düşey değil ya da değeri okunamadı).");
        return arr;
    }

    public JsonObject KapidanGecir(string islemAdi, Action<IOlculendirmeDegistirici> govde, bool onizle)
    {
        // Running the body, committing it and previewing with onizle are left to IslemKapisi; the
        // body only sees a modifier bound to the gate's document.
        return _kapi.Calistir(_belge, islemAdi, d => govde(new RevitOlcuDegistirici(d, _iptal)), onizle);
    }

    /// <summary>Görünüş çerçevesi: görünüş sağı→+x, yukarısı→+y (mm).</summary>
    private sealed class Cerceve
    {
        public readonly XYZ R, U;
        /// <summary>
        /// Both directions are normalised, so dot products give true lengths.
        /// </summary>
        public Cerceve(R_View v) { R = v.RightDirection.Normalize(); U = v.UpDirection.Normalize(); }
        public double Uk(XYZ p) => p.DotProduct(R) * Mm;
        public double Vk(XYZ p) => p.DotProduct(U) * Mm;
        public (double u, double v) Iz(XYZ p) => (Uk(p), Vk(p));
        /// <summary>Birim yön → (görünüş sağı üzerinde, görünüş yukarısı üzerinde) — düzlem dışı payı atılır.</summary>
        public (double u, double v) Yon2(XYZ d)
        {
            // Drops the out-of-plane part and renormalises. Example: (0.6,0,0.8) with R = x and U
            // = y gives (1,0); a direction fully out of plane gives (0,0).
            double u = d.DotProduct(R), v = d.DotProduct(U); double n = Math.Sqrt(u * u + v * v);
            return n < 1e-9 ? (0, 0) : (u / n, v / n);
        }
    }
}
