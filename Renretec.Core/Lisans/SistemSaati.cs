/*
 * Implements ISaat by returning the system clock's current time in UTC.
 */
namespace Renretec.Core.Lisans;

/// <summary>Sistem saati (UTC).</summary>
public sealed class SistemSaati : ISaat
{
    public DateTimeOffset SimdiUtc() => DateTimeOffset.UtcNow;
}
