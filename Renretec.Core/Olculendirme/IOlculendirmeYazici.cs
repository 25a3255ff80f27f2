/*
 * Extends the dimensioning source with KapidanGecir, which runs a named body against an
 * IOlculendirmeDegistirici with a preview flag and returns a JsonObject.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Olculendirme;

public interface IOlculendirmeYazici : IOlculendirmeKaynagi
{
    JsonObject KapidanGecir(string islemAdi, Action<IOlculendirmeDegistirici> govde, bool onizle);
}
