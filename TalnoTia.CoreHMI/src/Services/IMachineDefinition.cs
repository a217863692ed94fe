/*
 * Gives the machine's step list, its rated real and reactive power, and its operating voltage.
 */
using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

public interface IMachineDefinition
{
    IReadOnlyList<StepState> Steps { get; }

    double RatedKw { get; }
    double RatedKvar { get; }
    double OperatingVoltage { get; }
}
