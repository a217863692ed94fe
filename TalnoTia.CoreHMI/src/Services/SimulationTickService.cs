using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// The simulated relay bank and meter: steps the model and publishes a snapshot on a
/// fixed 250 ms cadence (CRD 4.7.3).
/// </summary>
public sealed class SimulationTickService(
    MachineStateModel model,
    ISnapshotBroadcaster broadcaster,
    TimeProvider time,
    ILogger<SimulationTickService> logger) : BackgroundService
{
    /// <summary>The fixed 250 ms cadence is load-bearing: PRD FR-7.1.2's 0.3 Hz/s minimum
    /// is the floor "at the 250 ms simulation tick rate", and CRD 4.7.1 declares the
    /// cycle "unchanged". Do not retune this.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(250);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.Log(LogLevel.Information, new EventId(1, "SIMULATION_TICK_STARTED"), "Simulation tick started at {IntervalMs} ms.", Interval.TotalMilliseconds);

        // The timer takes the injected TimeProvider, so a test clock can drive the ticks.
        using var timer = new PeriodicTimer(Interval, time);
        try
        {
            // PeriodicTimer does not queue missed ticks, so a slow tick delays the next one
            // instead of causing a burst.
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                Tick();
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown.
        }

        logger.Log(LogLevel.Information, new EventId(2, "SIMULATION_TICK_STOPPED"), "Simulation tick stopped.");
    }

    private void Tick()
    {
        try
        {
            // The model always advances by the fixed Interval, not by measured wall time, so decay
            // and rate figures assume exactly 250 ms per tick.
            model.Tick(Interval);
            broadcaster.Publish(model.GetSnapshot());
        }
        catch (Exception ex)
        {
            // One bad tick must not stop the bank; log it and carry on.
            logger.Log(LogLevel.Error, new EventId(3, "SIMULATION_TICK_FAILED"), ex, "Simulation tick failed.");
        }
    }
}
