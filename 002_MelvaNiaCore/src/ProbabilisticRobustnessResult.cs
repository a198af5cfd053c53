/*
 * Immutable record pairing a score and iteration count with per-strategy percentages, a
 * BoundaryPoint and a confidence label.
 */
namespace MelvaNia.Core;

public sealed record ProbabilisticRobustnessResult(
    double RobustnessScore,
    int TotalIterations,
    IReadOnlyDictionary<string, double> StrategyWinPercents,
    BoundaryPoint ApproximateBoundary,
    string ConfidenceLevel);
