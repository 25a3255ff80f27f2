/*
 * Pairs a sheet source and a Paylasimli flag with KapidanGecir, which runs a named
 * IPaftaDegistirici body with a preview flag.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Pafta;

public interface IPaftaYazici
{
    IPaftaKaynagi Kaynak();
    bool Paylasimli { get; }
    JsonObject KapidanGecir(string islemAdi, Action<IPaftaDegistirici> govde, bool onizle);
}
