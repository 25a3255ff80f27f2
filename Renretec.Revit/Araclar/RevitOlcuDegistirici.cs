/*
 * Turns a plan-based dimension request into a Revit Dimension in a view. OlcuEkle maps plan
 * millimetre coordinates into model feet through the view's right, up and view directions. It
 * resolves each requested reference through Cozumle, which hands wall faces to DuvarYuzu and
 * family instances to AileRef, then creates the dimension. Each resolved reference must match the
 * plan coordinate along the chain direction within EslemeTol, so one mismatch aborts the whole
 * dimension. After creation the document is regenerated and the segment lengths are read back in
 * millimetres.
 */
using Autodesk.Revit.DB;
using Renretec.Core.Olculendirme;

namespace Renretec.Revit.Araclar;

/// <summary>
/// Revit MODEL modu. Planın koordinatları görünüşe geri dönüştürülür: dünya noktası
/// P = sağ·(u₁/304.8) + yukarı·(u₂/304.8) + vDir·(GenLevel yüksekliği); yönler aynı sağ/yukarı
/// birim vektörlerinden. Ölçü çizgisi eklendikten sonra segment değerleri için model yeniden üretilir.
/// </summary>
internal sealed class RevitOlcuDegistirici(Document d, CancellationToken iptal) : IOlculendirmeDegistirici
{
    /// <summary>
    /// Divides plan millimetres into Revit internal feet, e.g. 609.6 mm becomes 2 ft.
    /// </summary>
    const double Mm = 304.8;                // feet → mm
    /// <summary>
    /// Largest allowed gap, in millimetres, between a reference's projected position and the plan
    /// coordinate Koord.
    /// </summary>
    const double EslemeTol = 1.0;           // mm (koordinatla doğrulama)

    public OlcuEkleSonucu OlcuEkle(long gorunusId, OlcuCagrisi c)
    {
        iptal.ThrowIfCancellationRequested();
        if (d.GetElement(new ElementId(gorunusId)) is not View v)
            return OlcuEkleSonucu.Olmadi("görünüş bulunamadı");
        XYZ R = v.RightDirection.Normalize(), U = v.UpDirection.Normalize(), Nv = v.ViewDirection.Normalize();
        double w = v.GenLevel?.Elevation ?? 0;                       // üretim geometrisi = GenLevel.Elevation
        // A plan point (u1, u2) in mm becomes a model point in feet; the view-direction term
        // places it at the GenLevel elevation, which is 0 when the view has no GenLevel.
        XYZ Nokta(double[] uv) => R * (uv[0] / Mm) + U * (uv[1] / Mm) + Nv * w;
        // Directions need no unit conversion because the result is normalized anyway.
        XYZ Yon(double[] uv) => (R * uv[0] + U * uv[1]).Normalize();
        XYZ A = Yon(c.Yon), NHat = Yon(c.Normal);

        var refs = new ReferenceArray();
        foreach (OlcuRef r in c.Refs)
        {
            Reference? rf = Cozumle(r, A, out string neden);
            // The first unresolved reference ends the call, and references already appended are
            // discarded.
            if (rf is null) return OlcuEkleSonucu.RefYok($"{r.Eleman}:{r.Tur}: {neden}");
            refs.Append(rf);
        }

        Dimension dim;
        try
        {
            var cizgi = Line.CreateBound(Nokta(c.P0), Nokta(c.P1));
            dim = d.Create.NewDimension(v, cizgi, refs);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException e)
        { return OlcuEkleSonucu.Olmadi(e.Message); }
        catch (ArgumentException e)                                 // geçersiz referans/çizgi
        { return OlcuEkleSonucu.Olmadi(e.Message); }
        if (dim is null) return OlcuEkleSonucu.Olmadi("NewDimension null döndü");
        d.Regenerate();                                              // segment/değer için gerekli

        var boylar = new List<double>();
        // A dimension without segments holds its length in Value; a missing value becomes NaN so
        // every length still gets a slot.
        if (dim.NumberOfSegments == 0)
            boylar.Add(dim.Value is { } dv ? dv * Mm : double.NaN);
        else foreach (DimensionSegment s in dim.Segments)
            boylar.Add(s.Value is { } sv ? sv * Mm : double.NaN);
        // Projects the dimension line's origin onto the plan normal to give the line's offset in
        // mm; the offset is null if the curve is not a Line.
        double? uzaklik = dim.Curve is Line l ? l.Origin.DotProduct(NHat) * Mm : null;   // mm (planın normal eksenine dış izdüşüm)
        return OlcuEkleSonucu.Eklendi(dim.Id.Value, boylar, uzaklik);
    }

    /// <summary>
    /// Ölçü referansını Reference'a çözer: duvar yüzü, doğrusal aks ya da aile örneği referansı.
    /// Konum planın koordinatıyla tutmazsa null döner ve nedeni bildirir.
    /// </summary>
    Reference? Cozumle(OlcuRef r, XYZ A, out string neden)
    {
        neden = null!;
        var e = d.GetElement(new ElementId(r.Eleman));
        if (e is null) { neden = "eleman modelde yok"; return null; }
        switch (r.Tur)
        {
            case "dis": case "ic": case "uc":
                if (e is not Wall w) { neden = "duvar değil"; return null; }
                return DuvarYuzu(w, r, A, out neden);
            case "aks":
                if (e is not Grid g || g.Curve is not Line gl) { neden = "doğrusal aks değil"; return null; }
                // The grid position is its start point projected on the chain direction, converted
                // to mm and compared with Koord.
                if (Math.Abs(gl.GetEndPoint(0).DotProduct(A) * Mm - r.Koord) > EslemeTol)
                { neden = "aks konumu planla tutmuyor"; return null; }
                return new Reference(g);
            case "kenar-": case "kenar+": case "merkez": case "yuz-": case "yuz+":
                // pencere/kapı: ailenin Left/CenterLeftRight/Right/Front/Back referansı
                if (e is not FamilyInstance fi) { neden = "aile örneği değil"; return null; }
                return AileRef(fi, r.Tur, A, out neden);
            default:
                neden = "desteklenmeyen referans türü"; return null;
        }
    }

    Reference? DuvarYuzu(Wall w, OlcuRef r, XYZ A, out string neden)
    {
        neden = null!;
        var adaylar = new List<Reference>();
        bool disMi = r.Tur == "dis", ucMu = r.Tur == "uc";
        if (!ucMu)
            try { adaylar.AddRange(HostObjectUtils.GetSideFaces(w, disMi ? ShellLayerType.Exterior : ShellLayerType.Interior)); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }

        Reference? en = null; double enFark = double.MaxValue;
        void Dene(Reference rf, PlanarFace pf)
        {
            // Keeps only faces whose normal is parallel or antiparallel to the chain direction,
            // within about 2.6 degrees.
            if (Math.Abs(pf.FaceNormal.DotProduct(A)) < 0.999) return;
            double uz = Math.Abs(pf.Origin.DotProduct(A) * Mm - r.Koord);
            // Among faces within tolerance the closest one wins; on a tie the earlier face is
            // kept.
            if (uz > EslemeTol || uz >= enFark) return;
            en = rf; enFark = uz;
        }
        foreach (Reference rf in adaylar)
            if (w.GetGeometryObjectFromReference(rf) is PlanarFace pf) Dene(rf, pf);
        // Only "uc" falls back to scanning the wall's solid faces, since the side-face query is
        // skipped for it.
        if (en is null && ucMu)                                     // uç için geometri taraması
        {
            var opt = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false };
            foreach (GeometryObject go in w.get_Geometry(opt) ?? Enumerable.Empty<GeometryObject>())
                if (go is Solid so)
                    foreach (var f in so.Faces)
                        if (f is PlanarFace pf && pf.Reference is not null) Dene(pf.Reference, pf);
        }
        if (en is null) neden = "planın koordinatına düşen düzlemsel yüz bulunamadı";
        return en;
    }

    static Reference? AileRef(FamilyInstance fi, string tur, XYZ A, out string neden)
    {
        neden = null!;
        double dHand = fi.HandOrientation.DotProduct(A), dFac = fi.FacingOrientation.DotProduct(A);
        FamilyInstanceReferenceType rt;
        if (tur == "merkez")
        {
            // The centre reference needs the opening's hand axis along the chain; facing is not
            // considered here.
            if (Math.Abs(dHand) < 0.999) { neden = "açıklık yönü zincire paralel değil"; return null; }
            rt = FamilyInstanceReferenceType.CenterLeftRight;
        }
        else
        {
            bool son = tur.EndsWith('-');
            if (Math.Abs(dHand) >= 0.999)                           // açıklık ekseninde: kenar'lar
                rt = son == dHand > 0 ? FamilyInstanceReferenceType.Left : FamilyInstanceReferenceType.Right;
            else if (tur.StartsWith("yuz", StringComparison.Ordinal) && Math.Abs(dFac) >= 0.999)   // ayak/baş: yüzler
                rt = son == dFac > 0 ? FamilyInstanceReferenceType.Front : FamilyInstanceReferenceType.Back;
            else { neden = "eleman zincire göre döndürülmüş"; return null; }
        }
        // When the family has several references of this type, only the first is used.
        Reference? rf = fi.GetReferences(rt).FirstOrDefault();
        if (rf is null) neden = $"ailede {rt} referansı yok (Not a Reference olabilir)";
        return rf;
    }
}
