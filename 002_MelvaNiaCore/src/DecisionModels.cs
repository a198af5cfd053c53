using System.Collections.Frozen;
using System.Collections.Immutable;

namespace MelvaNia.Core;

/// <summary>
/// Represents a named decision point with its available options.
/// </summary>
public sealed record DecisionPoint(
    string DecisionName,
    string[] OptionNames
);

/// <summary>
/// A complete assignment: one option for each decision point.
/// </summary>
public sealed record Strategy(
    IReadOnlyDictionary<string, string> Choices,
    double ExpectedValue,
    bool IsOptimal
);

/// <summary>
/// The strategy table: the decision points and their strategies.
/// </summary>
public sealed record StrategyTable(
    IReadOnlyList<DecisionPoint> DecisionPoints,
    IReadOnlyList<Strategy> Strategies
)
{
    /// <summary>
    /// Gets the first strategy marked as optimal, or null if there is none
    /// </summary>
    public Strategy? OptimalStrategy => Strategies.FirstOrDefault(s => s.IsOptimal);

    /// <summary>
    /// Gets the number of strategies in the table
    /// </summary>
    public int StrategyCount => Strategies.Count;
}
