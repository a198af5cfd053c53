namespace MelvaNia.Core;

/// <summary>Options controlling which sections are included in the decision brief.</summary>
public sealed class DecisionBriefOptions
{
    /// <summary>Whether to include the full strategy table (all strategies with per-node choices).</summary>
    public bool IncludeStrategyTable { get; set; } = false;

    /// <summary>Whether to compute and include key sensitivity drivers.</summary>
    public bool IncludeKeyDrivers { get; set; } = true;

    /// <summary>Whether to include risk snapshot (probability of loss, downside tail).</summary>
    public bool IncludeRiskSnapshot { get; set; } = true;

    /// <summary>Whether to include threat cards (robustness analysis).</summary>
    public bool IncludeThreats { get; set; } = true;

    /// <summary>Whether to create a new workbook (true) or add to an existing one (false).</summary>
    public bool NewWorkbook { get; set; } = true;
}

/// <summary>Collected data for a one-page decision brief, ready for rendering.</summary>
public sealed class DecisionBriefData
{
    /// <summary>Model name.</summary>
    public required string ModelName { get; init; }

    /// <summary>Root expected value or certainty equivalent.</summary>
    public double RootEV { get; init; }

    /// <summary>Whether this is a maximize problem (true) or minimize (false). Used to determine "best" ranking.</summary>
    public bool Maximize { get; init; } = true;

    /// <summary>Human-readable optimal strategy, e.g. "A / High / Detailed".</summary>
    public required string OptimalStrategy { get; init; }

    /// <summary>Optimal decision chain from rollback (node name and chosen branch).</summary>
    public required IReadOnlyList<OptimalDecision> OptimalDecisions { get; init; }

    /// <summary>Number of decision nodes in the tree.</summary>
    public int DecisionNodeCount { get; init; }

    /// <summary>Name of the root decision node.</summary>
    public required string RootDecisionName { get; init; }

    /// <summary>Whether this is an MCDA model (uses normalized score, not monetary EV).</summary>
    public bool IsMcda { get; init; }

    /// <summary>Whether utility function analysis is active.</summary>
    public bool IsUtility { get; init; }

    /// <summary>Utility function type display name (e.g. "ExponentialBounded", "CARA").</summary>
    public string? UtilityType { get; init; }

    /// <summary>Utility risk tolerance parameter.</summary>
    public double UtilityRiskTolerance { get; init; }

    /// <summary>All strategies sorted by EV, best first.</summary>
    public required IReadOnlyList<Strategy> Strategies { get; init; }

    /// <summary>The runner-up strategy (second by EV), or null if single strategy.</summary>
    public Strategy? SecondBestStrategy { get; init; }

    /// <summary>EV margin between root EV and second-best (|root - second|).</summary>
    public double EvMargin { get; init; }

    /// <summary>EV margin as percentage of second-best (0 if no second-best).</summary>
    public double EvMarginPct { get; init; }

    /// <summary>Top sensitivity drivers by EV range.</summary>
    public IReadOnlyList<SensitivityDriver>? Drivers { get; init; }

    /// <summary>Risk profile of the root tree.</summary>
    public RiskProfile? RiskProfile { get; init; }

    /// <summary>Full-tree EVPI, or null if not computed.</summary>
    public double? Evpi { get; init; }

    /// <summary>Full-tree EVwPI, or null if not computed.</summary>
    public double? Evwpi { get; init; }

    /// <summary>Probability of loss = sum of profile probabilities where payoff &lt; 0.</summary>
    public double PLoss { get; init; }

    /// <summary>Robustness analysis result.</summary>
    public RobustnessResult? Robustness { get; init; }

    /// <summary>Pre-computed threat cards.</summary>
    public IReadOnlyList<ThreatCard>? Threats { get; init; }
}

/// <summary>
/// Engine for computing decision brief data from a decision tree model.
/// </summary>
public static class DecisionBriefEngine
{
    /// <summary>Compute all data needed for a decision brief.</summary>
    public static DecisionBriefData Compute(DecisionTreeModel model, DecisionBriefOptions options)
    {
        // The compiled root is reused below for strategy analysis, the risk profile and full-tree
        // EVPI, so all figures describe the same compiled tree.
        var rootNode = model.Compile();
        var rollback = rootNode.Rollback();
        var rootEv = rollback.ExpectedValue;
        var maximize = model.Settings.Maximize;

        // Collect optimal decisions (node name → chosen branch, in tree hierarchy order)
        var optimalDecisions = new List<OptimalDecision>();
        var decisionNodeCount = 0;
        // This is the compiled root's name whatever its node type, not necessarily the first
        // decision node found below.
        var rootDecisionName = rootNode.Name;
        // Only decision nodes reached along the optimal policy are counted. Unchosen branches of a
        // decision are never visited, so this is not the total number of decision nodes in the
        // tree.
        CollectOptimalDecisions(rollback, optimalDecisions, ref decisionNodeCount);

        // Strategy analysis
        var analyzer = new StrategyAnalyzer();
        var strategies = analyzer.Analyze(rootNode);
        // The sort direction follows the objective, so index 0 is always the best strategy and
        // index 1 the runner-up.
        var sorted = maximize
            ? strategies.Strategies.OrderByDescending(s => s.ExpectedValue).ToList()
            : strategies.Strategies.OrderBy(s => s.ExpectedValue).ToList();
        var best = sorted.FirstOrDefault();
        var secondBest = sorted.Count > 1 ? sorted[1] : null;
        // The margin is taken from the rollback EV, not from best.ExpectedValue, and is unsigned.
        // For example, root 120 and runner-up 100 give a margin of 20 and 20%. Root 10 and
        // runner-up -50 give 60 and 120%.
        var evMargin = secondBest is not null ? Math.Abs(rootEv - secondBest.ExpectedValue) : 0;
        // A runner-up EV within 1e-12 of zero would make the percentage meaningless or infinite,
        // so it is reported as 0.
        var evMarginPct = secondBest is not null && Math.Abs(secondBest.ExpectedValue) > 1e-12
            ? evMargin / Math.Abs(secondBest.ExpectedValue) * 100 : 0;

        // Choices are joined in the dictionary's enumeration order. "N/A" appears only when the
        // analyzer returned no strategies.
        var optimalStrategy = best is not null ? string.Join(" / ", best.Choices.Values) : "N/A";

        // Risk snapshot
        RiskProfile? riskProfile = null;
        double? evpi = null;
        double? evwpi = null;
        double pLoss = 0;
        if (options.IncludeRiskSnapshot)
        {
            var gen = new RiskProfileGenerator();
            riskProfile = gen.Generate(rootNode);
            // Only strictly negative payoffs count as loss, so a zero payoff adds nothing. When
            // the snapshot is off, PLoss stays 0.
            pLoss = riskProfile.Entries.Where(e => e.Payoff < 0).Sum(e => e.Probability);

            // EVPI is skipped for MCDA models because their root value is a normalized score, not
            // a monetary EV.
            if (model.Settings.CalculationMethod != CalculationMethod.Mcda)
            {
                // Any failure here leaves both Evpi and Evwpi null, and the rest of the brief is
                // still produced.
                try
                {
                    var voiEngine = new ValueOfInformation();
                    evpi = voiEngine.ComputeFullTreeEVPI(rootNode);
                    // EVwPI is the root EV improved by EVPI: plus when maximizing, minus when
                    // minimizing. For example, root 100 and EVPI 15 give 115 when maximizing.
                    evwpi = maximize ? rootEv + (evpi ?? 0) : rootEv - (evpi ?? 0);
                }
                catch { /* Silent */ }
            }
        }

        // Top drivers
        IReadOnlyList<SensitivityDriver>? drivers = null;
        if (options.IncludeKeyDrivers)
        {
            drivers = ComputeTopDrivers(model, 5);
        }

        // Robustness & Threats
        RobustnessResult? robustness = null;
        IReadOnlyList<ThreatCard>? threats = null;
        // Robustness needs a runner-up to compare against, so it is skipped when fewer than two
        // strategies exist.
        if (options.IncludeThreats && sorted.Count >= 2)
        {
            try
            {
                robustness = new RobustnessAnalyzer().Analyze(model);
                // Cards are ordered by ascending EVGap, so the three with the smallest gap are
                // kept.
                threats = robustness.ThreatCards.OrderBy(t => t.EVGap).Take(3).ToList();
            }
            catch { /* Silent fallback */ }
        }

        // Parse utility config
        var isMcda = model.Settings.CalculationMethod == CalculationMethod.Mcda;
        // Utility counts as active only when a config exists and its type is not exactly "Linear".
        // The comparison is ordinal and case-sensitive.
        var isUtility = model.Settings.UtilityConfig is not null &&
                         model.Settings.UtilityConfig.FunctionType != "Linear";

        return new DecisionBriefData
        {
            ModelName = model.Settings.ModelName ?? "Untitled",
            RootEV = rootEv,
            OptimalStrategy = optimalStrategy,
            OptimalDecisions = optimalDecisions,
            DecisionNodeCount = decisionNodeCount,
            RootDecisionName = rootDecisionName,
            Maximize = maximize,
            IsMcda = isMcda,
            IsUtility = isUtility,
            UtilityType = model.Settings.UtilityConfig?.FunctionType,
            UtilityRiskTolerance = model.Settings.UtilityConfig?.RiskTolerance ?? 0,
            Strategies = sorted,
            SecondBestStrategy = secondBest,
            EvMargin = evMargin,
            EvMarginPct = evMarginPct,
            Drivers = drivers,
            RiskProfile = riskProfile,
            Evpi = evpi,
            Evwpi = evwpi,
            PLoss = pLoss,
            Robustness = robustness,
            Threats = threats
        };
    }

    /// <summary>
    /// Walk the rolled-back tree and collect (node-name, selected-branch) pairs in tree hierarchy order.
    /// </summary>
    private static void CollectOptimalDecisions(
        RollbackResult rollback,
        List<OptimalDecision> decisions,
        ref int decisionNodeCount)
    {
        if (rollback.Node is DecisionNode dn)
        {
            decisionNodeCount++;
            var selected = rollback.SelectedDecisionOption;
            // A decision node without a selection is still counted, but it adds no entry and
            // nothing beneath it is visited.
            if (selected is not null)
            {
                decisions.Add(new OptimalDecision(dn.Name, selected));
                // Recurse into the chosen child only
                if (rollback.Children?.TryGetValue(selected, out var chosen) == true)
                {
                    CollectOptimalDecisions(chosen, decisions, ref decisionNodeCount);
                    return;
                }
            }
        }
        else if (rollback.Children is not null)
        {
            // Non-decision node: recurse into all children
            foreach (var child in rollback.Children.Values)
            {
                // Every outcome of a chance node is walked, so decisions under each outcome are
                // listed in child enumeration order.
                CollectOptimalDecisions(child, decisions, ref decisionNodeCount);
            }
        }
    }

    /// <summary>Compute key sensitivity drivers, deduped by label (max range per label).</summary>
    private static IReadOnlyList<SensitivityDriver> ComputeTopDrivers(
        DecisionTreeModel model, int maxDrivers)
    {
        // Get all inputs with default ±25% range, 11 steps
        var inputs = SensitivityAnalyzer.GetAllInputs(model, rangeFraction: 0.25, steps: 11);
        if (inputs.Count == 0)
            return Array.Empty<SensitivityDriver>();

        var analyzer = new SensitivityAnalyzer();
        var raw = new List<SensitivityDriver>();

        foreach (var input in inputs)
        {
            // Skip decision nodes (choice changes are not numeric drivers)
            if (model.Nodes.TryGetValue(input.NodeId, out var node) &&
                node is DecisionNodeDefinition)
                continue;

            // A failure in one input drops only that input. The remaining inputs are still
            // analyzed.
            try
            {
                var result = analyzer.AnalyzeOneWay(model, input);
                // At least two data points are needed to form a low/high range.
                if (result.DataPoints.Count < 2) continue;

                var evLow = result.DataPoints.Min(dp => dp.ExpectedValue);
                var evHigh = result.DataPoints.Max(dp => dp.ExpectedValue);
                var evRange = evHigh - evLow;
                // Inputs that move the EV by less than 1e-10 are treated as having no effect.
                if (evRange < 1e-10) continue;

                var label = input.Label ?? input.ParameterName;
                var cleanLabel = NarrativeContext.StripParameterPrefix(label);
                // The type is read from the unstripped label, because stripping may remove the
                // "probability:" prefix.
                var paramType = label.StartsWith("probability:", StringComparison.OrdinalIgnoreCase)
                    ? "probability" : "value";

                // A missing base value is reported as 0.
                raw.Add(new SensitivityDriver(cleanLabel, input.BaseValue ?? 0, evLow, evHigh,
                    evRange, result.DecisionChanged, paramType));
            }
            catch
            {
                // Skip inputs that fail
            }
        }

        // Dedupe by label: keep only the driver with max range per label
        var deduped = raw
            .GroupBy(d => d.Label)
            .Select(g => g.OrderByDescending(d => d.EvRange).First())
            .OrderByDescending(d => d.EvRange)
            .Take(maxDrivers)
            .ToList();

        return deduped;
    }
}
