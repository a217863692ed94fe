namespace TalnoTia.CoreHMI.Logging;

/// <summary>One POST of panel diagnostics; Entries may be missing.</summary>
public sealed record PanelLogBatch(IReadOnlyList<PanelLogEntry>? Entries);
