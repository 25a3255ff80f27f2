/*
 * Four side-effect kinds, Yok through Kod. Other code sees the lowercase string values, such as
 * ayar-dosyasi.
 */
namespace Renretec.Core.Sunucu;

public static class YanEtki
{
    public const string Yok = "yok";

    public const string AyarDosyasi = "ayar-dosyasi";

    public const string ModelYazar = "model-yazar";

    public const string Kod = "kod";
}
