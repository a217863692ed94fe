using TalnoTia.Abstractions;
using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// An in-process <see cref="IMachineLink"/> that hands intents straight to the local <see cref="ICommandExecutor"/>.
/// Used on any machine that isn't running integrated.
/// </summary>
public sealed class InProcessMachineLink(ICommandExecutor executor) : IMachineLink
{
    /// <summary>
    /// The executor runs synchronously on the caller's thread and the cancellation token is never
    /// consulted.
    /// </summary>
    public Task<CommandAck> SendAsync(CommandIntent intent, CancellationToken cancellationToken) =>
        Task.FromResult(executor.Execute(intent));
}
