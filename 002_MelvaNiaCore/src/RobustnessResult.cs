namespace MelvaNia.Core;

/// <summary>
/// Threat assessment for an alternative strategy.
/// </summary>
/// <param name="AlternativeStrategy">Name of the alternative strategy.</param>
/// <param name="EVGap">Gap from optimal strategy (percentage points).</param>
/// <param name="BoundaryDistance">Distance to flip boundary.</param>
/// <param name="ThreatLevel">Overall threat classification.</param>
/// <param name="SingleParamPaths">Univariate sensitivity paths (may equal search results).</param>
/// <param name="JointPath">Best joint boundary point (may equal search results).</param>
/// <param name="WinProbability">Win probability if Monte Carlo analysis performed.</param>
public sealed record ThreatCard(
    string AlternativeStrategy,
    double EVGap,
    double BoundaryDistance,
    ThreatLevel ThreatLevel,
    IReadOnlyList<UnivariateThreshold> SingleParamPaths,
    BoundaryPoint JointPath,
    double? WinProbability);

/// <summary>
/// Investigation priority for a parameter.
/// </summary>
/// <param name="ParameterName">Name of the parameter.</param>
/// <param name="Priority">Normalized priority score (0-1 scale).</param>
/// <param name="Rationale">Human-readable explanation (plain language for QA staff).</param>
public sealed record InvestigationPriority(
    string ParameterName,
    double Priority,
    string Rationale);

/// <summary>
/// Complete robustness analysis result.
/// </summary>
/// <param name="RobustnessScore">Percentage of simulations where this strategy wins (0-100).</param>
/// <param name="MinBoundaryDistance">Minimum normalized distance to flip boundary.</param>
/// <param name="UnivariateThresholds">Univariate (one-at-a-time) sensitivity thresholds.</param>
/// <param name="JointBoundaries">Joint (multivariate) boundary points.</param>
/// <param name="Probabilistic">Probabilistic Monte Carlo results.</param>
/// <param name="PlainLanguageSummary">Human-readable robustness summary for QA staff.</param>
/// <param name="Verdict">Final decision/verdict on robustness.</param>
/// <param name="BaselineEV">Baseline (optimal strategy) expected value.</param>
/// <param name="OptimalStrategy">Name of the optimal strategy.</param>
/// <param name="Strategies">All evaluated strategies with their EVs.</param>
/// <param name="ThreatCards">Threat assessments for alternative strategies.</param>
/// <param name="InvestigationPriorities">Ranked list of parameters needing investigation.</param>
/// <param name="MinRootBoundaryDistance">Minimum distance to root-level decision boundary.</param>
/// <param name="MinSubBoundaryDistance">Minimum distance to subtree-level boundaries.</param>
/// <param name="RootDecisionName">Name of the root decision node.</param>
public sealed record RobustnessResult(
    double? RobustnessScore,
    double MinBoundaryDistance,
    IReadOnlyList<UnivariateThreshold> UnivariateThresholds,
    IReadOnlyList<BoundaryPoint> JointBoundaries,
    ProbabilisticRobustnessResult Probabilistic,
    string? PlainLanguageSummary,
    RobustnessVerdict Verdict,
    double BaselineEV,
    string OptimalStrategy,
    IReadOnlyList<Strategy> Strategies,
    IReadOnlyList<ThreatCard> ThreatCards,
    IReadOnlyList<InvestigationPriority> InvestigationPriorities,
    double? MinRootBoundaryDistance = null,
    double? MinSubBoundaryDistance = null,
    string? RootDecisionName = null);
