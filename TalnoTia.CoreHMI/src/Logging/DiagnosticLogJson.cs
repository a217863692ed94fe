using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// The one serializer for record lines.
/// </summary>
/// <remarks>
/// Indentation off: the file is newline-delimited JSON, one record per line. Property names are
/// camel case. Enums are written by name, never by position. Null members are omitted rather
/// than written as explicit nulls.
/// </remarks>
public static class DiagnosticLogJson
{
    /// <summary>The agreed serializer options for every record line this facility writes or ingests.</summary>
    public static JsonSerializerOptions Options { get; } = Build();

    private static JsonSerializerOptions Build()
    {
        // Null members are dropped, so a reader must treat an absent property and a null one
        // alike.
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
        // Enums are written as camel-case names, but integer values are still accepted when
        // reading ingested lines.
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true));
        return options;
    }

    /// <summary>Serializes one entry as a single line with no trailing newline.</summary>
    public static string ToLine(DiagnosticEntry entry) => JsonSerializer.Serialize(entry, Options);
}
