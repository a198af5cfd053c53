/*
 * Compares every strategy by expected value and spread of outcomes. StrategyAnalyzer lists the
 * strategies, and GenerateForPolicy builds each one's profile by following its choices. The
 * profile's mean, standard deviation, minimum and maximum go into one record per strategy.
 * ComputeFrontier then picks the efficient strategies, which are flagged as Pareto in both
 * returned lists.
 */
namespace MelvaNia.Core;

public sealed class RiskReturnAnalyzer
{
    public RiskReturnResult Analyze(TreeNode compiledRoot)
    {
        if (compiledRoot is null)
            throw new ArgumentNullException(nameof(compiledRoot));

        // Step 1: Enumerate and rank strategies
        var strategyAnalyzer = new StrategyAnalyzer();
        var strategyTable = strategyAnalyzer.Analyze(compiledRoot);

        // Step 2: Compute risk profile for each strategy
        var profileGenerator = new RiskProfileGenerator();
        var allStrategies = new List<StrategyRiskReturn>(strategyTable.StrategyCount);

        foreach (var strategy in strategyTable.Strategies)
        {
            var profile = profileGenerator.GenerateForPolicy(compiledRoot, strategy.Choices);

            allStrategies.Add(new StrategyRiskReturn(
                Strategy: strategy,
                ExpectedValue: profile.ExpectedValue,
                StandardDeviation: profile.StandardDeviation,
                Minimum: profile.Minimum,
                Maximum: profile.Maximum,
                IsOptimal: strategy.IsOptimal,
                IsPareto: false,
                Profile: profile));
        }

        // Step 3: Compute Pareto frontier
        var paretoStrategies = ComputeFrontier(allStrategies);

        // Mark Pareto strategies
        var paretoIndices = new HashSet<int>();
        for (int idx = 0; idx < allStrategies.Count; idx++)
        {
            // Contains compares records by value. The frontier holds the same unflagged instances
            // as allStrategies, so every frontier member is found here before any entry is
            // replaced by a flagged copy.
            if (paretoStrategies.Contains(allStrategies[idx]))
            {
                paretoIndices.Add(idx);
            }
        }

        for (int idx = 0; idx < allStrategies.Count; idx++)
        {
            if (paretoIndices.Contains(idx))
            {
                allStrategies[idx] = allStrategies[idx] with { IsPareto = true };
            }
        }

        // The frontier list still holds the original unflagged records, so it is rebuilt with
        // flagged copies.
        paretoStrategies = paretoStrategies.ConvertAll(s => s with { IsPareto = true });

        return new RiskReturnResult(allStrategies, paretoStrategies, strategyTable.DecisionPoints);
    }

    private static List<StrategyRiskReturn> ComputeFrontier(List<StrategyRiskReturn> strategies)
    {
        if (strategies.Count == 0)
            return new List<StrategyRiskReturn>();

        // Sort by risk (ascending) — primary criterion
        var sortedByRisk = strategies
            .OrderBy(s => s.StandardDeviation)
            .ThenByDescending(s => s.ExpectedValue)
            .ToList();

        // Strategies are sorted by standard deviation, with ties broken by higher EV first. One
        // pass then keeps a strategy only when its EV beats every lower-risk one by more than
        // 1e-10. Example: (sd 5, EV 100), (sd 8, EV 90), (sd 10, EV 120) keeps the first and
        // third.
        var frontier = new List<StrategyRiskReturn>();
        double maxEV = double.NegativeInfinity;

        foreach (var s in sortedByRisk)
        {
            if (s.ExpectedValue > maxEV + 1e-10) // tolerance for floating-point
            {
                frontier.Add(s);
                maxEV = s.ExpectedValue;
            }
        }

        return frontier;
    }
}
