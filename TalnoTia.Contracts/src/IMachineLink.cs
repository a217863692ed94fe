using TalnoTia.Contracts;

namespace TalnoTia.Abstractions;

/// <summary>
/// The path a command intent takes to the machine; the answer is its acknowledgement.
/// </summary>
public interface IMachineLink
{
    Task<CommandAck> SendAsync(CommandIntent intent, CancellationToken cancellationToken);
}
