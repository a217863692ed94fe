namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// What an extraction moved out: Deleted is true only when the entries left the store; Reason
/// says why not.
/// </summary>
public sealed record ExtractionResult(
    int EntryCount,
    string Destination,
    bool Deleted,
    string? Reason);
