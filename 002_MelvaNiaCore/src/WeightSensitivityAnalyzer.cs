/*
 * Tests how the winning option responds when one criterion weight is varied at a time. For each
 * column, the weight takes steps+1 evenly spaced values from 0 to 1, and the remainder is shared
 * among the other columns in proportion to their original weights. Every option's weighted sum of
 * normalized scores is recorded at each value. Changes of winner between adjacent grid points are
 * refined by bisection, and the change nearest the column's original weight is kept as its flip
 * weight. BuildVerdict turns these into text. Composites are recomputed from the normalized matrix
 * rather than taken from the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelvaNia.Core;

/// <summary>
/// Sweeps each criterion weight from 0.0 to 1.0, with remaining weight
/// distributed proportionally among all other criteria, and records
/// the optimal option at each weight step.
/// </summary>
public static class WeightSensitivityAnalyzer
{
    /// <param name="optionNames">Names of all decision options.</param>
    /// <param name="normalizedScores">[option, criterion] normalized score matrix.</param>
    /// <param name="columns">Criterion column definitions with original weights.</param>
    /// <param name="steps">Number of sweep steps per criterion (default 20).</param>
    public static ReportSectionD Analyze(
        IReadOnlyList<string> optionNames,
        double[,] normalizedScores,
        IReadOnlyList<CriterionColumnDef> columns,
        int steps = 20)
    {
        int n = optionNames.Count;
        int nc = columns.Count;

        // With no options or no columns there is nothing to sweep, so an empty result with a fixed
        // message is returned.
        if (n == 0 || nc == 0)
            return new ReportSectionD(Array.Empty<WeightSweepResult>(), "No options or criteria to analyze.");

        // Find the original optimal option at the pinned deterministic weights
        int originalOptimal = FindOptimal(normalizedScores, columns, n, nc);
        // The baseline winner uses the original weights unnormalized; dividing every option's
        // score by the same total would not change which one is largest.
        string recommendedOption = optionNames[originalOptimal];

        double totalOriginalWeight = 0;
        for (int k = 0; k < nc; k++)
            totalOriginalWeight += columns[k].Weight;

        var sweeps = new List<WeightSweepResult>();

        for (int sweepCol = 0; sweepCol < nc; sweepCol++)
        {
            var weightSteps = new List<double>();
            // Row s holds every option's composite at step s; this matrix is returned as the
            // sweep's composites by option.
            var dominanceLabels = new double[steps + 1, n];
            // Stays null when the same option wins at every grid point.
            double? flipWeight = null;

            // Remaining weight 1-wc distributed proportionally among other criteria
            // based on their original weights
            double sOther = totalOriginalWeight - columns[sweepCol].Weight;

            // Pre-compute each option's composite at this weight
            for (int s = 0; s <= steps; s++)
            {
                // With the default 20 steps the swept weight runs 0, 0.05, 0.10 and so on up to
                // 1.0.
                double wc = (double)s / steps;
                weightSteps.Add(wc);
                double remainingWc = 1.0 - wc;

                for (int i = 0; i < n; i++)
                {
                    double composite = 0;
                    for (int k = 0; k < nc; k++)
                    {
                        // Worked case: original weights 0.5, 0.3 and 0.2, sweeping the first at
                        // 0.2, give sOther 0.5. The others then get 0.3/0.5*0.8 = 0.48 and 0.32,
                        // keeping the total at 1. If the other weights sum to about zero they
                        // split the remainder evenly. With a single column that branch is never
                        // reached, because the only column is the swept one.
                        double wk;
                        if (k == sweepCol)
                            wk = wc;
                        else if (sOther > 1e-15)
                            wk = (columns[k].Weight / sOther) * remainingWc;
                        else
                            wk = remainingWc / (nc - 1);

                        composite += wk * normalizedScores[i, k];
                    }
                    dominanceLabels[s, i] = composite;
                }
            }

            // Scan for flip points: where the optimal changes
            // Use discrete grid scan + binary search refinement
            double originalWeightValue = columns[sweepCol].Weight;

            // Find optimal at each step (index 0..steps) — optimal[s] compares
            // composites[s] across all options
            var optimalAtStep = new int[steps + 1];
            // Ties keep the lower option index, matching FindOptimal and FindOptimalAtWeight.
            for (int s = 0; s <= steps; s++)
            {
                int best = 0;
                for (int i = 1; i < n; i++)
                {
                    if (dominanceLabels[s, i] > dominanceLabels[s, best])
                        best = i;
                }
                optimalAtStep[s] = best;
            }

            // Collect ALL flip points: where the optimal changes between adjacent grid steps.
            var flipWeights = new List<double>();
            // A change is detected only where the winners at two neighbouring grid points differ.
            for (int s = 1; s <= steps; s++)
            {
                if (optimalAtStep[s] != optimalAtStep[s - 1])
                {
                    double wLo = (double)(s - 1) / steps;
                    double wHi = (double)s / steps;
                    int optAtLo = optimalAtStep[s - 1];
                    // Bisection starts from the interval where the winner changed, with the
                    // earlier step's winner held on the low side.
                    double refined = BinarySearchFlipWeight(
                        normalizedScores, columns, n, nc,
                        sweepCol, sOther, wLo, wHi, optAtLo);
                    flipWeights.Add(refined);
                }
            }

            if (flipWeights.Count > 0)
            {
                // Report the flip with the smallest distance from the original weight,
                // correctly handling non-monotonic decision regions.
                double bestFlipWeight = flipWeights[0];
                // Distance is measured to the column's original Weight value. With flips at 0.2
                // and 0.8 around an original 0.6, the one at 0.8 (distance 0.2) is kept.
                double bestDistance = Math.Abs(flipWeights[0] - originalWeightValue);
                foreach (var fw in flipWeights)
                {
                    double d = Math.Abs(fw - originalWeightValue);
                    if (d < bestDistance)
                    {
                        bestDistance = d;
                        bestFlipWeight = fw;
                    }
                }
                flipWeight = bestFlipWeight;
            }

            // One sweep is added per column in column order, which BuildVerdict relies on when it
            // reads columns[i] for sweeps[i].
            sweeps.Add(new WeightSweepResult(
                CriterionName: columns[sweepCol].Name,
                WeightValues: weightSteps,
                CompositesByOption: dominanceLabels,
                DecisionFlipWeight: flipWeight));
        }

        string verdict = BuildVerdict(recommendedOption, sweeps, optionNames, normalizedScores, columns, n, nc);

        return new ReportSectionD(sweeps, verdict);
    }

    /// <summary>
    /// Weighted sum with the original weights; the strict comparison keeps the first option on a
    /// tie.
    /// </summary>
    private static int FindOptimal(double[,] normalizedScores, IReadOnlyList<CriterionColumnDef> columns,
        int nOptions, int nCriteria)
    {
        int best = 0;
        double bestScore = double.NegativeInfinity;
        for (int i = 0; i < nOptions; i++)
        {
            double score = 0;
            for (int k = 0; k < nCriteria; k++)
                score += columns[k].Weight * normalizedScores[i, k];
            if (score > bestScore)
            {
                bestScore = score;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Narrows [lo, hi] so the given option wins at lo but not at hi, then returns the midpoint.
    /// From a starting width of 0.05, the width drops below 1e-6 after 16 halvings, well within the
    /// 50-iteration cap.
    /// </summary>
    private static double BinarySearchFlipWeight(
        double[,] normalizedScores, IReadOnlyList<CriterionColumnDef> columns,
        int nOptions, int nCriteria, int sweptCriterion, double sOther,
        double lo, double hi, int originalOptimal)
    {
        // At most 50 iterations, stopping early once the interval is small enough.
        for (int iter = 0; iter < 50; iter++)
        {
            double mid = (lo + hi) / 2.0;
            int opt = FindOptimalAtWeight(normalizedScores, columns, nOptions, nCriteria, sweptCriterion, sOther, mid);
            if (opt == originalOptimal) lo = mid;
            else hi = mid;
            if (hi - lo < 0.000001) break;  // 1μ precision
        }
        return (lo + hi) / 2.0;
    }

    /// <summary>
    /// Recomputes the winner at one swept weight using the same share rule as the grid loop in
    /// Analyze. The two must stay in step, or refined flips would disagree with the grid that found
    /// them.
    /// </summary>
    private static int FindOptimalAtWeight(
        double[,] normalizedScores, IReadOnlyList<CriterionColumnDef> columns,
        int nOptions, int nCriteria, int sweptCriterion, double sOther, double wc)
    {
        double remainingWc = 1.0 - wc;
        int best = 0;
        double bestScore = double.NegativeInfinity;
        for (int i = 0; i < nOptions; i++)
        {
            double score = 0;
            for (int k = 0; k < nCriteria; k++)
            {
                double wk;
                if (k == sweptCriterion) wk = wc;
                else if (sOther > 1e-15) wk = (columns[k].Weight / sOther) * remainingWc;
                else wk = remainingWc / (nCriteria - 1);
                score += wk * normalizedScores[i, k];
            }
            if (score > bestScore)
            {
                bestScore = score;
                best = i;
            }
        }
        return best;
    }

    private static string BuildVerdict(string recommendedOption, IReadOnlyList<WeightSweepResult> sweeps,
        IReadOnlyList<string> optionNames, double[,] normalizedScores,
        IReadOnlyList<CriterionColumnDef> columns, int nOptions, int nCriteria)
    {
        var sb = new StringBuilder();
        var flips = new List<(string CriterionName, double OriginalWeight, double FlipWeight, string NewOption)>();

        double totalOriginalWeight = 0;
        for (int k = 0; k < nCriteria; k++)
            totalOriginalWeight += columns[k].Weight;

        // Only columns with a flip weight produce an entry; sweeps[i] is matched to columns[i] by
        // position.
        for (int i = 0; i < sweeps.Count; i++)
        {
            var sweep = sweeps[i];
            if (sweep.DecisionFlipWeight.HasValue)
            {
                double sOther = totalOriginalWeight - columns[i].Weight;
                // The new option is the winner just past the reported flip weight, away from the
                // column's weight: at the flip weight itself the two options tie.
                double flip = sweep.DecisionFlipWeight.Value, past = flip + (flip > columns[i].Weight ? 1e-5 : -1e-5);
                // Example: an original weight of 0.5 and a flip at 0.32 evaluate the winner at
                // 0.31999, just past the tie.
                int newOptimal = FindOptimalAtWeight(normalizedScores, columns, nOptions, nCriteria, i, sOther, past);
                string newOptionName = optionNames[newOptimal];
                flips.Add((sweep.CriterionName, columns[i].Weight, sweep.DecisionFlipWeight.Value, newOptionName));
            }
        }

        if (flips.Count == 0)
        {
            sb.Append("The recommendation (");
            sb.Append(recommendedOption);
            sb.Append(") is fully robust to weight changes. No variation of any single criterion weight changes the optimal decision.");
        }
        else
        {
            // Counts as robust only when every flip lies more than 0.15 from its original weight.
            // Flips at 0.70 and 0.30 around 0.5 pass; one at 0.60 does not.
            bool isRobust = flips.TrueForAll(f => Math.Abs(f.FlipWeight - f.OriginalWeight) > 0.15);
            sb.Append("The recommendation (");
            sb.Append(recommendedOption);
            sb.Append(isRobust ? ") is robust to moderate weight changes. " : ") is sensitive to weight changes. ");
            sb.Append("The decision would change only if: ");
            for (int i = 0; i < flips.Count; i++)
            {
                var f = flips[i];
                if (i > 0) sb.Append("; ");
                sb.Append(f.CriterionName);
                sb.Append(" weight ");
                // The direction words follow the flip's side of the original weight. Both weights
                // print with two decimals, so close values may read the same.
                sb.Append(f.FlipWeight > f.OriginalWeight ? "increases" : "decreases");
                sb.Append(" from ");
                sb.Append(f.OriginalWeight.ToString("F2"));
                sb.Append(" to ");
                sb.Append(f.FlipWeight.ToString("F2"));
                sb.Append(" or ");
                sb.Append(f.FlipWeight > f.OriginalWeight ? "higher" : "lower");
                sb.Append(" (");
                sb.Append(f.NewOption);
                sb.Append(" becomes optimal)");
            }
            sb.Append('.');

            // Columns whose sweep found no flip are covered by one closing sentence.
            int unchanged = sweeps.Count - flips.Count;
            if (unchanged > 0)
                sb.Append(" All other weight variations do not change the optimal decision.");
        }

        return sb.ToString();
    }
}
