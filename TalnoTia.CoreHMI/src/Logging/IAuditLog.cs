namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// Where operator actions are recorded.
/// </summary>
/// <remarks>
/// Entries only ever leave through <see cref="Extract"/>; there is no way to
/// edit or drop one individually.
/// </remarks>
public interface IAuditLog
{
    /// <summary>
    /// Reported by the records status endpoint; there is no read-all here, so nothing exposes audit
    /// entries except by extraction.
    /// </summary>
    bool ExtractionDue { get; }
    void Record(AuditEntry entry);

    /// <summary>
    /// Moves older entries to their own file and removes them here.
    /// </summary>
    ExtractionResult Extract(DateTimeOffset olderThanUtc, string destination, string actor);
}
