/*
 * Requests a load in kW and kvar; it may be clamped.
 */
namespace TalnoTia.Contracts;

public sealed record SetLoadIntent(string CommandId, double Kw, double Kvar) : CommandIntent(CommandId);
