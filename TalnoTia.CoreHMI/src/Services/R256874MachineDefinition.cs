/*
 * Holds a fixed switchboard at 415 V as a list of named steps, each with a group label and either
 * a kW or a kVAr value.
 */
using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// The R256874 switchboard as data (CRD 6 / Feature Spec 2.4). Resistive steps carry
/// kW only, reactive steps kVAr only.
/// </summary>
public sealed class R256874MachineDefinition : IMachineDefinition
{
    public double OperatingVoltage => 415;
    /// <summary>
    /// Equals the sum of all resistive steps: 1272 + 1336 + 1336 + 1268 + 3 = 5215.
    /// </summary>
    public double RatedKw => 5215;
    /// <summary>
    /// Equals the sum of all reactive steps: 14 + 420 + 420 + 17 + 1292 + 1288 = 3451.
    /// </summary>
    public double RatedKvar => 3451;

    /// <summary>
    /// The small steps run in powers of two from 1 to 256 for both kW and kVAr, so they alone can
    /// make any whole value from 1 to 511.
    /// </summary>
    public IReadOnlyList<StepState> Steps { get; } =
    [
        // Group 1
        new("R13", "CR1", 270, 0), new("R17", "CR1", 270, 0), new("R21", "CR1", 270, 0), new("R25", "CR1", 270, 0),
        new("R9",  "CR1", 128, 0), new("R7",  "CR1",  64, 0),
        new("L4",  "CR1",   0, 8), new("L3",  "CR1",   0, 4), new("L2",  "CR1",   0, 2),

        // Group 2
        new("L16", "CR2",   0, 420), new("R15", "CR2", 270, 0), new("R19", "CR2", 270, 0), new("R23", "CR2", 270, 0),
        new("R27", "CR2", 270, 0), new("R11", "CR2", 256, 0),

        // Group 3
        new("L15", "CR3",   0, 420), new("R14", "CR3", 270, 0), new("R18", "CR3", 270, 0), new("R22", "CR3", 270, 0),
        new("R26", "CR3", 270, 0), new("R10", "CR3", 256, 0),

        // Group 4
        new("R12", "CR4", 270, 0), new("R16", "CR4", 270, 0), new("R20", "CR4", 270, 0), new("R24", "CR4", 270, 0),
        new("R8",  "CR4", 128, 0), new("R6",  "CR4",  32, 0),
        new("L5",  "CR4",   0, 16), new("R5", "CR4", 16, 0), new("R4", "CR4", 8, 0), new("R3", "CR4", 4, 0),
        new("L1",  "CR4",   0, 1),

        // Group 5
        new("L10", "CL1",   0, 420), new("L12", "CL1", 0, 420), new("L14", "CL1", 0, 420), new("L6", "CL1", 0, 32),

        // Group 6
        new("L11", "CL2",   0, 420), new("L13", "CL2", 0, 420), new("L9",  "CL2", 0, 256), new("L8", "CL2", 0, 128),
        new("L7",  "CL2",   0, 64), new("R2",  "CL2", 2, 0), new("R1",  "CL2", 1, 0),
    ];
}
