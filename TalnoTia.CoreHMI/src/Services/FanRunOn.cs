using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// The cooling fans: one group a cabinet, running while any of its steps is engaged, and the
/// run-on that keeps them going after the load drops to zero.
/// </summary>
public static class FanRunOn
{
    /// <summary>The number of cabinets with at least one engaged step.</summary>
    public static int RunningGroups(IReadOnlyList<StepState> steps) =>
        steps.Where(static s => s.Condition == StepCondition.Engaged)
            .Select(static s => s.Cabinet)
            .Distinct(StringComparer.Ordinal)
            .Count();

    /// <summary>The run-on seconds left after <paramref name="elapsed"/>, never below zero.</summary>
    public static double Remaining(double seconds, TimeSpan elapsed) =>
        Math.Max(0, seconds - elapsed.TotalSeconds);
}
