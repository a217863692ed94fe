/*
 * Three alarm tiers, Warning to CriticalFault; an unset value is Warning.
 */
namespace TalnoTia.Contracts;

public enum AlarmTier { Warning, Fault, CriticalFault }
