using System.Runtime.InteropServices;

namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// The session start record of a diagnostic file, with version and host context, so a reader
/// can tell a session boundary from the stream.
/// </summary>
public static class SessionHeader
{
    /// <summary>Reserved event code for the session start record.</summary>
    public const string EventCode = "SESSION_START";

    /// <summary>Builds the session start entry for one diagnostic file.</summary>
    public static DiagnosticEntry Create(DateTimeOffset timestampUtc, bool clockTrusted)
    {
        // Ordinal keys keep property lookup independent of culture and case.
        var properties = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["application"] = "TalnoTia.CoreHMI",
            ["version"] = typeof(SessionHeader).Assembly.GetName().Version?.ToString() ?? "unknown",
            ["machineName"] = SafeMachineName(),
            ["processId"] = Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["osDescription"] = RuntimeInformation.OSDescription,
            ["processArchitecture"] = RuntimeInformation.ProcessArchitecture.ToString(),
            ["clockTrusted"] = clockTrusted
        };

        // The header passes through the same entry type as every record, so the JSON shape matches
        // the rest of the file.
        return new DiagnosticEntry(
            timestampUtc,
            LogStream.Diagnostic,
            source: typeof(SessionHeader).FullName ?? nameof(SessionHeader),
            level: DiagnosticLevel.Information,
            code: EventCode,
            message: "Diagnostic file opened.",
            details: null,
            properties: properties);
    }

    private static string SafeMachineName()
    {
        // Guarded so the header can always be built even where the host name cannot be read.
        try
        {
            return Environment.MachineName;
        }
        catch (Exception)
        {
            // Environment.MachineName can throw where the hostname is unavailable; a session
            // header must never fail to write because a context detail could not be read.
            return "unknown";
        }
    }
}
