using System.Text.Json.Nodes;

namespace Renretec.Core.Yonetmelik;

/// <summary>Etkin yönetmelik seçimi: küme, profil, bina bilgisi, seçim zamanı ve varsayılan olup olmadığı.</summary>
public sealed record EtkinSecim(string Kume, string? Profil, JsonObject Bina, string? Zaman, bool Varsayilan, string? OkumaHatasi);
