/*
 * Checks MachineStateModel's command rules and derived figures by driving it only through Execute
 * and Tick. Each test builds a fresh model over the shared TestClock and a FixedRandom noise
 * source, then asserts on GetSnapshot. Two kinds of time matter here. Advancing the clock moves
 * wall time, which LoadOnSeconds and the set-load countdown read. Tick moves simulated time, which
 * GLS regulation, sag decay, fan run-on and cycle stages consume. Command ids are replayed through
 * the model's receipts, so each test gives a new id per command unless it is testing a replay.
 */
using TalnoTia.Contracts;
using TalnoTia.CoreHMI.Services;

namespace TalnoTia.CoreHMI.Tests;

/// <summary>The model's rules, through its own Execute and Tick on a clock the test moves.</summary>
public sealed class MachineStateModelTests
{
    /// <summary>
    /// Shared by each model a test builds; only Advance moves it, so wall time stands still across
    /// any number of Ticks.
    /// </summary>
    private readonly TestClock _clock = new();

    /// <summary>
    /// Noise defaults to 0 so figures are exact, and the cycle library is passed only when a test
    /// supplies cycles; otherwise the model gets null.
    /// </summary>
    private MachineStateModel NewModel(double noise = 0, params CycleDefinition[] cycles) =>
        new(new R256874MachineDefinition(), _clock, new FixedRandom(noise),
            cycleLibrary: cycles.Length > 0 ? new InMemoryCycleLibrary(cycles) : null);

    [Fact]
    public void Gls_RegulatesEvery1200MsOfTicksAndAHandoverClearsIt()
    {
        var model = NewModel(noise: 0.5);
        model.SetGls(new GlsState(TargetKw: 100, MeasuredKw: 100, DeviationKw: 0, DeadbandKw: 5, AddCount: 0, DropCount: 0, Paused: false));

        // 1000 ms is short of the 1200 ms period, so no regulation step yet; the next 250 ms
        // brings the total to 1250 ms and crosses it once.
        model.Tick(TimeSpan.FromMilliseconds(1000));
        Assert.Equal(0, model.GetSnapshot().Gls.DropCount);

        model.Tick(TimeSpan.FromMilliseconds(250));
        var gls = model.GetSnapshot().Gls;
        // Drift of 0.5 takes it 12 kW over, outside the 5 kW band: one drop, settling at 102.
        Assert.Equal(1, gls.DropCount);
        Assert.Equal(102, gls.MeasuredKw);
        Assert.Equal(2, gls.DeviationKw);

        // Only a granted handover to another holder is expected to clear the GLS state to null; a
        // request alone is not enough.
        model.Execute(new RequestControlIntent("1", "Remote"));
        model.Execute(new GrantControlIntent("2", "Remote", true));
        Assert.Null(model.GetSnapshot().Gls);
    }

    [Fact]
    public void DerivedFigures_SagDecaysLoadOnCountsFanRunsOnAndSetLoadCountsDown()
    {
        var model = NewModel();
        model.Execute(new SetModeIntent("1", OperatingMode.Manual));
        model.Execute(new SetMasterIntent("2", true));
        model.Execute(new SetLoadIntent("3", 3000, 0));

        // 3000 of 5215 kW: 2.3 V of droop and an 8.05 V sag; 0.07 Hz and 0.46 Hz.
        var sagged = model.GetSnapshot().Electrical;
        Assert.Equal(404.65, sagged.MeasuredVoltage, 2);
        Assert.Equal(49.47, sagged.FrequencyHz, 2);
        // After 4 s of ticks the test expects 412.36 V, so about 0.34 V of the 8.05 V sag remains
        // while the 2.3 V droop stays.
        model.Tick(TimeSpan.FromSeconds(4));
        Assert.Equal(412.36, model.GetSnapshot().Electrical.MeasuredVoltage, 2);

        // Wall time, not ticks: 5 s of load gives LoadOnSeconds 5 and a set-load countdown of 60 -
        // 5 = 55.
        _clock.Advance(TimeSpan.FromSeconds(5));
        var loaded = model.GetSnapshot();
        Assert.Equal(5, loaded.LoadOnSeconds);
        Assert.Equal(55, loaded.SetLoadReadySeconds);
        Assert.Equal(5, loaded.Fan!.GroupsRunning);
        Assert.Null(loaded.Fan.RunOnSeconds);

        // Shedding zeroes the load timer and stops every fan group; a 20 s run-on starts and
        // counts down by Tick, 20 - 5 = 15, then clears after 20 s more.
        model.Execute(new ShedAllLoadIntent("4"));
        var shed = model.GetSnapshot();
        Assert.Equal(0, shed.LoadOnSeconds);
        Assert.Equal(0, shed.Fan!.GroupsRunning);
        Assert.Equal(20, shed.Fan.RunOnSeconds);
        model.Tick(TimeSpan.FromSeconds(5));
        Assert.Equal(15, model.GetSnapshot().Fan!.RunOnSeconds);
        model.Tick(TimeSpan.FromSeconds(20));
        Assert.Null(model.GetSnapshot().Fan!.RunOnSeconds);
    }

    [Fact]
    public void SetLoad_RateLimitCountsFromTheLastAcceptedSetLoadOnly()
    {
        var model = NewModel();
        model.Execute(new SetModeIntent("1", OperatingMode.Manual));
        model.Execute(new SetMasterIntent("2", true));
        Assert.Equal(CommandOutcome.Accepted, model.Execute(new SetLoadIntent("3", 1000, 0)).Outcome);

        _clock.Advance(TimeSpan.FromSeconds(30));
        // Only 30 s after the accepted set-load, so it is refused.
        Assert.Equal(CommandRejectReason.RateLimited, model.Execute(new SetLoadIntent("4", 500, 0)).Reason);

        // 60 s after the accepted request but only 30 s after the refused one, so the refusal did
        // not restart the window.
        _clock.Advance(TimeSpan.FromSeconds(30));
        Assert.Equal(CommandOutcome.Accepted, model.Execute(new SetLoadIntent("5", 500, 0)).Outcome);
        Assert.Equal(500, model.GetSnapshot().Load.AchievedKw);
    }

    [Fact]
    public void SetLoad_CountsTheKvarOfStepsEngagedForKw()
    {
        // Built directly over MixedSteps with no cycle library, so the kvar fill can be traced by
        // hand.
        var model = new MachineStateModel(new MixedSteps(), _clock, new FixedRandom(0));
        model.Execute(new SetModeIntent("1", OperatingMode.Manual));
        model.Execute(new SetMasterIntent("2", true));
        // A's 30 kvar leaves 20 to fill, which C alone meets.
        model.Execute(new SetLoadIntent("3", 100, 50));
        var load = model.GetSnapshot().Load;
        Assert.Equal((100, 50), (load.AchievedKw, load.AchievedKvar));
    }

    /// <summary>A step rated for both kW and kvar beside kvar-only ones.</summary>
    private sealed class MixedSteps : IMachineDefinition
    {
        public IReadOnlyList<StepState> Steps { get; } = [new("A", "C1", 100, 30), new("B", "C1", 0, 50), new("C", "C1", 0, 20)];
        public double RatedKw => 100;
        public double RatedKvar => 100;
        public double OperatingVoltage => 415;
    }

    [Fact]
    public void ApplySteps_ReplacesTheWholeSetAndOnlyInStepMode()
    {
        var model = NewModel();
        // No SetMode is sent first, so the model's starting mode is one that ApplySteps accepts.
        model.Execute(new SetMasterIntent("1", true));
        model.Execute(new ApplyStepsIntent("2", ["R13", "R13", "L16"]));
        var load = model.GetSnapshot().Load;
        Assert.Equal((270, 420), (load.CommandedKw, load.CommandedKvar));

        // An empty list is a replacement too, so every step comes out of engagement.
        model.Execute(new ApplyStepsIntent("3", []));
        Assert.DoesNotContain(model.GetSnapshot().Steps, s => s.Condition == StepCondition.Engaged);

        model.Execute(new SetModeIntent("4", OperatingMode.Manual));
        Assert.Equal(CommandRejectReason.ModeNotLegal, model.Execute(new ApplyStepsIntent("5", ["R13"])).Reason);
    }

    [Fact]
    public void Cycle_LongTicksCrossStagesPauseHoldsAndTheEndDropsTheLoad()
    {
        // Two 10 s stages; the test expects 1000 kW and 420 kvar while the second one runs.
        var model = NewModel(cycles: new CycleDefinition("c", "C", [new(500, 0, 10), new(1000, 420, 10)]));
        model.Execute(new SetModeIntent("1", OperatingMode.Cycle));
        // Starting a cycle with master off is refused on interlocks.
        Assert.Equal(CommandRejectReason.InterlocksNotSatisfied, model.Execute(new StartCycleIntent("2", "c")).Reason);
        model.Execute(new SetMasterIntent("3", true));
        model.Execute(new StartCycleIntent("4", "c"));

        // 12 s crosses the 10 s first stage and carries 2 s into the second.
        model.Tick(TimeSpan.FromSeconds(12));
        var cycle = model.GetSnapshot().Cycle;
        Assert.Equal((1, 2.0), (cycle.StepIndex, cycle.StepElapsedSeconds));
        Assert.Equal((1000, 420), (model.GetSnapshot().Load.AchievedKw, model.GetSnapshot().Load.AchievedKvar));

        model.Execute(new PauseCycleIntent("5"));
        model.Tick(TimeSpan.FromSeconds(100));
        Assert.Equal(2.0, model.GetSnapshot().Cycle.StepElapsedSeconds);
        // A paused cycle is not counted as running, so a second pause is refused.
        Assert.Equal(CommandRejectReason.NoCycleRunning, model.Execute(new PauseCycleIntent("6")).Reason);
        model.Execute(new ResumeCycleIntent("7"));

        // The clock moves 20 s, but stage time comes only from ticks: 2 + 8 = 10 s finishes the
        // last stage.
        _clock.Advance(TimeSpan.FromSeconds(20));
        model.Tick(TimeSpan.FromSeconds(8));
        var ended = model.GetSnapshot();
        Assert.Null(ended.Cycle);
        Assert.Equal(0, ended.Load.AchievedKw);
        Assert.Equal(0, ended.LoadOnSeconds);
        Assert.Equal(20, ended.Fan!.RunOnSeconds);

        // Master off ends the cycle, so the next stage does not engage load again.
        model.Execute(new StartCycleIntent("8", "c"));
        model.Execute(new SetMasterIntent("9", false));
        model.Tick(TimeSpan.FromSeconds(12));
        Assert.Null(model.GetSnapshot().Cycle);
        Assert.Equal(0, model.GetSnapshot().Load.AchievedKw);
    }

    [Fact]
    public void Handover_HolderRequestLeavesNothingPendingAndTheNewestRequestWins()
    {
        var model = NewModel();
        // Panel already holds control, so its own request leaves nothing pending.
        model.Execute(new RequestControlIntent("1", "Panel"));
        Assert.False(model.GetSnapshot().Control.RequestPending);

        model.Execute(new RequestControlIntent("2", "A"));
        // B's request replaces A's, so granting A finds no pending request.
        model.Execute(new RequestControlIntent("3", "B"));
        Assert.Equal(CommandRejectReason.NoPendingRequest, model.Execute(new GrantControlIntent("4", "A", true)).Reason);

        // Denying the request is still accepted; it leaves Panel as holder and clears the pending
        // request.
        Assert.Equal(CommandOutcome.Accepted, model.Execute(new GrantControlIntent("5", "B", false)).Outcome);
        var control = model.GetSnapshot().Control;
        Assert.Equal("Panel", control.Holder);
        Assert.False(control.RequestPending);
    }

    [Fact]
    public void Receipts_ReplayARejectionAndRefuseAnIntentWithoutId()
    {
        var model = NewModel();
        model.Execute(new SetModeIntent("1", OperatingMode.Manual));
        Assert.Equal(CommandRejectReason.InterlocksNotSatisfied, model.Execute(new SetLoadIntent("2", 100, 0)).Reason);
        model.Execute(new SetMasterIntent("3", true));
        // Id 2 is reused after master comes on, yet the first rejection is returned again and no
        // load is applied.
        Assert.Equal(CommandRejectReason.InterlocksNotSatisfied, model.Execute(new SetLoadIntent("2", 100, 0)).Reason);
        Assert.Equal(0, model.GetSnapshot().Load.AchievedKw);

        // An id of only whitespace counts as missing.
        Assert.Equal(CommandRejectReason.MalformedCommand, model.Execute(new ShedAllLoadIntent(" ")).Reason);

        // With capacity 2, recording a third ack evicts the oldest, a.
        var ledger = new CommandLedger(2);
        foreach (var id in new[] { "a", "b", "c" })
        {
            ledger.Record(id, new CommandAck(id, CommandOutcome.Accepted));
        }
        Assert.False(ledger.TryGet("a", out _));
        Assert.True(ledger.TryGet("c", out var kept));
        Assert.Equal("c", kept.CommandId);
    }
}
