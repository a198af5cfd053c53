using System;
using System.Collections.Generic;
using System.Linq;

namespace MelvaNia.Core;

/// <summary>
/// Analyzes trade-offs between Pareto-efficient alternatives and computes
/// weight break-points that reveal when a lower-composite option becomes optimal.
/// </summary>
public static class TradeOffAnalyzer
{
    /// <summary>
    /// For each pair of Pareto-efficient alternatives, identifies which criteria
    /// the higher-composite option wins, which the lower-composite option wins,
    /// and the weight-shift break-points at which the ranking would swap.
    /// </summary>
    public static IReadOnlyList<PairwiseTradeOff> Analyze(
        IReadOnlyList<string> optionNames,
        double[,] normalizedScores,
        string[,]? rawLabels,
        double[,] rawScores,
        IReadOnlyList<CriterionColumnDef> columns,
        double[] composites)
    {
        int n = optionNames.Count;
        int nc = columns.Count;

        var results = new List<PairwiseTradeOff>();

        // Identify dominated options (dominated implies not Pareto-efficient, so
        // comparing A vs a dominated B would manufacture a fake trade-off).
        var dominated = new HashSet<int>();
        // A higher normalized score always counts as better here, and Maximize is not consulted.
        // Scores within 1e-12 count as equal, so identical options do not dominate each other and
        // both stay.
        for (int a = 0; a < n; a++)
        {
            for (int b = 0; b < n; b++)
            {
                if (a == b) continue;
                // Check if B dominates A
                bool bAtLeastAsGoodOnAll = true;
                bool bStrictlyBetterOnSome = false;
                for (int j = 0; j < nc; j++)
                {
                    // Once B is worse on any criterion it cannot dominate A.
                    if (normalizedScores[b, j] < normalizedScores[a, j] - 1e-12) { bAtLeastAsGoodOnAll = false; break; }
                    if (normalizedScores[b, j] > normalizedScores[a, j] + 1e-12) bStrictlyBetterOnSome = true;
                }
                if (bAtLeastAsGoodOnAll && bStrictlyBetterOnSome)
                {
                    dominated.Add(a);
                }
            }
        }

        // For every unordered pair among Pareto-efficient options, produce a PairwiseTradeOff
        for (int i = 0; i < n; i++)
        {
            // Any pair that includes a dominated option is skipped.
            if (dominated.Contains(i)) continue;

            for (int j = i + 1; j < n; j++)
            {
                if (dominated.Contains(j)) continue;

                // Order so the higher-composite option is first
                int hiIdx, loIdx;
                // On equal composites, the lower index is treated as the higher option.
                if (composites[i] >= composites[j])
                {
                    hiIdx = i; loIdx = j;
                }
                else
                {
                    hiIdx = j; loIdx = i;
                }

                var advantagesOfHigher = new List<TradeOffItem>();
                var advantagesOfLower = new List<TradeOffItem>();

                for (int c = 0; c < nc; c++)
                {
                    double scoreDiff = normalizedScores[hiIdx, c] - normalizedScores[loIdx, c];
                    // Without labels, raw numbers are shown to 4 significant digits, so 1234.567
                    // becomes "1235".
                    string labelLower = rawLabels != null ? rawLabels[loIdx, c] : rawScores[loIdx, c].ToString("G4");
                    string labelHigher = rawLabels != null ? rawLabels[hiIdx, c] : rawScores[hiIdx, c].ToString("G4");

                    // A difference within 1e-12 goes in neither list. ScoreDifference is positive
                    // for the higher option's advantages and negative for the lower option's.
                    if (scoreDiff > 1e-12)
                    {
                        // Higher-composite option wins this criterion
                        advantagesOfHigher.Add(new TradeOffItem(
                            CriterionName: columns[c].Name,
                            labelHigher,
                            labelLower,
                            NormalizedDelta: scoreDiff));
                    }
                    else if (scoreDiff < -1e-12)
                    {
                        // Lower-composite option wins this criterion
                        advantagesOfLower.Add(new TradeOffItem(
                            CriterionName: columns[c].Name,
                            labelHigher,
                            labelLower,
                            NormalizedDelta: scoreDiff));
                    }
                }

                // Because of the ordering above, this delta is never negative.
                double compositeDelta = composites[hiIdx] - composites[loIdx];

                // --- Weight break-points ---
                var breakPoints = ComputeWeightBreakPoints(
                    normalizedScores, columns, composites, hiIdx, loIdx, nc);

                results.Add(new PairwiseTradeOff(
                    OptionA: optionNames[hiIdx],
                    OptionB: optionNames[loIdx],
                    advantagesOfHigher,
                    advantagesOfLower,
                    NetCompositeEffect: compositeDelta,
                    WeightBreakPoints: breakPoints));
            }
        }

        return results;
    }

    /// <summary>
    /// Computes, for each criterion, the weight-share value (0..1) at which
    /// a pair of options would swap composite ranking, holding all other weights proportional.
    /// </summary>
    private static IReadOnlyDictionary<string, double> ComputeWeightBreakPoints(
        double[,] normalizedScores,
        IReadOnlyList<CriterionColumnDef> columns,
        double[] composites,
        int hiIdx, int loIdx,
        int nCriteria)
    {
        // With the other weights kept in their original ratios, the hi-minus-lo gap at weight w is
        // w*A + (1-w)*B, which is zero at w = -B/(A-B). For example, A=-0.4 and B=0.2 give
        // w≈0.333. Only w in [0,1] is recorded.
        var result = new Dictionary<string, double>(StringComparer.Ordinal);

        double totalWeight = 0;
        for (int c = 0; c < nCriteria; c++)
            totalWeight += columns[c].Weight;

        for (int sweepCol = 0; sweepCol < nCriteria; sweepCol++)
        {
            double sOther = totalWeight - columns[sweepCol].Weight;
            // If the other weights sum to about 0, there is nothing to redistribute, and the
            // criterion gets no break point.
            if (sOther < 1e-15) continue; // only one criterion or all weight on it

            double A = normalizedScores[hiIdx, sweepCol] - normalizedScores[loIdx, sweepCol];
            double B = 0;
            for (int k = 0; k < nCriteria; k++)
            {
                if (k == sweepCol) continue;
                double diff = normalizedScores[hiIdx, k] - normalizedScores[loIdx, k];
                B += (columns[k].Weight / sOther) * diff;
            }

            double denom = A - B;
            // When A equals B, the gap is the same at every weight and never crosses zero.
            if (Math.Abs(denom) < 1e-15) continue;

            double wCrit = -B / denom;
            if (wCrit >= 0 && wCrit <= 1)
                result[columns[sweepCol].Id] = wCrit;
        }

        return result;
    }
}
