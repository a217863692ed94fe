/*
 * Asks for control under RequesterName, to be granted by name.
 */
namespace TalnoTia.Contracts;

public sealed record RequestControlIntent(string CommandId, string RequesterName) : CommandIntent(CommandId);
