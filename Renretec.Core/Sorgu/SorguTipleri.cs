/*
 * Immutable records with value equality that carry query results: element bounds as two Nokta
 * points, id triples, and stair and column data whose measurements are nullable.
 */
using Renretec.Core.Kapi;

namespace Renretec.Core.Sorgu;

public sealed record KutuElemani(
    long Id,
    string Kategori,
    string Aile,
    string Mark,
    Nokta Min,
    Nokta Max,
    bool AileOrnegi,
    bool IcIce);

public sealed record DosemeKesisimi(long ArmaturId, long ParcaId, long DosemeId);

/// <summary>
/// KolGenislikMm is optional and defaults to null when a caller omits it.
/// </summary>
public sealed record MerdivenBilgisi(
    long Id,
    string Mark,
    long? KatId,
    double? RihtMm,
    double? BasisMm,
    int? RihtSayisi,
    double? KolGenislikMm = null);

public sealed record KolonBilgisi(
    long Id,
    string Mark,
    long? KatId,
    string? Tip,
    string? Malzeme,
    double? CapMm,
    double? BMm,
    double? HMm,
    string? OlcuKaynagi);
