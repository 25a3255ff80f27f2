namespace Renretec.Core.Lisans;

/// <summary>
/// Lisans etkinlestirme isleminin sonucu.
/// </summary>
public sealed record EtkinlestirmeSonucu(
    bool Basarili, string Kod, string Aciklama, DateTimeOffset? GecerlilikSonu);
