/*
 * A licence source reports its current LisansSonucu, refreshes when needed, activates with a key,
 * and exposes the last refresh time, an optional KayitSayfasi and a machine summary. ISaat
 * supplies the current UTC time and IMakineKimligi a raw machine identity.
 */
namespace Renretec.Core.Lisans;

public interface ILisansKaynagi
{
    string Kaynak { get; }
    LisansSonucu Durum();
    Task YenileGerekirseAsync(CancellationToken iptal);
    Task<EtkinlestirmeSonucu> EtkinlestirAsync(string anahtar, CancellationToken iptal);
    DateTimeOffset? SonYenileme { get; }
    string? KayitSayfasi { get; }
    string MakineOzeti { get; }
}

public interface ISaat { DateTimeOffset SimdiUtc(); }

public interface IMakineKimligi { string HamKimlik(); }
