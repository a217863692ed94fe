namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// Bounded random process value and meter jitter
/// (CRD 4.7.3). Not seeded for determinism.
/// </summary>
public sealed class SystemRandomSource : IRandomSource
{
    /// <summary>
    /// Returns values in [-0.5, 0.5), so the jitter scaling gives ±0.3 V and ±0.01 Hz at most.
    /// </summary>
    public double NextCentered() => Random.Shared.NextDouble() - 0.5;
}
