/*
 * Searches for parameter changes that would make a chosen strategy of a decision tree optimal, or
 * push expected value past a threshold, and returns them as ranked recipes. Compute compiles and
 * analyzes the model and returns early when the target is already met. Otherwise it gathers a wide
 * range for every nonzero value and fractional branch probability, keeps the inputs that move the
 * target-versus-optimal comparison, and stores divergence context in static fields.
 * Single-parameter recipes come from bisecting each input from its current value toward both
 * bounds; two- and three-parameter recipes come from alternating bisection seeded by those
 * results. Each candidate is checked by EvaluateTarget on a cloned, recompiled model, and
 * RankRecipes scores, deduplicates and caps the list before Compute clears the static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelvaNia.Core;

public static class ForceToOutcomeEngine
{
    /// <summary>
    /// A bisection loop stops after 30 halvings, or earlier once the bracket is narrower than
    /// Tolerance scaled by max(1, |from|).
    /// </summary>
    private const int MaxBisectionIterations = 30;
    /// <summary>
    /// Slack for threshold comparisons and the relative bracket width that ends bisection;
    /// comparisons between strategies or options use a separate 0.001.
    /// </summary>
    private const double Tolerance = 1e-6;
    /// <summary>
    /// Only the first 20 effective inputs, in discovery order, get single-parameter searches.
    /// </summary>
    private const int MaxSingleRecipeParams = 20;
    /// <summary>
    /// Pairs are drawn from the first 8 priority keys, so there are at most 28 pairs.
    /// </summary>
    private const int MaxTwoParamCandidates = 8;
    /// <summary>
    /// Triples are drawn from the first 6 priority keys, so there are at most 20 triples.
    /// </summary>
    private const int MaxThreeParamCandidates = 6;
    /// <summary>
    /// Each multi-parameter search sweeps every parameter this many times, re-bisecting one while
    /// the rest hold their latest values.
    /// </summary>
    private const int AlternatingBisectionCycles = 3;
    /// <summary>
    /// RankRecipes never returns more recipes than this.
    /// </summary>
    private const int MaxRecipesToReturn = 5;

    // Model context for targeted gap evaluation (set by Compute())
    private static string? _divergenceDecisionName;
    private static string? _targetOptionName;
    private static string? _optimalOptionName;
    /// <summary>
    /// Target strategy's choices keyed by decision; the local path of EvaluateTarget scores the
    /// target with this policy, and it is set in the same step as the three divergence fields.
    /// </summary>
    private static Dictionary<string, string>? _targetChoices;
    /// <summary>
    /// Per branch name, how many chance nodes use it; FormatParamName reads it to decide whether a
    /// label needs its node name.
    /// </summary>
    private static Dictionary<string, int>? _branchNameCounts;
    /// <summary>
    /// While non-null, FormatParamName produces disambiguated names; Compute sets it before
    /// parameter discovery and nulls it before returning recipes.
    /// </summary>
    private static DecisionTreeModel? _disambigModel;

    /// <summary>
    /// Runs the whole search for one model: gap and parameter list describe the current state,
    /// while Recipes lists changes found to reach the target. Static context is set partway through
    /// and cleared at the end, so EvaluateTarget's local shortcut and disambiguated names apply
    /// only to calls made from inside this method.
    /// </summary>
    public static ForceToOutcomeResult Compute(DecisionTreeModel model, ForceToOutcomeOptions options)
    {
        // 1. Compile and evaluate
        var tree = model.Compile();
        // The rollback result is used only as the fallback EV when the table has no optimal
        // strategy.
        var rollback = tree.Rollback();
        var analyzer = new StrategyAnalyzer();
        var table = analyzer.Analyze(tree);

        // Check if model is a minimization
        bool isMinimize = (tree is DecisionNode dn && !dn.Maximize);

        // Check if MCDA model (narrative handles score semantics differently)
        bool isMcda = model.Settings.CalculationMethod == CalculationMethod.Mcda;

        Strategy optStrategy = table.OptimalStrategy;
        // Strategy names are choice values joined by " / ", and target lookup compares against
        // this exact string.
        string currentOptimalStrategy = FormatStrategyName(optStrategy);
        double currentOptimalEV = optStrategy?.ExpectedValue ?? rollback.ExpectedValue;

        string? modelName = model.Settings.ModelName ?? "Untitled";

        // Find target strategy if specified
        Strategy? targetStrategy = null;
        double? currentTargetEV = null;
        // The target is matched by exact formatted name. An unknown name leaves targetStrategy
        // null, so the met-checks judge only the threshold, while EvaluateGap reports
        // double.MaxValue for it.
        if (options.TargetStrategyName != null)
        {
            targetStrategy = table.Strategies.FirstOrDefault(s =>
                FormatStrategyName(s) == options.TargetStrategyName);
            if (targetStrategy != null)
                currentTargetEV = targetStrategy.ExpectedValue;
        }

        // --- Narrative context ---
        var cleanTargetName = options.TargetStrategyName != null
            ? NarrativeContext.CleanStrategyName(options.TargetStrategyName)
            : null;
        var cleanOptimalName = NarrativeContext.CleanStrategyName(currentOptimalStrategy);

        // Find divergence between target and optimal strategies
        string? commonPrefix = null;
        string? targetDivergence = null;
        string? optimalDivergence = null;
        string? divergenceDecision = null;

        // Divergence is described only when both strategies exist; otherwise all four narrative
        // fields stay null and EvaluateTarget never takes its local shortcut.
        if (targetStrategy != null && optStrategy != null)
        {
            var div = DescribeStrategyDivergence(targetStrategy, optStrategy, model);
            commonPrefix = div.CommonPrefix;
            targetDivergence = div.TargetDivergence;
            optimalDivergence = div.OptimalDivergence;
            divergenceDecision = div.DecisionName;
        }

        // Checked on the unmodified model; when true, the search is skipped and the result carries
        // no parameters, recipes or gap. With a found target, no threshold and MustBeOptimal off,
        // this is always true.
        bool isTargetAlreadyMet = IsTargetMet(table, targetStrategy, options, isMinimize);

        if (isTargetAlreadyMet)
        {
            return new ForceToOutcomeResult
            {
                ModelName = modelName,
                CurrentOptimalStrategy = currentOptimalStrategy,
                CurrentOptimalEV = currentOptimalEV,
                TargetStrategyName = options.TargetStrategyName,
                TargetEV = options.EvThreshold,
                CurrentTargetEV = currentTargetEV,
                GapToTarget = null,
                Parameters = new List<ForceParameterInfo>(),
                IsAchievable = false,
                IsAlreadyMet = true,
                Recipes = new List<Recipe>(),
                IsMcda = isMcda,
                IsMinimize = isMinimize,
                CleanTargetName = cleanTargetName,
                CleanOptimalName = cleanOptimalName,
                CommonPrefix = commonPrefix,
                TargetDivergence = targetDivergence,
                OptimalDivergence = optimalDivergence,
                DivergenceDecision = divergenceDecision,
            };
        }

        // 2. Collect watchlist parameters (sensitivity candidates)
        _branchNameCounts = BuildBranchNameCounts(model);
        // Name context must be set before any FormatParamName call, so labels of branches shared
        // across chance nodes include their node name.
        _disambigModel = model;
        // Candidates cover every nonzero value and every strictly fractional probability;
        // FilterEffectiveInputs then drops those whose full range leaves the comparison unchanged.
        // The parameter list below reports all candidates, but only effective ones are searched.
        var inputs = GetWideRangeInputs(model);

        // 3. Filter to only parameters that affect the relevant strategy subtree
        var effectiveInputs = FilterEffectiveInputs(model, inputs, targetStrategy, optStrategy, options, isMinimize);

        // Build parameter info list
        var outputParams = inputs.Select(i =>
        {
            // Probability ranges are reported as 0.01 to 0.99 whatever the input's own bounds,
            // matching the bounds the searches use.
            double currentValue = SensitivityAnalyzer.GetCurrentValue(model, i.NodeId, i.ParameterName);
            bool isProb = i.ParameterName.StartsWith("probability:", StringComparison.OrdinalIgnoreCase);
            return new ForceParameterInfo
            {
                Name = FormatParamName(i),
                CurrentValue = currentValue,
                RangeLow = isProb ? 0.01 : i.MinValue,
                RangeHigh = isProb ? 0.99 : i.MaxValue,
                IsProbability = isProb,
            };
        }).ToList();

        // Gap to target
        double? gap = null;
        // Gap priority: threshold minus target EV, else threshold minus optimal EV, else optimal
        // minus target EV. A threshold of 100 with the target at 80 gives 20; with no threshold,
        // optimal 120 and target 80 give 40. The same formulas are used for minimizing models.
        if (options.EvThreshold != null && currentTargetEV != null)
            gap = options.EvThreshold.Value - currentTargetEV.Value;
        else if (options.EvThreshold != null)
            gap = options.EvThreshold.Value - currentOptimalEV;
        else if (currentTargetEV != null)
            gap = currentOptimalEV - currentTargetEV.Value;

        // Store divergence context for targeted EvaluateGap
        _divergenceDecisionName = divergenceDecision;
        // These must be set before the recipe searches, because every EvaluateTarget call reads
        // them.
        _targetOptionName = targetDivergence;
        _optimalOptionName = optimalDivergence;
        _targetChoices = targetStrategy?.Choices.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

        // The starting nearest gap is the absolute current gap; single-parameter probing replaces
        // it only with a smaller EvaluateGap result.
        double? nearestGap = gap is null ? null : Math.Abs(gap.Value);
        string? nearestParam = null;

        // 4a. Single-parameter recipes
        var singleRecipes = FindSingleParameterRecipes(model, effectiveInputs, options, isMinimize, ref nearestGap, ref nearestParam);

        // 4b. Two-parameter recipes
        var multiRecipes = new List<Recipe>();
        // Multi-parameter search reuses the single-parameter thresholds for ordering and starting
        // values, so it must run after them.
        if (options.MaxParamsPerRecipe >= 2)
        {
            multiRecipes = FindMultiParameterRecipes(model, effectiveInputs, options, isMinimize, singleRecipes);
        }

        // 5. Rank and deduplicate
        var allRecipes = RankRecipes(singleRecipes.Concat(multiRecipes));

        // After this, FormatParamName falls back to plain labels and EvaluateTarget to full-tree
        // checks.
        _disambigModel = null;
        _branchNameCounts = null;
        _divergenceDecisionName = null;
        _targetOptionName = null;
        _optimalOptionName = null;
        _targetChoices = null;

        // NearestGap and NearestParam are reported only when no recipe was found.
        return new ForceToOutcomeResult
        {
            ModelName = modelName,
            CurrentOptimalStrategy = currentOptimalStrategy,
            CurrentOptimalEV = currentOptimalEV,
            TargetStrategyName = options.TargetStrategyName,
            TargetEV = options.EvThreshold,
            CurrentTargetEV = currentTargetEV,
            GapToTarget = gap,
            Parameters = outputParams,
            IsAchievable = allRecipes.Count > 0,
            IsAlreadyMet = false,
            Recipes = allRecipes,
            NearestGap = allRecipes.Count > 0 ? null : nearestGap,
            NearestParam = allRecipes.Count == 0 ? nearestParam : null,
            IsMcda = isMcda,
            IsMinimize = isMinimize,
            CleanTargetName = cleanTargetName,
            CleanOptimalName = cleanOptimalName,
            CommonPrefix = commonPrefix,
            TargetDivergence = targetDivergence,
            OptimalDivergence = optimalDivergence,
            DivergenceDecision = divergenceDecision,
        };
    }

    // --- Effective-input filtering ---

    /// <summary>
    /// Finds parameters whose variation affects the strategy divergence between
    /// the target and optimal strategies. Parameters that don't change the
    /// recommendation spread are excluded from recipes to avoid confusing results.
    /// </summary>
    private static List<SensitivityInput> FilterEffectiveInputs(
        DecisionTreeModel model,
        List<SensitivityInput> allInputs,
        Strategy? targetStrategy,
        Strategy? optimalStrategy,
        ForceToOutcomeOptions options,
        bool isMinimize)
    {
        // If no target or no optimal, can't filter
        if (targetStrategy == null || optimalStrategy == null)
            return allInputs;

        // Build choice dictionaries for quick lookup
        var targetChoices = targetStrategy.Choices.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var optimalChoices = optimalStrategy.Choices.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

        var effective = new List<SensitivityInput>();

        // Each input costs two clones and compiles, one at each end of its range, with both
        // strategies scored under fixed policies rather than re-optimized.
        foreach (var input in allInputs)
        {
            // Evaluate at both bounds with default strategy policy
            double currentValue = SensitivityAnalyzer.GetCurrentValue(model, input.NodeId, input.ParameterName);
            bool isProb = input.ParameterName.StartsWith("probability:", StringComparison.OrdinalIgnoreCase);
            double minVal = isProb ? 0.01 : input.MinValue;
            double maxVal = isProb ? 0.99 : input.MaxValue;

            // Evaluate EV of target and optimal at each bound
            DecisionTreeModel clonedModel = BoundarySearchSolver.CloneModel(model);
            SensitivityAnalyzer.ApplyParameter(clonedModel, input.NodeId, input.ParameterName, minVal);
            TreeNode minTree = clonedModel.Compile();
            double targetAtMin = StrategyAnalyzer.EvaluateWithPolicy(minTree, targetChoices);
            double optAtMin = StrategyAnalyzer.EvaluateWithPolicy(minTree, optimalChoices);
            double gapAtMin = targetAtMin - optAtMin;

            DecisionTreeModel clonedModel2 = BoundarySearchSolver.CloneModel(model);
            SensitivityAnalyzer.ApplyParameter(clonedModel2, input.NodeId, input.ParameterName, maxVal);
            TreeNode maxTree = clonedModel2.Compile();
            double targetAtMax = StrategyAnalyzer.EvaluateWithPolicy(maxTree, targetChoices);
            double optAtMax = StrategyAnalyzer.EvaluateWithPolicy(maxTree, optimalChoices);
            double gapAtMax = targetAtMax - optAtMax;

            // If the gap changes across the range, this parameter is "effective"
            const double gapTolerance = 0.001;
            // Effective when target-minus-optimal moves by more than 0.001 between the two ends; a
            // parameter that shifts both strategies equally fails this test.
            bool varies = Math.Abs(gapAtMax - gapAtMin) > gapTolerance;
            // Also considered effective if the mean EV of both strategies changes
            if (!varies && options.EvThreshold != null)
            {
                // With a threshold, a shared shift also counts: the mean EV must move by more than
                // 0.01 plus 0.1% of the parameter's current value, which is 0.06 for a current
                // value of 50.
                double meanEv = (targetAtMax + optAtMax) / 2.0;
                double meanEvMin = (targetAtMin + optAtMin) / 2.0;
                const double evTolerance = 0.01;
                varies = Math.Abs(meanEv - meanEvMin) > Math.Abs(currentValue) * 0.001 + evTolerance;
            }

            if (varies)
                effective.Add(input);
        }

        // Distinct uses SensitivityInput's own equality; an empty result leaves both recipe
        // searches with nothing to try.
        return effective.Distinct().ToList();
    }

    /// <summary>
    /// Describes how the recommended strategy differs from the target strategy:
    /// the shared prefix, and the divergent choices at the first differing decision.
    /// </summary>
    private static (string? CommonPrefix, string? TargetDivergence, string? OptimalDivergence, string? DecisionName)
        DescribeStrategyDivergence(Strategy target, Strategy optimal, DecisionTreeModel model)
    {
        var targetChoices = target.Choices;
        var optimalChoices = optimal.Choices;

        var sharedChoices = new List<string>();
        string? targetDiv = null, optimalDiv = null, decisionName = null;

        // Walks the optimal strategy's choices in enumeration order, skipping decisions absent
        // from the target. Matching choices build the prefix until the first differing decision
        // ends the walk. Optimal {D1: A, D2: X} against target {D1: A, D2: Y} gives prefix "A",
        // target "Y", optimal "X" and decision "D2".
        foreach (var kvp in optimalChoices)
        {
            var decisionId = kvp.Key;
            var optimalChoice = kvp.Value;

            if (!targetChoices.TryGetValue(decisionId, out var targetChoice))
                continue;

            if (optimalChoice == targetChoice)
            {
                sharedChoices.Add(optimalChoice);
            }
            else
            {
                targetDiv = targetChoice;
                optimalDiv = optimalChoice;
                // The choice key is returned as the decision name, and CheckLocalDecision later
                // looks for a decision node with exactly this name.
                decisionName = decisionId;
                break;
            }
        }

        // Build common prefix from shared choices
        string? commonPrefix = sharedChoices.Count > 0
            ? string.Join(" / ", sharedChoices)
            : null;

        // If no decision differs, only the prefix can be non-null.
        return (commonPrefix, targetDiv, optimalDiv, decisionName);
    }

    // --- Target-met check ---

    private static bool IsTargetMet(StrategyTable table, Strategy? targetStrategy, ForceToOutcomeOptions options, bool isMinimize)
    {
        // With a target, every active condition must hold: its EV on the right side of the
        // threshold within Tolerance, and, under MustBeOptimal, no other strategy better by more
        // than 0.001.
        if (targetStrategy != null)
        {
            double ev = targetStrategy.ExpectedValue;
            if (options.EvThreshold != null)
            {
                if (isMinimize)
                {
                    // For minimization with threshold 50, an EV of 50.00001 fails while 50.0000005
                    // passes.
                    if (ev > options.EvThreshold.Value + Tolerance) return false;
                }
                else
                {
                    if (ev < options.EvThreshold.Value - Tolerance) return false;
                }
            }
            if (options.MustBeOptimal)
            {
                foreach (var s in table.Strategies)
                {
                    // Reference comparison skips the target itself; a rival ahead by 0.001 or less
                    // still leaves the target optimal.
                    if (s == targetStrategy) continue;
                    if (isMinimize ? s.ExpectedValue < ev - 0.001 : s.ExpectedValue > ev + 0.001) return false;
                }
            }
            return true;
        }

        // No explicit target — check if model's best EV meets threshold
        if (options.EvThreshold == null)
            return false;
        // Without a target, the best strategy is compared to the threshold; Min and Max need at
        // least one strategy in the table.
        double bestEv = isMinimize
            ? table.Strategies.Min(s => s.ExpectedValue)
            : table.Strategies.Max(s => s.ExpectedValue);
        return isMinimize
            ? bestEv <= options.EvThreshold!.Value + Tolerance
            : bestEv >= options.EvThreshold!.Value - Tolerance;
    }

    // --- Targeted evaluation: check local decision first, fallback to full tree ---

    private static bool EvaluateTarget(
        DecisionTreeModel model,
        List<(SensitivityInput Input, double Value)> assignments,
        ForceToOutcomeOptions options,
        bool isMinimize,
        out double resultingEV)
    {
        // Assignments are applied in list order to a clone, which is then compiled; every call
        // pays one clone and one compile.
        var clonedModel = BoundarySearchSolver.CloneModel(model);
        foreach (var assignment in assignments)
        {
            var input = assignment.Input;
            var value = assignment.Value;
            SensitivityAnalyzer.ApplyParameter(clonedModel, input.NodeId, input.ParameterName, value);
        }
        var tree = clonedModel.Compile();

        // If we have a targeted divergence (two specific options at a decision),
        // do a local comparison instead of re-evaluating the whole tree.
        if (_divergenceDecisionName != null && _targetOptionName != null && _optimalOptionName != null)
        {
            // The local check looks only at the divergence decision, so MustBeOptimal and other
            // decisions are not consulted on this path. A null result, when the node or either
            // option is missing, falls through to the full analysis.
            var localResult = CheckLocalDecision(tree, _divergenceDecisionName,
                _targetOptionName, _optimalOptionName, isMinimize);
            if (localResult != null)
            {
                // On the local path the reported EV is the target strategy's EV in this tree.
                resultingEV = StrategyAnalyzer.EvaluateWithPolicy(tree, _targetChoices!);
                // localResult indicates whether target option is chosen at this decision
                bool achieved = localResult.Value;
                // Also verify the target's EV still meets threshold
                if (achieved && options.EvThreshold != null)
                {
                    if (isMinimize)
                        achieved = resultingEV <= options.EvThreshold.Value + Tolerance;
                    else
                        achieved = resultingEV >= options.EvThreshold.Value - Tolerance;
                }
                return achieved;
            }
        }

        // Fallback: full tree evaluation (for MCDA, multi-decision, etc.)
        var analyzer = new StrategyAnalyzer();
        // The fallback reports the best EV unless the named target is found, then the target's EV;
        // a name not found leaves target null, so IsTargetMet judges only the best EV against the
        // threshold.
        var table = analyzer.Analyze(tree);

        resultingEV = isMinimize
            ? table.Strategies.Min(s => s.ExpectedValue)
            : table.Strategies.Max(s => s.ExpectedValue);

        Strategy? target = null;
        if (options.TargetStrategyName != null)
        {
            target = table.Strategies.FirstOrDefault(s => FormatStrategyName(s) == options.TargetStrategyName);
            if (target != null)
                resultingEV = target.ExpectedValue;
        }

        return IsTargetMet(table, target, options, isMinimize);
    }

    /// <summary>
    /// Check whether the target option would be chosen at the divergence decision: it must match
    /// or beat every other option there, the optimal one among them.
    /// Returns null if the decision node can't be found or options can't be compared.
    /// </summary>
    private static bool? CheckLocalDecision(TreeNode root, string decisionName,
        string targetOption, string optimalOption, bool isMinimize)
    {
        // Searches the compiled tree by name; if names repeat, the first match in depth-first
        // order is used.
        var decision = FindDecisionNode(root, decisionName) as DecisionNode;
        if (decision == null)
            return null;

        double? targetEv = null;
        double? optimalEv = null;

        // Reads each option's child ExpectedValue; if two options share a name, the last one seen
        // sets the value.
        foreach (var option in decision.Options)
        {
            if (option.Name == targetOption)
                targetEv = option.Child.ExpectedValue;
            else if (option.Name == optimalOption)
                optimalEv = option.Child.ExpectedValue;
        }

        // Returning null rather than false lets EvaluateTarget fall back to the full tree.
        if (targetEv == null || optimalEv == null)
            return null;

        // Rivals are every option not named as the target, the optimal one included. When
        // maximizing, a target at 9.9995 against a best rival of 10 passes because 9.9995 ≥ 10 −
        // 0.001.
        var otherEvs = decision.Options.Where(o => o.Name != targetOption).Select(o => o.Child.ExpectedValue);
        double bestOtherEv = isMinimize ? otherEvs.Min() : otherEvs.Max();
        const double localTolerance = 0.001;
        return isMinimize
            ? targetEv.Value <= bestOtherEv + localTolerance
            : targetEv.Value >= bestOtherEv - localTolerance;
    }

    /// <summary>
    /// Recursively find a DecisionNode by name in the compiled tree.
    /// </summary>
    private static TreeNode? FindDecisionNode(TreeNode node, string name)
    {
        // Pre-order depth-first: a node is matched before its children, and options or branches
        // are searched in order, stopping at the first hit.
        if (node is DecisionNode dn && dn.Name == name)
            return dn;

        // Nodes that are neither decision nor chance nodes end the search along that path.
        if (node is DecisionNode d)
        {
            foreach (var option in d.Options)
            {
                var found = FindDecisionNode(option.Child, name);
                if (found != null)
                    return found;
            }
        }
        else if (node is ChanceNode c)
        {
            foreach (var branch in c.Branches)
            {
                var found = FindDecisionNode(branch.Child, name);
                if (found != null)
                    return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Shortfall to the target after applying the assignments, using a full-tree evaluation.
    /// Zero means the target is reached; larger values are further away.
    /// </summary>
    private static double EvaluateGap(
        DecisionTreeModel model,
        List<(SensitivityInput Input, double Value)> assignments,
        ForceToOutcomeOptions options,
        bool isMinimize)
    {
        // Unlike EvaluateTarget it always analyzes the whole tree and ignores the divergence
        // context; its only caller uses it to rank near misses.
        var clonedModel = BoundarySearchSolver.CloneModel(model);
        foreach (var assignment in assignments)
        {
            var input = assignment.Input;
            var value = assignment.Value;
            SensitivityAnalyzer.ApplyParameter(clonedModel, input.NodeId, input.ParameterName, value);
        }
        var tree = clonedModel.Compile();

        var analyzer = new StrategyAnalyzer();
        var table = analyzer.Analyze(tree);

        if (options.TargetStrategyName != null)
        {
            var target = table.Strategies.FirstOrDefault(s => FormatStrategyName(s) == options.TargetStrategyName);
            // A named target missing from the table yields the largest possible gap, so it becomes
            // the nearest gap only when none was recorded before.
            if (target == null)
                return double.MaxValue;

            // With only one strategy, the Where filter leaves nothing and the target's own EV is used.
            double bestOther = isMinimize
                ? table.Strategies.Where(s => s != target).Select(s => s.ExpectedValue).DefaultIfEmpty(target.ExpectedValue).Min()
                : table.Strategies.Where(s => s != target).Select(s => s.ExpectedValue).DefaultIfEmpty(target.ExpectedValue).Max();
            // Positive when a rival beats the target, whatever MustBeOptimal says. When
            // maximizing, target 80, best rival 95 and threshold 90 give a rival gap of 15 and a
            // threshold gap of 10; the larger, 15, is returned.
            double gap = isMinimize ? target.ExpectedValue - bestOther : bestOther - target.ExpectedValue;

            if (options.EvThreshold != null)
            {
                double floorGap = isMinimize
                    ? target.ExpectedValue - options.EvThreshold.Value
                    : options.EvThreshold.Value - target.ExpectedValue;
                gap = Math.Max(gap, floorGap);
            }
            // Clamped at zero, so a target that beats every rival and meets the threshold returns
            // 0.
            return Math.Max(0, gap);
        }

        // Without a target only the threshold matters: maximizing with best 70 and threshold 90
        // gives 20.
        double bestEv = isMinimize
            ? table.Strategies.Min(s => s.ExpectedValue)
            : table.Strategies.Max(s => s.ExpectedValue);
        // With no target strategy and no threshold, no gap can be measured.
        if (options.EvThreshold == null)
            return double.MaxValue;
        return isMinimize
            ? Math.Max(0, bestEv - options.EvThreshold!.Value)
            : Math.Max(0, options.EvThreshold!.Value - bestEv);
    }

    // --- Single-parameter search ---

    private static List<Recipe> FindSingleParameterRecipes(
        DecisionTreeModel model,
        List<SensitivityInput> inputs,
        ForceToOutcomeOptions options,
        bool isMinimize,
        ref double? nearestGap,
        ref string? nearestParam)
    {
        var recipes = new List<Recipe>();
        // Inputs past the first 20 are never searched, so the order from GetWideRangeInputs and
        // the filter decides which ones are skipped.
        int maxParams = Math.Min(inputs.Count, MaxSingleRecipeParams);

        for (int i = 0; i < maxParams; i++)
        {
            var input = inputs[i];
            double currentValue = SensitivityAnalyzer.GetCurrentValue(model, input.NodeId, input.ParameterName);
            bool isProb = input.ParameterName.StartsWith("probability:", StringComparison.OrdinalIgnoreCase);
            double minVal = isProb ? 0.01 : input.MinValue;
            double maxVal = isProb ? 0.99 : input.MaxValue;

            // Bisect for each boundary
            var highThreshold = BisectForTarget(model, input, currentValue, maxVal, options, isMinimize);
            // Each direction bisects from the current value toward one bound and returns the
            // passing value nearest the current one, or null when even the bound fails.
            var lowThreshold = BisectForTarget(model, input, currentValue, minVal, options, isMinimize);

            // If the bisection found no threshold at either boundary, probe the extremes
            // directly to find the best achievable gap (useful when impossible but informative).
            if (highThreshold == null && lowThreshold == null)
            {
                // Probing both extremes costs two full analyses per unreachable input and only
                // feeds NearestGap and NearestParam.
                for (int scanIdx = 0; scanIdx < 2; scanIdx++)
                {
                    var probeVal = scanIdx == 0 ? minVal : maxVal;
                    var probe = new List<(SensitivityInput Input, double Value)> { (input, probeVal) };
                    double probeGap = EvaluateGap(model, probe, options, isMinimize);
                    if (nearestGap == null || probeGap < nearestGap.Value)
                    {
                        nearestGap = probeGap;
                        nearestParam = FormatParamName(input);
                    }
                }
            }

            // Pick the closer threshold
            double? bestThreshold = null;
            if (highThreshold != null && lowThreshold != null)
            {
                // Ties pick the low side because the comparison is strict. With current 50, a high
                // threshold of 60 and a low one of 45, the distances 10 and 5 choose 45.
                bestThreshold = Math.Abs(highThreshold.Value - currentValue) <
                                Math.Abs(lowThreshold.Value - currentValue)
                                ? highThreshold
                                : lowThreshold;
            }
            else
            {
                bestThreshold = highThreshold ?? lowThreshold;
            }

            if (bestThreshold != null)
            {
                var assignments = new List<(SensitivityInput Input, double Value)>
                {
                    (input, bestThreshold.Value)
                };
                // Re-evaluated only to obtain the resulting EV; the pass flag is ignored because
                // bisection already saw this value pass.
                EvaluateTarget(model, assignments, options, isMinimize, out var resultingEV);
                recipes.Add(new Recipe
                {
                    Adjustments = new List<ParameterAdjustment>
                    {
                        new()
                        {
                            NodeId = input.NodeId,
                            ParameterName = input.ParameterName,
                            DisplayName = FormatParamName(input),
                            CurrentValue = currentValue,
                            RequiredValue = bestThreshold.Value,
                            IsProbability = isProb,
                        },
                    },
                    ResultingEV = resultingEV,
                });
            }
        }

        return recipes;
    }

    /// <summary>
    /// Finds where the target first becomes met when moving the input from 'from' toward 'to'. The
    /// 'to' end must pass or null is returned; a passing 'from' is returned as is. Otherwise
    /// bisection keeps low failing and high passing and returns high, assuming one switch between
    /// the ends; with several it settles on one of them. From 50 to 100 the stop width is 5e-5,
    /// reached after 20 halvings since 50/2^20 ≈ 4.8e-5.
    /// </summary>
    private static double? BisectForTarget(
        DecisionTreeModel model,
        SensitivityInput input,
        double from,
        double to,
        ForceToOutcomeOptions options,
        bool isMinimize)
    {
        // First check if target is met at 'to'
        var singleAssignment = new List<(SensitivityInput Input, double Value)> { (input, to) };
        bool metAtMax = EvaluateTarget(model, singleAssignment, options, isMinimize, out _);

        if (!metAtMax)
            return null; // not reachable in this direction

        singleAssignment = new List<(SensitivityInput Input, double Value)> { (input, from) };
        // A passing current value means no change is needed in this direction.
        if (EvaluateTarget(model, singleAssignment, options, isMinimize, out _))
            return from; // The starting value itself is the answer

        // Bisect
        double low = from;
        double high = to;

        for (int iter = 0; iter < MaxBisectionIterations; iter++)
        {
            double mid = (low + high) / 2.0;
            var assign = new List<(SensitivityInput Input, double Value)> { (input, mid) };
            if (EvaluateTarget(model, assign, options, isMinimize, out _))
            {
                high = mid;
            }
            else
            {
                low = mid;
            }

            if (Math.Abs(high - low) < Tolerance * Math.Max(1.0, Math.Abs(from)))
                break;
        }

        return high;
    }

    // --- Multi-parameter recipe search ---

    private static List<Recipe> FindMultiParameterRecipes(
        DecisionTreeModel model,
        List<SensitivityInput> inputs,
        ForceToOutcomeOptions options,
        bool isMinimize,
        List<Recipe> singleRecipes)
    {
        // Same "NodeId:ParameterName" format as NodeParamKey, so keys from single recipes and from
        // inputs match.
        static string InputKey(SensitivityInput input) => $"{input.NodeId}:{input.ParameterName}";

        var results = new List<Recipe>();

        // Use single-param thresholds as priority for alternating bisection
        var priorityOrder = singleRecipes
            .SelectMany(r => r.Adjustments)
            .OrderBy(a => a.NormalizedShift)
            .Select(a => NodeParamKey(a))
            .Distinct()
            .ToList();

        // If two inputs share a key, the first one wins the lookup.
        var inputByKey = new Dictionary<string, SensitivityInput>(StringComparer.Ordinal);
        foreach (var input in inputs)
            inputByKey.TryAdd(InputKey(input), input);

        // Priority keys start with parameters that have single-parameter thresholds, smallest
        // NormalizedShift first, then every remaining input in discovery order; this order decides
        // which inputs fall within the pair and triple caps.
        foreach (var input in inputs)
        {
            var key = InputKey(input);
            if (!priorityOrder.Contains(key))
                priorityOrder.Add(key);
        }

        // Two-parameter recipes
        int maxCandidates = Math.Min(priorityOrder.Count, MaxTwoParamCandidates);
        // Each pair i<j is tried once; with 8 keys that is 28 searches, each running three sweeps
        // of two bisections on cloned models.
        for (int i = 0; i < maxCandidates; i++)
        {
            for (int j = i + 1; j < maxCandidates; j++)
            {
                // Keys without a matching input are skipped.
                if (inputByKey.TryGetValue(priorityOrder[i], out var inputI) &&
                    inputByKey.TryGetValue(priorityOrder[j], out var inputJ))
                {
                    var recipe = FindMultiParamRecipe(
                        model,
                        new[] { inputI, inputJ },
                        singleRecipes,
                        options,
                        isMinimize);

                    if (recipe != null)
                        results.Add(recipe);
                }
            }
        }

        // Three-parameter recipes (only if user allows more than 2)
        if (options.MaxParamsPerRecipe >= 3)
        {
            // The pair and triple passes are independent, so a triple may contain a pair that
            // already produced a recipe.
            int maxTriCandidates = Math.Min(priorityOrder.Count, MaxThreeParamCandidates);
            for (int i = 0; i < maxTriCandidates; i++)
                for (int j = i + 1; j < maxTriCandidates; j++)
                    for (int k = j + 1; k < maxTriCandidates; k++)
                    {
                        if (inputByKey.TryGetValue(priorityOrder[i], out var inputI) &&
                            inputByKey.TryGetValue(priorityOrder[j], out var inputJ) &&
                            inputByKey.TryGetValue(priorityOrder[k], out var inputK))
                        {
                            var recipe = FindMultiParamRecipe(
                                model,
                                new[] { inputI, inputJ, inputK },
                                singleRecipes,
                                options,
                                isMinimize);

                            if (recipe != null)
                                results.Add(recipe);
                        }
                    }
        }

        return results;
    }

    /// <summary>
    /// Coordinate search for one parameter set: each value starts halfway between its current value
    /// and its single-parameter threshold, or at its range midpoint, then three sweeps re-bisect
    /// each parameter across its whole range with the others fixed. The final values must pass
    /// EvaluateTarget; tiny changes are dropped, and a set with no change left gives null. Current
    /// 50 with a single threshold of 70 starts at 60; a probability without one starts at 0.5.
    /// </summary>
    private static Recipe? FindMultiParamRecipe(
        DecisionTreeModel model,
        SensitivityInput[] paramInputs,
        List<Recipe> singleRecipes,
        ForceToOutcomeOptions options,
        bool isMinimize)
    {
        int n = paramInputs.Length;
        var values = new double[n];
        var originals = new double[n];
        var isProbArr = new bool[n];

        // Initialize from single-param recipe thresholds or midpoint of range
        for (int i = 0; i < n; i++)
        {
            originals[i] = SensitivityAnalyzer.GetCurrentValue(model, paramInputs[i].NodeId, paramInputs[i].ParameterName);
            isProbArr[i] = paramInputs[i].ParameterName.StartsWith("probability:", StringComparison.OrdinalIgnoreCase);

            // Only the first matching adjustment among the single recipes seeds the start.
            var existingAdj = singleRecipes
                .SelectMany(r => r.Adjustments)
                .FirstOrDefault(a => a.NodeId == paramInputs[i].NodeId && a.ParameterName == paramInputs[i].ParameterName);
            if (existingAdj != null)
                values[i] = (originals[i] + existingAdj.RequiredValue) / 2.0;
            else
            {
                double minVal = isProbArr[i] ? 0.01 : paramInputs[i].MinValue;
                double maxVal = isProbArr[i] ? 0.99 : paramInputs[i].MaxValue;
                values[i] = (minVal + maxVal) / 2.0;
            }
        }

        for (int cycle = 0; cycle < AlternatingBisectionCycles; cycle++)
        {
            for (int i = 0; i < n; i++)
            {
                double minVal = isProbArr[i] ? 0.01 : paramInputs[i].MinValue;
                double maxVal = isProbArr[i] ? 0.99 : paramInputs[i].MaxValue;

                // Bisect param i holding others fixed
                var fixedAssignments = new List<(SensitivityInput Input, double Value)>();
                for (int j = 0; j < n; j++)
                {
                    if (j != i)
                        fixedAssignments.Add((paramInputs[j], values[j]));
                }

                var result = BisectWithFixed(model, paramInputs[i], minVal, maxVal, fixedAssignments, options, isMinimize);
                // A failed bisection keeps the previous value, so a parameter may stay at its
                // starting point.
                if (result != null)
                    values[i] = result.Value;
            }
        }

        // Final check
        var allAssignments = new List<(SensitivityInput Input, double Value)>();
        for (int i = 0; i < n; i++)
            allAssignments.Add((paramInputs[i], values[i]));

        // The pass flag and ResultingEV come from all values, including any that the loop below
        // leaves out as tiny.
        if (!EvaluateTarget(model, allAssignments, options, isMinimize, out var resultingEV))
            return null;

        // Build recipe
        var adjustments = new List<ParameterAdjustment>();
        for (int i = 0; i < n; i++)
        {
            // Tiny means under 0.001 for probabilities, else under max(1, 0.1% of the current
            // value): current 50 gives 1, so a move from 50 to 50.8 is dropped, while current 5000
            // gives 5.
            double tinyChange = isProbArr[i] ? 0.001 : Math.Max(1, Math.Abs(originals[i]) * 0.001);
            if (Math.Abs(values[i] - originals[i]) < tinyChange)
                continue;
            adjustments.Add(new ParameterAdjustment
            {
                NodeId = paramInputs[i].NodeId,
                ParameterName = paramInputs[i].ParameterName,
                DisplayName = FormatParamName(paramInputs[i]),
                CurrentValue = originals[i],
                RequiredValue = values[i],
                IsProbability = isProbArr[i],
            });
        }

        // A recipe may keep fewer adjustments than parameters tried, and RankRecipes then groups
        // it with recipes of that smaller size.
        if (adjustments.Count == 0)
            return null;

        return new Recipe { Adjustments = adjustments, ResultingEV = resultingEV };
    }

    /// <summary>
    /// Bisection runs across the whole range [from, to] instead of starting from the current value.
    /// The result is the passing value nearest the failing end, given the fixed values.
    /// </summary>
    private static double? BisectWithFixed(
        DecisionTreeModel model,
        SensitivityInput input,
        double from,
        double to,
        List<(SensitivityInput Input, double Value)> fixedAssignments,
        ForceToOutcomeOptions options,
        bool isMinimize)
    {
        // The tested input takes the last slot of a copy of the fixed list, and each probe
        // overwrites only that slot.
        var assignments = new List<(SensitivityInput Input, double Value)>(fixedAssignments);
        assignments.Add((input, to));
        // If the 'to' end fails but 'from' passes, the ends are swapped so 'to' is always the
        // passing end; if both fail there is nothing to bracket.
        if (!EvaluateTarget(model, assignments, options, isMinimize, out _))
        {
            assignments[^1] = (input, from);
            if (!EvaluateTarget(model, assignments, options, isMinimize, out _))
                return null; // target not met at either end with these fixed values
            (from, to) = (to, from);
        }

        assignments[^1] = (input, from);
        // A passing 'from' is returned directly, which places the value at a range bound.
        if (EvaluateTarget(model, assignments, options, isMinimize, out _))
            return from;

        double low = from;
        double high = to;

        // Same invariant and stop rule as BisectForTarget: low fails, high passes, and the bracket
        // closes to Tolerance times max(1, |from|).
        for (int iter = 0; iter < MaxBisectionIterations; iter++)
        {
            double mid = (low + high) / 2.0;
            assignments[^1] = (input, mid);
            if (EvaluateTarget(model, assignments, options, isMinimize, out _))
            {
                high = mid;
            }
            else
            {
                low = mid;
            }

            if (Math.Abs(high - low) < Tolerance * Math.Max(1.0, Math.Abs(from)))
                break;
        }

        return high;
    }

    // --- Ranking & deduplication ---

    internal static string NodeParamKey(ParameterAdjustment a) => $"{a.NodeId}:{a.ParameterName}";

    /// <summary>
    /// Scores every recipe, labels its difficulty, keeps the cheapest recipe per distinct parameter
    /// set, and returns at most five ordered by parameter count then score. The first pass takes
    /// the best recipe of each count, then remaining slots fill from the smallest counts up. With
    /// three single, ten two-parameter and four three-parameter recipes, the first pass takes one
    /// of each and the second adds the next two singles.
    /// </summary>
    private static List<Recipe> RankRecipes(IEnumerable<Recipe> raw)
    {
        var all = raw.ToList();

        // Score: lower normalized shift = easier; fewer params = simpler
        foreach (var recipe in all)
        {
            // Each adjustment adds its move divided by a range: 1 for probabilities, otherwise
            // twice the current magnitude, or 1 when the current value is 0. A move from 50 to 70
            // adds 20/100 = 0.2, and the 0.1 per adjustment brings the score to 0.3.
            recipe.FeasibilityScore = recipe.Adjustments.Sum(a =>
            {
                double range = a.IsProbability ? 1.0 : Math.Abs(a.CurrentValue) * 2;
                if (range == 0) range = 1.0;
                return Math.Abs(a.RequiredValue - a.CurrentValue) / range;
            });
            // Penalize multi-param recipes slightly
            recipe.FeasibilityScore += recipe.Adjustments.Count * 0.1;

            // Easiest uses the adjustment's NormalizedShift rather than the score computed here,
            // and applies to single-adjustment recipes only.
            if (recipe.Adjustments.Count == 1 && recipe.Adjustments[0].NormalizedShift < 0.3)
                recipe.Difficulty = "Easiest";
            else if (recipe.FeasibilityScore < 0.6)
                recipe.Difficulty = "Moderate";
            else
                recipe.Difficulty = "Stretch";
        }

        // Group by param count, deduplicate within group by param name set
        var byCount = all.GroupBy(r => r.Adjustments.Count)
            .OrderBy(g => g.Key)
            .ToDictionary(
                g => g.Key,
                g => g
                    .GroupBy(r =>
                    {
                        // Recipes of the same size are duplicates when they touch the same set of
                        // node-parameter keys, in any order; the lowest score in each set is kept.
                        var names = r.Adjustments.Select(a => $"{a.NodeId}:{a.ParameterName}").OrderBy(n => n);
                        return string.Join("|", names);
                    })
                    .Select(group => group.OrderBy(r => r.FeasibilityScore).First())
                    .OrderBy(r => r.FeasibilityScore)
                    .ToList());

        var deduped = new List<Recipe>();
        foreach (var group in byCount.OrderBy(kvp => kvp.Key))
        {
            // Every size gets one slot before any size gets a second.
            if (deduped.Count >= MaxRecipesToReturn) break;
            deduped.Add(group.Value[0]);
        }

        foreach (var group in byCount.OrderBy(kvp => kvp.Key))
        {
            // Index 0 of each group was offered in the first pass, so the fill starts at 1.
            for (int i = 1; i < group.Value.Count && deduped.Count < MaxRecipesToReturn; i++)
            {
                if (!deduped.Contains(group.Value[i]))
                    deduped.Add(group.Value[i]);
            }
        }

        deduped = deduped.OrderBy(r => r.Adjustments.Count).ThenBy(r => r.FeasibilityScore).ToList();

        // Only the first recipe keeps "Easiest"; later ones become "Easy"
        bool seenEasiest = false;
        // After the sort, the first Easiest is the lowest-scoring single-parameter recipe so
        // labelled.
        foreach (var r in deduped)
        {
            if (r.Difficulty == "Easiest")
            {
                if (seenEasiest) r.Difficulty = "Easy";
                seenEasiest = true;
            }
        }

        return deduped;
    }

    // --- Parameter discovery ---

    private static List<SensitivityInput> GetWideRangeInputs(DecisionTreeModel model)
    {
        var inputs = new List<SensitivityInput>();

        // Inputs come out in model.Nodes enumeration order, which later decides the 20-input and
        // priority caps.
        foreach (var (nodeId, node) in model.Nodes)
        {
            switch (node)
            {
                case TerminalNodeDefinition terminal:
                    // Zero values are skipped since the symmetric range would collapse to a point.
                    // A value v gets the range v − |v| to v + |v|: 40 gives 0 to 80, −30 gives −60
                    // to 0.
                    if (Math.Abs(terminal.Value) > 1e-12)
                    {
                        double delta = Math.Abs(terminal.Value);
                        inputs.Add(new SensitivityInput(
                            terminal.Id,
                            "value",
                            terminal.Value - delta * 1.0,
                            terminal.Value + delta * 1.0,
                            10,
                            VariationMethod.ActualMinMax));
                    }
                    break;

                case ChanceNodeDefinition chance:
                    foreach (var branch in chance.Branches)
                    {
                        if (Math.Abs(branch.Value) > 1e-12)
                        {
                            double delta = Math.Abs(branch.Value);
                            inputs.Add(new SensitivityInput(
                                chance.Id,
                                $"value:{branch.Name}",
                                branch.Value - delta * 1.0,
                                branch.Value + delta * 1.0,
                                10,
                                VariationMethod.ActualMinMax));
                        }
                        // A probability is varied only when strictly between 0 and 1 and its node
                        // has more than one branch, always over 0.01 to 0.99.
                        if (branch.Probability > 1e-12 && branch.Probability < 1.0 - 1e-12 && chance.Branches.Count > 1)
                        {
                            inputs.Add(new SensitivityInput(
                                chance.Id,
                                $"probability:{branch.Name}",
                                0.01,
                                0.99,
                                10,
                                VariationMethod.ActualMinMax));
                        }
                    }
                    break;

                case DecisionNodeDefinition decision:
                    foreach (var option in decision.Options)
                    {
                        // Decision option values get the same doubling range as terminal values;
                        // decision nodes contribute no probabilities.
                        if (Math.Abs(option.Value) > 1e-12)
                        {
                            double delta = Math.Abs(option.Value);
                            inputs.Add(new SensitivityInput(
                                decision.Id,
                                $"value:{option.Name}",
                                option.Value - delta * 1.0,
                                option.Value + delta * 1.0,
                                10,
                                VariationMethod.ActualMinMax));
                        }
                    }
                    break;
            }
        }

        return inputs;
    }

    // --- Formatting ---

    private static string FormatParamName(SensitivityInput input)
    {
        // Outside Compute's naming window the plain label is used, without node names.
        if (_disambigModel == null)
            return FormatParameterDisplay(input.ParameterName);
        return FormatParameterDisplay(input.ParameterName, input.NodeId, _branchNameCounts, _disambigModel);
    }

    private static string FormatStrategyName(Strategy? strategy)
    {
        if (strategy == null)
            return "(none)";

        // Order follows Choices enumeration; Compute and the evaluators compare this string with
        // TargetStrategyName, so a target name must match it exactly, such as "Build / Expand".
        return string.Join(" / ", strategy.Choices.Values);
    }

    /// <summary>
    /// Maps internal parameter names to labels: "value" becomes "(terminal value)",
    /// "probability:Rain" becomes "P(Rain)", "value:Win" and "cost:Win" become "Win", and anything
    /// else goes to NarrativeContext.StripParameterPrefix. The bare "value" match is case-sensitive
    /// while prefixes ignore case; the slice offsets 12, 6 and 5 are the prefix lengths.
    /// </summary>
    internal static string FormatParameterDisplay(string parameterName)
    {
        if (parameterName == "value")
            return "(terminal value)";
        if (parameterName.StartsWith("probability:", StringComparison.OrdinalIgnoreCase))
            return $"P({parameterName[12..]})";
        if (parameterName.StartsWith("value:", StringComparison.OrdinalIgnoreCase))
            return parameterName[6..];
        if (parameterName.StartsWith("cost:", StringComparison.OrdinalIgnoreCase))
            return parameterName[5..];
        return NarrativeContext.StripParameterPrefix(parameterName);
    }

    /// <summary>
    /// Adds the node name when the branch name in a "probability:" or "value:" parameter is used by
    /// more than one chance node, giving "P(Rain · Site A)" or "Rain (Site A)". Counts cover chance
    /// branches only, so a decision option value is disambiguated only when its name collides with
    /// such a branch name. Missing counts or an unknown node leave the plain label.
    /// </summary>
    internal static string FormatParameterDisplay(string parameterName, string nodeId, Dictionary<string, int>? branchNameCounts, DecisionTreeModel model)
    {
        var baseName = FormatParameterDisplay(parameterName);

        string? branchName = null;
        if (parameterName.StartsWith("probability:", StringComparison.OrdinalIgnoreCase))
            branchName = parameterName[12..];
        else if (parameterName.StartsWith("value:", StringComparison.OrdinalIgnoreCase))
            branchName = parameterName[6..];

        // Disambiguate shared branch names: append node name
        if (branchName != null && branchNameCounts?.TryGetValue(branchName, out var count) == true && count > 1)
        {
            if (model.Nodes.TryGetValue(nodeId, out var node))
            {
                var nodeName = node.Name;
                if (parameterName.StartsWith("probability:", StringComparison.OrdinalIgnoreCase))
                    return $"P({branchName} · {nodeName})";
                return $"{branchName} ({nodeName})";
            }
        }

        return baseName;
    }

    /// <summary>
    /// Counts, per branch name compared ignoring case, the distinct chance nodes using it; a name
    /// repeated within one node counts once, so only names spread over two or more nodes get
    /// disambiguated.
    /// </summary>
    private static Dictionary<string, int> BuildBranchNameCounts(DecisionTreeModel model)
    {
        var branchNameNodes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (_, node) in model.Nodes)
        {
            if (node is ChanceNodeDefinition cd)
            {
                foreach (var branch in cd.Branches)
                {
                    if (!branchNameNodes.TryGetValue(branch.Name, out var set))
                    {
                        set = new HashSet<string>(StringComparer.Ordinal);
                        branchNameNodes[branch.Name] = set;
                    }
                    set.Add(cd.Id);
                }
            }
        }
        return branchNameNodes.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Count, StringComparer.OrdinalIgnoreCase);
    }
}
