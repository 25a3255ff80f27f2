/*
 * Read side for dimensioning: a dump for an optional view id, a view's geometry, its existing
 * dimensions as a JsonArray, an Anlik string and a Paylasimli flag.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Olculendirme;

public interface IOlculendirmeKaynagi
{
    OlcuDokumu Dok(long? gorunusId);
    OlcuGorunusu Gorunus(long gorunusId);
    JsonArray MevcutOlculer(long gorunusId);
    string Anlik();
    bool Paylasimli { get; }
}
