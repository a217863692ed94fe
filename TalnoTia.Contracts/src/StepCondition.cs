/*
 * Four step conditions; an unset StepCondition value is Off.
 */
namespace TalnoTia.Contracts;

public enum StepCondition { Off, Requested, Engaged, Fault }
