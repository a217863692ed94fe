namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// Configuration for a protected record store. One class serves both the audit log and the alarm
/// history, bound from distinct sections.
/// </summary>
public sealed class ProtectedStoreOptions
{
    /// <summary>The section the audit log binds from.</summary>
    public const string AuditSectionName = "CoreHmi:Audit";

    /// <summary>The section the alarm history binds from.</summary>
    public const string AlarmSectionName = "CoreHmi:AlarmHistory";

    /// <summary>Directory the record files are written under.</summary>
    public string Directory { get; set; } = "logs";

    /// <summary>Base name of the live file; left blank, each store takes its own default name.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>Entry count after which an extraction pass becomes due. Default 10,000 entries.</summary>
    public int ExtractionDueAtEntries { get; set; } = 10_000;

    /// <summary>Retention period in days.</summary>
    public int RetentionDays { get; set; } = 3650;
}
