/*
 * Maps a POST endpoint that reads a command intent from the JSON body with the host's configured
 * serializer options. A malformed, unsupported or null body gets 400. Otherwise the intent goes to
 * the machine link, and its acknowledgement comes back with 202.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using TalnoTia.Abstractions;
using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Endpoints;

/// <summary>
/// POST /api/cmd: a command intent from the panel. Accepted here means "received and handed
/// off", not "performed".
/// </summary>
public static class CommandEndpoints
{
    /// <summary>Maps the command endpoint onto the application.</summary>
    public static void Map(WebApplication app)
    {
        app.MapPost("/api/cmd", async Task<IResult> (
            HttpRequest request,
            IMachineLink link,
            IOptions<Microsoft.AspNetCore.Http.Json.JsonOptions> json,
            CancellationToken cancellationToken) =>
        {
            CommandIntent? intent;
            try
            {
                // Both JsonException and NotSupportedException from this call map to 400 below, so
                // a body that cannot be read never reaches the link.
                intent = await System.Text.Json.JsonSerializer.DeserializeAsync<CommandIntent>(
                    request.Body, json.Value.SerializerOptions, cancellationToken);
            }
            catch (System.Text.Json.JsonException)
            {
                return TypedResults.BadRequest();
            }
            catch (NotSupportedException)
            {
                return TypedResults.BadRequest();
            }

            // A body of the JSON literal null deserializes to null without throwing, so it needs
            // its own 400.
            if (intent is null)
            {
                return TypedResults.BadRequest();
            }

            var ack = await link.SendAsync(intent, cancellationToken);
            // Passes a null location, so the 202 carries only the link's acknowledgement as its
            // body.
            return TypedResults.Accepted((string?)null, ack);
        })
        .Accepts<CommandIntent>("application/json")
        .Produces<CommandAck>(StatusCodes.Status202Accepted)
        .Produces(StatusCodes.Status400BadRequest)
        .WithName("PostCommand")
        .WithSummary("Sends a command intent to the machine. The response is a receipt, not an outcome.");
    }
}
