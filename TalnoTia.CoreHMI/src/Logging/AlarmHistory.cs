/*
 * Wraps an append-only store of alarm entries: recording and reading pass straight through to the
 * store, while extraction is delegated to it and writes an audit entry with the cutoff, the
 * removed count, the actor and the destination only when the store reports deletion.
 */
using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Logging;

/// <summary>Append-only alarm record (FR-4.4.5), whose own trim is audited (FR-9.4.6).</summary>
public sealed class AlarmHistory : IAlarmHistory
{
    public const string TrimAction = "TRIM_ALARM_HISTORY";

    private readonly AppendOnlyStore<AlarmHistoryEntry> _store;
    private readonly IAuditLog _audit;

    public AlarmHistory(AppendOnlyStore<AlarmHistoryEntry> store, IAuditLog audit)
    {
        _store = store;
        _audit = audit;
    }

    public bool ExtractionDue => _store.ExtractionDue;

    public void Record(AlarmHistoryEntry entry) => _store.Append(entry);

    public IReadOnlyList<AlarmHistoryEntry> ReadAll() => _store.ReadAll();

    public ExtractionResult Extract(DateTimeOffset olderThanUtc, string destination, string actor)
    {
        var result = _store.Extract(olderThanUtc, destination);

        // A refused or failed extraction leaves the store unchanged, so nothing is audited then.
        if (result.Deleted)
        {
            _audit.Record(new AuditEntry(
                DateTimeOffset.UtcNow, LogStream.Audit, actor,
                TrimAction, $"<= {olderThanUtc:O}",
                result.EntryCount.ToString(System.Globalization.CultureInfo.InvariantCulture), "0",
                "DELETED", result.Destination));
        }

        return result;
    }
}
