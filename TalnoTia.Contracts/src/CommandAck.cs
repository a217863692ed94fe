namespace TalnoTia.Contracts;

/// <summary>
/// Reason is set only when rejected; Kw and Kvar only when clamped, giving the figures applied.
/// </summary>
public sealed record CommandAck(
    string CommandId,
    CommandOutcome Outcome,
    CommandRejectReason? Reason = null,
    double? Kw = null,
    double? Kvar = null);
