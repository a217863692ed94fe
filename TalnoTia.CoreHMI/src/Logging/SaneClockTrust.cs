namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// Production trust predicate: the sane-epoch floor. Deliberately coarse; it detects the clock
/// known to start near 2000-01-01, not arbitrary drift.
/// </summary>
public sealed class SaneClockTrust : IClockTrust
{
    /// <summary>1 January 2026, UTC. The known bad clock starts near 2000-01-01.</summary>
    public static readonly DateTimeOffset Floor = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Read on every IsTrusted call, so the answer follows clock corrections without a restart.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    /// <summary>Binds to the host <see cref="TimeProvider"/> so a test may substitute its own clock.</summary>
    public SaneClockTrust(TimeProvider timeProvider)
    {
        // Failing at construction keeps IsTrusted from throwing later on a null provider.
        ArgumentNullException.ThrowIfNull(timeProvider);
        _timeProvider = timeProvider;
    }

    /// <inheritdoc />
    public bool IsTrusted => _timeProvider.GetUtcNow() >= Floor;
}
