using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// Derives the single common measurement set from active kW and kVAr, with a droop
/// model around nominal voltage and frequency (CRD 4.7.3, PRD FR-2.1, FR-7.1.2).
/// </summary>
public static class MeterModel
{
    // Droop represents real generator behavior: a partially loaded generator sags.
    private const double DroopVoltsAtRating = 4.0;
    private const double DroopHertzAtRating = 0.12;
    private const double JitterVolts = 0.6;
    private const double JitterHertz = 0.02;
    private const double NominalHertz = 50.0;

    public static ElectricalMeasurements Read(
        double kw,
        double kvar,
        double operatingVoltage,
        double ratedKw,
        double sagVolts,
        double sagHertz,
        (double Volts, double Hertz) jitter)
    {
        // A non-positive rating gives zero droop instead of a division by zero. At full rating,
        // voltage sags 4 V and frequency 0.12 Hz below nominal.
        var loadFraction = ratedKw <= 0 ? 0 : kw / ratedKw;
        var volts = operatingVoltage - loadFraction * DroopVoltsAtRating + sagVolts + jitter.Volts * JitterVolts;
        var hertz = NominalHertz - loadFraction * DroopHertzAtRating + sagHertz + jitter.Hertz * JitterHertz;

        var apparentKva = Math.Sqrt(kw * kw + kvar * kvar);
        // Three-phase line current from kVA: 1000 kVA at 415 V is about 1391 A. A zero or negative
        // voltage reads as zero amps.
        var currentAmps = volts <= 0 ? 0 : apparentKva * 1000d / (volts * Math.Sqrt(3));
        // With no load at all, power factor reads as unity rather than dividing by zero.
        var powerFactor = apparentKva <= 0 ? 1d : kw / apparentKva;

        return new ElectricalMeasurements(operatingVoltage, volts, currentAmps, kw, kvar, apparentKva, powerFactor, hertz);
    }
}
