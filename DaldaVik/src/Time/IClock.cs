namespace DaldaVik.Time;

/// <summary>Injectable clock. All licensing/trial logic reads time through this so it's testable.</summary>
public interface IClock
{
    /// <summary>
    /// Always UTC, so comparisons don't depend on the local zone.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}
