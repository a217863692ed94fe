namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// Where alarm transitions are recorded.
/// </summary>
public interface IAlarmHistory
{
    /// <summary>
    /// Reported as is by the records status endpoint, together with whether the clock is trusted.
    /// </summary>
    bool ExtractionDue { get; }

    void Record(AlarmHistoryEntry entry);
    /// <summary>
    /// Returns every retained entry; the status endpoint uses only its count.
    /// </summary>
    IReadOnlyList<AlarmHistoryEntry> ReadAll();

    /// <summary>
    /// Moves older entries to their own file and removes them here.
    /// </summary>
    ExtractionResult Extract(DateTimeOffset olderThanUtc, string destination, string actor);
}
