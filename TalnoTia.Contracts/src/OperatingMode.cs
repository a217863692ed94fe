/*
 * Five operating modes; an unset OperatingMode value is Manual.
 */
namespace TalnoTia.Contracts;

public enum OperatingMode { Manual, Step, Cycle, Gls, Analog }
