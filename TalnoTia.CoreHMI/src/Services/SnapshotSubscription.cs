using System.Threading.Channels;
using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// A single subscriber's view of the snapshot stream.
/// </summary>
/// <remarks>
/// <see cref="Reader"/> is a bounded channel owned by the subscriber; the bus writes into it with
/// <c>DropOldest</c> semantics, so a stalled reader always sees the *latest* snapshot once it catches up
/// rather than a backlog. Dispose to unregister from the bus.
/// </remarks>
public sealed class SnapshotSubscription(ChannelReader<MachineSnapshot> reader, Action onDispose) : IDisposable
{
    /// <summary>
    /// The subscriber reads from this; the writing side is held elsewhere.
    /// </summary>
    public ChannelReader<MachineSnapshot> Reader { get; } = reader;

    /// <summary>
    /// Runs the callback every time it is called, so repeated disposal repeats the unregister.
    /// </summary>
    public void Dispose() => onDispose();
}
