/*
 * Defines edits keyed by numeric element ids: write and read marks, add a tag to a target in a
 * view, refresh, and test whether a tag belongs to a target.
 */
namespace Renretec.Core.Duzeltme;

public interface IModelDegistirici
{
    void MarkYaz(long id, string mark);
    string MarkOku(long id);
    long EtiketEkle(long hedefId, long gorunusId, bool lider);
    void Yenile();
    bool EtiketliyorMu(long etiketId, long hedefId);
}
