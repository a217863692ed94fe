using TalnoTia.CoreHMI.Logging;

namespace TalnoTia.CoreHMI.Endpoints;

/// <summary>
/// Accepts the operator panel's diagnostics and writes them into the service's
/// own log on the panel's behalf.
/// </summary>
public static class PanelLogEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/api/log", (PanelLogBatch batch, ILoggerFactory loggerFactory) => Accept(batch, loggerFactory))
            .WithName("PostPanelLog")
            .WithSummary("Accepts a batch of panel diagnostics.")
            .Produces(StatusCodes.Status202Accepted);
    }

    private static IResult Accept(PanelLogBatch batch, ILoggerFactory loggerFactory)
    {
        // A missing body or missing entry list is still answered 202, so the panel never retries
        // or errors over an empty batch.
        if (batch?.Entries == null)
            return Results.Accepted();

        // At most the first 100 entries of a batch are written; the rest are dropped.
        var accepted = 0;
        foreach (var entry in batch.Entries)
        {
            // Checked before writing, so exactly 100 entries are written at most; the 101st and
            // later are counted as never seen.
            if (accepted >= PanelLogLimits.MaxEntriesPerBatch)
                break;

            Write(entry, loggerFactory);
            accepted++;
        }

        return Results.Accepted();
    }

    private static void Write(PanelLogEntry entry, ILoggerFactory loggerFactory)
    {
        // The panel's own categories are kept under a "Panel." prefix, so the
        // panel shows up as its own group when filtering by category.
        var category = PanelLogLimits.CategoryPrefix + PanelLogLimits.Clamp(entry.Category, PanelLogLimits.MaxKeyLength, "Unknown");
        var logger = loggerFactory.CreateLogger(category);

        // Information is the fallback for Information itself and for any level value outside the
        // enum.
        LogLevel level = entry.Level switch
        {
            DiagnosticLevel.Trace => LogLevel.Trace,
            DiagnosticLevel.Debug => LogLevel.Debug,
            DiagnosticLevel.Warning => LogLevel.Warning,
            DiagnosticLevel.Error => LogLevel.Error,
            DiagnosticLevel.Critical => LogLevel.Critical,
            _ => LogLevel.Information,
        };

        // Every panel string is clamped before it reaches the log: 128 characters for names and
        // codes, 2000 for messages and field values.
        var eventCode = PanelLogLimits.Clamp(entry.EventCode, PanelLogLimits.MaxKeyLength, "PANEL_UNSPECIFIED");
        var message = PanelLogLimits.Clamp(entry.Message, PanelLogLimits.MaxMessageLength, string.Empty);

        // The origin is a property, so the log can answer "what came from the panel".
        var properties = new List<KeyValuePair<string, object?>>
        {
            new("origin", "panel"),
        };

        if (entry.ClientTimestampUtc is { } stamped)
            properties.Add(new KeyValuePair<string, object?>(
                "clientTimestampUtc", stamped.ToString("O", System.Globalization.CultureInfo.InvariantCulture)));

        // Field keys are clamped like categories; a duplicate key from the panel is added twice
        // rather than merged.
        if (entry.Fields != null)
            foreach (var field in entry.Fields)
                properties.Add(new KeyValuePair<string, object?>(
                    PanelLogLimits.Clamp(field.Key, PanelLogLimits.MaxKeyLength, "field"),
                    PanelLogLimits.Clamp(field.Value, PanelLogLimits.MaxMessageLength, string.Empty)));

        // The message template is the panel's own string, passed as data rather
        // than parsed: a panel message that happens to contain "{0}" must not be
        // mistaken for a template and come out as nonsense.
        logger.Log(level, new Microsoft.Extensions.Logging.EventId(0, eventCode), properties,
            exception: null, (_, __) => message);
    }
}
