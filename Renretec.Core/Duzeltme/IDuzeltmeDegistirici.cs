/*
 * Defines the edits a fix body can make to elements addressed by string uid: set and read
 * parameters, move by a millimetre vector, change type, assign a level with an optional offset,
 * add or delete tags, and refresh.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Duzeltme;

public interface IDuzeltmeDegistirici
{
    void ParamAta(string uid, string param, JsonNode deger);
    JsonNode ParamOku(string uid, string param);
    void Tasi(string uid, double[] vektorMm);
    void TipDegistir(string uid, long tipId);
    void SeviyeAta(string uid, string seviyeUid, double? ofsetMm);
    string EtiketEkle(string hedefUid, string gorunusUid, long? etiketTipiId, double[] noktaMm, bool lider);
    void EtiketSil(string etiketUid);
    void Yenile();
}
