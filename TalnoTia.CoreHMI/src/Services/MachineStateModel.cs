using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

// The machine-state model owns the mutable state of ONE simulated load bank: which steps
// are engaged, what the load bank is commanded to, whether master is on, who holds
// control, and which cycle is running.
//
// Every tick of the simulation clock is applied through Tick, command intents through
// Execute, and GetSnapshot assembles everything into the immutable record the panel
// renders.
public sealed class MachineStateModel : ISnapshotProvider, ICommandExecutor
{
    // Seconds the machine must wait after a successful set-load before accepting the
    // next one. Exposed as a constant so callers can reference the rate limit without
    // hardcoding the value in multiple places.
    public const double SetLoadRateLimitSeconds = 60.0;

    private readonly Lock _gate = new();
    private readonly IMachineDefinition _definition;
    private readonly TimeProvider _time;
    private readonly Dictionary<string, StepCondition> _conditions = new(StringComparer.Ordinal);
    private readonly List<ActiveAlarm> _alarms = [];
    private readonly ICycleLibrary _library;
    private CycleDefinition? _runningCycle;
    private int _cycleStage = -1;                            // -1 when no cycle is running; otherwise an index into _runningCycle.Stages.
    private double _cycleStageElapsed;                       // seconds spent in the current stage.
    private bool _cyclePaused;                               // a paused cycle holds the current stage until resumed.
    private readonly IRandomSource _random;                  // panel metering jitter comes from here.
    private readonly CommandLedger _ledger;
    private readonly double _installedKw;
    private readonly double _installedKvar;

    private OperatingMode _mode = OperatingMode.Step; // power-on state.
    private bool _master;
    private string _holder = "Panel";
    private string? _pendingRequester;
    private double _commandedKw;
    private double _commandedKvar;
    private DateTimeOffset? _loadOnSince;
    private double _sagVolts;
    private double _sagHertz;
    private double _fanRunOnSeconds;
    private GlsState? _gls;
    private TimeSpan _sinceGlsTick = TimeSpan.Zero;
    private DateTimeOffset? _lastSetLoadUtc;                 // null until first successful set-load.

    public MachineStateModel(
        IMachineDefinition definition,
        TimeProvider? timeProvider = null,
        IRandomSource? random = null,
        CommandLedger? ledger = null,
        ICycleLibrary? cycleLibrary = null)
    {
        _definition = definition;
        _time = timeProvider ?? TimeProvider.System;
        _random = random ?? new SystemRandomSource();
        _ledger = ledger ?? new CommandLedger(256);
        foreach (StepState step in definition.Steps)
        {
            _conditions[step.Tag] = step.Condition;
        }
        _installedKw = definition.Steps.Sum(static s => s.RatingKw);
        _installedKvar = definition.Steps.Sum(static s => s.RatingKvar);
        _library = cycleLibrary ?? new InMemoryCycleLibrary(CycleSeed.Default(definition));
    }

    // How many seconds the cooling circuits are still set to keep running after the last
    // drop to zero load.
    public double FanRunOnSeconds
    {
        get { lock (_gate) return _fanRunOnSeconds; }
    }

    // How many cooling circuits this machine is running right now, from its engaged
    // steps alone. Reads the same lock-guarded state the snapshot reports.
    public int FanGroupsRunning
    {
        get { lock (_gate) return FanRunOn.RunningGroups(CurrentSteps()); }
    }

    public MachineSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            DateTimeOffset now = _time.GetUtcNow();
            double engagedKw = EngagedKw();
            double engagedKvar = EngagedKvar();
            return new MachineSnapshot(
                SnapshotContract.SchemaVersion,
                now,
                _mode,
                _master,
                false,
                LoadOnSeconds(now),
                new ControlState(_holder, string.Equals(_holder, "Panel", StringComparison.Ordinal), false, true, _pendingRequester is not null),
                MeterModel.Read(
                        engagedKw, engagedKvar,
                        _definition.OperatingVoltage, _definition.RatedKw,
                        _sagVolts, _sagHertz, (_random.NextCentered(), _random.NextCentered())),
                new LoadFigures(
                    Whole(_commandedKw),
                    Whole(_commandedKvar),
                    Whole(engagedKw),
                    Whole(engagedKvar),
                    Whole(_installedKw - engagedKw),
                    Whole(_installedKvar - engagedKvar),
                    Whole(_installedKw),
                    Whole(_installedKvar)),
                CurrentSteps(),
                _gls,
                CurrentCycle(),
                [.. _alarms],
                FanStateReader.Read(CurrentSteps(), _fanRunOnSeconds),
                SetLoadReadySeconds(now));
        }
    }

    // Apply elapsed simulation time: sag recovery, fan run-on, cycle stages and the GLS
    // regulator, all off the same clock the rest of the model reads.
    public void Tick(TimeSpan elapsed)
    {
        lock (_gate)
        {
            _sagVolts = TransientResponse.Decay(_sagVolts, elapsed);
            _sagHertz = TransientResponse.Decay(_sagHertz, elapsed);

            _fanRunOnSeconds = FanRunOn.Remaining(_fanRunOnSeconds, elapsed);

            if (_runningCycle is not null && !_cyclePaused)
            {
                // Sampled as Execute samples it, so a stage change or the cycle's end drives the
                // sag, the load-on timer and the fan run-on too.
                double beforeKw = EngagedKw();
                _cycleStageElapsed += elapsed.TotalSeconds;
                // Loops rather than advancing once, so a long tick can cross several short stages;
                // the leftover seconds carry into the next stage. EndCycle nulls _runningCycle,
                // which is what ends the loop on the last stage.
                while (_runningCycle is not null &&
                    _cycleStageElapsed >= _runningCycle.Stages[_cycleStage].DurationSeconds)
                {
                    // Subtract instead of zeroing: with a 10 s stage and 12 s elapsed, the next
                    // stage starts 2 s in.
                    _cycleStageElapsed -= _runningCycle.Stages[_cycleStage].DurationSeconds;
                    if (_cycleStage + 1 < _runningCycle.Stages.Count)
                    {
                        _cycleStage++;
                        ApplyCycleStage();
                    }
                    else
                    {
                        EndCycle();
                    }
                }
                RecordLoadChange(beforeKw, EngagedKw());
            }

            // With no GLS state the accumulator is held at zero, so enabling GLS later does not
            // fire a burst of catch-up regulator ticks.
            if (_gls is null)
            {
                _sinceGlsTick = TimeSpan.Zero;
                return;
            }
            _sinceGlsTick += elapsed;
            // Regulator steps run at a fixed 1.2 s cadence regardless of tick size; a 3 s tick
            // runs two steps and carries 0.6 s forward.
            while (_sinceGlsTick >= GlsInterval)
            {
                _sinceGlsTick -= GlsInterval;
                _gls = GlsRegulator.Tick(_gls, _random.NextCentered(), _random.NextCentered());
            }
        }
    }

    public void SetGls(GlsState? state)
    {
        lock (_gate)
        {
            _gls = state;
            _sinceGlsTick = TimeSpan.Zero;
        }
    }

    public CommandAck Execute(CommandIntent intent)
    {
        lock (_gate)
        {
            // Guard at the outermost boundary: a null or commandId-less intent can never
            // reach the ledger or a handler, so every intent the model acts on is stampable.
            if (intent is null || string.IsNullOrWhiteSpace(intent.CommandId))
            {
                return new CommandAck(
                    intent?.CommandId ?? string.Empty,
                    CommandOutcome.Rejected,
                    CommandRejectReason.MalformedCommand);
            }

            // A repeated CommandId returns the first recorded ack without re-running the handler,
            // so retries never apply a command twice, even when the first attempt was rejected.
            if (_ledger.TryGet(intent.CommandId, out CommandAck prior))
            {
                return prior;
            }

            // Engaged kW is sampled before and after the handler so any load jump, whichever
            // command caused it, drives the voltage/frequency sag and the load-on timer.
            double beforeKw = EngagedKw();
            CommandAck ack = Apply(intent);
            RecordLoadChange(beforeKw, EngagedKw());
            _ledger.Record(intent.CommandId, ack);
            return ack;
        }
    }

    private static TimeSpan GlsInterval => TimeSpan.FromMilliseconds(1200);

    // Seconds the machine must still wait before the next set-load is accepted, or null
    // when ready. 60 − (now − last set-load).TotalSeconds, reported only while positive.
    // Computed fresh from the injected clock each call so a clock advance is visible in
    // the very next snapshot.
    private double? SetLoadReadySeconds(DateTimeOffset now)
    {
        if (_lastSetLoadUtc is null)
        {
            return null;
        }
        double remaining = SetLoadRateLimitSeconds - (now - _lastSetLoadUtc.Value).TotalSeconds;
        return remaining > 0 ? remaining : null;
    }

    private void RecordLoadChange(double before, double after)
    {
        double delta = after - before;
        // Changes under 1 kW leave the existing sag untouched; a larger change replaces it
        // outright instead of adding to it.
        if (Math.Abs(delta) >= 1.0)
        {
            (_sagVolts, _sagHertz) = TransientResponse.Excursion(delta, _definition.RatedKw);
        }
        // Load counts as on if any kW or kvar is engaged, so a kvar-only load still keeps the
        // load-on timer running.
        bool anyEngaged = after + EngagedKvar() > 0;
        if (anyEngaged)
        {
            // ??= keeps the original start time while load stays on, so LoadOnSeconds counts from
            // the first engagement, not the latest change.
            _loadOnSince ??= _time.GetUtcNow();
        }
        else if (_loadOnSince is not null)
        {
            // Only a transition from loaded to unloaded starts the 20 s fan run-on; repeated
            // unloaded commands do not restart it.
            _loadOnSince = null;
            _fanRunOnSeconds = 20;
        }
    }

    private CommandAck Apply(CommandIntent intent) => intent switch
    {
        SetMasterIntent c => SetMaster(c),
        SetModeIntent c => SetMode(c),
        SetLoadIntent c => SetLoad(c),
        StartCycleIntent c => StartCycle(c),
        PauseCycleIntent c => PauseCycle(c),
        ResumeCycleIntent c => ResumeCycle(c),
        StopCycleIntent c => StopCycle(c),
        ApplyStepsIntent c => ApplySteps(c),
        ShedAllLoadIntent c => ShedAllLoad(c),
        RequestControlIntent c => RequestControl(c),
        GrantControlIntent c => GrantControl(c),
        _ => Reject(intent.CommandId, CommandRejectReason.MalformedCommand),
    };

    private CommandAck SetMaster(SetMasterIntent intent)
    {
        if (intent.Master && !VoltageWithinTolerance())
        {
            // Master cannot come on while the bus reads outside ±5% — the machine rejects
            // it exactly as it would on a dead or under-voltage supply.
            return Reject(intent.CommandId, CommandRejectReason.VoltageDeviation);
        }
        // Switching master off always succeeds, sheds every step not in fault and ends a running
        // cycle, so no later stage re-engages load; only switching it on is voltage-checked.
        _master = intent.Master;
        if (!_master)
        {
            ShedEverything();
            EndCycle();
        }
        return Accept(intent.CommandId);
    }

    private CommandAck SetMode(SetModeIntent intent)
    {
        if (!Enum.IsDefined(intent.Mode))
        {
            return Reject(intent.CommandId, CommandRejectReason.ModeNotLegal);
        }

        // A mode change while load is engaged is rejected rather than shedding the load
        // first. Same-mode and unloaded changes still accept.
        if (intent.Mode != _mode && EngagedKw() + EngagedKvar() > 0)
        {
            return Reject(intent.CommandId, CommandRejectReason.RequiresStopped);
        }

        _mode = intent.Mode;
        return Accept(intent.CommandId);
    }

    private CommandAck SetLoad(SetLoadIntent intent)
    {
        if (!_master)
        {
            return Reject(intent.CommandId, CommandRejectReason.InterlocksNotSatisfied);
        }
        if (_mode != OperatingMode.Manual)
        {
            return Reject(intent.CommandId, CommandRejectReason.ModeNotLegal);
        }

        // The limit is measured from the last accepted set-load; rejected attempts never touch
        // _lastSetLoadUtc and so never extend the wait.
        if (SetLoadReadySeconds(_time.GetUtcNow()) is not null)
        {
            return Reject(intent.CommandId, CommandRejectReason.RateLimited);
        }

        // Values beyond installed capacity are clamped; the ack then reports Clamped with the
        // clamped kW and kvar so the caller sees what was actually applied.
        LoadClamp.Result result = LoadClamp.Apply(
            intent.Kw, intent.Kvar, _installedKw, _installedKvar);
        _commandedKw = result.Kw;
        _commandedKvar = result.Kvar;
        EngageToCommanded();
        // Stamped only after the load is applied, so a rejected set-load leaves the rate-limit
        // window unchanged.
        _lastSetLoadUtc = _time.GetUtcNow();
        return result.WasClamped
            ? new CommandAck(intent.CommandId, CommandOutcome.Clamped, null, result.Kw, result.Kvar)
            : Accept(intent.CommandId);
    }

    public IReadOnlyList<CycleDefinition> GetCycles() => _library.GetAll();

    private CommandAck StartCycle(StartCycleIntent intent)
    {
        if (!_master)
        {
            return Reject(intent.CommandId, CommandRejectReason.InterlocksNotSatisfied);
        }
        if (_mode != OperatingMode.Cycle)
        {
            return Reject(intent.CommandId, CommandRejectReason.ModeNotLegal);
        }

        CycleDefinition? definition = _library.GetAll()
            .FirstOrDefault(c => string.Equals(c.Id, intent.CycleId, StringComparison.Ordinal));
        if (definition is null)
        {
            return Reject(intent.CommandId, CommandRejectReason.UnknownCycle);
        }

        // Starting a cycle while another runs replaces it and restarts at stage 0 with zero
        // elapsed time.
        _runningCycle = definition;
        _cycleStage = 0;
        _cycleStageElapsed = 0;
        _cyclePaused = false;
        ApplyCycleStage();
        return Accept(intent.CommandId);
    }

    private CommandAck PauseCycle(PauseCycleIntent intent)
    {
        if (_runningCycle is null || _cyclePaused)
        {
            return Reject(intent.CommandId, CommandRejectReason.NoCycleRunning);
        }
        _cyclePaused = true;
        return Accept(intent.CommandId);
    }

    private CommandAck ResumeCycle(ResumeCycleIntent intent)
    {
        if (_runningCycle is null || !_cyclePaused)
        {
            return Reject(intent.CommandId, CommandRejectReason.NoCycleRunning);
        }
        _cyclePaused = false;
        return Accept(intent.CommandId);
    }

    private CommandAck StopCycle(StopCycleIntent intent)
    {
        if (_runningCycle is null)
        {
            return Reject(intent.CommandId, CommandRejectReason.NoCycleRunning);
        }
        EndCycle();
        return Accept(intent.CommandId);
    }

    private void ApplyCycleStage()
    {
        // Guard for calls with no running cycle; _cycleStage is -1 exactly when _runningCycle is
        // null.
        if (_runningCycle is null || _cycleStage < 0)
        {
            return;
        }
        CycleStage stage = _runningCycle.Stages[_cycleStage];
        LoadClamp.Result result = LoadClamp.Apply(stage.Kw, stage.Kvar, _installedKw, _installedKvar);
        _commandedKw = result.Kw;
        _commandedKvar = result.Kvar;
        EngageToCommanded();
    }

    private void EndCycle()
    {
        _runningCycle = null;
        _cycleStage = -1;
        _cycleStageElapsed = 0;
        _cyclePaused = false;
        // Ending a cycle, whether by completion, stop or master off, drops commanded load to zero
        // and sheds the steps the cycle engaged.
        _commandedKw = 0;
        _commandedKvar = 0;
        EngageToCommanded();
    }

    private CycleState? CurrentCycle()
    {
        if (_runningCycle is null || _cycleStage < 0)
        {
            return null;
        }
        CycleStage stage = _runningCycle.Stages[_cycleStage];
        return new CycleState(
            Running: !_cyclePaused,
            Paused: _cyclePaused,
            StepIndex: _cycleStage,
            StepCount: _runningCycle.Stages.Count,
            StepElapsedSeconds: _cycleStageElapsed,
            StepDurationSeconds: stage.DurationSeconds,
            CycleName: _runningCycle.Name,
            StageKw: stage.Kw,
            StageKvar: stage.Kvar);
    }

    private CommandAck ApplySteps(ApplyStepsIntent intent)
    {
        if (!_master)
        {
            return Reject(intent.CommandId, CommandRejectReason.InterlocksNotSatisfied);
        }
        if (_mode != OperatingMode.Step)
        {
            return Reject(intent.CommandId, CommandRejectReason.ModeNotLegal);
        }
        if (intent.Tags is null)
        {
            return Reject(intent.CommandId, CommandRejectReason.MalformedCommand);
        }

        // Every tag is validated before any state changes, so one unknown or null tag rejects the
        // whole request with nothing altered.
        foreach (string tag in intent.Tags)
        {
            if (tag is null || !_conditions.ContainsKey(tag))
            {
                return Reject(intent.CommandId, CommandRejectReason.UnknownStep);
            }
        }

        // The request is a full replacement: listed tags engage, all others drop to off.
        // Duplicate tags collapse, and an empty list sheds all load.
        HashSet<string> requested = new(intent.Tags, StringComparer.Ordinal);
        foreach (string tag in _conditions.Keys.ToList())
        {
            // Fault steps keep their condition even when requested, so the commanded figures
            // below can fall short of the request.
            if (_conditions[tag] == StepCondition.Fault)
            {
                continue;
            }
            _conditions[tag] = requested.Contains(tag) ? StepCondition.Engaged : StepCondition.Off;
        }

        // In step mode the commanded figures follow what actually engaged rather than being set
        // independently.
        _commandedKw = EngagedKw();
        _commandedKvar = EngagedKvar();
        return Accept(intent.CommandId);
    }

    private CommandAck ShedAllLoad(ShedAllLoadIntent intent)
    {
        ShedEverything();
        return Accept(intent.CommandId);
    }

    private CommandAck RequestControl(RequestControlIntent intent)
    {
        if (string.IsNullOrWhiteSpace(intent.RequesterName))
        {
            return Reject(intent.CommandId, CommandRejectReason.MalformedCommand);
        }
        if (string.Equals(intent.RequesterName, _holder, StringComparison.Ordinal))
        {
            // A request from the current holder is accepted without creating a pending handover.
            return Accept(intent.CommandId);
        }
        // Only one pending requester is kept; a newer request replaces an older one.
        _pendingRequester = intent.RequesterName;
        return Accept(intent.CommandId);
    }

    private CommandAck GrantControl(GrantControlIntent intent)
    {
        // A grant or refusal must name the pending requester exactly; otherwise it is stale and
        // nothing changes.
        if (_pendingRequester is null ||
            !string.Equals(_pendingRequester, intent.RequesterName, StringComparison.Ordinal))
        {
            return Reject(intent.CommandId, CommandRejectReason.NoPendingRequest);
        }
        if (intent.Granted)
        {
            _holder = intent.RequesterName;
            // A handover clears the GLS state, and Tick then stops running the regulator.
            _gls = null;
        }
        // The pending request is cleared whether it was granted or refused.
        _pendingRequester = null;
        return Accept(intent.CommandId);
    }

    // ±5% of the setpoint, measured against the bus as the engaged load and the current
    // sag pull it. Metering jitter is left out of the check.
    private bool VoltageWithinTolerance()
    {
        double setpoint = _definition.OperatingVoltage;
        // Zero jitter is passed so the tolerance check is deterministic and cannot flip with
        // random metering noise.
        double measured = MeterModel.Read(
            EngagedKw(), EngagedKvar(), setpoint, _definition.RatedKw, _sagVolts, _sagHertz,
            (0, 0)).MeasuredVoltage;
        return Math.Abs(measured - setpoint) <= setpoint * 0.05;
    }

    private void ShedEverything()
    {
        foreach (string tag in _conditions.Keys.ToList())
        {
            if (_conditions[tag] != StepCondition.Fault)
            {
                _conditions[tag] = StepCondition.Off;
            }
        }

        _commandedKw = 0;
        _commandedKvar = 0;
    }

    private void EngageToCommanded()
    {
        // Every step not in fault is reset first, then engagement is rebuilt from scratch for the
        // commanded kW and kvar.
        foreach (string tag in _conditions.Keys.ToList())
        {
            if (_conditions[tag] != StepCondition.Fault)
            {
                _conditions[tag] = StepCondition.Off;
            }
        }

        // kW and kvar are filled separately; a step rated for both engages in the kW pass and
        // its kvar is taken off the kvar target.
        Fill(s => s.RatingKw > 0, _commandedKw, s => s.RatingKw);
        Fill(s => s.RatingKvar > 0, _commandedKvar - EngagedKvar(), s => s.RatingKvar);
    }

    private void Fill(Func<StepState, bool> matches, double target, Func<StepState, int> rating)
    {
        double remaining = target;
        // Greedy fill, largest step first, engaging only steps that fit the remainder, so the
        // result never exceeds the target. With steps of 100, 50 and 25 kW and a target of 130,
        // 100 and 25 engage for 125 kW, and the 5 kW left over is not met.
        foreach (StepState step in _definition.Steps
            .Where(matches)
            .OrderByDescending(rating))
        {
            // Only steps still off engage, so a step already engaged by the kW pass is not
            // counted toward the kvar target again.
            if (_conditions[step.Tag] == StepCondition.Off && rating(step) <= remaining)
            {
                _conditions[step.Tag] = StepCondition.Engaged;
                remaining -= rating(step);
            }
        }
    }

    private double EngagedKw() =>
        _definition.Steps.Where(IsEngaged).Sum(static s => s.RatingKw);

    private double EngagedKvar() =>
        _definition.Steps.Where(IsEngaged).Sum(static s => s.RatingKvar);

    private int LoadOnSeconds(DateTimeOffset now) =>
        _loadOnSince is null ? 0 : (int)(now - _loadOnSince.Value).TotalSeconds;

    /// <summary>
    /// A step's condition is overlaid onto a copy of its definition record, so callers never see
    /// the mutable dictionary.
    /// </summary>
    private IReadOnlyList<StepState> CurrentSteps() =>
        _definition.Steps.Select(s => s with { Condition = _conditions[s.Tag] }).ToList();

    private bool IsEngaged(StepState step) => _conditions[step.Tag] == StepCondition.Engaged;

    /// <summary>
    /// Away-from-zero rounding makes 2.5 display as 3 and -2.5 as -3, unlike the default banker's
    /// rounding.
    /// </summary>
    private static int Whole(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);

    private static CommandAck Accept(string commandId) =>
        new(commandId, CommandOutcome.Accepted);

    private static CommandAck Reject(string commandId, CommandRejectReason reason) =>
        new(commandId, CommandOutcome.Rejected, reason);
}
