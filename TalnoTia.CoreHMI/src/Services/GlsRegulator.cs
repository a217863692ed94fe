using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// One regulation step of the DER-A07 grid-load-signal feedback loop. The measured kW drifts off the
/// target and the signal regulation pulls it back — drawing extra when it has fallen, biting off when it
/// has overshot, and counting every push either way.
/// </summary>
/// <remarks>
/// Nothing here touches the clock or the random number generator. The ambient ±5 kW the standard allows,
/// which reads as the line breathing rather than as a fault, is supplied by whoever is driving the loop,
/// and the rest of the variation comes from the command path it already rides through. That keeps this
/// deterministic and testable, and leaves the live measured value — the only source upstream — untouched
/// while the signal is running.
/// </remarks>
public static class GlsRegulator
{
    /// <summary>
    /// The ±5 kW dead-band of DER-A07 §5.14.3.5. Inside it the load is already correct and nothing is sent.
    /// </summary>
    public const int DeadbandKw = 5;

    /// <summary>
    /// How far the unregulated measured value can drift off the target, in kW. Wider than the dead-band
    /// on both sides, which is what lets the series both rise above and sag below it.
    /// </summary>
    private const double DriftSpanKw = 24.0;

    /// <summary>
    /// Where a correction lands the measured value: a little of it inside the band, so the correction
    /// does not immediately re-trigger.
    /// </summary>
    private const double SettleSpanKw = 4.0;

    /// <summary>
    /// Steps the loop one point. <paramref name="drift"/> and <paramref name="settle"/> are values in
    /// −1..1, supplied by the caller from its own noise source as the standard's ambient range.
    /// </summary>
    public static GlsState Tick(GlsState state, double drift, double settle)
    {
        // A paused loop comes back as the same instance, counters and deviation included, so
        // pausing freezes the series rather than resetting it.
        if (state.Paused)
        {
            return state;
        }

        // Drift is scaled by 24, so drift 0.5 on a measured 100 gives 112, which is 12 off a 100
        // target and well outside the band.
        double measured = state.MeasuredKw + (drift * DriftSpanKw);
        double error = measured - state.TargetKw;
        int adds = state.AddCount;
        int drops = state.DropCount;

        // The band test uses the state's own dead-band, not the constant above, and exactly 5 off
        // counts as inside.
        if (Math.Abs(error) > state.DeadbandKw)
        {
            // Positive error means the load overshot, so the push is a drop; below target it is an
            // add.
            if (error > 0)
            {
                drops++;
            }
            else
            {
                adds++;
            }

            // The corrected value lands within 4 kW of target, so settle 1 gives 104 on a 100
            // target, still inside a 5 kW band.
            measured = state.TargetKw + (settle * SettleSpanKw);
            error = measured - state.TargetKw;
        }

        // Measured and deviation are rounded separately, so 100.5 gives 101 while its error of 0.5
        // rounds to 1.
        return state with
        {
            MeasuredKw = (int)Math.Round(measured, MidpointRounding.AwayFromZero),
            DeviationKw = (int)Math.Round(error, MidpointRounding.AwayFromZero),
            AddCount = adds,
            DropCount = drops
        };
    }
}
