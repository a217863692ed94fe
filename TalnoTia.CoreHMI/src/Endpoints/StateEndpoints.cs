/*
 * Maps GET /api/state to return the provider's current machine snapshot on every request, without
 * caching or reshaping it here.
 */
using TalnoTia.Contracts;
using TalnoTia.CoreHMI.Services;

namespace TalnoTia.CoreHMI.Endpoints;

public static class StateEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/state", (ISnapshotProvider provider) => provider.GetSnapshot())
            .WithName("GetState")
            .WithSummary("Returns the complete current machine snapshot.")
            .Produces<MachineSnapshot>();
    }
}
