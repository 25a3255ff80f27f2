/*
 * A log sink that takes a free-form level string and a message. No level values are fixed here.
 */
namespace Renretec.Core.Sunucu;

public interface IGunluk
{
    void Yaz(string seviye, string mesaj);
}
