/*
 * Publishes machine snapshots to subscribers, which each read through their own subscription, and
 * counts them.
 */
using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

public interface ISnapshotBroadcaster
{
    void Publish(MachineSnapshot snapshot);
    SnapshotSubscription Subscribe();
    int SubscriberCount { get; }
}
