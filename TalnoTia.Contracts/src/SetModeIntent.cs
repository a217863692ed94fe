/*
 * Asks for a mode; refused under load or when undefined.
 */
namespace TalnoTia.Contracts;

public sealed record SetModeIntent(string CommandId, OperatingMode Mode) : CommandIntent(CommandId);
