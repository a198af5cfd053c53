namespace MelvaNia.Core;

/// <summary>
/// Combines the financial column and non-financial criterion scores into a single MCDA composite value
/// per action, using the method selected in the settings.
/// </summary>
public static class McdaCompositor
{
    /// <summary>Epsilon floor used in geometric aggregation when strict-zero is disabled.</summary>
    public const double EpsilonFloor = 0.05;

    /// <summary>
    /// Computes the composite MCDA value for one option given its forecast selections and financial payoff.
    /// </summary>
    /// <param name="selections">
    /// Forecast selections for this option, keyed by <see cref="CriterionDefinition.Id"/>.
    /// Missing criteria contribute score 0 for that criterion.
    /// </param>
    /// <param name="financialPayoff">Absolute financial payoff for this option at this period.</param>
    /// <param name="settings">MCDA settings controlling weights and aggregation method.</param>
    /// <param name="financialScale">The payoffs' own scale, for the bounds the settings leave unset
    /// (<see cref="DecisionTreeModel.FinancialScales"/>).</param>
    /// <returns>
    /// A tuple of (<c>composite</c>, <c>breakdown</c>) where composite is the MCDA value and breakdown
    /// carries per-column intermediate values.
    /// </returns>
    public static (double composite, McdaBreakdown breakdown) ComputeComposite(
        CriteriaScoreSet selections,
        double financialPayoff,
        McdaSettings settings,
        (double Min, double Max) financialScale)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var rawScores = new Dictionary<string, double>(StringComparer.Ordinal);
        var normalizedScores = new Dictionary<string, double>(StringComparer.Ordinal);
        var weightedScores = new Dictionary<string, double>(StringComparer.Ordinal);

        // Normalise financial column to [0,1]
        var finNorm = NormalizeFinancial(financialPayoff, settings, financialScale);

        // The "_financial" key must not be used as a criterion Id: that criterion would overwrite
        // this entry and get FinancialWeight.
        rawScores["_financial"] = financialPayoff;
        normalizedScores["_financial"] = finNorm;

        foreach (var criterion in settings.Criteria)
        {
            string? label = null;
            // Null selections or a missing Id leave label null, which gives score 0 and raw index
            // 0.
            selections?.Selections.TryGetValue(criterion.Id, out label);

            var normScore = 0.0;
            var rawIdx = 0.0;

            // An unknown label or a short ladder also gives score 0. Its raw index 0 is the same
            // as the first option's.
            if (label is not null)
            {
                var ns = criterion.NormalizedScore(label);
                if (ns.HasValue)
                {
                    normScore = ns.Value;
                    // Find the index for raw score display
                    for (var i = 0; i < criterion.Options.Count; i++)
                    {
                        // Uses the same case-insensitive, first-match rule as NormalizedScore, so
                        // the shown index agrees with the score.
                        if (string.Equals(criterion.Options[i], label, StringComparison.OrdinalIgnoreCase))
                        {
                            rawIdx = i;
                            break;
                        }
                    }
                }
            }

            rawScores[criterion.Id] = rawIdx;
            normalizedScores[criterion.Id] = normScore;
        }

        // Any unlisted method value falls back to the weighted sum.
        var composite = settings.AggregationMethod switch
        {
            McdaAggregationMethod.WeightedGeometric => ReduceWeightedGeometric(normalizedScores, weightedScores, settings),
            McdaAggregationMethod.Waspas => ReduceWaspas(normalizedScores, weightedScores, settings),
            _ => ReduceWeightedSum(normalizedScores, weightedScores, settings)
        };

        // Utility mapping is the identity, so the same dictionary serves as both normalised and
        // utility scores.
        var breakdown = new McdaBreakdown(rawScores, normalizedScores, normalizedScores, weightedScores, composite);
        return (composite, breakdown);
    }

    /// <summary>
    /// Weighted additive reduction: <c>Σ (weight × normalized)</c>.
    /// </summary>
    private static double ReduceWeightedSum(
        Dictionary<string, double> normalizedScores,
        Dictionary<string, double> weightedScores,
        McdaSettings settings)
    {
        double composite = 0;

        // Weights are not rescaled, so the composite can exceed 1. Example: weights 2 and 3 with
        // all scores 1 give 5.
        foreach (var (key, normVal) in normalizedScores)
        {
            var w = WeightFor(key, settings);
            var wScore = w * normVal;
            weightedScores[key] = wScore;
            composite += wScore;
        }

        return composite;
    }

    /// <summary>
    /// Weighted geometric reduction: <c>∏ score^weight</c> (in log domain).
    /// With <see cref="McdaSettings.WeightedGeometricStrictZero"/>, a zero score yields composite 0.
    /// </summary>
    private static double ReduceWeightedGeometric(
        Dictionary<string, double> normalizedScores,
        Dictionary<string, double> weightedScores,
        McdaSettings settings)
    {
        return ReduceWeightedGeometricCore(normalizedScores, weightedScores, settings, settings.WeightedGeometricStrictZero);
    }

    private static double ReduceWeightedGeometricCore(
        Dictionary<string, double> normalizedScores,
        Dictionary<string, double> weightedScores,
        McdaSettings settings,
        bool strictZero)
    {
        if (strictZero)
        {
            // If any score is zero, composite is zero
            double logSum = 0;
            var anyZero = false;

            foreach (var (key, normVal) in normalizedScores)
            {
                // Any score at or below 0 forces composite 0, even for a column with weight 0. The
                // loop continues so the other columns still fill the breakdown.
                if (normVal <= 0)
                {
                    weightedScores[key] = 0;
                    anyZero = true;
                    continue;
                }

                var w = WeightFor(key, settings);
                var clamped = normVal;
                // Each stored factor is score^weight; with no zero, the composite is their
                // product.
                var wScore = Math.Pow(clamped, w);
                weightedScores[key] = wScore;
                logSum += w * Math.Log(clamped);
            }

            return anyZero ? 0.0 : Math.Exp(logSum);
        }
        else
        {
            // Epsilon-floored geometric
            double logSum = 0;

            foreach (var (key, normVal) in normalizedScores)
            {
                // Maps [0,1] onto [0.05,1] so Log stays finite: 0→0.05, 0.5→0.525, 1→1. A zero
                // score lowers the composite but never zeroes it.
                var floored = EpsilonFloor + (0.95 * normVal);
                var w = WeightFor(key, settings);
                var wScore = Math.Pow(floored, w);
                weightedScores[key] = wScore;
                logSum += w * Math.Log(floored);
            }

            return Math.Exp(logSum);
        }
    }

    /// <summary>
    /// WASPAS (Weighted Aggregated Sum Product Assessment): <c>λ × additive + (1−λ) × geometric</c>.
    /// </summary>
    private static double ReduceWaspas(
        Dictionary<string, double> normalizedScores,
        Dictionary<string, double> weightedScores,
        McdaSettings settings)
    {
        // Example: λ 0.5, additive 0.8, geometric 0.6 gives 0.7. λ 1 is a pure sum and λ 0 is pure
        // geometric.
        var lambda = Math.Max(0, Math.Min(1, settings.WaspasLambda));

        // Additive component
        var additiveWeighted = new Dictionary<string, double>(StringComparer.Ordinal);
        // Separate dictionaries keep the two components from overwriting each other before they
        // are blended.
        var additiveComposite = ReduceWeightedSum(normalizedScores, additiveWeighted, settings);

        // Geometric component
        var geometricWeighted = new Dictionary<string, double>(StringComparer.Ordinal);
        var geometricComposite = ReduceWeightedGeometricCore(
            normalizedScores, geometricWeighted, settings, settings.WeightedGeometricStrictZero);

        // Blend weighted breakdowns from both components
        foreach (var key in normalizedScores.Keys)
        {
            additiveWeighted.TryGetValue(key, out var addVal);
            geometricWeighted.TryGetValue(key, out var geoVal);
            weightedScores[key] = (lambda * addVal) + ((1 - lambda) * geoVal);
        }

        return (lambda * additiveComposite) + ((1 - lambda) * geometricComposite);
    }

    private static double WeightFor(string key, McdaSettings settings)
    {
        if (key == "_financial")
        {
            return settings.FinancialWeight;
        }

        foreach (var c in settings.Criteria)
        {
            if (c.Id == key)
            {
                return c.Weight;
            }
        }

        // A key with no matching criterion weighs 0. With duplicate Ids, the first criterion's
        // weight is used.
        return 0;
    }

    /// <summary>
    /// Normalises an absolute financial payoff to [0, 1] using the configured scale bounds.
    /// </summary>
    internal static double NormalizeFinancial(double payoff, McdaSettings settings, (double Min, double Max) financialScale)
    {
        // An unset bound is taken from the payoffs' own scale (per decision node, see AutoFinancialBounds).
        var lo = settings.FinancialMinScale ?? financialScale.Min;
        var hi = settings.FinancialMaxScale ?? financialScale.Max;

        // Equal bounds would divide by zero, so every payoff gets the neutral 0.5.
        if (Math.Abs(hi - lo) < 1e-15)
        {
            return 0.5;
        }

        // Example: bounds 100 and 300 with payoff 250 give 0.75. Values outside the bounds clamp
        // to 0 or 1, and hi below lo reverses the scale.
        var n = (payoff - lo) / (hi - lo);
        return Math.Max(0.0, Math.Min(1.0, n));
    }

    /// <summary>
    /// Computes min/max bounds from a series of payoffs with a 10% symmetric margin.
    /// When all values are equal, expands by ±1.
    /// </summary>
    public static (double min, double max) AutoFinancialBounds(IEnumerable<double> payoffs)
    {
        var lo = double.MaxValue;
        var hi = double.MinValue;

        foreach (var p in payoffs)
        {
            if (p < lo)
            {
                lo = p;
            }

            if (p > hi)
            {
                hi = p;
            }
        }

        // lo still at its start value means the sequence was empty.
        if (lo == double.MaxValue)
        {
            return (0, 1);
        }

        var range = hi - lo;
        if (range < 1e-15)
        {
            // Example: every payoff 50 gives (49, 51), so NormalizeFinancial scores them 0.5
            // instead of hitting a zero-width range.
            return (lo - 1, hi + 1);
        }

        // Example: payoffs 100 to 300 give range 200 and margin 20, so the bounds are (80, 320).
        var margin = range * 0.10;
        return (lo - margin, hi + margin);
    }
}
