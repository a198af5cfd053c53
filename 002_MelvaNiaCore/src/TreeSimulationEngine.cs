namespace MelvaNia.Core;

public sealed class TreeSimulationEngine
{
    public SimulationResult Simulate(
        TreeNode root, int iterations, int? seed = null,
        IReadOnlyDictionary<string, string>? forcedDecisions = null)
    {
        // Defaults are no early stop, a 1% threshold and a 95% interval.
        return Simulate(root, iterations, seed, forcedDecisions, false, 1.0, 0.95);
    }

    public SimulationResult Simulate(
        TreeNode root, int iterations, int? seed,
        IReadOnlyDictionary<string, string>? forcedDecisions,
        bool convergenceEnabled, double convergencePercent, double confidenceLevel)
    {
        if (root is null) throw new ArgumentNullException(nameof(root));
        if (iterations <= 0) throw new ArgumentOutOfRangeException(nameof(iterations));

        // One generator feeds every iteration in order, so a fixed seed reproduces a run only
        // while the tree and its draw order stay the same.
        var rng = seed.HasValue ? new Random(seed.Value) : new Random();
        var results = new double[iterations];
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // Rollback runs once per call, and every iteration follows this same map unless a forced
        // decision overrides it.
        var optimalChoices = BuildOptimalChoiceMap(root.Rollback());

        int effectiveIterations = iterations;
        int? convergedAt = null;
        double runningSum = 0;
        double runningSumSq = 0;
        double lastConvergedValue = double.NaN;

        for (int i = 0; i < iterations; i++)
        {
            results[i] = SamplePath(root, rng, optimalChoices, forcedDecisions);

            if (convergenceEnabled)
            {
                runningSum += results[i];
                runningSumSq += results[i] * results[i];

                // Check convergence every 500 iterations after minimum 1000
                if (i >= 1000 && (i + 1) % 500 == 0)
                {
                    // The first check comes at n=1500 (i=1499) and only records the mean, so the
                    // earliest stop is at n=2000.
                    int n = i + 1;
                    double mean = runningSum / n;
                    // This is a population variance taken from running sums; rounding can push it
                    // slightly below zero, hence the clamp.
                    double variance = (runningSumSq / n) - (mean * mean);
                    double sd = variance > 0 ? Math.Sqrt(variance) : 0;

                    if (!double.IsNaN(lastConvergedValue) && sd > 1e-12)
                    {
                        double changePercent = Math.Abs(mean - lastConvergedValue);
                        // Stops when the mean moved less than convergencePercent% of SD since the
                        // last check: SD 200 at 1.0 gives a threshold of 2.
                        double threshold = sd * convergencePercent / 100.0;

                        if (changePercent < threshold)
                        {
                            effectiveIterations = n;
                            convergedAt = n;
                            break;
                        }
                    }
                    lastConvergedValue = mean;
                }
            }
        }

        sw.Stop();

        // Trim results array if convergence triggered
        var finalResults = effectiveIterations < iterations
            ? results.Take(effectiveIterations).ToArray()
            : results;

        // Without an early stop, the tail-mean heuristic decides, using only the kept results.
        bool converged = convergedAt.HasValue || CheckConvergence(results, effectiveIterations);

        var result = new SimulationResult(finalResults, sw.Elapsed, converged)
        {
            ConvergedAtIteration = convergedAt
        };
        // Replaces the constructor's 0.95 interval with the requested level.
        result.ComputeConfidenceInterval(confidenceLevel);
        return result;
    }

    /// <summary>
    /// Sample one complete path through the tree.
    /// - Decision nodes: select forced decision if available, else optimal choice, else first option.
    /// - Chance nodes: sample from probability distribution.
    /// - Terminal nodes: return expected payoff.
    /// </summary>
    public static double SampleOnePath(
        TreeNode root,
        bool maximize = true,
        IReadOnlyDictionary<string, string>? forcedDecisions = null,
        Random? rng = null)
    {
        rng ??= new Random();
        // Rollback is recomputed on every call.
        var optimalChoices = BuildOptimalChoiceMap(root.Rollback());
        return SamplePath(root, rng, optimalChoices, forcedDecisions);
    }

    /// <summary>
    /// Sample one path under perfect information: chance outcomes are drawn at random,
    /// and each decision node picks the best option for the same drawn scenario.
    /// </summary>
    public static double SamplePerfectInformation(TreeNode root, bool maximize = true, Random? rng = null)
    {
        rng ??= new Random();
        return EvalPerfectInfo(root, rng, maximize);
    }

    private static double EvalPerfectInfo(TreeNode node, Random rng, bool maximize)
    {
        switch (node)
        {
            case TerminalNode t:
                return t.Payoff.ExpectedValue;

            case ChanceNode c:
                // Şans her zaman rastlantısaldır: her örnek için sadece 1 senaryo (path) üret.
                var r = rng.NextDouble();
                var cumul = 0.0;
                for (int i = 0; i < c.Branches.Count; i++)
                {
                    cumul += c.Branches[i].Probability;
                    // A reached last branch is always taken, so probability missing from the total
                    // falls to it: with 0.3 and 0.3, r=0.9 picks the second.
                    if (r <= cumul || i == c.Branches.Count - 1)
                        return EvalPerfectInfo(c.Branches[i].Child, rng, maximize);
                }
                return EvalPerfectInfo(c.Branches[^1].Child, rng, maximize);

            case DecisionNode d:
                // Decision Node (Karar): Şu anki ağacın altındaki tüm olasılıkları tarayıp ORTALAMA YIK
                // YERİNE kendi kararını lehine maksimize edecek (en iyi sonucu seçecek) karar altında path'i sürdürür.
                double bestPath = maximize ? double.NegativeInfinity : double.PositiveInfinity;
                // Draws once from the parent generator, so the parent stream advances by one
                // whatever the subtree size.
                var seed = rng.Next();
                // Bu karar sürdürülen şans dalları aynı olasılığı takip etsin diye kendi hizasına geçici oluşturulur
                foreach (var opt in d.Options)
                {
                    // Every option restarts from the same seed and sees the same draw sequence;
                    // outcomes line up only where subtrees draw in the same order.
                    var tempRng = new Random(seed); 
                    var val = EvalPerfectInfo(opt.Child, tempRng, maximize);
                    if (maximize ? val > bestPath : val < bestPath)
                        bestPath = val;
                }
                return bestPath;

            default:
                throw new InvalidOperationException($"Unknown node type: {node.GetType().Name}");
        }
    }

    /// <summary>
    /// Recursively sample one path through the tree.
    /// Key Monte Carlo principle: the optimal decision at each decision node is determined
    /// by the ROLLBACK analysis (computed once before simulation). At each iteration,
    /// the engine EXECUTES the optimal decision and propagates the stochastic outcome.
    /// This reflects reality: a rational decision-maker commits to the rollback-optimal
    /// choice, and the payoff varies stochastically across iterations due to chance nodes.
    /// Scenario-driven decisions are also honoured as simulation-time constraints.
    /// </summary>
    public static double SamplePath(
        TreeNode node,
        Random rng,
        Dictionary<string, string> optimalChoices,
        IReadOnlyDictionary<string, string>? forcedDecisions)
    {
        switch (node)
        {
            case TerminalNode t:
                return t.Payoff.ExpectedValue;

            case ChanceNode c:
                // Inclusive sampling: iterate branches and accumulate probability;
                // last branch catches floating-point edge cases (e.g. rng.NextDouble() == 1.0).
                var r = rng.NextDouble();
                var cumul = 0.0;
                for (int i = 0; i < c.Branches.Count; i++)
                {
                    cumul += c.Branches[i].Probability;
                    if (r <= cumul || i == c.Branches.Count - 1)
                    {
                        return SamplePath(c.Branches[i].Child, rng, optimalChoices, forcedDecisions);
                    }
                }
                return SamplePath(c.Branches[^1].Child, rng, optimalChoices, forcedDecisions);

            case DecisionNode d:
                // 1. Scenario-forced decision acts as a constant alternative for this run
                string? targetOption = null;
                // A forced choice takes precedence over the rollback choice for this node name.
                if (forcedDecisions != null && forcedDecisions.TryGetValue(d.Name, out var forcedOpt))
                {
                    targetOption = forcedOpt;
                }

                // 2. Use the precomputed rollback-optimal choice (canonical)
                if (targetOption is null && optimalChoices.TryGetValue(d.Name, out var optChoice))
                {
                    targetOption = optChoice;
                }

                // 3. Execute the target option if it exists on this node
                if (targetOption is not null)
                {
                    foreach (var opt in d.Options)
                    {
                        // Names match case-insensitively; a target matching no option falls to the
                        // first option, not back to the rollback choice.
                        if (string.Equals(opt.Name, targetOption, StringComparison.OrdinalIgnoreCase))
                        {
                            return SamplePath(opt.Child, rng, optimalChoices, forcedDecisions);
                        }
                    }
                }

                // 4. Fallback to first option
                return SamplePath(d.Options[0].Child, rng, optimalChoices, forcedDecisions);

            default:
                throw new InvalidOperationException($"Unknown node type: {node.GetType().Name}");
        }
    }

    /// <summary>
    /// Pre-compute the optimal choice at each decision node via rollback analysis.
    /// This is the BASELINE decision the engine's canonical recommendation.
    /// </summary>
    public static Dictionary<string, string> BuildOptimalChoiceMap(RollbackResult result)
    {
        // Keys are case-insensitive, so decision nodes whose names differ only by case share one
        // entry, and the last one visited wins.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        CollectOptimalChoices(result, map);
        return map;
    }

    private static void CollectOptimalChoices(RollbackResult result, Dictionary<string, string> map)
    {
        if (result.Node is DecisionNode d && result.SelectedDecisionOption is not null)
            map[d.Name] = result.SelectedDecisionOption;

        if (result.Children is not null)
            foreach (var child in result.Children.Values)
                CollectOptimalChoices(child, map);
    }

    private static bool CheckConvergence(double[] results, int count = -1)
    {
        if (count < 0) count = results.Length;
        // Fewer than 100 results count as converged.
        if (count < 100) return true;

        // Compare the overall mean with the mean of the last 10%
        double mean = 0;
        for (int i = 0; i < count; i++) mean += results[i];
        mean /= count;

        // half marks the start of the last tenth: with 1000 results, items 900–999 are compared
        // against the overall mean.
        int half = count - count / 10;
        double secondMean = 0;
        int secondCount = count - half;
        for (int i = half; i < count; i++) secondMean += results[i];
        secondMean /= secondCount;

        // Convergence: relative change < 1%
        if (Math.Abs(mean) < 1e-10) return Math.Abs(secondMean) < 0.01;
        // Relative 1% test: mean 200 and tail mean 201.5 differ by 0.75%, which passes.
        return Math.Abs(secondMean - mean) / Math.Abs(mean) < 0.01;
    }
}
