using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// A cycle library that lives for the life of the process. The kiosk keeps the program list from a
/// seed—the checked-in <c>cycle-library.json</c> in development, the read-only table in the shipped
/// images—and never commits, so a building edit lasts until the computer restarts. This is that
/// baseline, and the place the persisted store falls back to when there is no writable volume to put
/// it on.
/// </summary>
/// <remarks>
/// The lock holds the reference, not the collection, and <see cref="Replace"/> copies on the way in,
/// as the contract asks: the caller keeps its model list and its validation dictionary, and the copy is what ships to
/// clients, so an in-flight building keeps its snapshot while an edit lands.
/// </remarks>
public sealed class InMemoryCycleLibrary : ICycleLibrary
{
    private readonly Lock _gate = new();
    private List<CycleDefinition> _cycles;

    public InMemoryCycleLibrary(IReadOnlyList<CycleDefinition> cycles)
    {
        ArgumentNullException.ThrowIfNull(cycles);
        // Copied on construction so later changes to the caller's list never reach the library.
        _cycles = [.. cycles];
    }

    public IReadOnlyList<CycleDefinition> GetAll()
    {
        lock (_gate)
        {
            // Each caller gets its own copy, so a reader can enumerate it while a Replace swaps
            // the reference.
            return _cycles.ToList();
        }
    }

    public void Replace(IReadOnlyList<CycleDefinition> cycles)
    {
        ArgumentNullException.ThrowIfNull(cycles);
        lock (_gate)
        {
            // The new list is built before the lock is released, so a reader sees the old list or
            // the new one, never a partial one.
            _cycles = [.. cycles];
        }
    }
}
