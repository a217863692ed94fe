using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// The baked-in cycle library, served until the first edit and whenever the stored file cannot be
/// used. Stage loads are fractions of the machine's own ratings.
/// </summary>
public static class CycleSeed
{
    public static IReadOnlyList<CycleDefinition> Default(IMachineDefinition definition)
    {
        CycleStage At(double fraction, double seconds) =>
            new((int)(definition.RatedKw * fraction), (int)(definition.RatedKvar * fraction), seconds);

        return
        [
            new("step-test", "Step test 25-50-75-100 %", [At(0.25, 300), At(0.5, 300), At(0.75, 300), At(1.0, 300)]),
            new("heat-run", "Heat run at 100 %", [At(1.0, 3600)]),
            new("no-load-check", "No-load check", [At(0, 60)]),
        ];
    }
}
