/*
 * Computes value-of-information measures on a decision tree and returns each one as a non-negative
 * difference from the root's expected value, in the direction given by FindMaximize. Single-node
 * EVPI and EVII work by building copies of the tree through RebuildNode, with one chance node's
 * probabilities replaced by certainty or by Bayesian posteriors, and reading each copy's
 * ExpectedValue. Full-tree EVPI instead groups equivalent chance nodes, enumerates or samples
 * their joint outcomes, and evaluates each outcome with EvaluateWithFixedChances, where decisions
 * choose after the outcomes are known. The class keeps no mutable state, so calls are independent.
 */
namespace MelvaNia.Core;

public sealed class ValueOfInformation
{
    /// <summary>
    /// Limit on the product of group branch counts. Above it, the joint scenarios are sampled
    /// 100,000 times instead of being enumerated.
    /// </summary>
    private const long MaxEventsForFullEnumeration = 1_000_000;

    /// <summary>
    /// Probabilities are taken from the group's first member. Every node in Members is forced to
    /// the same branch index, so they act as one event.
    /// </summary>
    private record ChanceGroup(string Name, int BranchCount, double[] Probabilities, List<ChanceNode> Members);

    /// <summary>
    /// Computes the EVPI for the first chance node found in the given tree.
    /// </summary>
    /// <param name="root">The root node (ChanceNode or DecisionNode)</param>
    /// <returns>The Expected Value of Perfect Information (EVPI), always >= 0</returns>
    public double ComputeEVPI(TreeNode root) => ComputeEVPI(root, null);

    // Full-tree EVPI: drop perfect information on every chance event, enumerate the
    // full cross-product of the perfect-information scenarios, and average them
    // weighted by their joint probability.
    public double ComputeFullTreeEVPI(TreeNode root)
    {
        if (root == null) throw new ArgumentNullException(nameof(root));
        // The optimisation direction comes from the first decision node found along first
        // branches. It defaults to maximising.
        bool maximize = FindMaximize(root);
        double evVoi = root.ExpectedValue;
        double evPi = ComputeEVWPI(root, maximize);
        // A value with perfect information that is worse than the plain expected value by more
        // than 1e-9 is treated as no value. For example, when maximising with evVoi 100 and evPi
        // 130, the result is 30.
        if (maximize && evPi < evVoi - 1e-9) return 0;
        if (!maximize && evPi > evVoi + 1e-9) return 0;
        double evpi = maximize ? evPi - evVoi : evVoi - evPi;
        return Math.Max(0, evpi);
    }

    private double ComputeEVWPI(TreeNode root, bool maximize)
    {
        // Gather all chance nodes
        var chanceNodes = new List<ChanceNode>();
        CollectChanceNodes(root, chanceNodes);

        // Without chance events, perfect information changes nothing, so the caller's difference
        // becomes zero.
        if (chanceNodes.Count == 0)
            return root.ExpectedValue;

        // Group structurally equivalent chance nodes (same event representation across subtrees)
        var groups = new List<ChanceGroup>();
        foreach (var cn in chanceNodes)
        {
            // Linear scan over the groups: a node joins the first group with the same branch names
            // and probabilities, otherwise it starts a new one.
            var existing = groups.FirstOrDefault(g => IsSameEvent(cn, g));
            if (existing != null)
            {
                existing.Members.Add(cn);
            }
            else
            {
                groups.Add(new ChanceGroup(
                    cn.Name,
                    cn.Branches.Count,
                    cn.Branches.Select(b => b.Probability).ToArray(),
                    new List<ChanceNode> { cn }));
            }
        }

        // Count total distinct event scenarios
        long totalScenarios = 1;
        foreach (var g in groups)
        {
            // An overflowing product is pinned to long.MaxValue so that the limit check below
            // switches to sampling. For example, three groups of 100 branches give exactly
            // 1,000,000 and are still enumerated, while a fourth group of 2 gives 2,000,000 and
            // returns the sampled estimate at once.
            try { totalScenarios = checked(totalScenarios * g.BranchCount); }
            catch (OverflowException) { totalScenarios = long.MaxValue; }
            if (totalScenarios > MaxEventsForFullEnumeration)
                return ComputeEVWPI_Sampled(root, groups, maximize, 100_000);
        }

        // Enumerate all event combinations with their joint probabilities
        double evwpi = 0;
        // Holds the branch index currently chosen for each group while the recursion descends.
        var groupIndices = new int[groups.Count];

        EnumerateGroupScenarios(root, groups, groupIndices, 0, maximize, ref evwpi);
        return evwpi;
    }

    private double ComputeEVWPI_Sampled(TreeNode root, List<ChanceGroup> groups, bool maximize, int sampleCount)
    {
        // A fixed seed makes the sampled estimate repeatable for the same tree.
        var rng = new Random(42);
        double total = 0;
        for (int s = 0; s < sampleCount; s++)
        {
            // Sample a branch from each group independently
            var forcedBranches = new Dictionary<ChanceNode, int>(ReferenceEqualityComparer.Instance);

            for (int gi = 0; gi < groups.Count; gi++)
            {
                double r = rng.NextDouble();
                double cum = 0;
                // Defaults to the last branch in case rounding leaves the cumulative sum just
                // below r. With probabilities [0.3, 0.7] and r = 0.5, the sum reaches 0.3 and then
                // 1.0, so branch 1 is chosen.
                int chosen = groups[gi].BranchCount - 1;
                for (int j = 0; j < groups[gi].BranchCount; j++)
                {
                    cum += groups[gi].Probabilities[j];
                    if (r <= cum) { chosen = j; break; }
                }
                // Every member of a group gets the same sampled branch, which keeps structurally
                // equal events consistent across subtrees.
                foreach (var member in groups[gi].Members)
                    forcedBranches[member] = chosen;
            }

            total += EvaluateWithFixedChances(root, forcedBranches, maximize);
        }

        // A zero sample count falls back to the root's expected value instead of dividing by zero.
        return sampleCount > 0 ? total / sampleCount : root.ExpectedValue;
    }

    private static bool IsSameEvent(ChanceNode cn, ChanceGroup group)
    {
        // Branch names are compared exactly and position by position against the group's first
        // member. Probabilities must match the stored values within 1e-10.
        if (cn.Branches.Count != group.BranchCount) return false;
        for (int i = 0; i < cn.Branches.Count; i++)
        {
            if (cn.Branches[i].Name != group.Members[0].Branches[i].Name) return false;
            if (Math.Abs(cn.Branches[i].Probability - group.Probabilities[i]) > 1e-10) return false;
        }
        return true;
    }

    private void EnumerateGroupScenarios(TreeNode root, List<ChanceGroup> groups, int[] groupIndices,
        int depth, bool maximize, ref double evwpi)
    {
        // A leaf of the recursion is one full assignment of a branch to every group.
        if (depth == groups.Count)
        {
            // Compute joint scenario probability
            double prob = 1.0;
            // The joint probability is the product of each group's chosen branch probability. For
            // example, groups [0.4, 0.6] and [0.5, 0.5] with indices (1, 0) give 0.3.
            for (int g = 0; g < groups.Count; g++)
                prob *= groups[g].Probabilities[groupIndices[g]];

            // Scenarios this unlikely are skipped, which saves a tree evaluation for a negligible
            // contribution.
            if (prob < 1e-15) return; // negligible scenario

            // Build forcedBranches dict for all chance nodes in all groups
            var forced = new Dictionary<ChanceNode, int>(ReferenceEqualityComparer.Instance);
            for (int g = 0; g < groups.Count; g++)
            {
                foreach (var member in groups[g].Members)
                    forced[member] = groupIndices[g];
            }

            double scenarioValue = EvaluateWithFixedChances(root, forced, maximize);
            // Adds this scenario's probability-weighted value to the running total shared through
            // ref.
            evwpi += prob * scenarioValue;
            return;
        }

        // Depth-first loop over every branch of the group at this depth, so all combinations are
        // visited exactly once.
        for (int i = 0; i < groups[depth].BranchCount; i++)
        {
            groupIndices[depth] = i;
            EnumerateGroupScenarios(root, groups, groupIndices, depth + 1, maximize, ref evwpi);
        }
    }

    // Recursively evaluates with certain chance nodes' probabilities overridden
    private double EvaluateWithFixedChances(TreeNode node, Dictionary<ChanceNode, int> forcedBranches, bool maximize)
    {
        switch (node)
        {
            case TerminalNode t:
                return t.ExpectedValue;

            case ChanceNode cn:
                // A forced chance node follows only its chosen branch, as if the outcome were
                // already known.
                if (forcedBranches.TryGetValue(cn, out int forcedBranch))
                {
                    // Override with forced branch — certain node
                    var branch = cn.Branches[forcedBranch];
                    return EvaluateWithFixedChances(branch.Child, forcedBranches, maximize);
                }
                // A chance node that is not forced keeps its stored expected value. In the
                // full-tree path every reachable chance node is collected and forced.
                return cn.ExpectedValue;

            // Because the outcomes are fixed before the decision is evaluated, choosing the best
            // option here models deciding with perfect information. The single direction flag
            // passed in is used for every decision node.
            case DecisionNode dn:
                double best = maximize ? double.NegativeInfinity : double.PositiveInfinity;
                foreach (var opt in dn.Options)
                {
                    double val = EvaluateWithFixedChances(opt.Child, forcedBranches, maximize);
                    best = maximize ? Math.Max(best, val) : Math.Min(best, val);
                }
                return best;

            // Any other node type contributes nothing.
            default:
                return 0;
        }
    }

    /// <summary>
    /// Pre-order walk that collects every chance node reachable through chance and decision nodes.
    /// Terminal nodes end the descent.
    /// </summary>
    private void CollectChanceNodes(TreeNode node, List<ChanceNode> result)
    {
        switch (node)
        {
            case ChanceNode cn:
                result.Add(cn);
                foreach (var branch in cn.Branches)
                    CollectChanceNodes(branch.Child, result);
                break;
            case DecisionNode dn:
                foreach (var opt in dn.Options)
                    CollectChanceNodes(opt.Child, result);
                break;
        }
    }

    /// <summary>
    /// Computes the EVPI for a specific chance node by name.
    /// Finds the chance node by name, rebuilds the tree once per branch with that branch
    /// made certain, and weights the resulting values by the branch probabilities.
    /// </summary>
    /// <param name="root">The root node</param>
    /// <param name="targetChanceNodeName">The chance node name, or null for the first chance node</param>
    /// <returns>The Expected Value of Perfect Information (EVPI)</returns>
    public double ComputeEVPI(TreeNode root, string? targetChanceNodeName)
    {
        if (root == null) throw new ArgumentNullException(nameof(root));
        double evWithout = root.ExpectedValue;

        // A null name selects the first chance node in pre-order. The root-type fallback is used
        // only when no chance node matches.
        var targetChance = FindChanceNodeByName(root, targetChanceNodeName);
        if (targetChance != null)
        {
            var resolvedName = targetChance.Name;
            return ComputeEVPI_Targeted(root, targetChance, resolvedName, evWithout);
        }

        // Fallback based on the root type when no chance node with that name is found.
        return root switch
        {
            DecisionNode dn => ComputeEVPI_DecisionRoot(dn, evWithout),
            ChanceNode cn => ComputeEVPI_ChanceRoot(cn, evWithout),
            _ => 0.0
        };
    }

    private double ComputeEVPI_Targeted(TreeNode root, ChanceNode targetChance, string targetName, double evWithout)
    {
        bool maximize = FindMaximize(root);
        // The target's own branch names serve as the state list. RebuildNode therefore updates
        // every chance node that has the same name and the same branch names in the same order.
        var states = targetChance.Branches.Select(b => b.Name).ToArray();
        var priors = targetChance.Branches.Select(b => b.Probability).ToArray();

        // For each state s, the tree is rebuilt with the target node's probabilities set to certainty on s,
        // and its value is weighted by the prior of s.
        double evWithPerfect = 0;
        for (int s = 0; s < states.Length; s++)
        {
            var posteriors = new double[states.Length];
            // A one-hot posterior makes state s certain in the rebuilt copy.
            posteriors[s] = 1.0;

            var rebuilt = RebuildNode(root, states, posteriors, targetName);
            // For example, with priors [0.6, 0.4] and rebuilt values 120 and 80, the total is 72 +
            // 32 = 104. With evWithout at 100 and maximising, the EVPI is 4.
            evWithPerfect += priors[s] * rebuilt.ExpectedValue;
        }

        double evpi = maximize ? evWithPerfect - evWithout : evWithout - evWithPerfect;
        return Math.Max(0, evpi);
    }

    private ChanceNode? FindChanceNodeByName(TreeNode node, string? targetName)
    {
        if (node is ChanceNode cn)
        {
            // The name comparison ignores case, and the first match in pre-order wins.
            if (targetName == null || string.Equals(cn.Name, targetName, StringComparison.OrdinalIgnoreCase))
                return cn;
        }
        switch (node)
        {
            case ChanceNode c:
                foreach (var branch in c.Branches)
                {
                    var found = FindChanceNodeByName(branch.Child, targetName);
                    if (found != null) return found;
                }
                break;
            case DecisionNode d:
                foreach (var opt in d.Options)
                {
                    var found = FindChanceNodeByName(opt.Child, targetName);
                    if (found != null) return found;
                }
                break;
        }
        return null;
    }

    private double ComputeEVPI_DecisionRoot(DecisionNode decision, double evWithout)
    {
        // Separate options by type, evaluating non-chance options once (their value is identical in every scenario).
        var chanceOptions = new List<(string Name, ChanceNode Node)>();
        var staticOptions = new List<(string Name, double Value)>();

        foreach (var opt in decision.Options)
        {
            // Options whose child is not a chance node have the same value in every state, so each
            // is evaluated once.
            if (opt.Child is ChanceNode cn) chanceOptions.Add((opt.Name, cn));
            else staticOptions.Add((opt.Name, opt.Child.ExpectedValue));
        }

        if (chanceOptions.Count == 0) return 0.0;

        // Number of states: derive from the first chance node
        int numStates = chanceOptions[0].Node.Branches.Count;
        double evWith = 0;

        // For each state, find the best option value given that this state occurs
        for (int s = 0; s < numStates; s++)
        {
            var prior = chanceOptions[0].Node.Branches[s].Probability;
            double bestVal = decision.Maximize ? double.NegativeInfinity : double.PositiveInfinity;

            foreach (var (_, cn) in chanceOptions)
            {
                // A chance option with fewer branches than the first one does not compete in the
                // states it lacks.
                if (s >= cn.Branches.Count) continue;
                var childVal = cn.Branches[s].Child.ExpectedValue;
                bestVal = decision.Maximize ? Math.Max(bestVal, childVal) : Math.Min(bestVal, childVal);
            }

            foreach (var (_, val) in staticOptions)
                bestVal = decision.Maximize ? Math.Max(bestVal, val) : Math.Min(bestVal, val);

            // For example, option A pays 100 or 0, option B pays 20 or 60 on the same 50/50
            // states, and static option C is worth 50. The best values per state are 100 and 60,
            // so evWith is 80. Against a decision value of 50, the EVPI is 30.
            evWith += prior * bestVal;
        }

        double evpi = decision.Maximize ? evWith - evWithout : evWithout - evWith;
        return Math.Max(0, evpi);
    }

    private double ComputeEVPI_ChanceRoot(ChanceNode chance, double evWithout)
    {
        // Root is a ChanceNode: compute EVPI for each branch subtree, weighted by its probability.
        double total = 0;
        // The EVPI of each branch subtree is weighted by that branch's probability. Terminal
        // children add nothing.
        foreach (var branch in chance.Branches)
        {
            switch (branch.Child)
            {
                case DecisionNode dn:
                    total += branch.Probability * ComputeEVPI_DecisionRoot(dn, dn.ExpectedValue);
                    break;
                case ChanceNode cn:
                    total += branch.Probability * ComputeEVPI_ChanceRoot(cn, cn.ExpectedValue);
                    break;
            }
        }
        return total;
    }

    public EVIIResult ComputeEVII(
        TreeNode root,
        TestSpecification test,
        string? targetChanceNodeName = null)
    {
        if (root == null) throw new ArgumentNullException(nameof(root));
        if (test == null) throw new ArgumentNullException(nameof(test));
        // The test is validated before any lookup, so an invalid specification fails before the
        // tree is searched.
        test.Validate();

        // Only a chance node whose branch names match the test's states in order can be the
        // target. If none matches, the method throws instead of returning zero.
        var targetNode = FindChanceNode(root, test, targetChanceNodeName);
        if (targetNode == null)
            throw new InvalidOperationException(
                targetChanceNodeName != null
                    ? $"No chance node '{targetChanceNodeName}' found in the tree with matching states."
                    : "No chance node found in the tree with states matching the test specification.");

        var chanceNode = targetNode;
        var chanceName = targetChanceNodeName ?? chanceNode.Name;
        var priors = chanceNode.Branches.Select(b => b.Probability).ToArray();

        double evWithout = root.ExpectedValue;
        // The EVPI for the same node is returned alongside the EVII, where it can serve as the
        // upper bound for comparison.
        double evpiValue = ComputeEVPI(root, chanceName);
        bool maximize = FindMaximize(root);

        int N = test.StateCount;
        int M = test.SignalCount;

        // Compute signal probabilities: P(Sj) = Σᵢ P(Sj|Fi) · P(Fi)
        var signalProbs = new double[M];
        // Likelihoods are indexed [state, signal]. For example, priors [0.7, 0.3] and likelihoods
        // [0.9, 0.2] for a signal give 0.63 + 0.06 = 0.69.
        for (int j = 0; j < M; j++)
        {
            double sum = 0;
            for (int i = 0; i < N; i++)
                sum += test.Likelihoods[i, j] * priors[i];
            signalProbs[j] = sum;
        }

        // For each signal, compute posterior probabilities via Bayes' theorem,
        // rebuild the tree with those posteriors, and find the best decision & value.
        var signalDetails = new List<SignalDetail>(M);
        double evWithPerfect = 0;

        for (int j = 0; j < M; j++)
        {
            double prob = signalProbs[j];
            // A signal that can practically never occur is reported with zero posteriors and
            // "N/A", and it adds nothing to the expected value.
            if (prob < 1e-15)
            {
                signalDetails.Add(new SignalDetail(test.Signals[j], 0, new double[N], 0, "N/A"));
                continue;
            }

            // Bayes' theorem: P(Fi|Sj) = P(Sj|Fi) · P(Fi) / P(Sj)
            var posteriors = new double[N];
            // Continuing the example, the posteriors are 0.63/0.69 ≈ 0.913 and 0.06/0.69 ≈ 0.087.
            for (int i = 0; i < N; i++)
                posteriors[i] = test.Likelihoods[i, j] * priors[i] / prob;

            // Every chance node with this name and the test's states receives the same posteriors
            // in the copy. The original tree is left unchanged.
            var rebuiltRoot = RebuildNode(root, test.States, posteriors, chanceName);
            double signalValue = rebuiltRoot.ExpectedValue;
            string bestDecision = FindBestDecision(rebuiltRoot);

            signalDetails.Add(new SignalDetail(test.Signals[j], prob, posteriors, signalValue, bestDecision));
            evWithPerfect += prob * signalValue;
        }

        // EVII = expected value with the test's information - EV without information.
        double evii = maximize ? evWithPerfect - evWithout : evWithout - evWithPerfect;
        evii = Math.Max(0, evii);

        var netBenefit = evii - test.Cost;

        // The net benefit is compared with zero exactly, so only an exact tie gives the break-even
        // verdict. Amounts are formatted with thousands separators and no decimals.
        string suggestion = netBenefit > 0
            ? Resources.Strings.Format("EVII.Verdict.Worthwhile", evii.ToString("N0"), test.Cost.ToString("N0"))
            : netBenefit == 0
                ? Resources.Strings.Get("EVII.Verdict.BreakEven")
                : Resources.Strings.Format("EVII.Verdict.NotWorthwhile", evii.ToString("N0"), test.Cost.ToString("N0"));

        return new EVIIResult(evWithout, evpiValue, evii, test.Cost, netBenefit, suggestion, signalDetails);
    }

    private ChanceNode? FindChanceNode(TreeNode node, TestSpecification test, string? targetName)
    {
        // Pre-order search. The first chance node matching both the optional name and the test's
        // states is returned.
        if (node is ChanceNode cn && IsMatchingChance(cn, test.States, targetName))
            return cn;

        switch (node)
        {
            case ChanceNode c:
                foreach (var branch in c.Branches)
                {
                    var found = FindChanceNode(branch.Child, test, targetName);
                    if (found != null) return found;
                }
                break;
            case DecisionNode d:
                foreach (var opt in d.Options)
                {
                    var found = FindChanceNode(opt.Child, test, targetName);
                    if (found != null) return found;
                }
                break;
        }
        return null;
    }

    private static bool IsMatchingChance(ChanceNode cn, string[] states, string? targetName)
    {
        // The node name must match exactly, while the branch names are compared case-insensitively
        // and by position.
        if (targetName != null && cn.Name != targetName) return false;
        if (cn.Branches.Count != states.Length) return false;
        for (int i = 0; i < states.Length; i++)
            if (!string.Equals(cn.Branches[i].Name, states[i], StringComparison.OrdinalIgnoreCase))
                return false;
        return true;
    }

    private static bool FindMaximize(TreeNode node)
    {
        return node switch
        {
            DecisionNode dn => dn.Maximize,
            ChanceNode cn => cn.Branches.Count > 0 ? FindMaximize(cn.Branches[0].Child) : true,
            _ => true
        };
    }

    private static string FindBestDecision(TreeNode node)
    {
        var path = new List<string>();
        var current = node;
        // Follows the best option through consecutive decision nodes and stops at the first node
        // that is not a decision. The result looks like "Invest / Expand".
        while (current is DecisionNode dn)
        {
            path.Add(dn.BestOption.Name);
            current = dn.BestOption.Child;
        }
        // When the node is not a decision, its own name is returned instead of a path.
        return path.Count > 0 ? string.Join(" / ", path) : ((TreeNode)node).Name;
    }

    private TreeNode RebuildNode(TreeNode node, string[] states, double[] posteriors, string? targetName)
    {
        // Chance and decision nodes are copied, while terminal nodes and any other node types are
        // reused by reference. A matching chance node takes posteriors[i] for branch i, which is
        // safe because ShouldUpdate has already required the branch count to equal the number of
        // states.
        return node switch
        {
            ChanceNode cn when ShouldUpdate(cn, states, targetName) => new ChanceNode(
                cn.Name,
                cn.Branches.Select((b, i) => new ChanceBranch(
                    b.Name,
                    posteriors[i],
                    RebuildNode(b.Child, states, posteriors, targetName)
                )).ToList()
            ),
            ChanceNode cn => new ChanceNode(
                cn.Name,
                cn.Branches.Select(b => new ChanceBranch(
                    b.Name,
                    b.Probability,
                    RebuildNode(b.Child, states, posteriors, targetName)
                )).ToList()
            ),
            DecisionNode dn => new DecisionNode(
                dn.Name,
                dn.Options.Select(o => new DecisionOption(
                    o.Name,
                    RebuildNode(o.Child, states, posteriors, targetName)
                )).ToList(),
                dn.Maximize
            ),
            _ => node
        };
    }

    private static bool ShouldUpdate(ChanceNode cn, string[] states, string? targetName)
    {
        // Applies the same matching rule as IsMatchingChance: an exact name when one is given,
        // then the same branch names in order, ignoring case.
        if (targetName != null && cn.Name != targetName)
            return false;
        if (cn.Branches.Count != states.Length)
            return false;
        for (int i = 0; i < states.Length; i++)
            if (!string.Equals(cn.Branches[i].Name, states[i], StringComparison.OrdinalIgnoreCase))
                return false;
        return true;
    }
}
