namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// UI-side mirror of Core's load clamping. Core owns the safety decision; the HMI applies the
/// identical rule to the numbers it sends so it can tell the operator—up front—that a typed value
/// was limited. Keeping the rule in one place here means the entry strip and the screen clamping
/// can't drift apart.
/// </summary>
public static class LoadClamp
{
    /// <summary>
    /// Clamps a requested kW/kVAR pair to the supplied limits. Negative or NaN requests are
    /// treated as 0; limits below zero are treated as 0 (nothing to draw against).
    /// </summary>
    public static Result Apply(double requestedKw, double requestedKvar, double availableKw, double availableKvar)
    {
        var kw = Clamp(requestedKw, availableKw);
        var kvar = Clamp(requestedKvar, availableKvar);
        // A tolerance of 0.0005 means a request changed by less than half a thousandth is not
        // reported as clamped.
        var wasClamped = !AreEqual(kw, requestedKw) || !AreEqual(kvar, requestedKvar);
        return new Result(kw, kvar, wasClamped);
    }

    private static double Clamp(double requested, double limit)
    {
        // NaN is handled first because Math.Clamp would return NaN unchanged.
        if (double.IsNaN(requested))
        {
            return 0d;
        }

        // A negative limit becomes 0, so any request against it clamps to 0; 150 against a limit
        // of 120 gives 120.
        var ceiling = Math.Max(0d, limit);
        return Math.Clamp(requested, 0d, ceiling);
    }

    private static bool AreEqual(double a, double b) => Math.Abs(a - b) < 0.0005;

    public readonly record struct Result(double Kw, double Kvar, bool WasClamped);
}
