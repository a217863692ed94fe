/*
 * Lists a status for each record stream alongside the ClockTrusted flag.
 */
namespace TalnoTia.Contracts;

public sealed record RecordsStatus(
    IReadOnlyList<RecordStreamStatus> Streams,
    bool ClockTrusted);
