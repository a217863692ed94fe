namespace TalnoTia.Contracts;

/// <summary>Stop the active cycle profile.</summary>
public sealed record StopCycleIntent(string CommandId) : CommandIntent(CommandId);
