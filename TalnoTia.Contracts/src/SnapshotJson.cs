/*
 * Supplies one shared, frozen set of JSON options: web defaults (camelCase names, case-insensitive
 * reading) plus enums as camelCase strings, on a single line.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalnoTia.Contracts;

public static class SnapshotJson
{
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
            WriteIndented = false
        };

        // Adds the default reflection resolver if none is set, then freezes the options so any
        // later change throws InvalidOperationException.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
