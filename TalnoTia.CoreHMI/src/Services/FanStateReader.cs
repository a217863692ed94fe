using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// The fan figures of the snapshot: groups running out of all cabinets, and the run-on left, null
/// when none is.
/// </summary>
public static class FanStateReader
{
    public static FanState Read(IReadOnlyList<StepState> steps, double runOnSeconds) =>
        new(
            FanRunOn.RunningGroups(steps),
            steps.Select(static s => s.Cabinet).Distinct(StringComparer.Ordinal).Count(),
            runOnSeconds > 0 ? runOnSeconds : null);
}
