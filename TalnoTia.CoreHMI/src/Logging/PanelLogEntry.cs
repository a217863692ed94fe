namespace TalnoTia.CoreHMI.Logging;

/// <summary>One diagnostic from the panel; every string is optional and clamped on the way in.</summary>
public sealed record PanelLogEntry(
    string? Category,
    DiagnosticLevel Level,
    string? EventCode,
    string? Message,
    DateTimeOffset? ClientTimestampUtc,
    IReadOnlyDictionary<string, string?>? Fields);
