using System.Globalization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using TalnoTia.Contracts;
using TalnoTia.CoreHMI.Logging;

namespace TalnoTia.CoreHMI.Endpoints;

/// <summary>
/// The records endpoints: what is retained, and moving an old part of it out.
/// </summary>
public static class RecordEndpoints
{
    /// <summary>
    /// The only stream names ever accepted.
    /// </summary>
    public const string AuditStream = "Audit";
    public const string AlarmHistoryStream = "AlarmHistory";

    /// <summary>Where extracted records go. A destination arrives by configuration; no name ever arrives from a caller, so no caller can direct a write anywhere else by asking.</summary>
    public const string DestinationKey = "CoreHmi:RecordExtractPath";

    /// <summary>The retention state of both protected record streams, read fresh per call.</summary>
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/records", (IAuditLog audit, IAlarmHistory alarms, IClockTrust clock) =>
            Results.Ok(new RecordsStatus(
                new[]
                {
                    new RecordStreamStatus(AuditStream, audit.ExtractionDue),
                    new RecordStreamStatus(AlarmHistoryStream, alarms.ExtractionDue, alarms.ReadAll().Count),
                },
                clock.IsTrusted)))
            .WithName("GetRecordsStatus")
            .WithSummary("Retention state of the protected record stores.")
            .Produces<RecordsStatus>();

        app.MapPost("/api/records/extract", Results<Ok<ExtractionResult>, ValidationProblem> (ExtractRecordsRequest request, IAuditLog audit, IAlarmHistory alarms, IConfiguration configuration, IHostEnvironment environment) =>
            {
                // A null body is reported as a validation problem keyed "request" instead of
                // failing later on a null dereference.
                if (request is null)
                    return TypedResults.ValidationProblem(
                        new Dictionary<string, string[]>(StringComparer.Ordinal) { ["request"] = new[] { "A request body is required." } });

                // With no configured path, extracts go to "extracts" under the content root; a
                // rooted configured path is used as is.
                var directory = configuration[DestinationKey] ?? "extracts";
                var destination = Path.IsPathRooted(directory)
                    ? directory
                    : Path.Combine(environment.ContentRootPath, directory);
                // The directory is created on every call, and creating one that already exists
                // does nothing, so the first extraction needs no setup.
                Directory.CreateDirectory(destination);
                // UTC stamp to the tick, for example 20240101T1200000000000Z, so two extractions of
                // the same stream within one second each get a file of their own.
                var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmssfffffff'Z'", CultureInfo.InvariantCulture);

                // Stream names match ordinally, so "audit" in lower case falls through to the
                // unknown-stream problem.
                if (string.Equals(request.Stream, AuditStream, StringComparison.Ordinal))
                {
                    var path = Path.Combine(destination, "audit-" + stamp + ".jsonl");
                    // The actor is always "SYSTEM" here; no caller identity reaches the extracted
                    // record.
                    return TypedResults.Ok(audit.Extract(request.OlderThanUtc, path, "SYSTEM"));
                }

                if (string.Equals(request.Stream, AlarmHistoryStream, StringComparison.Ordinal))
                {
                    var path = Path.Combine(destination, "alarms-" + stamp + ".jsonl");
                    return TypedResults.Ok(alarms.Extract(request.OlderThanUtc, path, "SYSTEM"));
                }

                return TypedResults.ValidationProblem(
                    new Dictionary<string, string[]>(StringComparer.Ordinal)
                    {
                        ["stream"] = new[] { "Unknown stream. Expected '" + AuditStream + "' or '" + AlarmHistoryStream + "'." },
                    });
            })
            .WithName("ExtractRecords")
            .WithSummary("Exports a stream's older records and removes them.")
            .Accepts<ExtractRecordsRequest>("application/json")
            .Produces<ExtractionResult>()
            .ProducesValidationProblem();
    }
}
