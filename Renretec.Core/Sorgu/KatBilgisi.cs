namespace Renretec.Core.Sorgu;

/// <summary>
/// Model katları için paylaşılan kayıt.
/// </summary>
/// <param name="Id">Kat elementinin kimliği.</param>
/// <param name="Ad">Kat adı.</param>
/// <param name="KotMm">Kat kotu (mm).</param>
public sealed record KatBilgisi(long Id, string Ad, double KotMm);
