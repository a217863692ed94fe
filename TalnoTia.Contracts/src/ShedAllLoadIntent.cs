/*
 * Drops every engaged step; it carries only the command id.
 */
namespace TalnoTia.Contracts;

public sealed record ShedAllLoadIntent(string CommandId) : CommandIntent(CommandId);
