namespace TalnoTia.Contracts;

/// <summary>
/// A named load profile: its stages run in order, each for its own duration.
/// </summary>
public sealed record CycleDefinition(
    string Id,
    string Name,
    IReadOnlyList<CycleStage> Stages);
