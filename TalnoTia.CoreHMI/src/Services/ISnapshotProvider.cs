/*
 * Returns the current machine snapshot on demand; both the state and stream endpoints call it.
 */
using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

public interface ISnapshotProvider
{
    MachineSnapshot GetSnapshot();
}
