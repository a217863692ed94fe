/*
 * Switches master on or off; load commands need it on.
 */
namespace TalnoTia.Contracts;

public sealed record SetMasterIntent(string CommandId, bool Master) : CommandIntent(CommandId);
