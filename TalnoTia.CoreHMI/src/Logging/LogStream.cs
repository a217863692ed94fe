namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// The streams an entry can be written to.
/// </summary>
public enum LogStream
{
    /// <summary>What the software did, for whoever is diagnosing it.</summary>
    Diagnostic,

    /// <summary>What an operator did, for whoever is accounting for it.</summary>
    Audit,

    /// <summary>Raised, cleared and acknowledged alarms.</summary>
    AlarmHistory,
}
