namespace TalnoTia.CoreHMI.Logging;

/// <summary>One operator or system action, with the value it changed from and to.</summary>
public sealed record AuditEntry(
    DateTimeOffset TimestampUtc,
    LogStream Stream,
    string Actor,
    string Action,
    string? Target,
    string? OldValue,
    string? NewValue,
    string? Outcome,
    string? Detail);
