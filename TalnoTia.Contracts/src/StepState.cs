/*
 * Immutable record with value equality, holding one step's identity, ratings and condition.
 */
namespace TalnoTia.Contracts;

/// <summary>
/// Condition defaults to Off when callers omit it.
/// </summary>
public sealed record StepState(
    string Tag,
    string Cabinet,
    int RatingKw,
    int RatingKvar,
    StepCondition Condition = StepCondition.Off);
