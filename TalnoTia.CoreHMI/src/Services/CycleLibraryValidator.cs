/*
 * Checks every cycle of a library list and gathers all the problems at once instead of stopping at
 * the first. Each entry is checked for null, for an id that is present and not repeated, for a
 * name and for at least one stage. Each stage is then checked for null, a positive duration and
 * non-negative loads. Problems collect in a list per key and are copied to arrays at the end.
 */
using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// The rules a whole cycle library must pass before it is stored or loaded. Problems are keyed by
/// where they are, e.g. <c>[1].stages[0].durationSeconds</c>; an empty result means valid.
/// </summary>
public static class CycleLibraryValidator
{
    public static IReadOnlyDictionary<string, string[]> Validate(IReadOnlyList<CycleDefinition> cycles)
    {
        var problems = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Adds a problem under its key, creating the key's list on first use, so one key can hold
        // several problems.
        void Add(string key, string problem)
        {
            if (!problems.TryGetValue(key, out var list))
            {
                problems[key] = list = [];
            }
            list.Add(problem);
        }

        // Ids compare ordinally, so ids that differ only in case are distinct; the first use of an
        // id passes and only later uses are reported.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < cycles.Count; i++)
        {
            // A JSON body can carry null where the record says it cannot, so each part is checked.
            CycleDefinition? cycle = cycles[i];
            if (cycle is null)
            {
                Add($"[{i}]", "A cycle is required.");
                continue;
            }
            if (string.IsNullOrWhiteSpace(cycle.Id))
            {
                Add($"[{i}].id", "An id is required.");
            }
            else if (!ids.Add(cycle.Id))
            {
                Add($"[{i}].id", $"The id '{cycle.Id}' is used by an earlier cycle.");
            }
            if (string.IsNullOrWhiteSpace(cycle.Name))
            {
                Add($"[{i}].name", "A name is required.");
            }
            if (cycle.Stages is null || cycle.Stages.Count == 0)
            {
                Add($"[{i}].stages", "At least one stage is required.");
                // A null or empty stage list ends this cycle's checks, while the id and name
                // problems found above still stand.
                continue;
            }
            for (int j = 0; j < cycle.Stages.Count; j++)
            {
                CycleStage? stage = cycle.Stages[j];
                string at = $"[{i}].stages[{j}]";
                if (stage is null)
                {
                    Add(at, "A stage is required.");
                    continue;
                }
                // Written as a negation so that NaN, which compares false, fails like zero and
                // negatives do: 0.5 passes, while 0 and -1 fail.
                if (!(stage.DurationSeconds > 0))
                {
                    Add(at + ".durationSeconds", "The duration must be above zero.");
                }
                if (stage.Kw < 0)
                {
                    Add(at + ".kw", "kW cannot be negative.");
                }
                if (stage.Kvar < 0)
                {
                    Add(at + ".kvar", "kvar cannot be negative.");
                }
            }
        }

        return problems.ToDictionary(p => p.Key, p => p.Value.ToArray(), StringComparer.Ordinal);
    }
}
