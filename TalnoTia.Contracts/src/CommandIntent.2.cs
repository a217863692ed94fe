using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalnoTia.Contracts;

public sealed record ApplyStepsIntent(string CommandId, IReadOnlyList<string> Tags) : CommandIntent(CommandId);

public sealed record RequestControlIntent(string CommandId, string RequesterName) : CommandIntent(CommandId);

public sealed record ResumeCycleIntent(string CommandId) : CommandIntent(CommandId);

public sealed record SetLoadIntent(string CommandId, double Kw, double Kvar) : CommandIntent(CommandId);

public sealed record SetMasterIntent(string CommandId, bool Master) : CommandIntent(CommandId);

public sealed record SetModeIntent(string CommandId, OperatingMode Mode) : CommandIntent(CommandId);

public sealed record ShedAllLoadIntent(string CommandId) : CommandIntent(CommandId);

public sealed record StartCycleIntent(string CommandId, string CycleId) : CommandIntent(CommandId);

public static class SnapshotJson
{
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        // Web defaults give camelCase names and case-insensitive reading; enums are written as
        // camelCase strings.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
            WriteIndented = false
        };

        // Freezing stops later changes to this shared instance; true fills in the default
        // reflection resolver, without which MakeReadOnly throws.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
