/*
 * Holds whole-number kW and kvar pairs for commanded, achieved, available and installed load.
 */
namespace TalnoTia.Contracts;

public sealed record LoadFigures(
    int CommandedKw,
    int CommandedKvar,
    int AchievedKw,
    int AchievedKvar,
    int AvailableKw,
    int AvailableKvar,
    int InstalledKw,
    int InstalledKvar);
