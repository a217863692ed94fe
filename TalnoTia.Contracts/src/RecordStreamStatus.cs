/*
 * Status of one record stream; EntryCount may be absent.
 */
namespace TalnoTia.Contracts;

public sealed record RecordStreamStatus(
    string Stream,
    bool ExtractionDue,
    int? EntryCount = null);
