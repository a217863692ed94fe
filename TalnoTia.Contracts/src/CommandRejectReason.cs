/*
 * Reasons a command can be rejected; an unset value reads as MalformedCommand.
 */
namespace TalnoTia.Contracts;

public enum CommandRejectReason
{
    MalformedCommand,
    NotControlHolder,
    RemoteLockout,
    ModeNotLegal,
    InterlocksNotSatisfied,
    VoltageDeviation,
    RequiresStopped,
    UnknownStep,
    NoPendingRequest,
    RateLimited,
    UnknownCycle,
    NoCycleRunning,
}
