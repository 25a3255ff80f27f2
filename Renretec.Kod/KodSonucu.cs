namespace Renretec.Kod;

/// <summary>Derleme sonucu: başarı durumu, üretilen dll ve hata satırları.</summary>
public sealed record KodSonucu(bool Basarili, byte[]? Dll, List<string> Hatalar);
