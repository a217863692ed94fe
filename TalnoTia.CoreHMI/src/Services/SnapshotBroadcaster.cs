using System.Collections.Concurrent;
using System.Threading.Channels;
using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// Fans each snapshot out to the connected display clients. Each client has its own
/// bounded, size-1 channel that keeps only the latest snapshot: no HMI client can slow
/// the simulation tick or hold unsent snapshots (CRD: no-backlog), and a client that
/// falls behind simply sees the newest one. Two or more displays may be open at once.
/// </summary>
public sealed class SnapshotBroadcaster : ISnapshotBroadcaster
{
    private readonly ConcurrentDictionary<Guid, Channel<MachineSnapshot>> _clients = new();

    public int SubscriberCount => _clients.Count;

    public void Publish(MachineSnapshot snapshot)
    {
        foreach (var client in _clients.Values)
        {
            try
            {
                // With DropOldest on a size-1 channel, TryWrite replaces an unread snapshot rather
                // than blocking the tick.
                client.Writer.TryWrite(snapshot);
            }
            catch
            {
                // A single client failing must not affect the others or the tick.
            }
        }
    }

    public SnapshotSubscription Subscribe()
    {
        var id = Guid.NewGuid();
        // SingleWriter is false because Publish may run on the tick thread while the unsubscribe
        // callback completes the writer.
        var channel = Channel.CreateBounded<MachineSnapshot>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });

        _clients[id] = channel;

        return new SnapshotSubscription(channel.Reader, () =>
        {
            // TryRemove makes the unsubscribe callback idempotent. Only the first call completes
            // the channel, which ends the reader's enumeration.
            if (_clients.TryRemove(id, out var removed))
            {
                removed.Writer.TryComplete();
            }
        });
    }
}
