namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// Test double: a clock that never reports itself good. Lets a test exercise the
/// untrustedClock path of every record type.
/// </summary>
public sealed class UntrustedClock : IClockTrust
{
    /// <inheritdoc />
    public bool IsTrusted => false;
}
