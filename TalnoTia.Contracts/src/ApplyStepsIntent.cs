/*
 * A command naming the exact step tags to engage.
 */
namespace TalnoTia.Contracts;

public sealed record ApplyStepsIntent(string CommandId, IReadOnlyList<string> Tags) : CommandIntent(CommandId);
