/*
 * Carries one timestamped, schema-versioned picture of machine state, from mode and control
 * through load, steps, cycle and alarms.
 */
namespace TalnoTia.Contracts;

/// <summary>
/// Fan and SetLoadReadySeconds may be omitted and then default to null.
/// </summary>
public sealed record MachineSnapshot(
    string SchemaVersion,
    DateTimeOffset TimestampUtc,
    OperatingMode Mode,
    bool Master,
    bool Recording,
    double? LoadOnSeconds,
    ControlState Control,
    ElectricalMeasurements Electrical,
    LoadFigures Load,
    IReadOnlyList<StepState> Steps,
    GlsState Gls,
    CycleState Cycle,
    IReadOnlyList<ActiveAlarm> Alarms,
    FanState? Fan = null,
    double? SetLoadReadySeconds = null);
