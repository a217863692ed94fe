/*
 * Sealed records with value equality that carry electrical readings, cycle step progress, a
 * request for stream records older than a cutoff, and state snapshots of kW targets and fan
 * groups.
 */
namespace TalnoTia.Contracts;

public sealed record ElectricalMeasurements(
    double OperatingVoltage,
    double MeasuredVoltage,
    double CurrentAmps,
    double RealPowerKw,
    double ReactivePowerKvar,
    double ApparentPowerKva,
    double PowerFactor,
    double FrequencyHz);

/// <summary>
/// CycleName, StageKw and StageKvar may be omitted, in which case they default to null and zero.
/// </summary>
public sealed record CycleState(
    bool Running,
    bool Paused,
    int StepIndex,
    int StepCount,
    double StepElapsedSeconds,
    double StepDurationSeconds,
    string? CycleName = null,
    int StageKw = 0,
    int StageKvar = 0);

public sealed record ExtractRecordsRequest(
    string Stream,
    DateTimeOffset OlderThanUtc);

public sealed record GlsState(
    int TargetKw,
    int MeasuredKw,
    int DeviationKw,
    int DeadbandKw,
    int AddCount,
    int DropCount,
    bool Paused);

/// <summary>
/// RunOnSeconds is nullable, so a missing value stays distinct from zero.
/// </summary>
public sealed record FanState(
    int GroupsRunning,
    int GroupsTotal,
    double? RunOnSeconds);
