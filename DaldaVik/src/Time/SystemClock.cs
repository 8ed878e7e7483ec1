/*
 * Supplies IClock with the real current UTC time.
 */
namespace DaldaVik.Time;

/// <summary>Production clock.</summary>
public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
