/*
 * Maps two HTTP routes over the cycle library. The GET returns whatever the library holds. The PUT
 * takes a whole array of cycles and validates it before the library is replaced with it, so any
 * validation error stops the request before anything is stored. On success, the PUT reads the
 * library back rather than echoing the request body.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using TalnoTia.Contracts;
using TalnoTia.CoreHMI.Services;

namespace TalnoTia.CoreHMI.Endpoints;

/// <summary>
/// The client-side cycle library: read the stored cycles, or replace them all at once.
/// </summary>
public static class CycleEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/cycles", (ICycleLibrary library) => Results.Ok(library.GetAll()))
            .WithName("GetCycles")
            .WithSummary("The stored cycle library.")
            .Produces<IReadOnlyList<CycleDefinition>>();

        app.MapPut("/api/cycles", Results<Ok<IReadOnlyList<CycleDefinition>>, ValidationProblem> (CycleDefinition[] cycles, ICycleLibrary library) =>
            {
                var errors = CycleLibraryValidator.Validate(cycles);
                // The errors are copied into a dictionary with ordinal keys, so field names that
                // differ only by case stay separate entries.
                if (errors.Count > 0)
                    return TypedResults.ValidationProblem(
                        errors.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal));

                library.Replace(cycles);
                return TypedResults.Ok(library.GetAll());
            })
            .WithName("PutCycles")
            .WithSummary("Replaces the whole cycle library and returns what was stored.")
            .Accepts<CycleDefinition[]>("application/json")
            .Produces<IReadOnlyList<CycleDefinition>>()
            .ProducesValidationProblem();
    }
}
