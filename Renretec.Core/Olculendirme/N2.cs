/*
 * Immutable value pair of doubles, readable by name or index.
 */
namespace Renretec.Core.Olculendirme;

public readonly record struct N2(double X, double Y)
{
    /// <summary>
    /// Index 0 yields X; any other index, even negative, yields Y.
    /// </summary>
    public double this[int i] => i == 0 ? X : Y;
}
