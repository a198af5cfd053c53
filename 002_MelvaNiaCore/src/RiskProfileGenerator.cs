/*
 * Builds discrete payoff distributions from a decision tree. Three recursive walkers record each
 * terminal's payoff with the product of chance probabilities along its path. CollectEntries
 * follows the options chosen by a rollback, CollectPolicyEntries follows a caller-supplied option
 * per decision node, and CollectAllBranchEntries spreads probability evenly over every decision
 * option. Paths below 1e-15 are dropped, and ConsolidateEntries merges equal payoffs and sorts
 * them. The per-option methods run one walk for each option of a starting decision node.
 */
namespace MelvaNia.Core;

public sealed class RiskProfileGenerator : IRiskProfileGenerator
{
    /// <inheritdoc />
    public RiskProfile Generate(TreeNode root)
    {
        if (root is null)
            throw new ArgumentNullException(nameof(root));

        var result = root.Rollback();
        var entries = new List<RiskProfileEntry>();
        // Starting at 1.0, each entry's probability is the product of the branch probabilities on
        // its path. Decision nodes pass it through unchanged because only one option is followed.
        CollectEntries(root, result, 1.0, entries);

        return ConsolidateEntries(entries);
    }

    /// <inheritdoc />
    public RiskProfile GenerateForSubtree(TreeNode subtreeRoot)
    {
        if (subtreeRoot is null)
            throw new ArgumentNullException(nameof(subtreeRoot));

        // Same walk as Generate, but applied to any node and rolled back for this subtree alone.
        var result = subtreeRoot.Rollback();
        var entries = new List<RiskProfileEntry>();
        CollectEntries(subtreeRoot, result, 1.0, entries);

        return ConsolidateEntries(entries);
    }

    /// <inheritdoc />
    public Dictionary<string, RiskProfile> GeneratePerOption(TreeNode startNode)
    {
        if (startNode is null)
            throw new ArgumentNullException(nameof(startNode));

        var profiles = new Dictionary<string, RiskProfile>(StringComparer.Ordinal);

        if (startNode is DecisionNode dn)
        {
            foreach (var option in dn.Options)
            {
                // Each option is rolled back on its own, so nested decisions pick their best
                // within that option's subtree. Each profile also starts again at probability 1.0.
                var childResult = option.Child.Rollback();
                var entries = new List<RiskProfileEntry>();
                CollectEntries(option.Child, childResult, 1.0, entries);
                // Options with the same name overwrite earlier ones, so the last one wins.
                profiles[option.Name] = ConsolidateEntries(entries);
            }
        }
        else
        {
            // A start node that is not a decision has no options to compare, so one profile is
            // returned under the fixed key Entire Model.
            profiles["Entire Model"] = GenerateForSubtree(startNode);
        }

        return profiles;
    }

    /// <inheritdoc />
    public RiskProfile GenerateAllBranches(TreeNode root)
    {
        if (root is null)
            throw new ArgumentNullException(nameof(root));

        var entries = new List<RiskProfileEntry>();
        CollectAllBranchEntries(root, 1.0, entries);
        return ConsolidateEntries(entries);
    }

    /// <inheritdoc />
    public Dictionary<string, RiskProfile> GeneratePerOptionAllBranches(TreeNode startNode)
    {
        if (startNode is null)
            throw new ArgumentNullException(nameof(startNode));

        var profiles = new Dictionary<string, RiskProfile>(StringComparer.Ordinal);

        if (startNode is DecisionNode dn)
        {
            foreach (var option in dn.Options)
            {
                var entries = new List<RiskProfileEntry>();
                CollectAllBranchEntries(option.Child, 1.0, entries);
                profiles[option.Name] = ConsolidateEntries(entries);
            }
        }
        else
        {
            profiles["Entire Model"] = GenerateAllBranches(startNode);
        }

        return profiles;
    }

    /// <inheritdoc />
    public RiskProfile GenerateForPolicy(
        TreeNode root,
        IReadOnlyDictionary<string, string> policy)
    {
        if (root is null)
            throw new ArgumentNullException(nameof(root));
        if (policy is null)
            throw new ArgumentNullException(nameof(policy));

        var entries = new List<RiskProfileEntry>();
        CollectPolicyEntries(root, policy, 1.0, entries);

        return ConsolidateEntries(entries);
    }

    private static void CollectPolicyEntries(
        TreeNode node,
        IReadOnlyDictionary<string, string> policy,
        double cumulativeProbability,
        List<RiskProfileEntry> entries)
    {
        switch (node)
        {
            case TerminalNode t:
                if (cumulativeProbability > 1e-15)
                {
                    entries.Add(new RiskProfileEntry(t.ExpectedValue, cumulativeProbability));
                }
                break;

            case DecisionNode d:
                {
                    // The policy maps decision node names to option names. On a match the walk
                    // continues down that option at the same probability, and the break leaves the
                    // switch, skipping the fallback.
                    if (policy.TryGetValue(d.Name, out var chosenOption))
                    {
                        var option = d.Options.FirstOrDefault(o => o.Name == chosenOption);
                        if (option is not null)
                        {
                            CollectPolicyEntries(option.Child, policy, cumulativeProbability, entries);
                            break;
                        }
                    }

                    // Fallback for unmapped decision nodes or unknown options: use optimal
                    var result = d.Rollback();
                    if (result.SelectedDecisionOption is not null)
                    {
                        var option = d.Options.FirstOrDefault(o => o.Name == result.SelectedDecisionOption);
                        if (option is not null)
                        {
                            CollectPolicyEntries(option.Child, policy, cumulativeProbability, entries);
                        }
                    }
                    break;
                }

            case ChanceNode c:
                foreach (var branch in c.Branches)
                {
                    var branchProb = cumulativeProbability * branch.Probability;
                    if (branchProb < 1e-15)
                        continue;
                    CollectPolicyEntries(branch.Child, policy, branchProb, entries);
                }
                break;
        }
    }

    private static RiskProfile ConsolidateEntries(List<RiskProfileEntry> entries)
    {
        // Payoffs are grouped after rounding to 10 decimals, so 100.00000000001 (p 0.2) and 100 (p
        // 0.3) merge into one entry at 100 with p 0.5. The stored payoff is the rounded key, and
        // entries are sorted from lowest to highest.
        var consolidated = entries
            .GroupBy(e => Math.Round(e.Payoff, 10))
            .Select(g => new RiskProfileEntry(g.Key, g.Sum(e => e.Probability)))
            .OrderBy(e => e.Payoff)
            .ToList();

        // An empty list is an error rather than an empty profile. This happens with no reachable
        // terminals or with every path below the cutoff.
        if (consolidated.Count == 0)
            throw new InvalidOperationException(
                "Risk profile has no entries. Tree may have no terminal nodes.");

        return new RiskProfile(consolidated);
    }

    private static void CollectEntries(
        TreeNode node,
        RollbackResult result,
        double cumulativeProbability,
        List<RiskProfileEntry> entries)
    {
        switch (node)
        {
            case TerminalNode t:
                if (cumulativeProbability > 1e-15)
                {
                    entries.Add(new RiskProfileEntry(t.ExpectedValue, cumulativeProbability));
                }
                break;

            case DecisionNode d:
                {
                    var bestName = result.SelectedDecisionOption;
                    if (bestName is not null && result.Children is not null)
                    {
                        var bestOption = d.Options.FirstOrDefault(o => o.Name == bestName);
                        // The option is looked up by name in the node and its child result by the
                        // same name in the rollback result. If either is missing, the subtree is
                        // skipped.
                        if (bestOption is not null && result.Children.TryGetValue(bestName, out var childResult))
                        {
                            CollectEntries(bestOption.Child, childResult, cumulativeProbability, entries);
                        }
                    }
                    break;
                }

            case ChanceNode c:
                if (result.Children is not null)
                {
                    foreach (var branch in c.Branches)
                    {
                        // The cutoff is tested before the child result lookup, so negligible
                        // branches are skipped even when a result exists. Branches without a child
                        // result are skipped as well.
                        var branchProb = cumulativeProbability * branch.Probability;
                        if (branchProb < 1e-15)
                            continue;

                        if (result.Children.TryGetValue(branch.Name, out var childResult))
                        {
                            CollectEntries(branch.Child, childResult, branchProb, entries);
                        }
                    }
                }
                break;
        }
    }

    private static void CollectAllBranchEntries(
        TreeNode node,
        double cumulativeProbability,
        List<RiskProfileEntry> entries)
    {
        switch (node)
        {
            case TerminalNode t:
                if (cumulativeProbability > 1e-15)
                {
                    entries.Add(new RiskProfileEntry(t.ExpectedValue, cumulativeProbability));
                }
                break;

            case DecisionNode d:
                {
                    // Each option gets an equal share of the incoming probability, e.g. 0.6 over 3
                    // options gives 0.2 each. A node with no options adds nothing because the loop
                    // never runs.
                    var equalProb = cumulativeProbability / d.Options.Count;
                    foreach (var option in d.Options)
                    {
                        CollectAllBranchEntries(option.Child, equalProb, entries);
                    }
                    break;
                }

            case ChanceNode c:
                foreach (var branch in c.Branches)
                {
                    var branchProb = cumulativeProbability * branch.Probability;
                    if (branchProb < 1e-15)
                        continue;
                    CollectAllBranchEntries(branch.Child, branchProb, entries);
                }
                break;
        }
    }
}
