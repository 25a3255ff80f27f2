/*
 * The read side returns a model JsonObject for a dump request and exposes a BelgeKimligi. The
 * writer adds KapidanGecir, which runs a named body against an IDuzeltmeDegistirici with a preview
 * flag and a uid collection passed as markKonusu.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Duzeltme;

public interface IDuzeltmeKaynagi
{
    JsonObject Model(DuzeltmeDokumIstegi istek);
    BelgeKimligi Kimlik { get; }
}

public interface IDuzeltmeYazici : IDuzeltmeKaynagi
{
    JsonObject KapidanGecir(string islemAdi, Action<IDuzeltmeDegistirici> govde, bool onizle,
        IReadOnlyCollection<string> markKonusu);
}
