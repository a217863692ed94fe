/*
 * Executes one command intent synchronously and returns its acknowledgement.
 */
using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

public interface ICommandExecutor
{
    CommandAck Execute(CommandIntent intent);
}
