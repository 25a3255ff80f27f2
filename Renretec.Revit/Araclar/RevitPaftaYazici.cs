/*
 * Applies sheet edits to a Revit document. RevitPaftaYazici passes the caller's body to the
 * IslemKapisi together with the operation name and preview flag. It wraps the gate's document in a
 * RevitPaftaDegistirici, which creates sheets, places views and reads sheets back, taking
 * millimetre input and element ids as longs. Kaynak returns a reader over the same document and
 * cancellation token.
 */
using System.Text.Json.Nodes;
using System.Threading;
using Autodesk.Revit.DB;
using Renretec.Core.Pafta;
using Renretec.Core.Sunucu;

namespace Renretec.Revit.Araclar;

/// <summary>
/// Pafta yazıcısının Revit yüzü — değişiklikler işlem kapısından geçirilerek uygulanır.
/// </summary>
public sealed class RevitPaftaYazici : IPaftaYazici
{
    private readonly Document _b;
    private readonly IslemKapisi _kapi;
    private readonly CancellationToken _iptal;

    public RevitPaftaYazici(Document belge, IslemKapisi kapi, CancellationToken iptal)
    {
        _b = belge;
        _kapi = kapi;
        _iptal = iptal;
    }

    public IPaftaKaynagi Kaynak() => new RevitPaftaKaynagi(_b, _iptal);

    public bool Paylasimli => _b.IsWorkshared;

    /// <summary>
    /// The body only sees IPaftaDegistirici, so no Revit type reaches it; the two trailing gate
    /// arguments are passed as null.
    /// </summary>
    public JsonObject KapidanGecir(string islemAdi, Action<IPaftaDegistirici> govde, bool onizle) =>
        _kapi.Calistir(_b, islemAdi, d => govde(new RevitPaftaDegistirici(d)), onizle, null, null);
}

/// <summary>Pafta değiştiricinin Revit yüzü — Revit tipleri bir üst kata yol bulmaz.</summary>
internal sealed class RevitPaftaDegistirici : IPaftaDegistirici
{
    private const double Mm = 304.8;
    private readonly Document _d;

    public RevitPaftaDegistirici(Document d) => _d = d;

    public long PaftaOlustur(long antetTipId, string no, string ad)
    {
        var s = ViewSheet.Create(_d, new ElementId(antetTipId));
        s.SheetNumber = no;
        s.Name = ad;
        return s.Id.Value;
    }

    public long GorunusYerlestir(long paftaId, long gorunusId, double cxMm, double cyMm)
    {
        var paftaEid = new ElementId(paftaId);
        var gorunusEid = new ElementId(gorunusId);
        // Checked before creation, so a view that cannot go on the sheet fails with tool error
        // -32004 naming both ids.
        if (!Viewport.CanAddViewToSheet(_d, paftaEid, gorunusEid))
            throw new AracHatasi(-32004, $"Gorunus {gorunusId} pafta {paftaId}'e konamaz (Viewport.CanAddViewToSheet false).");
        // The centre given in mm becomes feet on the sheet, so (152.4, 304.8) mm gives (0.5, 1,
        // 0).
        var vp = Viewport.Create(_d, paftaEid, gorunusEid, new XYZ(cxMm / Mm, cyMm / Mm, 0));
        return vp.Id.Value;
    }

    public (string No, string Ad, IReadOnlyList<long> Gorunusler) PaftaOku(long paftaId)
    {
        // A missing element, or one that is not a sheet, fails with -32004.
        var s = _d.GetElement(new ElementId(paftaId)) as ViewSheet
                ?? throw new AracHatasi(-32004, $"Pafta bulunamadi: {paftaId}");
        // Returns the ids of the placed views, not the viewport ids, skipping any id that is not a
        // viewport.
        var gorunusler = s.GetAllViewports().Select(id => _d.GetElement(id)).OfType<Viewport>()
            .Select(v => v.ViewId.Value).ToList();
        return (s.SheetNumber, s.Name, gorunusler);
    }
}
