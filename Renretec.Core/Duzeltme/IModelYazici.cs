/*
 * Gives access to an IModelOkuyucu, a Paylasimli flag, view lookups, visibility checks for a set
 * of ids and ownership states. Model edits go through KapidanGecir, which hands an
 * IModelDegistirici to a named body along with a preview flag and the numeric ids passed as
 * markKonusu.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sorgu;

namespace Renretec.Core.Duzeltme;

public interface IModelYazici
{
    IModelOkuyucu Okuyucu();
    bool Paylasimli { get; }
    GorunusBilgisi Gorunus(long id);
    IReadOnlySet<long> GorunusteGorunenler(long gorunusId, IReadOnlyCollection<long> kimlikler);
    JsonObject KapidanGecir(string islemAdi, Action<IModelDegistirici> govde, bool onizle,
        IReadOnlyCollection<long> markKonusu);
    IReadOnlyList<SahiplikDurumu> SahiplikDurumlari(IReadOnlyCollection<long> kimlikler);
}
