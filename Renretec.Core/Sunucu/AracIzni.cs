/*
 * Five string constants for tool permissions. Anything that stores or compares these sees the
 * lowercase values, such as kod-okuma, not the C# names.
 */
namespace Renretec.Core.Sunucu;

public static class AracIzni
{
    public const string Okuma = "okuma";
    public const string Yazma = "yazma";
    public const string KodOkuma = "kod-okuma";
    public const string KodYazma = "kod-yazma";
    public const string Ayar = "ayar";
}
