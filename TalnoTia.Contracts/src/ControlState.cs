namespace TalnoTia.Contracts;

/// <summary>
/// Who holds control, and whether a handover request is waiting for the holder's answer.
/// </summary>
public sealed record ControlState(
    string Holder,
    bool PanelHasControl,
    bool RemoteLockout,
    bool HandoverEnabled,
    bool RequestPending);
