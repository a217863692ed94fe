/*
 * Resumes a paused cycle; it carries only the command id.
 */
namespace TalnoTia.Contracts;

public sealed record ResumeCycleIntent(string CommandId) : CommandIntent(CommandId);
