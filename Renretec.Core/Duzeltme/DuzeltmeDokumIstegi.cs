namespace Renretec.Core.Duzeltme;

/// <summary>Döküm isteği: istenen öğelerin Uid'leri ve kimlikleri.</summary>
public sealed record DuzeltmeDokumIstegi(IReadOnlyList<string> Uidler, IReadOnlyList<long> Kimlikler);
