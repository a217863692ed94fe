namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// The frequency/voltage excursion a large switching operation produces (FR-6.2.5) and
/// its subsidence over the recovery window (FR-6.5.5, FR-7.1.1). A snapshot is 250 ms,
/// so the 2-second and 4-second windows span 8 and 16 snapshots (FR-6.2.5, FR-6.5.5).
/// </summary>
public static class TransientResponse
{
    /// <summary>Point-in-time magnitude ceilings at the largest step (CR-009.1).</summary>
    public const double MaxVolts = 12;
    public const double MaxHertz = 0.7;

    /// <summary>A step at or above this is a "large switching operation" and opens a
    /// capture transaction (FR-6.2.5.1). Centralized here (BP-017) rather than
    /// repeated in each capture site.</summary>
    public const double CaptureThresholdKw = 300;

    /// <summary>Volts per unit of full-scale excursion (the change as a fraction of the
    /// rated kW).</summary>
    private const double VoltsPerRatedFraction = 14;
    private const double HertzPerRatedFraction = 0.8;

    // 0.82 per 250 ms snapshot from the peak.
    private const double DecayPerQuarterSecond = 0.82;

    /// <summary>
    /// The excursion, always opposing the change: a loss-of-load step pushes voltage and
    /// frequency up, a gain pushes them down (FR-2.3.8, FR-3.5.3).
    /// </summary>
    public static (double Volts, double Hertz) Excursion(double deltaKw, double ratedKw)
    {
        // Changes under 1 kW produce no excursion. A non-positive rating also gives none, which
        // avoids a division by zero.
        if (Math.Abs(deltaKw) < 1 || ratedKw <= 0) return (0, 0);

        var fraction = Math.Abs(deltaKw) / ratedKw;
        var sign = Math.Sign(deltaKw);

        // The magnitude is capped before the sign is applied. A 1000 kW gain on 5215 kW rated is a
        // 0.192 fraction, giving about 2.7 V and 0.15 Hz downward.
        var volts = Math.Min(MaxVolts, fraction * VoltsPerRatedFraction) * sign;
        var hertz = Math.Min(MaxHertz, fraction * HertzPerRatedFraction) * sign;

        // The result is negated so that it opposes the change in load.
        return (-volts, -hertz);
    }

    /// <summary>Decays the excursion by the elapsed time, using <see cref="DecayPerQuarterSecond"/>.</summary>
    public static double Decay(double excursion, TimeSpan elapsed)
    {
        if (elapsed <= TimeSpan.Zero) return excursion;

        // Fractional quarter-seconds are allowed. After 2 s (8 steps) about 20% of the peak
        // remains, and after 4 s about 4%.
        var quarterSeconds = elapsed.TotalMilliseconds / 250;
        return excursion * Math.Pow(DecayPerQuarterSecond, quarterSeconds);
    }

    /// <summary>Whether a change of this size starts a capture transaction.</summary>
    public static bool IsCapturable(double deltaKw) => Math.Abs(deltaKw) >= CaptureThresholdKw;
}
