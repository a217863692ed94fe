namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// Whether this machine's clock is trusted, and therefore whether the timestamps
/// it writes into protected records can be relied on.
/// </summary>
public interface IClockTrust
{
    /// <summary>
    /// True when the clock is trusted.
    /// </summary>
    bool IsTrusted { get; }
}
