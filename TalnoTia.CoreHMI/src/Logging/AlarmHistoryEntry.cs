using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Logging;

/// <summary>One alarm transition record.</summary>
public sealed record AlarmHistoryEntry(
    DateTimeOffset TimestampUtc,
    LogStream Stream,
    string Code,
    AlarmTier Tier,
    AlarmTransition Transition,
    string? Cabinet = null,
    string? Actor = null);
