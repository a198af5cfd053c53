/*
 * Immutable record grouping a strategy name and its ParameterShift list with distance and solver
 * details; ThreatProbability defaults to null.
 */
namespace MelvaNia.Core;

public sealed record BoundaryPoint(
    string AlternativeStrategy,
    IReadOnlyList<ParameterShift> Shifts,
    double NormalizedDistance,
    SolverTier SolverUsed,
    int IterationsUsed,
    bool IsExact,
    double? ThreatProbability = null);
