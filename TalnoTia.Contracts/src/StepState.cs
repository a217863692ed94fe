namespace TalnoTia.Contracts;

public sealed record StepState(
    string Tag,
    string Cabinet,
    int RatingKw,
    int RatingKvar,
    StepCondition Condition = StepCondition.Off);

/// <summary>
/// Callers may omit EntryCount; it then stays null.
/// </summary>
public sealed record RecordStreamStatus(
    string Stream,
    bool ExtractionDue,
    int? EntryCount = null);
