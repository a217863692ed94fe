using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// The acknowledgements of the most recent commands, by CommandId, so a retried command is answered
/// again instead of run again. Holds at most its capacity, forgetting the oldest first.
/// </summary>
public sealed class CommandLedger(int capacity)
{
    private readonly Dictionary<string, CommandAck> _acks = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();

    public bool TryGet(string commandId, out CommandAck ack) =>
        _acks.TryGetValue(commandId, out ack!);

    public void Record(string commandId, CommandAck ack)
    {
        if (!_acks.TryAdd(commandId, ack))
        {
            return;
        }
        _order.Enqueue(commandId);
        // Past capacity, the oldest id is forgotten, and a retry of it would run again.
        while (_order.Count > capacity)
        {
            _acks.Remove(_order.Dequeue());
        }
    }
}
