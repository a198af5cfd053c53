namespace MelvaNia.Core;

/// <summary>
/// Provides a mechanism for simulating robustness by evaluating optimal decision strategies
/// across multiple iterations of randomly sampled data paths.
/// </summary>
public static class RobustnessSimulationCollector
{
    /// <summary>
    /// Evaluates the probabilistic robustness of a decision model by running Monte Carlo simulations.
    /// </summary>
    /// <param name="root">The root node of the decision tree.</param>
    /// <param name="strategies">List of candidate strategies to compare.</param>
    /// <param name="optimalStrategy">The current optimal strategy (baseline).</param>
    /// <param name="iterations">Number of Monte Carlo iterations.</param>
    /// <param name="seed">Optional random seed for reproducibility.</param>
    /// <param name="progress">Optional progress reporter.</param>
    public static ProbabilisticRobustnessResult Evaluate(
        TreeNode root,
        IReadOnlyList<Strategy> strategies,
        Strategy optimalStrategy,
        int iterations = 10000,
        int? seed = null,
        IProgress<(int current, int total, string message)>? progress = null)
    {
        // With fewer than two strategies there is nothing to compare, so no sampling runs. The
        // result reports 100% with zero iterations.
        if (strategies.Count < 2)
        {
            var singleWinnerProb = 100.0;
            var singleIterations = 0;
            var singleProbs = new Dictionary<string, double>();
            var name = BoundarySearchSolver.FormatStrategyName(optimalStrategy);
            singleProbs[name] = 100.0;
            return new ProbabilisticRobustnessResult(
                singleWinnerProb,
                singleIterations,
                singleProbs,
                null,
                "Very High");
        }

        // The seed fixes every per-iteration seed, so the whole run repeats exactly.
        var random = seed.HasValue ? new Random(seed.Value) : new Random();
        
        // Cache strategy choices for performance
        var strategyChoices = strategies
            .Select(s => s.Choices.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal))
            .ToList();
        
        var strategyNames = strategies.Select(BoundarySearchSolver.FormatStrategyName).ToList();
        var optimalName = BoundarySearchSolver.FormatStrategyName(optimalStrategy);
        
        var wins = new int[strategies.Count];
        
        for (int i = 0; i < iterations; i++)
        {
            // Common Random Numbers (CRN): generate one seed per iteration
            // and reuse it for all strategies. This reduces variance.
            var iterationSeed = random.Next();
            
            double bestVal = double.MinValue;
            int bestIdx = 0;
            
            for (int j = 0; j < strategies.Count; j++)
            {
                // A fresh generator per strategy, seeded with the same iteration seed, gives every
                // strategy the same random draws. Sharing one generator would give each strategy
                // different draws.
                var rng = new Random(iterationSeed);
                var val = TreeSimulationEngine.SamplePath(root, rng, strategyChoices[j], null);
                // Strict comparison means a tie goes to the strategy listed first.
                if (val > bestVal)
                {
                    bestVal = val;
                    bestIdx = j;
                }
            }
            
            wins[bestIdx]++;
            
            // Reports at 0, 1000, 2000 and so on; the report after the loop gives the final count.
            if (i % 1000 == 0)
            {
                progress?.Report((i, iterations, $"Probabilistic: {i}/{iterations} iterations"));
            }
        }

        // Map back to unique strategy names for stable output
        var counts = new Dictionary<string, double>(StringComparer.Ordinal);
        for (int i = 0; i < strategies.Count; i++)
        {
            var name = strategyNames[i];
            // For example, 8200 wins out of 10000 iterations gives 82%, which rates "High".
            var perc = (wins[i] / (double)iterations) * 100.0;
            // Strategies that format to the same name have their shares added together. For
            // example, 30% plus 12% gives 42%.
            counts[name] = counts.GetValueOrDefault(name, 0.0) + perc;
        }

        // If the optimal strategy's name matches no candidate, its share is 0 and the rating is
        // "Reversal".
        var winningProb = counts.GetValueOrDefault(optimalName, 0.0);
        
        string rating;
        if (winningProb >= 90) rating = "Very High";
        else if (winningProb >= 75) rating = "High";
        else if (winningProb >= 60) rating = "Moderate";
        else if (winningProb >= 50) rating = "Low";
        else rating = "Reversal";

        progress?.Report((iterations, iterations, "Probabilistic analysis complete."));

        return new ProbabilisticRobustnessResult(
            winningProb,
            iterations,
            counts,
            null,
            rating);
    }
}
