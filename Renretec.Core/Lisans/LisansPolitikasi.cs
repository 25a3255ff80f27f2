namespace Renretec.Core.Lisans;

/// <summary>
/// Lisans süreleri tek yerden: denetim sıklığı, çevrimdışı süre, yenileme ve uyarı.
/// </summary>
public static class LisansPolitikasi
{
    /// <summary>Arka plan denetiminin aralığı.</summary>
    public static readonly TimeSpan DenetimAraligi = TimeSpan.FromHours(1);
    /// <summary>Sunucuya ulaşmadan çalışılabilecek süre (en az 1 saat).</summary>
    public static readonly TimeSpan CevrimdisiSure = TimeSpan.FromDays(7);
    /// <summary>Son yenilemeden bu kadar sonra yeniden yenilenir.</summary>
    public static readonly TimeSpan YenilemeAraligi = TimeSpan.FromHours(24);
    /// <summary>Bitişe bu kadar kala yenileme istenir.</summary>
    public static readonly TimeSpan YenilemePenceresi = TimeSpan.FromDays(2);
    /// <summary>Bitişe bu kadar kala kullanıcı uyarılır.</summary>
    public static readonly TimeSpan UyariSuresi = TimeSpan.FromDays(3);

    public static string DenemeBittiMetni(DateTimeOffset bitis) =>
        $"Deneme suresi {bitis:u} tarihinde bitti; devam etmek icin lisans etkinlestirin.";

    public static string DurumKaydiMetni(bool eksik) => eksik
        ? "Lisans durum kaydi (keygen_durum.json) eksik; lisansi yeniden etkinlestirin."
        : "Lisans durum kaydi (keygen_durum.json) bozuk; lisansi yeniden etkinlestirin.";
}
