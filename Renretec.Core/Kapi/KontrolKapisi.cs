/*
 * Immutable records with value equality: KapiGirdisi bundles element lists, id pairs with
 * measurements and optional lookups into one input, and KapiIhlali carries a rule name, text and
 * affected element ids.
 */
using Renretec.Core.Sorgu;

namespace Renretec.Core.Kapi;

/// <summary>
/// All four flags default to false, so a pair built from two ids alone has none set.
/// </summary>
public sealed record KesisimCifti(long A, long B, bool Host = false, bool Bagli = false, bool Birlesik = false, bool Joined = false);
public sealed record ParalelBoruCifti(long A, long B, double AralikMm, double YariAMm, double YariBMm);

public sealed record KisaParcaOlcusu(long Id, double UzunlukMm, double CapMm, bool Pvc);

/// <summary>
/// The last four members default to null, so callers may omit them.
/// </summary>
public sealed record KapiGirdisi(
    IReadOnlyList<ElemanBilgisi> Degisen,
    IReadOnlyList<ElemanBilgisi> Tum,
    IReadOnlyList<KesisimCifti> Kesisimler,
    IReadOnlyList<ParalelBoruCifti> ParalelBorular,
    IReadOnlyDictionary<long, string>? KategoriOf = null,
    IReadOnlySet<long>? Yeni = null,
    IReadOnlyList<KisaParcaOlcusu>? KisaParcalar = null,
    IReadOnlyList<ElemanBilgisi>? EkMarkKonusu = null);
public sealed record KapiIhlali(string Kural, string Aciklama, IReadOnlyList<long> Elemanlar);
