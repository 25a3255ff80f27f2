/*
 * A single product-name constant. Because it is const, its value is copied into every assembly
 * compiled against it.
 */
namespace Renretec.Core;

/// <summary>Ürün adı.</summary>
public static class Urun
{
    public const string Ad = "Renretec";
}
