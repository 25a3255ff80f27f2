/*
 * A dimensioning body can make one edit here: add a dimension to a view from an OlcuCagrisi,
 * getting back an OlcuEkleSonucu.
 */
namespace Renretec.Core.Olculendirme;

public interface IOlculendirmeDegistirici
{
    OlcuEkleSonucu OlcuEkle(long gorunusId, OlcuCagrisi cagri);
}
