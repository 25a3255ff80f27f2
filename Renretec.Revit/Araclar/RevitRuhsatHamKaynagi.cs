/*
 * Builds the raw measurement text that a permit checker reads from a Revit model. Ham maps a check
 * code from D17 to D30 onto one method. Each method scans the stored document with
 * FilteredElementCollector, measures parameters or solid geometry, and converts feet to
 * millimetres through MmFt. A report starts with a KONTROL header, adds an OLCU line per measured
 * element and a BULGU|BILGI line per element it could not measure, and ends with SAYI|n, where n
 * counts those BULGU lines (D18 always writes SAYI|0). The static helpers at the bottom gather
 * upward, sloped or boxed solid geometry for the methods above.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Renretec.Revit.Araclar;

/// <summary>Ruhsat denetim kodunun (IRuhsatHamKaynagi) modeldeki API karşılığı — her araç KENDİ
/// parametre/geometri kanıtını ölçer, hiçbir sonuç elle yazılmaz.
/// Döndürdüğümüz satır biçimi (denetçinin okuduğu): "OLCU|hedef|anahtar=deger;...", "SAYI|n".</summary>
public sealed class RevitRuhsatHamKaynagi : Core.Ruhsat.IRuhsatHamKaynagi
{
    /// <summary>
    /// Invariant culture makes every number print with a '.' decimal point whatever the machine
    /// locale, so values never clash with the ';' and '=' separators of the output lines.
    /// </summary>
    static readonly CultureInfo ci = CultureInfo.InvariantCulture;
    /// <summary>
    /// Revit stores lengths in feet, and multiplying by 304.8 gives millimetres. Dividing a
    /// millimetre value by it gives feet, so 50 / MmFt is about 0.164 ft.
    /// </summary>
    const double MmFt = 304.8; // Revit dahili birim: feet

    /// <summary>
    /// The only instance state; every measuring method reads the model through this document, and
    /// nothing is cached between calls.
    /// </summary>
    readonly Document _doc;
    /// <summary>
    /// A null document is rejected here, so the measuring methods never have to check _doc
    /// themselves.
    /// </summary>
    public RevitRuhsatHamKaynagi(Document doc) { _doc = doc ?? throw new ArgumentNullException(nameof(doc)); }

    /// <summary>
    /// Each call re-scans the whole model and builds a fresh report; any code outside D17 to D30
    /// throws ArgumentException rather than returning an empty report.
    /// </summary>
    public string Ham(string kod) => kod switch
    {
        "D17" => D17_Merdiven(),
        "D18" => D18_Kapi(),
        "D19" => D19_Korkuluk(),
        "D20" => D20_Kolon(),
        "D21" => D21_Doseme(),
        "D22" => D22_Pencere(),
        "D23" => D23_Mahal(),
        "D24" => D24_Rampa(),
        "D25" => D25_Otopark(),
        "D26" => D26_Asansor(),
        "D27" => D27_EngelliPlatform(),
        "D28" => D28_AsansorSahanlik(),
        "D29" => D29_BanyoPriz(),
        "D30" => D30_MontajKotu(),
        _ => throw new ArgumentException($"Bilinmeyen ruhsat denetim kodu: {kod} (yalniz D17-D30).", nameof(kod)),
    };

    /// <summary>
    /// Both strings go through the same Core.TurkceMetin.Katla call before an ordinal Contains, so
    /// the match depends only on what Katla produces for the family name and the search word.
    /// </summary>
    static bool Icerir(string ad, string sozcuk) => Core.TurkceMetin.Katla(ad).Contains(Core.TurkceMetin.Katla(sozcuk), StringComparison.Ordinal);
    /// <summary>
    /// Replaces the three separators of the line format with '/', so a type named "A;B" is written
    /// as "A/B" and cannot split a field; null becomes an empty string.
    /// </summary>
    static string T(string s) => (s ?? "").Replace("|", "/").Replace(";", "/").Replace("=", "/");
    /// <summary>
    /// Like T, but '#' is also replaced, because room targets are built as "name number#id" and a
    /// '#' inside the name would blur where the element id starts.
    /// </summary>
    static string Temizle(string s) => (s ?? "").Replace("|", "/").Replace(";", "/").Replace("=", "/").Replace("#", "/");

    /// <summary>
    /// Measures stairs from two sources: Stairs elements through the stairs API, and loose family
    /// instances whose family name contains the stair word, which are measured from their solid
    /// geometry.
    /// </summary>
    string D17_Merdiven()
    {
        // This local F shadows the class-level F and rounds the same way, to one decimal.
        string F(double ft) => Math.Round(ft, 1).ToString(ci);
        // The target is the Mark if it is set, otherwise the category name, followed by '#' and
        // the element id; only '|' is replaced here, not ';' or '='.
        string HedefAdi(Element e) { var pm = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK); var adT = pm == null ? "" : pm.AsString(); return $"{(string.IsNullOrEmpty(adT) ? e.Category.Name : adT)}#{e.Id.Value}".Replace("|", "/"); }
        // Sorts the values and takes the element at Count/2, which is the upper middle value for
        // even counts: {170, 175, 180, 300} gives 180. An empty list gives NaN, which F prints as
        // "NaN".
        double Ortanca(List<double> mc) { var sl = mc.OrderBy(on => on).ToList(); return sl.Count == 0 ? double.NaN : sl[sl.Count / 2]; }
        // Returns {short side mm, long side mm, face elevation mm}. Extents are measured along the
        // face's longest edge and the horizontal direction at right angles to it, so a rotated
        // tread is measured in its own axes instead of world X and Y.
        double[] YuzOlcusu(PlanarFace pf)
        {
            // Ana kenar = EN UZUN kenar.
            Edge ka = null;
            double enUzun = 0;
            // The strict '>' keeps the first of several edges that are equally long.
            foreach (EdgeArray kr in pf.EdgeLoops) foreach (Edge ke in kr) if (ke.ApproximateLength > enUzun) { enUzun = ke.ApproximateLength; ka = ke; }
            var kd = ka.AsCurve();
            var u = (kd.GetEndPoint(1) - kd.GetEndPoint(0)).Normalize();
            // v is horizontal and perpendicular to u. This assumes u itself is horizontal, which
            // holds for the upward-facing faces collected by YukariBakanYuzler.
            var v = XYZ.BasisZ.CrossProduct(u).Normalize();
            // The ±1e9 ft sentinels are replaced by the first tessellated point on each axis.
            double u0 = 1e9, u1 = -1e9, v0 = 1e9, v1 = -1e9;
            // Tessellated points include curve interiors, so a curved nosing that bulges out
            // widens the extent beyond its end points.
            foreach (EdgeArray kr in pf.EdgeLoops) foreach (Edge ke in kr) foreach (var p in ke.Tessellate())
                { var a = p.DotProduct(u); var b = p.DotProduct(v);
                  u0 = Math.Min(u0, a); u1 = Math.Max(u1, a); v0 = Math.Min(v0, b); v1 = Math.Max(v1, b); }
            double du = (u1 - u0) * MmFt, dv = (v1 - v0) * MmFt;
            // The faces come from YukariBakanYuzler with normal Z above 0.99, so the origin's Z
            // serves as the face elevation.
            return new[] { Math.Min(du, dv), Math.Max(du, dv), pf.Origin.Z * MmFt };
        }
        var doc = _doc;
        var sb = new StringBuilder("KONTROL|D17|Merdiven olculeri (kural tablosundan) [TASLAK]\n");
        // Counts only the family instances whose geometry could not be measured; API stairs never
        // add a finding.
        int bul = 0;

        // A) Sistem merdivenleri — en net yol (Revit'in API'si).
        var elemanlar = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Stairs).WhereElementIsNotElementType().ToList();
        // B) Aile örneği olarak kütüphaneden gelen merdivenler ("... Merdiven" adlı aileler).
        elemanlar.AddRange(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
            .Where(fi => fi.Category != null && fi.Category.Id.Value != (long)BuiltInCategory.OST_Stairs
                         && Icerir(fi.Symbol.FamilyName, "Merdiven")));

        // System stairs and the family instances collected above go through one loop; the type
        // test decides the measuring path.
        foreach (var e in elemanlar)
        {
            // API path: riser and tread come from the stair itself, while width, riser counts and
            // nosing come from its runs.
            if (e is Stairs st)
            {
                var kol = new List<int>();
                // Narrowest run width in mm. The 1e9 start value is never printed, because W is
                // written only when at least one run was found.
                double wEn = 1e9;
                // -1 means that no run type has a double "Nosing Length"; otherwise this keeps the
                // largest nosing across all run types.
                double rNos = -1;
                foreach (var sid in st.GetStairsRuns())
                    if (doc.GetElement(sid) is StairsRun run)
                    {
                        // One riser count per run, in the order GetStairsRuns returns them, later
                        // joined as kol, for example "9,9".
                        kol.Add(run.ActualRisersNumber);
                        wEn = Math.Min(wEn, run.ActualRunWidth * MmFt);
                        // Burun taşması: tip parametresi (ölçü feet; -1 = parametre yok).
                        var td = doc.GetElement(run.GetTypeId());
                        var pn = td?.LookupParameter("Nosing Length");
                        if (pn != null && pn.StorageType == StorageType.Double) rNos = Math.Max(rNos, pn.AsDouble() * MmFt);
                    }
                // Example: ActualRiserHeight 0.5741 ft × 304.8 = 174.99 mm, which is printed as
                // R=175.0.
                sb.Append($"OLCU|{HedefAdi(e)}|kaynak=api;R={F(st.ActualRiserHeight * MmFt)};G={F(st.ActualTreadDepth * MmFt)}{(kol.Count > 0 ? $";W={F(wEn)};kol={string.Join(",", kol)}" : "")}{(rNos >= 0 ? $";burun={F(rNos)}" : "")}\n");
            }
            else if (e.Category != null && e.Category.Id.Value != (long)BuiltInCategory.OST_StairsRuns
                                          && e.Category.Id.Value != (long)BuiltInCategory.OST_StairsLandings)
            {
                // Geometri: aile örneğinin KATI geometrisinden basamak yüzlerini say.
                var duz = new List<PlanarFace>();
                // Fine detail level is requested so that the step solids and their faces are
                // present in the geometry.
                YukariBakanYuzler(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), duz);
                var bb = e.get_BoundingBox(null);
                // Aynı kottaki yüzler (±2 mm) tekilleştirilir; büyük olan kalır.
                var hp = new List<double[]>();
                // Faces whose long side is 100 mm or less are dropped, and the rest are sorted by
                // elevation. A face within 2 mm of the previous kept face replaces it only if it
                // has the larger area, so faces at 175.0 and 176.5 mm become one entry.
                foreach (var d in duz.Select(YuzOlcusu).Where(q => q[1] > 100).OrderBy(q => q[2]))
                {
                    // Only the last kept entry is compared, which works because the faces arrive
                    // in ascending elevation.
                    int i = hp.Count - 1;
                    if (i >= 0 && Math.Abs(hp[i][2] - d[2]) < 2)
                    { if (d[0] * d[1] > hp[i][0] * hp[i][1]) hp[i] = d; }
                    else hp.Add(d);
                }
                // Basamak = taban kısa kenarı < 500 mm (sahanlıklar sayılmaz).
                var bas = hp.Where(q => q[0] < 500).ToList();
                // A bounding box and at least two step faces are needed for a riser median;
                // otherwise the element gets a finding and is skipped.
                if (bb == null || bas.Count < 2) { bul++; sb.Append($"BULGU|BILGI|{HedefAdi(e)}|merdiven olculemedi: basamak yuzu {bas.Count} (kati geometride yukari bakan yatay yuz {duz.Count})\n"); continue; }
                // R = ardışık yüz kotları arasındaki farkların ortancası; kollar sahanlıklarla ayrılır.
                var raw = new List<double>();
                // The first difference is measured from the bottom of the element's box, so the
                // floor-to-first-tread rise is included in the riser median.
                double prev = bb.Min.Z * MmFt;
                var kol = new List<int>(); int run2 = 0;
                // Each step face (short side under 500 mm) adds to run2, and a wider face closes
                // the run with run2+1 risers. Short sides 280, 280, 280, 1200, 280, 280 give kol
                // "4,3".
                foreach (var d in hp) { raw.Add(d[2] - prev); prev = d[2]; if (d[0] < 500) run2++; else { if (run2 > 0) kol.Add(run2 + 1); run2 = 0; } }
                if (run2 > 0) kol.Add(run2 + 1);
                // G is the median short side of the step faces, W is their smallest long side, and
                // basamak is how many step faces were counted.
                sb.Append($"OLCU|{HedefAdi(e)}|kaynak=geo;R={F(Ortanca(raw))};G={F(Ortanca(bas.Select(q => q[0]).ToList()))};W={F(bas.Min(q => q[1]))};kol={string.Join(",", kol)};basamak={bas.Count}\n");
            }
        }
        return sb.Append($"SAYI|{bul}").ToString();
    }

    /// <summary>
    /// Class-level formatter, used by D18 and D20, which declare no F of their own; it rounds to
    /// one decimal with invariant digits.
    /// </summary>
    static string F(double x) => Math.Round(x, 1).ToString(ci);
    /// <summary>
    /// Returns the first candidate that is a number and positive, so {NaN, 0, 900} gives 900; zero
    /// and negative values are passed over, and NaN is returned when none qualifies.
    /// </summary>
    static double ILK(double[] n) { foreach (var x in n) if (!double.IsNaN(x) && x > 0) return x; return double.NaN; }
    /// <summary>
    /// A missing parameter or one not stored as a double gives NaN, so ILK simply moves on to the
    /// next candidate.
    /// </summary>
    static double MmDeger(Parameter p) => p == null || p.StorageType != StorageType.Double ? double.NaN : p.AsDouble() * MmFt; // ft
    /// <summary>
    /// Reports door sizes without writing any findings; a size that cannot be read just leaves its
    /// key out of the OLCU line.
    /// </summary>
    string D18_Kapi()
    {
        var doc = _doc;
        var sb = new StringBuilder("KONTROL|D18|Kapi olculeri (kural tablosundan) [TASLAK]\n");
        foreach (FamilyInstance k in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().OfClass(typeof(FamilyInstance)))
        {
            var ks = k.Symbol;
            // Width is looked up in this order: instance built-in, type built-in, type "Width",
            // instance "Width"; the first positive value wins. Height uses the same order.
            double w = ILK(new[] { MmDeger(k.get_Parameter(BuiltInParameter.DOOR_WIDTH)), MmDeger(ks.get_Parameter(BuiltInParameter.DOOR_WIDTH)), MmDeger(ks.LookupParameter("Width")), MmDeger(k.LookupParameter("Width")) });
            double h = ILK(new[] { MmDeger(k.get_Parameter(BuiltInParameter.DOOR_HEIGHT)), MmDeger(ks.get_Parameter(BuiltInParameter.DOOR_HEIGHT)), MmDeger(ks.LookupParameter("Height")), MmDeger(k.LookupParameter("Height")) });
            // The net clear width is read from the instance first and then from the type; it stays
            // NaN if neither exists.
            double net = MmDeger(k.LookupParameter("Net Gecis Genisligi")); if (double.IsNaN(net)) net = MmDeger(ks.LookupParameter("Net Gecis Genisligi"));
            var pm = k.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            var id = $"{T(pm == null || string.IsNullOrEmpty(pm.AsString()) ? "Doors" : pm.AsString())}#{k.Id.Value}";
            sb.Append($"OLCU|{id}|aile={T(ks.FamilyName)};tip={T(ks.Name)}{(double.IsNaN(w) ? "" : $";W={F(w)}")}{(double.IsNaN(h) ? "" : $";H={F(h)}")}{(double.IsNaN(net) ? "" : $";net={F(net)}")}\n");
        }
        // The count is fixed at zero because this method adds no finding lines.
        return sb.Append("SAYI|0").ToString();
    }

    /// <summary>
    /// Reports railing heights from two sources: railing system elements, using their type's top
    /// rail height, and railing or handrail family instances, using the top of their solids.
    /// </summary>
    string D19_Korkuluk()
    {
        string F(double fi) => Math.Round(fi, 1).ToString(ci);
        // Same target scheme as D17, but the name goes through T, so all three separators are
        // replaced.
        string HedefAdi(Element e) { var markP = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK); var mark = markP == null ? "" : markP.AsString(); return $"{T(string.IsNullOrEmpty(mark) ? e.Category.Name : mark)}#{e.Id.Value}"; }
        var doc = _doc;
        var sb = new StringBuilder("KONTROL|D19|Korkuluk ve kupeste yuksekligi (kural tablosundan) [TASLAK]\n");
        int bul = 0;

        // A) Korkuluk sistemleri — yükseklik tipin TopRailHeight değerinden.
        foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Architecture.Railing)).Cast<Autodesk.Revit.DB.Architecture.Railing>())
        {
            // A railing whose type is not a RailingType gets a finding, because TopRailHeight
            // cannot be read.
            if (doc.GetElement(e.GetTypeId()) is not Autodesk.Revit.DB.Architecture.RailingType rt) { bul++; sb.Append($"BULGU|BILGI|{HedefAdi(e)}|korkuluk tipi okunamadi\n"); continue; }
            // Hy comes from the type, so every railing of the same type reports the same height
            // whatever its placement.
            sb.Append($"OLCU|{HedefAdi(e)}|tur=korkuluk;kaynak=api;aile={T(rt.Name)};Hy={F(rt.TopRailHeight * MmFt)}\n");
        }
        // B) Aile örnekleri (korkuluk/küpeşte aileleri).
        foreach (var fi in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
        {
            var adiS = fi.Symbol.FamilyName;
            // The instance is a handrail if either spelling appears in its family name; otherwise
            // it must contain the railing word to be measured at all.
            bool kupesteMi = Icerir(adiS, "Kupeste") || Icerir(adiS, "Küpeşte");
            if (!kupesteMi && !Icerir(adiS, "Korkuluk")) continue;
            // Katı geometrinin en yüksek noktası (Z-tepesi).
            double zmax = -1e9;
            // A null geometry element becomes an empty sequence, and the element then reaches the
            // "no solid" finding below.
            foreach (var g in fi.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }) ?? Enumerable.Empty<GeometryObject>())
            {
                var gi = g as GeometryInstance;
                var sols = new List<Solid>();
                // Only solids directly inside the instance geometry are taken; the solids are in
                // model coordinates, so Z is an absolute height.
                if (gi != null) { foreach (var gio in gi.GetInstanceGeometry()) if (gio is Solid kati) sols.Add(kati); }
                else if (g is Solid s && s != null) sols.Add(s);
                foreach (var so in sols)
                {
                    // Near-zero-volume solids such as empty placeholders are ignored so they do
                    // not set the top.
                    if (so.Volume < 1e-9) continue;
                    var bb = so.GetBoundingBox();
                    var tr = bb.Transform;
                    // The box may be rotated by its Transform, so min, max and two mixed corners
                    // are moved into model space before their Z values are compared.
                    foreach (var c in new[] { tr.OfPoint(bb.Min), tr.OfPoint(bb.Max), tr.OfPoint(new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z)), tr.OfPoint(new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z)) })
                        zmax = Math.Max(zmax, c.Z);
                }
            }
            // zmax still at the -1e9 sentinel means no solid with volume was found.
            if (zmax < -1e8) { bul++; sb.Append($"BULGU|BILGI|{HedefAdi(fi)}|kati geometri yok, yukseklik olculemedi\n"); continue; }
            // Hy = tepe − taban kotu (LocationPoint ya da LocationCurve'ün alt ucu); taban yoksa Hy yazılmaz.
            var lp = fi.Location as LocationPoint; var lc = fi.Location as LocationCurve;
            // The base is the placement point's Z, or the lower end of a location curve; with
            // neither, z0 is NaN and Hy is left out.
            double z0 = lp != null ? lp.Point.Z : lc != null ? Math.Min(lc.Curve.GetEndPoint(0).Z, lc.Curve.GetEndPoint(1).Z) : double.NaN;
            var lvl = doc.GetElement(fi.LevelId) as Autodesk.Revit.DB.Level;
            var capP = fi.Symbol.LookupParameter("Cap") ?? fi.Symbol.LookupParameter("Derinlik");
            // Hy is the top above the base and Hs is the top above the level. Example: zmax 3.61
            // ft with z0 0 gives Hy=1100.3. kesit is written only for handrails whose type has a
            // double Cap or Derinlik.
            sb.Append($"OLCU|{HedefAdi(fi)}|tur={(kupesteMi ? "kupeste" : "korkuluk")};kaynak=geo;aile={T(adiS)}{(double.IsNaN(z0) ? "" : $";Hy={F((zmax - z0) * MmFt)}")}{(lvl != null ? $";Hs={F((zmax - lvl.Elevation) * MmFt)}" : "")}{(kupesteMi && capP != null && capP.StorageType == StorageType.Double ? $";kesit={F(capP.AsDouble() * MmFt)}" : "")}\n");
        }
        return sb.Append($"SAYI|{bul}").ToString();
    }

    /// <summary>
    /// Reports column cross-sections. A Cap parameter settles it as circular. Otherwise a vertical
    /// cylindrical face in the solids makes it circular, and if there is none, the Width/Depth or
    /// b/h parameters are used, and failing those the solid extents.
    /// </summary>
    string D20_Kolon()
    {
        var doc = _doc;
        var sb = new StringBuilder("KONTROL|D20|Kolon enkesiti (kural tablosundan) [TASLAK]\n");
        int bul = 0;
        foreach (Element eraw in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType().OfClass(typeof(FamilyInstance)))
        {
            if (eraw is not FamilyInstance f) continue;
            var sy = f.Symbol;
            // Reads the instance parameter first and falls back to the type; a missing or
            // non-double value gives NaN.
            double P(string a) { var p = f.LookupParameter(a) ?? sy.LookupParameter(a); return p == null || p.StorageType != StorageType.Double ? double.NaN : p.AsDouble() * MmFt; }
            var pm = f.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            string hedef = $"{T(pm == null || string.IsNullOrEmpty(pm.AsString()) ? f.Category.Name : pm.AsString())}#{f.Id.Value}";
            string pre = $"OLCU|{hedef}|aile={T(sy.FamilyName)};";
            double cap = P("Cap");
            // With a diameter parameter present, the geometry is never read for this column.
            if (!double.IsNaN(cap)) { sb.Append($"{pre}sekil=daire;kaynak=prm;D={F(cap)}\n"); continue; }
            double bp = P("Width"), hp = P("Depth");
            // If either Width or Depth is missing, both are replaced by b and h, so the two values
            // always come from the same pair.
            if (double.IsNaN(bp) || double.IsNaN(hp)) { bp = P("b"); hp = P("h"); }
            // Geometri: düşey eksenli silindirik yüz varsa daire (D = kutu genişliği);
            // yoksa parametre, o da yoksa kutu boyutları.
            var trf = f.GetTransform();
            // Points are projected onto the instance's own X and Y axes, so a rotated column
            // reports its true width and depth rather than world-aligned extents.
            double ux0 = 1e9, ux1 = -1e9, uy0 = 1e9, uy1 = -1e9;
            bool daire = false;
            var olLoc = new List<Solid>();
            { var gel = f.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
              // Collects solids both inside the instance geometry and directly at the top level.
              foreach (var go in gel) { if (go is GeometryInstance gio) { foreach (var km in gio.GetInstanceGeometry()) if (km is Solid so) olLoc.Add(so); } else if (go is Solid s && s != null) olLoc.Add(s); } }
            foreach (var solk in olLoc)
            {
                if (solk.Volume < 1e-9) continue;
                // Any cylindrical face whose axis is within about 8 degrees of vertical (|Z| >
                // 0.99) marks the column as circular.
                foreach (Face yz in solk.Faces)
                    if (yz is CylindricalFace cf && Math.Abs(cf.Axis.Normalize().Z) > 0.99) daire = true;
                // Extents come from tessellated edge points of every solid with volume, including
                // curved edges.
                foreach (Edge kz in solk.Edges) foreach (var q in kz.Tessellate())
                { var pu = q.DotProduct(trf.BasisX); var pv = q.DotProduct(trf.BasisY);
                  ux0 = Math.Min(ux0, pu); ux1 = Math.Max(ux1, pu); uy0 = Math.Min(uy0, pv); uy1 = Math.Max(uy1, pv); }
            }
            // A circle found in the geometry takes precedence over rectangle parameters; D is the
            // larger of the two projected extents.
            if (daire) sb.Append($"{pre}sekil=daire;kaynak=geo;D={F(Math.Max(ux1 - ux0, uy1 - uy0) * MmFt)}\n");
            else if (!double.IsNaN(bp) && !double.IsNaN(hp)) sb.Append($"{pre}sekil=dikdortgen;kaynak=prm;b={F(bp)};h={F(hp)}\n");
            else if (ux1 < ux0) { bul++; sb.Append($"BULGU|BILGI|{hedef}|kesit olculemedi (parametre ve kati geometri yok)\n"); }
            else sb.Append($"{pre}sekil=dikdortgen;kaynak=geo;b={F((ux1 - ux0) * MmFt)};h={F((uy1 - uy0) * MmFt)}\n");
        }
        return sb.Append($"SAYI|{bul}").ToString();
    }

    /// <summary>
    /// Reports floor thickness and, for each floor, how many structural framing boxes overlap it.
    /// </summary>
    string D21_Doseme()
    {
        string F(double x) => Math.Round(x, 1).ToString(ci);
        var doc = _doc;
        var sb = new StringBuilder("KONTROL|D21|Doseme kalinligi (kural tablosundan) [TASLAK]\n");
        int bul = 0;

        // Kiriş sınır kutuları: döşemeyle çakışan kirişler sayılır.
        var kirisBBb = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType().ToElements()
            .Select(x => x.get_BoundingBox(null)).Where(x => x != null).ToList();
        // Every Floor element is reported, whether or not it is structural.
        foreach (Floor fl in new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>())
        {
            var pm = fl.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            var id = $"{T(pm == null || string.IsNullOrEmpty(pm.AsString()) ? "Floors" : pm.AsString())}#{fl.Id.Value}";
            var pth = fl.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
            var bb = fl.get_BoundingBox(null);
            // Without the thickness parameter or a bounding box the floor cannot be measured, so
            // it gets a finding.
            if (pth == null || bb == null) { bul++; sb.Append($"BULGU|BILGI|{id}|kalinlik ya da sinir kutusu okunamadi\n"); continue; }
            // 50 mm is about 0.164 ft, the vertical tolerance used in the beam test below.
            int kirisN = 0; const double dolgu = 50 / MmFt; // 5 cm
            foreach (var kb in kirisBBb)
            {
                // Plan overlap of the two boxes; boxes that only touch at an edge still count as
                // overlapping.
                if (kb.Max.X < bb.Min.X || kb.Min.X > bb.Max.X || kb.Max.Y < bb.Min.Y || kb.Min.Y > bb.Max.Y) continue;
                // A beam counts only if its top lies within the floor box's height range, widened
                // by 5 cm. For a floor box spanning 9.5 to 10 ft, a beam top at 9.9 ft counts and
                // one at 10.3 ft does not.
                if (kb.Max.Z < bb.Min.Z - dolgu || kb.Max.Z > bb.Max.Z + dolgu) continue;
                kirisN++;
            }
            var pstr = fl.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
            // t is the floor type thickness in mm; str is the structural flag as an integer and is
            // left out when the parameter is missing.
            sb.Append($"OLCU|{id}|tip={T(fl.FloorType.Name)};t={F(pth.AsDouble() * MmFt)};kiris={kirisN}{(pstr == null ? "" : $";str={pstr.AsInteger()}")}\n");
        }
        return sb.Append($"SAYI|{bul}").ToString();
    }

    /// <summary>
    /// Reports each window's sill height and the tallest railing found near it.
    /// </summary>
    string D22_Pencere()
    {
        string F(double x) => Math.Round(x, 1).ToString(ci);
        var doc = _doc;
        var sb = new StringBuilder("KONTROL|D22|Pencere esik kotu ve korkuluk (kural tablosundan) [TASLAK]\n");
        int bul = 0;
        // Korkuluk sistemleri (RAILING — family değil) + korkuluk aile örnekleri: sınır kutusu listesi.
        var rGeos = new List<Element>(new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Architecture.Railing)).ToElements());
        rGeos.AddRange(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
            .Where(f => Icerir(f.Symbol.FamilyName, "Korkuluk")));
        const double payX = 600 / MmFt; // plan toleransı (60 cm)
        const double yukTol = 1500 / MmFt; // seviyeden 150 cm üst bant
        var rBB = rGeos.Select(x => x.get_BoundingBox(null)).Where(x => x != null).ToList();
        foreach (FamilyInstance pen in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Windows).WhereElementIsNotElementType().OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
        {
            var pm = pen.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            var id = $"{T(pm == null || string.IsNullOrEmpty(pm.AsString()) ? "Windows" : pm.AsString())}#{pen.Id.Value}";
            var pSill = pen.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
            var bb = pen.get_BoundingBox(null);
            var lvl = doc.GetElement(pen.LevelId) as Autodesk.Revit.DB.Level;
            // Sill height, bounding box and level are all needed; if any is missing the window
            // gets a finding.
            if (pSill == null || bb == null || lvl == null) { bul++; sb.Append($"BULGU|BILGI|{id}|esik kotu ya da seviye okunamadi\n"); continue; }
            // korkH stays -1 when no railing box is near, and the korkulukH key is then left out.
            double zp = lvl.Elevation; double korkH = -1;
            foreach (var rb in rBB)
            { if (rb.Max.X < bb.Min.X - payX || rb.Min.X > bb.Max.X + payX || rb.Max.Y < bb.Min.Y - payX || rb.Min.Y > bb.Max.Y + payX || rb.Min.Z > zp + yukTol) continue;
                korkH = Math.Max(korkH, (rb.Max.Z - zp) * MmFt); }
            // esik is the instance sill height parameter converted to mm.
            sb.Append($"OLCU|{id}|aile={T(pen.Symbol.FamilyName)};tip={T(pen.Symbol.Name)};esik={F(pSill.AsDouble() * MmFt)}{(korkH >= 0 ? $";korkulukH={F(korkH)}" : "")}\n");
        }
        return sb.Append($"SAYI|{bul}").ToString();
    }
    /// <summary>
    /// Reports room size from the boundary (area, narrow and long side) and clear height from the
    /// lowest ceiling or floor box above the room's point.
    /// </summary>
    string D23_Mahal()
    {
        // Three decimals here, because area and dimensions are reported more finely than in the
        // other checks.
        string F(double x) => Math.Round(x, 3).ToString(ci);
        var doc = _doc;
        var sb = new StringBuilder("KONTROL|D23|Mahal olculeri (kural tablosundan) [TASLAK]\n");
        int bul = 0;
        // Tavan ve döşemelerin sınır kutuları: oda yüksekliği için.
        var ilden = new FilteredElementCollector(doc)
            .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory> { BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Floors }))
            .WhereElementIsNotElementType().ToElements();
        // Only the boxes are kept; the height search tests them against the room's point.
        var bbListe = ilden
            .Select(x => x.get_BoundingBox(null)).Where(x => x != null).ToList();
        foreach (Room r in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>())
        {
            if (r.Area <= 0) continue; // yerleşmemiş oda
            // Name and number pass through Temizle, because together they form the target text
            // before the '#'.
            var ad = Temizle(r.get_Parameter(BuiltInParameter.ROOM_NAME).AsString());
            var no = Temizle(r.get_Parameter(BuiltInParameter.ROOM_NUMBER).AsString());
            // Trim removes the joining space when either the name or the number is empty.
            var id = $"{(ad + " " + no).Trim()}#{r.Id.Value}";
            var segs = r.GetBoundarySegments(new SpatialElementBoundaryOptions());
            // A placed room with no boundary loops gets a finding instead of measurements.
            if (segs == null || segs.Count == 0) { bul++; sb.Append($"BULGU|BILGI|{id}|sinir okunamadi\n"); continue; }
            // The loop with the greatest total length is taken as the outer contour; inner loops
            // such as column cut-outs are ignored.
            var dis = segs.OrderByDescending(l => l.Sum(g => g.GetCurve().Length)).First(); // en uzun = dış kontur
            // Ölçü ekseni: dış konturdaki en uzun doğru parçası.
            var baz = XYZ.BasisX; double bn = 0;
            // The longest straight segment sets the measuring axis; with no straight segment the
            // axis stays world X.
            foreach (var sg in dis) { var cc = sg.GetCurve(); if (cc is Line && cc.Length > bn) { bn = cc.Length; baz = (cc.GetEndPoint(1) - cc.GetEndPoint(0)).Normalize(); } }
            var dik = XYZ.BasisZ.CrossProduct(baz);
            double u0=1e9, u1=-1e9, v0=1e9, v1=-1e9;
            foreach (var sgz in dis) foreach (var pz in sgz.GetCurve().Tessellate())
            { var a = pz.DotProduct(baz); var bb2 = pz.DotProduct(dik);
              u0 = Math.Min(u0,a); u1 = Math.Max(u1,a); v0 = Math.Min(v0,bb2); v1 = Math.Max(v1,bb2); }
            // Extents are taken along the wall axis and across it, so a 4000 × 3000 mm room
            // rotated 30° still reports dar=3000 and uzun=4000.
            double netU = (u1-u0)*MmFt, netV = (v1-v0)*MmFt;
            var pz2 = r.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET);
            // The room's base is its level elevation plus the lower offset; a missing level counts
            // as elevation 0.
            double baseZ = (r.Level == null ? 0 : r.Level.Elevation) + (pz2 == null ? 0 : pz2.AsDouble());
            // ustZ stays at the sentinel when no box qualifies, and h is then left out.
            double ustZ = 1e9;
            // Oda noktasının üstünde, tabandan en az 1 m yukarıda başlayan en alçak tavan/döşeme.
            if (r.Location is LocationPoint lp)
                foreach (var bbz in bbListe)
                {
                    // The box must contain the room point in plan.
                    if (lp.Point.X < bbz.Min.X || lp.Point.X > bbz.Max.X || lp.Point.Y < bbz.Min.Y || lp.Point.Y > bbz.Max.Y) continue;
                    // Boxes starting less than 1 m above the base are skipped, so the room's own
                    // floor slab is never taken as its ceiling.
                    if (bbz.Min.Z <= baseZ + 1000 / MmFt) continue;
                    ustZ = Math.Min(ustZ, bbz.Min.Z);
                }
            // Area in square feet is multiplied by 0.3048² to give square metres.
            sb.Append($"OLCU|{id}|ad={ad};no={no};alan={F(r.Area*0.09290304)};dar={F(Math.Min(netU,netV))};uzun={F(Math.Max(netU,netV))}{(ustZ < 1e8 ? $";h={F((ustZ-baseZ)*MmFt)}" : "")}\n");
        }
        return sb.Append($"SAYI|{bul}").ToString();
    }
    /// <summary>
    /// Reports ramp slope from the largest sloped planar face of system ramps and of family
    /// instances whose family name contains the ramp word.
    /// </summary>
    string D24_Rampa()
    {
        // Two decimals, because the slope ratio needs finer resolution than the millimetre values.
        string F(double x) => Math.Round(x, 2).ToString(ci);
        string HedefAdi(Element v) { var pm = v.get_Parameter(BuiltInParameter.ALL_MODEL_MARK); var n = pm == null ? "" : pm.AsString(); return $"{T(string.IsNullOrEmpty(n) ? v.Category.Name : n)}#{v.Id.Value}"; }
        var doc = _doc;
        var sb = new StringBuilder("KONTROL|D24|Rampa egimi (kural tablosundan) [TASLAK]\n");
        int bul = 0;

        // A) Sistem rampaları + B) "...Rampa..." adlı aile örnekleri.
        var adaylar = new List<Element>(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Ramps).WhereElementIsNotElementType());
        adaylar.AddRange(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
            .Where(fi => fi.Category != null && fi.Category.Id.Value != (long)BuiltInCategory.OST_Ramps
                         && Icerir(fi.Symbol.FamilyName, "Rampa")));

        foreach (var e in adaylar)
        {
            // Yalnız eğik yüzler (0,05 < normal Z < 0,9999875); ölçü en büyük eğik yüzden.
            var duz = new List<PlanarFace>();
            EgikYuzler(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), duz);
            // An element with no sloped face gets a finding and is not measured.
            if (duz.Count == 0) { bul++; sb.Append($"BULGU|BILGI|{HedefAdi(e)}|egik yuz bulunamadi (rampa olculemedi)\n"); continue; }
            // The face with the largest area is taken to be the walking surface.
            var anaYuz = duz.OrderByDescending(q => q.Area).First();
            var nA = anaYuz.FaceNormal;
            // Normal Z divided by the horizontal part of the normal gives run per unit rise. A
            // surface rising 1 in 12 has a normal proportional to (-1/12, 0, 1), so egim1x=12,
            // meaning 1:12.
            double e1x = nA.Z / Math.Sqrt(nA.X * nA.X + nA.Y * nA.Y);
            double zLo = 1e9, zHi = -1e9;
            // h is the height difference between the highest and lowest tessellated points of that
            // face.
            foreach (EdgeArray kr in anaYuz.EdgeLoops) foreach (Edge ke in kr) foreach (var vp in ke.Tessellate()) { zLo = Math.Min(zLo, vp.Z); zHi = Math.Max(zHi, vp.Z); }
            var adi = e is FamilyInstance f ? f.Symbol.FamilyName : e.Name;
            // yuz is the number of sloped faces found, which shows whether the element had more
            // than one candidate surface.
            sb.Append($"OLCU|{HedefAdi(e)}|kaynak=geo;aile={T(adi)};egim1x={F(e1x)};h={F((zHi - zLo) * MmFt)};yuz={duz.Count}\n");
        }
        return sb.Append($"SAYI|{bul}").ToString();
    }

    /// <summary>
    /// Reports parking space size, trying named parameters first and then the bounding box of the
    /// symbol geometry.
    /// </summary>
    string D25_Otopark()
    {
        string F(double x) => Math.Round(x, 1).ToString(ci);
        // Unlike MmDeger, this also requires HasValue, so a parameter that exists but is empty
        // reads as NaN.
        double P(FamilyInstance r, string s) { var p = r.LookupParameter(s) ?? r.Symbol.LookupParameter(s); return p != null && p.HasValue && p.StorageType == StorageType.Double ? p.AsDouble() * MmFt : double.NaN; }
        var doc = _doc;
        var sb = new StringBuilder("KONTROL|D25|Park yeri olculeri (kural tablosundan) [TASLAK v2]\n");
        int bul = 0;
        foreach (FamilyInstance r in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Parking).WhereElementIsNotElementType().OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
        {
            var pm = r.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            var id = $"{T(pm == null || string.IsNullOrEmpty(pm.AsString()) ? "Parking" : pm.AsString())}#{r.Id.Value}";
            double gen = P(r, "Genislik"), der = P(r, "Uzunluk");
            string kaynak = "prm"; // önce Genislik/Uzunluk, sonra Width/Length parametreleri
            // The English pair is tried only when either Turkish parameter is missing, so width
            // and length always come from the same pair.
            if (double.IsNaN(gen) || double.IsNaN(der)) { gen = P(r, "Width"); der = P(r, "Length"); }
            if (double.IsNaN(gen) || double.IsNaN(der))
            {
                // The symbol geometry is in the family's own coordinates, so X and Y follow the
                // family axes rather than the instance rotation; the first GeometryInstance with a
                // box is used.
                kaynak = "geo"; gen = double.NaN; // sembol geometrisinin sınır kutusu
                foreach (GeometryObject g in r.get_Geometry(new Options()))
                    if (g is GeometryInstance gi) { var bb = gi.GetSymbolGeometry().GetBoundingBox(); if (bb != null) { gen = (bb.Max.X - bb.Min.X) * MmFt; der = (bb.Max.Y - bb.Min.Y) * MmFt; break; } }
            }
            if (double.IsNaN(gen) || double.IsNaN(der)) { bul++; sb.Append($"BULGU|BILGI|{id}|park yeri olcusu okunamadi\n"); continue; }
            // The space type comes from the Core classifier, given the family and type names
            // joined by a space.
            var tur = Core.Ruhsat.RuhsatOnKontrol.D25Tur(r.Symbol.FamilyName + " " + r.Symbol.Name);
            // kisa and uzun are taken as min and max, so it does not matter which parameter holds
            // which side.
            sb.Append($"OLCU|{id}|aile={T(r.Symbol.FamilyName)};tip={T(r.Symbol.Name)};tur={tur};kisa={F(Math.Min(gen, der))};uzun={F(Math.Max(gen, der))};kaynak={kaynak}\n");
        }
        return sb.Append($"SAYI|{bul}").ToString();
    }

    /// <summary>
    /// Reports elevator cabins. A Core classifier labels the top-level candidates, door families
    /// are counted and reported as findings, and cabins are measured from parameters or from the
    /// symbol box.
    /// </summary>
    string D26_Asansor()
    {
        string F(double x) => Math.Round(x, 1).ToString(ci);
        double P(FamilyInstance r, string a) { var p = r.LookupParameter(a) ?? r.Symbol.LookupParameter(a); return p != null && p.HasValue && p.StorageType == StorageType.Double ? p.AsDouble() * MmFt : double.NaN; }
        var doc = _doc;
        var sb = new StringBuilder("KONTROL|D26|Asansor kabini ve kapisi (kural tablosundan) [TASLAK v2]\n");
        int bul = 0;
        var cats = new ElementMulticategoryFilter(new List<BuiltInCategory> { BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_MechanicalEquipment });
        // Yalnız ana elemanlar (iç içe alt bileşenler değil).
        var adaylar = new FilteredElementCollector(doc).WherePasses(cats).WhereElementIsNotElementType()
            .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(f => f.SuperComponent == null).ToList();
        // Aday/kabin sınıflandırması saf fonksiyonda (Core/RuhsatOnKontrol):
        var aday = Core.Ruhsat.RuhsatOnKontrol.D26Aday(adaylar.Select(f => f.Symbol.FamilyName));
        var adaylarIsim = aday.Item1;
        bool kabinYok = aday.Item4;
        var kapiSay = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var kabinler = new List<FamilyInstance>();
        // DISI entries are dropped, KAPI entries are counted per family name, and every other
        // label is treated as a cabin.
        for (int i = 0; i < adaylar.Count; i++)
        {
            var f = adaylar[i];
            if (adaylarIsim[i] == "DISI") continue;
            if (adaylarIsim[i] == "KAPI") { var fa = T(f.Symbol.FamilyName); kapiSay[fa] = (kapiSay.TryGetValue(fa, out var kc) ? kc : 0) + 1; }
            else kabinler.Add(f);
        }
        var kabinVeri = new List<string>();
        foreach (var f in kabinler)
        {
            var pm = f.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            var id = $"{T(pm == null || string.IsNullOrEmpty(pm.AsString()) ? "Asansor" : pm.AsString())}#{f.Id.Value}";
            // Size lookup order: KabinGenislik/KabinDerinlik, then Width/Depth, then the symbol
            // geometry box.
            double gen = P(f, "KabinGenislik"), der = P(f, "KabinDerinlik"); string kaynak = "prm";
            if (double.IsNaN(gen) || double.IsNaN(der)) { gen = P(f, "Width"); der = P(f, "Depth"); }
            if (double.IsNaN(gen) || double.IsNaN(der))
            {
                kaynak = "geo"; gen = double.NaN;
                foreach (GeometryObject g in f.get_Geometry(new Options()))
                    if (g is GeometryInstance gi) { var bb = gi.GetSymbolGeometry().GetBoundingBox(); if (bb != null) { gen = (bb.Max.X - bb.Min.X) * MmFt; der = (bb.Max.Y - bb.Min.Y) * MmFt; break; } }
            }
            if (double.IsNaN(gen) || double.IsNaN(der)) { bul++; sb.Append($"BULGU|BILGI|{id}|kabin olcusu okunamadi\n"); continue; }
            // Kapı net genişliği: KapiNet, yoksa "Kapi Net Genisligi" parametresi.
            var kapiNet = P(f, "KapiNet"); if (double.IsNaN(kapiNet)) kapiNet = P(f, "Kapi Net Genisligi");
            // Area in m²: 1100 × 1400 mm / 1e6 gives alan=1.54.
            kabinVeri.Add($"OLCU|{id}|aile={T(f.Symbol.FamilyName)};tip={T(f.Symbol.Name)};dar={F(Math.Min(gen, der))};genis={F(Math.Max(gen, der))};alan={Math.Round(gen * der / 1e6, 3).ToString(ci)}{(double.IsNaN(kapiNet) ? "" : $";kapiNet={F(kapiNet)}")};kaynak={kaynak}");
        }
        // The lines are held back until all cabins are measured, so every line can carry adet, the
        // number of cabins measured.
        foreach (var kv in kabinVeri) sb.Append(kv + $";adet={kabinVeri.Count}\n");
        // One finding per door family, in ordinal order of family name because the counts are kept
        // in a SortedDictionary.
        foreach (var kv in kapiSay) { bul++; sb.Append($"BULGU|BILGI|asansorler|asansor kapisi ailesi kabin sayilmadi: aile={kv.Key}; {kv.Value} eleman [D26 aday suzgeci]\n"); }
        // Shown when the classifier found no cabin family, to mark that the cabin-size rules were
        // not checked.
        if (kabinYok) { bul++; sb.Append("BULGU|BILGI|asansorler|kabin ailesi bulunamadi; asansor kabini olculmedi (IMAR-34-02-01, IMAR-34-02-02, IMAR-34-02-03 denetlenmedi)\n"); }
        return sb.Append($"SAYI|{bul}").ToString();
    }

    /// <summary>
    /// Reports lifting platforms, found by "platform" in the family name, with their size and the
    /// model's ramp count.
    /// </summary>
    string D27_EngelliPlatform()
    {
        string F(double x) => Math.Round(x, 1).ToString(ci);
        double P(FamilyInstance t, string u) { var p = t.LookupParameter(u) ?? t.Symbol.LookupParameter(u); return p != null && p.HasValue && p.StorageType == StorageType.Double ? p.AsDouble() * MmFt : double.NaN; }
        var doc = _doc;
        var sb = new StringBuilder("KONTROL|D27|Engelli kaldirma platformu yeri (kural tablosundan) [TASLAK]\n");
        int bul = 0;
        // Modeldeki rampa sayısı (platform satırına eklenir).
        int rampaSay = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Ramps).WhereElementIsNotElementType().GetElementCount();
        var cats = new ElementMulticategoryFilter(new List<BuiltInCategory> { BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_MechanicalEquipment });
        var adaylar = new FilteredElementCollector(doc).WherePasses(cats).WhereElementIsNotElementType().OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(f => f.SuperComponent == null);
        foreach (FamilyInstance f in adaylar) // aile adında "platform" geçenler
        {
            // The name test lowercases with invariant rules and looks for "platform" anywhere in
            // the family name.
            if (f.SuperComponent != null || f.Symbol.FamilyName.ToLowerInvariant().IndexOf("platform") < 0) continue;
            var pm = f.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            var id = $"{T(pm == null || string.IsNullOrEmpty(pm.AsString()) ? "Platform" : pm.AsString())}#{f.Id.Value}";
            // Size lookup order: PlatformGenislik/PlatformDerinlik, then Width/Depth, then the
            // symbol geometry box.
            double gen = P(f, "PlatformGenislik"), der = P(f, "PlatformDerinlik"); var kaynak = "prm";
            if (double.IsNaN(gen) || double.IsNaN(der)) { gen = P(f, "Width"); der = P(f, "Depth"); }
            if (double.IsNaN(gen) || double.IsNaN(der))
            {
                kaynak = "geo"; gen = double.NaN;
                foreach (GeometryObject g in f.get_Geometry(new Options()))
                    if (g is GeometryInstance gi) { var bb = gi.GetSymbolGeometry().GetBoundingBox(); if (bb != null) { gen = (bb.Max.X - bb.Min.X) * MmFt; der = (bb.Max.Y - bb.Min.Y) * MmFt; break; } }
            }
            if (double.IsNaN(gen) || double.IsNaN(der)) { bul++; sb.Append($"BULGU|BILGI|{id}|platform olcusu okunamadi\n"); continue; }
            // dar is the shorter side; rampa repeats the same model-wide ramp count on every
            // platform line.
            sb.Append($"OLCU|{id}|aile={T(f.Symbol.FamilyName)};tip={T(f.Symbol.Name)};dar={F(Math.Min(gen, der))};alan={Math.Round(gen * der / 1e6, 3).ToString(ci)};rampa={rampaSay};kaynak={kaynak}\n");
        }
        return sb.Append($"SAYI|{bul}").ToString();
    }

    /// <summary>
    /// Measures the landing in front of each elevator cabin by stepping outward from both faces of
    /// its bounding box until the point leaves the first room or 6 m is covered.
    /// </summary>
    string D28_AsansorSahanlik()
    {
        string F(double fi) => Math.Round(fi, 1).ToString(ci);
        var doc = _doc;
        var sb = new StringBuilder("KONTROL|D28|Asansor kapisi onu sahanlik genisligi (kural tablosundan) [TASLAK]\n");
        int bul = 0;
        var cats = new ElementMulticategoryFilter(new List<BuiltInCategory> { BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_MechanicalEquipment });
        // Only top-level instances whose family name contains one of the three elevator words are
        // measured.
        var adaylar = new FilteredElementCollector(doc).WherePasses(cats).WhereElementIsNotElementType().OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
            .Where(f => { var l = f.Symbol.FamilyName.ToLowerInvariant(); return f.SuperComponent == null && (l.Contains("asansor") || l.Contains("elevator") || l.Contains("lift")); })
            .ToList();
        // Kabin önünden küçük adımlarla ilerleyip aynı odada kalınan mesafe ölçülür.
        const double atla = 50 / MmFt, topl = 6000 / MmFt; // adım 5 cm; en çok 6 m
        foreach (FamilyInstance f in adaylar)
        {
            var pm = f.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            var id = $"{T(pm == null || string.IsNullOrEmpty(pm.AsString()) ? "Asansor" : pm.AsString())}#{f.Id.Value}";
            var pKapi = f.LookupParameter("Kapi Tipi") ?? f.Symbol.LookupParameter("Kapi Tipi");
            // A missing or empty door type parameter becomes an empty string, which classifies as
            // bilinmiyor.
            var kkl = pKapi != null && pKapi.HasValue ? (pKapi.AsString() ?? "").ToLowerInvariant() : "";
            // Sliding words are tested first, so a value that contains both a sliding word and a
            // hinged word is reported as surgulu.
            string kapiTip = kkl.Contains("teleskop") || kkl.Contains("merkezi") || kkl.Contains("surgu") || kkl.Contains("sliding") ? "surgulu"
                           : kkl.Contains("mentese") || kkl.Contains("disa") || kkl.Contains("swing") || kkl.Contains("hinged") ? "disa" : "bilinmiyor";
            var bb = f.get_BoundingBox(null);
            // Without a bounding box there is no centre or depth to step from.
            if (bb == null) { bul++; sb.Append($"BULGU|BILGI|{id}|kabin sinir kutusu yok - sahanlik olculemedi\n"); continue; }
            var merk = (bb.Min + bb.Max) / 2;
            // Facing is flattened to the horizontal, so the probes stay at one height.
            var nrm = f.FacingOrientation; nrm = new XYZ(nrm.X, nrm.Y, 0).Normalize();
            // Half-depth of the box along the facing direction: |halfX·nx| + |halfY·ny|. For
            // facing (0,1) it is half the box's Y size.
            double yar = Math.Abs((bb.Max.X - bb.Min.X) / 2 * nrm.X) + Math.Abs((bb.Max.Y - bb.Min.Y) / 2 * nrm.Y);
            // Probes are taken 1 m (1000/304.8 ft) above the bottom of the box, so they fall
            // inside the room volume rather than at floor level.
            double zp = bb.Min.Z + 3.2808398950131235;
            var sahanliklar = new List<double>();
            string odaAdi = "";
            // Both the front and the back are probed, because the facing direction does not show
            // which side the door is on.
            foreach (var d in new[] { nrm, -nrm })
            {
                // The first probe sits one 5 cm step beyond the box face; if no room is there,
                // this direction is skipped.
                var devam = new XYZ(merk.X, merk.Y, zp) + d * (yar + atla);
                var r0 = doc.GetRoomAtPoint(devam);
                if (r0 == null) continue;
                double boy = 0;
                // Each 5 cm step stays in the loop only while the next probe is still in the same
                // room, so the depth grows in 50 mm increments up to the 6 m limit.
                while (boy < topl)
                {
                    var ri = doc.GetRoomAtPoint(devam + d * (boy + atla));
                    if (ri == null || ri.Id != r0.Id) break;
                    boy += atla;
                }
                // The initial 5 cm band is added back, so the smallest reported landing is 50 mm.
                sahanliklar.Add((boy + atla) * MmFt); // atlanan bant + geçilen bölge
                // The room name comes from the first direction that found a room.
                if (odaAdi == "") odaAdi = T(r0.Name);
            }
            if (sahanliklar.Count == 0) { bul++; sb.Append($"BULGU|BILGI|{id}|kabin onunde mahal (Room) yok - sahanlik olculemedi\n"); continue; }
            // sah is the first direction that found a room (the front if it has one), sah2 the
            // other; yon is iki only when both sides have a room.
            sb.Append($"OLCU|{id}|aile={T(f.Symbol.FamilyName)};tip={T(f.Symbol.Name)};kapi={kapiTip};sah={F(sahanliklar[0])}{(sahanliklar.Count > 1 ? $";sah2={F(sahanliklar[1])}" : "")};yon={(sahanliklar.Count > 1 ? "iki" : "tek")};oda={odaAdi}\n");
        }
        return sb.Append($"SAYI|{bul}").ToString();
    }

    /// <summary>
    /// For electrical fixtures and lighting devices in rooms named like bathrooms, reports mounting
    /// height and plan distance to the nearest tub or shower box in the same room.
    /// </summary>
    string D29_BanyoPriz()
    {
        string F(double x) => Math.Round(x, 1).ToString(ci);
        var doc = _doc;
        var sb = new StringBuilder("KONTROL|D29|Banyo/dusta priz ve anahtar mesafesi (kural tablosundan) [TASLAK]\n");
        int bul = 0;
        // Matches both Turkish spellings and English words after invariant lowercasing; null
        // counts as a non-bathroom name.
        bool Banyo(string s) { s = (s ?? "").ToLowerInvariant(); return s.Contains("banyo") || s.Contains("duş") || s.Contains("dus") || s.Contains("bathroom") || s.Contains("shower"); }
        // Örneğin odası yoksa yüz yönünde 10 cm önündeki ya da arkasındaki oda alınır.
        Room HostOda(FamilyInstance fi) { if (fi.Room != null) return fi.Room; if (!(fi.Location is LocationPoint lp)) return null; var d = fi.FacingOrientation; return doc.GetRoomAtPoint(lp.Point + d * (1.0 / 3.048)) ?? doc.GetRoomAtPoint(lp.Point - d * (1.0 / 3.048)); }
        // Tubs and showers are kept only when they have a room and a solid box, since both are
        // needed for the distance test.
        var kuvetler = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PlumbingFixtures).WhereElementIsNotElementType().OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
            .Where(f => { var l = f.Symbol.FamilyName.ToLowerInvariant(); return l.Contains("kuvet") || l.Contains("küvet") || l.Contains("dus") || l.Contains("duş") || l.Contains("bathtub") || l.Contains("tub") || l.Contains("shower"); })
            .Select(f => new { r = HostOda(f), b = KatiKutu(f) }).Where(x => x.r != null && x.b != null).ToList();
        var cats = new ElementMulticategoryFilter(new List<BuiltInCategory> { BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_LightingDevices });
        // Only devices whose host room name passes Banyo are measured; all others are dropped
        // before the loop.
        var adaylar = new FilteredElementCollector(doc).WherePasses(cats).WhereElementIsNotElementType().OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
            .Select(f => new { f, r = HostOda(f) }).Where(x => x.r != null && Banyo(x.r.Name)).ToList();
        foreach (var a in adaylar)
        {
            var f = a.f; var r = a.r;
            var lpH = f.Location as LocationPoint;
            // Devices not placed by a point are skipped without a finding.
            if (lpH == null) continue;
            var idp = f.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            var id = $"{T(idp == null || string.IsNullOrEmpty(idp.AsString()) ? f.Category.Name : idp.AsString())}#{f.Id.Value}";
            var lvlD = doc.GetElement(f.LevelId) as Autodesk.Revit.DB.Level;
            // If LevelId does not resolve to a level, the family's level parameter is tried before
            // giving up.
            if (lvlD == null) { var pLvl = f.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM); if (pLvl != null) lvlD = doc.GetElement(pLvl.AsElementId()) as Autodesk.Revit.DB.Level; }
            if (lvlD == null) { bul++; sb.Append($"BULGU|BILGI|{id}|seviye okunamadi - yukseklik olculemedi\n"); continue; }
            // Yükseklik: katı geometri kutusunun orta kotu, yoksa yerleşim noktası.
            var kutu = KatiKutu(f);
            // The centre of the solid box's height range is used, so a device whose origin sits at
            // its base still reports its middle.
            double z = kutu == null ? lpH.Point.Z : (kutu[2] + kutu[5]) / 2;
            // Height is measured from the level's ProjectElevation.
            double H = (z - lvlD.ProjectElevation) * MmFt;
            var pt = lpH.Point;
            double mesafe = double.NaN; int nKuvet = 0;
            foreach (var k in kuvetler)
            {
                // Only tubs in the same room take part; nKuvet counts them even when the distance
                // stays unmeasured.
                if (k.r.Id != r.Id) continue; nKuvet++;
                // Plan distance from the point to the tub box is zero inside the box. For a box
                // with X from 10 to 15 ft, pt.X 8 gives dx 2 and pt.X 12 gives dx 0.
                double dx = Math.Max(Math.Max(k.b[0] - pt.X, 0.0), pt.X - k.b[3]);
                double dy = Math.Max(Math.Max(k.b[1] - pt.Y, 0.0), pt.Y - k.b[4]);
                double d = Math.Sqrt(dx * dx + dy * dy) * MmFt;
                if (double.IsNaN(mesafe) || d < mesafe) mesafe = d;
            }
            // Lighting devices are reported as switches, and electrical fixtures as sockets.
            var tur = f.Category.Id.Value == (long)BuiltInCategory.OST_LightingDevices ? "anahtar" : "priz";
            sb.Append($"OLCU|{id}|tur={tur};h={F(H)}{(double.IsNaN(mesafe) ? "" : $";yatay={F(mesafe)}")};kuvet={nKuvet};oda={T(r.Name)};kaynak={(kutu == null ? "nokta" : "kati")}\n");
        }
        return sb.Append($"SAYI|{bul}").ToString();
    }

    /// <summary>
    /// Reports mounting heights for thermostats and data outlets, using the middle of the solid box
    /// or, when there is no solid, the placement point.
    /// </summary>
    string D30_MontajKotu()
    {
        string F(double x) => Math.Round(x, 1).ToString(ci);
        // Katı geometri kutusunun orta kotu (geometri yoksa NaN).
        double Z(Element u) { double zmin = double.NaN, zmax2 = double.NaN;
            // Only solids inside the instance geometry are used; their box corners are moved into
            // model space before the Z range is taken.
            foreach (GeometryObject g in u.get_Geometry(new Options()))
                if (g is GeometryInstance gi) { foreach (GeometryObject go in gi.GetInstanceGeometry()) if (go is Solid s && s != null && s.Volume > 0) { var bb2 = s.GetBoundingBox(); foreach (var c in new[] { bb2.Transform.OfPoint(bb2.Min), bb2.Transform.OfPoint(bb2.Max) })
                    { zmin = double.IsNaN(zmin) ? c.Z : Math.Min(zmin, c.Z); zmax2 = double.IsNaN(zmax2) ? c.Z : Math.Max(zmax2, c.Z); } } }
            // The midpoint of the Z range; NaN tells the caller to fall back to the placement
            // point.
            return double.IsNaN(zmin) ? double.NaN : (zmin + zmax2) / 2; }
        var doc = _doc;
        var sb = new StringBuilder("KONTROL|D30|Cihaz montaj kotu: termostat ve data prizi (kural tablosundan) [TASLAK]\n");
        int bul = 0;
        var cats = new ElementMulticategoryFilter(new List<BuiltInCategory> { BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_DataDevices,
            BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_LightingDevices });
        foreach (FamilyInstance f in new FilteredElementCollector(doc).WherePasses(cats).WhereElementIsNotElementType().OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
        {
            if (f.SuperComponent != null) continue; // iç içe alt bileşenler atlanır
            // The family name is lowercased with invariant rules before the keyword tests.
            var ad = f.Symbol.FamilyName.ToLowerInvariant();
            // Thermostat is detected by name in any category. Because && binds tighter than ||,
            // data means a data device, or an electrical fixture whose name contains data, rj45 or
            // ups; every other instance yields null and is skipped.
            string tur = ad.Contains("termostat") || ad.Contains("thermostat") ? "termostat"
                       : f.Category.Id.Value == (long)BuiltInCategory.OST_DataDevices
                         || f.Category.Id.Value == (long)BuiltInCategory.OST_ElectricalFixtures && (ad.Contains("data") || ad.Contains("rj45") || ad.Contains("ups")) ? "data" : null;
            if (tur == null || !(f.Location is LocationPoint lp)) continue;
            var pm = f.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            var id = $"{T(pm == null || string.IsNullOrEmpty(pm.AsString()) ? f.Category.Name : pm.AsString())}#{f.Id.Value}";
            var lvl = doc.GetElement(f.LevelId) as Autodesk.Revit.DB.Level;
            // If LevelId does not resolve to a level, the family's level parameter is tried before
            // a finding is written.
            if (lvl == null) { var pLvl = f.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM); if (pLvl != null) lvl = doc.GetElement(pLvl.AsElementId()) as Autodesk.Revit.DB.Level; }
            if (lvl == null) { bul++; sb.Append($"BULGU|BILGI|{id}|seviye okunamadi - montaj kotu olculemedi\n"); continue; }

            var zk = Z(f);
            double hKot = double.IsNaN(zk) ? lp.Point.Z : zk; // katı geometri merkezi önce; nokta yedek
            // H is the height above the level's ProjectElevation, in mm.
            double H = (hKot - lvl.ProjectElevation) * MmFt;
            {
                sb.Append($"OLCU|{id}|tur={tur};aile={T(f.Symbol.FamilyName)};tip={T(f.Symbol.Name)};h={F(H)};kaynak={(double.IsNaN(zk) ? "nokta" : "kati")}\n");
            }
        }
        return sb.Append($"SAYI|{bul}").ToString();
    }

    // Yukarı bakan düz yüzleri (normal Z > 0,99) toplar; aile örneklerinin geometrisine iner.
    static void YukariBakanYuzler(GeometryElement ge, List<PlanarFace> l)
    {
        // Null geometry simply adds nothing, so callers get an empty list and report it as
        // unmeasured.
        if (ge == null) return;
        // Solids with volume give their upward faces; a GeometryInstance is entered recursively,
        // so faces of nested families are included.
        foreach (GeometryObject go in ge)
            if (go is Solid s && s != null && s.Volume > 1e-9)
            { foreach (Face f in s.Faces) if (f is PlanarFace p && p.FaceNormal.Z > 0.99) l.Add(p); }
            else if (go is GeometryInstance gi) YukariBakanYuzler(gi.GetInstanceGeometry(), l);
    }

    // Eğik düz yüzleri (0,05 < normal Z < 0,9999875) toplar; aile örneklerinin geometrisine iner.
    static void EgikYuzler(GeometryElement ge, List<PlanarFace> l)
    {
        // Near-flat faces (normal Z of 0.9999875 or more) and walls or downward faces (normal Z of
        // 0.05 or less) are left out, leaving only the sloped faces.
        if (ge == null) return;
        foreach (GeometryObject go in ge)
            if (go is Solid s && s != null && s.Volume > 1e-9)
            { foreach (Face f in s.Faces) if (f is PlanarFace p && p.FaceNormal.Z > 0.05 && p.FaceNormal.Z < 0.9999875) l.Add(p); }
            else if (go is GeometryInstance gi) EgikYuzler(gi.GetInstanceGeometry(), l);
    }

    // Katı geometrinin sınır kutusu: {minX, minY, minZ, maxX, maxY, maxZ}; katı yoksa null.
    static double[] KatiKutu(Element e)
    {
        // Stays null until the first solid with volume is seen; null tells the caller there is no
        // solid box.
        double[] k = null;
        // Only solids inside a GeometryInstance are read; solids placed directly at the top level
        // of the geometry are not included.
        foreach (GeometryObject g in e.get_Geometry(new Options()))
            if (g is GeometryInstance gi)
                foreach (GeometryObject go in gi.GetInstanceGeometry())
                    if (go is Solid s && s != null && s.Volume > 0)
                    {
                        var bb = s.GetBoundingBox();
                        foreach (var c in new[] { bb.Transform.OfPoint(bb.Min), bb.Transform.OfPoint(bb.Max) })
                        {
                            // The array is seeded from the first transformed corner, so the min
                            // and max below start from a real point rather than a sentinel.
                            k ??= new[] { c.X, c.Y, c.Z, c.X, c.Y, c.Z };
                            k[0] = Math.Min(k[0], c.X); k[1] = Math.Min(k[1], c.Y); k[2] = Math.Min(k[2], c.Z);
                            k[3] = Math.Max(k[3], c.X); k[4] = Math.Max(k[4], c.Y); k[5] = Math.Max(k[5], c.Z);
                        }
                    }
        // Returns {minX, minY, minZ, maxX, maxY, maxZ} in feet, in model coordinates.
        return k;
    }
}
