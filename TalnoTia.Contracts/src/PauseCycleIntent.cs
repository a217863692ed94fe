/*
 * Requests a cycle pause and carries only its command id, tagged pauseCycle.
 */
namespace TalnoTia.Contracts;

public sealed record PauseCycleIntent(string CommandId) : CommandIntent(CommandId);
