/*
 * Builds a strategy table from a decision tree. It gathers each distinctly named decision node in
 * depth-first order and enumerates every combination of their options, scoring each combination by
 * evaluating the tree under it as a fixed policy. Each strategy is then cut down to the decisions
 * its own chosen path reaches, and strategies with identical trimmed choices collapse onto the
 * first one. Decision columns no surviving strategy uses are dropped. Strategies within 1e-9 of
 * the best value are flagged optimal; the best value is the maximum or minimum according to the
 * root decision's Maximize flag, and the maximum when the root is not a decision node.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelvaNia.Core
{
    /// <summary>
    /// Analyzes a <see cref="TreeNode"/> to produce a <see cref="StrategyTable"/>.
    /// </summary>
    public sealed class StrategyAnalyzer
    {
        /// <summary>
        /// Walks the tree, enumerates all strategies (one per combination
        /// of decision choices), evaluates their expected values, trims
        /// unreachable decisions, and returns a complete strategy table.
        /// </summary>
        public StrategyTable Analyze(TreeNode root)
        {
            if (root is null)
            {
                throw new ArgumentNullException(nameof(root));
            }

            var decisionPoints = new List<DecisionPoint>();
            // The ordinal name set makes decision nodes that share a name a single column, listed
            // with the options of the first such node met; the subtrees of later same-named nodes
            // are still searched.
            CollectDecisionPoints(root, decisionPoints, new HashSet<string>(StringComparer.Ordinal));

            // If no decision points exist, the tree is pure chance/terminal.
            // Return a single strategy with no choices.
            if (decisionPoints.Count == 0)
            {
                // With no decisions there is nothing to enumerate, so the root's own ExpectedValue
                // is used and the lone empty-choice strategy is marked optimal directly.
                double ev = root.ExpectedValue;
                return new StrategyTable(
                    decisionPoints,
                    new List<Strategy>
                    {
                        new Strategy(new Dictionary<string, string>(), ev, true)
                    });
            }

            // Generate all combinations of decisions (full strategy profiles).
            var allStrategies = new List<Strategy>();
            var currentChoices = new Dictionary<string, string>(StringComparer.Ordinal);
            // The number of strategies is the product of the option counts, each costing a full
            // tree walk: three decisions with two options each give eight evaluations.
            EnumerateStrategies(decisionPoints, 0, currentChoices, root, allStrategies);

            // Trim unreachable decisions and deduplicate.
            var trimmed = TrimAndDeduplicate(allStrategies, root);

            // Trim unused decision points from the column headers.
            var usedDecisionNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var s in trimmed)
            {
                foreach (var key in s.Choices.Keys)
                {
                    usedDecisionNames.Add(key);
                }
            }

            // Filtering the original list keeps the columns in tree-collection order rather than
            // the order names appear in strategies.
            var usedDecisionPoints = decisionPoints
                .Where(dp => usedDecisionNames.Contains(dp.DecisionName))
                .ToList();

            // Mark which strategies are optimal.
            if (trimmed.Count > 0)
            {
                // A chance or terminal root has no direction of its own, so maximizing is assumed.
                var rootIsMax = root is DecisionNode dn ? dn.Maximize : true;
                double optimalValue = rootIsMax
                    ? trimmed.Max(s => s.ExpectedValue)
                    : trimmed.Min(s => s.ExpectedValue);

                for (int i = 0; i < trimmed.Count; i++)
                {
                    // A tolerance rather than exact equality lets values that differ only by
                    // rounding tie, so several strategies can be flagged optimal together.
                    bool isOpt = Math.Abs(trimmed[i].ExpectedValue - optimalValue) < 1e-9;
                    trimmed[i] = trimmed[i] with { IsOptimal = isOpt };
                }
            }

            return new StrategyTable(usedDecisionPoints, trimmed);
        }

        // ------------------------------------------------------------------
        // Collect all unique decision points in tree order.
        // ------------------------------------------------------------------
        private static void CollectDecisionPoints(
            TreeNode node,
            List<DecisionPoint> points,
            HashSet<string> seen)
        {
            // Terminal nodes and any other node types add no decision points and end the descent.
            switch (node)
            {
                case DecisionNode dn:
                    // Add returns false for a name already collected, so only the first node with
                    // that name defines its option list.
                    if (seen.Add(dn.Name))
                    {
                        points.Add(new DecisionPoint(
                            dn.Name,
                            dn.Options.Select(o => o.Name).ToArray()));
                    }

                    foreach (var opt in dn.Options)
                    {
                        CollectDecisionPoints(opt.Child, points, seen);
                    }
                    break;

                case ChanceNode cn:
                    foreach (var branch in cn.Branches)
                    {
                        CollectDecisionPoints(branch.Child, points, seen);
                    }
                    break;
            }
        }

        // ------------------------------------------------------------------
        // Enumerate the cartesian product of all decision choices.
        // ------------------------------------------------------------------
        private static void EnumerateStrategies(
            List<DecisionPoint> decisionPoints,
            int index,
            Dictionary<string, string> currentChoices,
            TreeNode root,
            List<Strategy> strategies)
        {
            // Base case: every decision has an option assigned. The choices are copied because the
            // shared dictionary keeps being overwritten as the recursion backtracks.
            if (index >= decisionPoints.Count)
            {
                // All decisions assigned — evaluate.
                double ev = EvaluateWithPolicy(root, currentChoices);
                strategies.Add(new Strategy(
                    new Dictionary<string, string>(currentChoices, StringComparer.Ordinal),
                    ev,
                    false));
                return;
            }

            var dp = decisionPoints[index];
            // A decision point with no options runs no iterations and so produces no strategies at
            // all for the whole enumeration, leaving the table empty.
            foreach (var optionName in dp.OptionNames)
            {
                // Each option overwrites the same key, so deeper levels always see the current
                // choice for this decision.
                currentChoices[dp.DecisionName] = optionName;
                EnumerateStrategies(decisionPoints, index + 1, currentChoices, root, strategies);
            }

            // Removing the key on return leaves the shared dictionary as it was before this level,
            // so it ends empty once the top-level call finishes.
            currentChoices.Remove(dp.DecisionName);
        }

        // ------------------------------------------------------------------
        // Trim unreachable decisions and merge duplicate strategies.
        // ------------------------------------------------------------------
        private static List<Strategy> TrimAndDeduplicate(
            List<Strategy> strategies,
            TreeNode root)
        {
            // Maps each trimmed-choice key to the first strategy that produced it.
            var seen = new Dictionary<string, Strategy>(StringComparer.Ordinal);

            foreach (var strategy in strategies)
            {
                // Trim: walk only the active (reachable) branch to find which decisions matter.
                var reachable = GetReachableDecisions(root, strategy.Choices);

                // Only choices for decisions on the strategy's own active path are kept; choices
                // for decisions it never reaches are dropped from the row.
                var trimmedChoices = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var kv in strategy.Choices)
                {
                    if (reachable.Contains(kv.Key))
                    {
                        trimmedChoices[kv.Key] = kv.Value;
                    }
                }

                // Build a deterministic key for deduplication.
                var key = string.Join("|",
                    trimmedChoices.OrderBy(k => k.Key, StringComparer.Ordinal)
                        .Select(k => $"{k.Key}={k.Value}"));

                // Later strategies with the same key are discarded, along with their expected
                // values; the first one seen is kept.
                if (!seen.ContainsKey(key))
                {
                    // IsOptimal starts false here and is set by Analyze once all rows are known.
                    seen[key] = new Strategy(trimmedChoices, strategy.ExpectedValue, false);
                }
            }

            return seen.Values.ToList();
        }

        // ------------------------------------------------------------------
        // Find which decision names are "reachable" under a given policy.
        // Walk the active branch only; unreachable subtrees are NOT entered.
        // ------------------------------------------------------------------
        internal static HashSet<string> GetReachableDecisions(
            TreeNode node,
            IReadOnlyDictionary<string, string> policy)
        {
            var reachable = new HashSet<string>(StringComparer.Ordinal);
            CollectReachable(node, policy, reachable);
            return reachable;
        }

        private static void CollectReachable(
            TreeNode node,
            IReadOnlyDictionary<string, string> policy,
            HashSet<string> reachable)
        {
            switch (node)
            {
                case DecisionNode dn:
                    // A decision node counts as reachable even when the policy has no entry for it
                    // or names an option it lacks; in those cases its subtree is not entered.
                    reachable.Add(dn.Name);
                    if (policy.TryGetValue(dn.Name, out var chosenOption))
                    {
                        var opt = dn.Options.FirstOrDefault(o => o.Name == chosenOption);
                        if (opt != null)
                        {
                            // Only walk the chosen option — unchosen branches are unreachable.
                            CollectReachable(opt.Child, policy, reachable);
                        }
                    }
                    break;

                case ChanceNode cn:
                    // Every chance branch is walked regardless of its probability, including
                    // branches with probability zero.
                    foreach (var branch in cn.Branches)
                    {
                        // All chance branches are reachable under the policy.
                        CollectReachable(branch.Child, policy, reachable);
                    }
                    break;

                    // Terminal nodes add nothing.
            }
        }

        // ------------------------------------------------------------------
        // Evaluate the tree using a specific policy (decision assignments only).
        // ------------------------------------------------------------------
        public static double EvaluateWithPolicy(TreeNode node, Dictionary<string, string> policy)
        {
            switch (node)
            {
                case TerminalNode tn:
                    // A leaf contributes the expected value of its payoff.
                    return tn.Payoff.ExpectedValue;

                case ChanceNode cn:
                    double sum = 0;
                    foreach (var b in cn.Branches)
                    {
                        // The branches' probabilities are used as given, without normalization:
                        // branches of 0.3 to a value of 10 and 0.7 to a value of -5 give 3 - 3.5 =
                        // -0.5.
                        sum += b.Probability * EvaluateWithPolicy(b.Child, policy);
                    }

                    return sum;

                case DecisionNode dn:
                    // The policy is followed when it names an option present on this node;
                    // otherwise the code falls through to choosing the best child.
                    if (policy.TryGetValue(dn.Name, out var chosenOption))
                    {
                        var chosen = dn.Options.FirstOrDefault(o => o.Name == chosenOption);
                        if (chosen != null)
                        {
                            return EvaluateWithPolicy(chosen.Child, policy);
                        }
                    }

                    // Fallback: no matching policy entry — use Max/Min.
                    return dn.Maximize
                        ? dn.Options.Max(o => EvaluateWithPolicy(o.Child, policy))
                        : dn.Options.Min(o => EvaluateWithPolicy(o.Child, policy));

                default:
                    // Any node type not handled above contributes zero.
                    return 0;
            }
        }
    }
}
