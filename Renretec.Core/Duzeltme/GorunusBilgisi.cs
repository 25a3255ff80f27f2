/*
 * Immutable record of an Id, Ad, Tur and Sablon, with Kilitli3B and Perspektif defaulting to
 * false.
 */
namespace Renretec.Core.Duzeltme;

public sealed record GorunusBilgisi(
    long Id,
    string Ad,
    string Tur,
    bool Sablon,
    bool Kilitli3B = false,
    bool Perspektif = false);
