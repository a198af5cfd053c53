namespace MelvaNia.Core;

/// <summary>
/// Per-signal breakdown of the Value of Perfect Information.
/// </summary>
public sealed record SignalDetail(
    string Signal,
    double MarginalProbability,
    double[] PosteriorProbabilities,
    double OptimalEV,
    string OptimalDecision
);
