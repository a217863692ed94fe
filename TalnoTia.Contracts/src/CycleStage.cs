namespace TalnoTia.Contracts;

/// <summary>
/// One stage of a cycle: the load held, in whole kW and kvar, for DurationSeconds.
/// </summary>
public sealed record CycleStage(
    int Kw,
    int Kvar,
    double DurationSeconds);
