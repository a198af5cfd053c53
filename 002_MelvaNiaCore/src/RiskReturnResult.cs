namespace MelvaNia.Core;

/// <summary>Risk-return result for a single strategy.</summary>
public sealed record StrategyRiskReturn(
    Strategy Strategy,
    double ExpectedValue, double StandardDeviation,
    double Minimum, double Maximum,
    bool IsOptimal, bool IsPareto,
    RiskProfile Profile);

/// <summary>Complete risk-return analysis result.</summary>
public sealed record RiskReturnResult(
    IReadOnlyList<StrategyRiskReturn> Strategies,
    IReadOnlyList<StrategyRiskReturn> Frontier,
    IReadOnlyList<DecisionPoint> DecisionPoints);
