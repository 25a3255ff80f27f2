/*
 * Sheet edits: create a sheet from a title-block type id, a number and a name; place a view at
 * cxMm, cyMm millimetres; and read back a sheet's number, name and view ids.
 */
namespace Renretec.Core.Pafta;

public interface IPaftaDegistirici
{
    long PaftaOlustur(long antetTipId, string no, string ad);
    long GorunusYerlestir(long paftaId, long gorunusId, double cxMm, double cyMm);
    (string No, string Ad, IReadOnlyList<long> Gorunusler) PaftaOku(long paftaId);
}
