/*
 * Three outcomes a command can have; an unset value is Accepted.
 */
namespace TalnoTia.Contracts;

public enum CommandOutcome { Accepted, Clamped, Rejected }
