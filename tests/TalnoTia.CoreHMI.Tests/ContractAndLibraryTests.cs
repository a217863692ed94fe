/*
 * Tests the polymorphic JSON form of command intents and the cycle-library validator, including a
 * check that the seed library passes it.
 */
using System.Text.Json;
using TalnoTia.Contracts;
using TalnoTia.CoreHMI.Services;

namespace TalnoTia.CoreHMI.Tests;

/// <summary>The command wire form and the cycle library's rules.</summary>
public sealed class ContractAndLibraryTests
{
    [Fact]
    public void CommandIntent_RoundTripsThroughItsTypeTag()
    {
        CommandIntent intent = new ApplyStepsIntent("1", ["R13", "L16"]);
        var json = JsonSerializer.Serialize(intent, SnapshotJson.Options);
        // The type tag leads the object, which System.Text.Json needs by default to read it back.
        Assert.StartsWith("""{"$type":"applySteps",""", json);

        var back = Assert.IsType<ApplyStepsIntent>(JsonSerializer.Deserialize<CommandIntent>(json, SnapshotJson.Options));
        Assert.Equal("1", back.CommandId);
        Assert.Equal(["R13", "L16"], back.Tags);
    }

    [Fact]
    public void Validator_KeysEveryProblemByWhereItIs()
    {
        CycleStage good = new(10, 0, 5);
        var problems = CycleLibraryValidator.Validate(
        [
            new("a", "A", [good]),
            null!,
            new("a", " ", null!),
            new("", "B", []),
            new("c", "C", [null!, new(-1, -2, 0)]),
        ]);

        // [0] passes and is absent. [2] repeats the id 'a' and has a blank name and null stages.
        // [3] has a blank id and no stages. [4] has a null stage and one with three bad fields.
        Assert.Equal(
            ["[1]", "[2].id", "[2].name", "[2].stages", "[3].id", "[3].stages", "[4].stages[0]",
             "[4].stages[1].durationSeconds", "[4].stages[1].kvar", "[4].stages[1].kw"],
            problems.Keys.Order(StringComparer.Ordinal));
        Assert.Empty(CycleLibraryValidator.Validate(CycleSeed.Default(new R256874MachineDefinition())));
    }
}
