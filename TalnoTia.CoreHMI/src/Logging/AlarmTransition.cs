/*
 * Names the three alarm state changes: raised, cleared and acknowledged.
 */
namespace TalnoTia.CoreHMI.Logging;

public enum AlarmTransition { Raised, Cleared, Acknowledged }
