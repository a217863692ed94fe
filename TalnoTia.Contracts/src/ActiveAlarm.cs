namespace TalnoTia.Contracts;

/// <summary>
/// An alarm standing now; Cabinet is null for an alarm of the whole machine.
/// </summary>
public sealed record ActiveAlarm(
    string Code,
    AlarmTier Tier,
    string? Cabinet = null);
