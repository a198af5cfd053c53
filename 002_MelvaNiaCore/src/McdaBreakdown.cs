namespace MelvaNia.Core;

/// <summary>
/// Per-column intermediate values for a single option, surfaced for breakdown display.
/// All maps are keyed by criterion Id; the special key <c>"_financial"</c> represents the financial column.
/// </summary>
/// <param name="RawScores">Ordinal option indices per criterion (0-based); the raw payoff for the financial column.</param>
/// <param name="NormalizedScores">Values after normalisation: [0,1] scaled ladder.</param>
/// <param name="UtilityScores">Values after utility mapping (identity, same as the normalised values).</param>
/// <param name="WeightedScores">Per-column weighted contributions of the selected aggregation method.</param>
/// <param name="CompositeValue">Final MCDA composite for this option.</param>
public sealed record McdaBreakdown(
    IReadOnlyDictionary<string, double> RawScores,
    IReadOnlyDictionary<string, double> NormalizedScores,
    IReadOnlyDictionary<string, double> UtilityScores,
    IReadOnlyDictionary<string, double> WeightedScores,
    double CompositeValue);
