using System.Globalization;

namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// Audit trail backed by the append-only <see cref="AppendOnlyStore{AuditEntry}"/>.
/// Old entries are only removed through the extraction below, and the deletion of
/// that range is itself recorded.
/// </summary>
public sealed class AuditLog : IAuditLog
{
    /// <summary>Action code recorded when a range of audit entries is extracted and deleted.</summary>
    public const string TrimAction = "TRIM_AUDIT_LOG";

    private readonly AppendOnlyStore<AuditEntry> _store;

    public AuditLog(AppendOnlyStore<AuditEntry> store)
    {
        _store = store;
    }

    /// <inheritdoc />
    public bool ExtractionDue => _store.ExtractionDue;

    /// <inheritdoc />
    public void Record(AuditEntry entry)
    {
        _store.Append(entry);
    }

    /// <inheritdoc />
    public ExtractionResult Extract(DateTimeOffset olderThanUtc, string destination, string actor)
    {
        // Only a range that was actually deleted gets a trim entry; a non-deleting result leaves
        // the trail untouched.
        ExtractionResult result = _store.Extract(olderThanUtc, destination);
        if (result.Deleted)
        {
            // The deletion of the range is itself an audited action.
            _store.Append(new AuditEntry(
                DateTimeOffset.UtcNow,
                LogStream.Audit,
                actor,
                TrimAction,
                $"<= {olderThanUtc:O}",
                result.EntryCount.ToString(CultureInfo.InvariantCulture),
                "0",
                "DELETED",
                result.Destination));
        }

        // The trim entry is appended after the extraction, so it is never itself part of the range
        // it reports.
        return result;
    }
}
