/*
 * Starts the stored cycle CycleId; an unknown id is refused.
 */
namespace TalnoTia.Contracts;

public sealed record StartCycleIntent(string CommandId, string CycleId) : CommandIntent(CommandId);
