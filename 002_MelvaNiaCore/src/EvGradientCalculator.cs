using System;
using System.Collections.Generic;
using System.Linq;

namespace MelvaNia.Core;

/// <summary>
/// Computes partial derivatives of the expected value with respect to each
/// sensitivity parameter while holding the optimal policy fixed.
///
/// Method:
/// 1. Post-order traversal computes: subtree EV (recursive), branch-specific child EVs
/// 2. Pre-order traversal computes: path probabilities (reaching probability under policy)
/// 3. Per-parameter analytic partial derivative using path probabilities, branch EVs, and
///    subtree EV structure.
///
/// For a chance node c with branches b_1..b_k and probabilities p_1..p_k:
///   EV(c) = Σ_i p_i * EV(child_i)
///
/// ∂EV/∂p_j (other branch probabilities rescaled proportionally to keep the sum):
///   ∂EV(root) / ∂p(c,b_j) = PathProb(c) * [EV(child_j) - weighted mean EV of the other children]
///
/// For a decision node d, EV(d) = value(chosen_option) + EV(child_of_chosen).
/// Under fixed policy: ∂EV/∂value(option_k) = PathProb(choice(d) = option_k) * 1.
///
/// For terminal node values: ∂EV(root)/∂value(t) = PathProb(t).
/// </summary>
public static class EvGradientCalculator
{
    /// <summary>
    /// Computes all parameter partial derivatives for the given model under a fixed policy.
    /// </summary>
    /// <param name="model">The decision tree model.</param>
    /// <param name="policy">Per-decision-node fixed choices (decision node Name → option Name).</param>
    /// <param name="parameters">Parameters to compute derivatives for.</param>
    /// <returns>Dictionary keyed by parameter identity ("nodeId:parameterName") → ∂EV/∂theta.</returns>
    public static Dictionary<string, double> ComputeGradient(
        DecisionTreeModel model,
        IReadOnlyDictionary<string, string> policy,
        IReadOnlyList<SensitivityInput> parameters)
    {
        // Node ids, branch names and parameter keys are compared ordinally, so keys that differ
        // only in case stay distinct.
        var subtreeEVs = new Dictionary<string, double>(StringComparer.Ordinal);
        var pathProbs = new Dictionary<string, double>(StringComparer.Ordinal);
        var branchEVsByNode = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);

        // Post-order: compute subtree EV and capture branch-specific child EVs
        ComputeSubtreeEV(model, model.RootId, policy, 0.0, subtreeEVs, branchEVsByNode);

        // Pre-order: compute path probabilities
        ComputePathProbabilities(model, model.RootId, policy, 1.0, pathProbs);

        // Compute partial derivatives per parameter
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        // A duplicate NodeId/ParameterName pair overwrites the same key, so the result holds one
        // entry per distinct key.
        foreach (var param in parameters)
        {
            // Example: node "c1" with parameter "probability:high" gives the key
            // "c1:probability:high".
            string key = param.NodeId + ":" + param.ParameterName;
            double derivative = ComputePartialDerivative(
                model, pathProbs, subtreeEVs, branchEVsByNode, policy, param);
            result[key] = derivative;
        }

        return result;
    }

    /// <summary>
    /// Post-order traversal: compute subtree EV under fixed policy.
    /// Stores per-node EV and, at chance nodes, the branch-specific child EVs.
    /// </summary>
    private static double ComputeSubtreeEV(
        DecisionTreeModel model,
        string nodeId,
        IReadOnlyDictionary<string, string> policy,
        double accumulatedValue,
        Dictionary<string, double> subtreeEVs,
        Dictionary<string, Dictionary<string, double>> branchEVsByNode)
    {
        // Throws KeyNotFoundException if a child id is not in the model, so every ChildId must
        // name an existing node.
        var node = model.Nodes[nodeId];

        switch (node)
        {
            case TerminalNodeDefinition terminal:
            {
                // The stored EV includes the values accumulated from the root down to this
                // terminal, not just the terminal's own value.
                double ev = accumulatedValue + terminal.Value;
                subtreeEVs[nodeId] = ev;
                return ev;
            }

            case ChanceNodeDefinition chance:
            {
                var branchEVs = new Dictionary<string, double>(StringComparer.Ordinal);
                double expected = 0.0;
                foreach (var branch in chance.Branches)
                {
                    // Each branch value is added to the running total before descending, so a
                    // branch value affects every terminal beneath it.
                    double childEV = ComputeSubtreeEV(
                        model, branch.ChildId, policy,
                        accumulatedValue + branch.Value,
                        subtreeEVs, branchEVsByNode);
                    branchEVs[branch.Name] = childEV;
                    // Probabilities are used as given and are not normalised; if branches do not
                    // sum to 1, the EV is scaled by that sum.
                    expected += branch.Probability * childEV;
                }
                subtreeEVs[nodeId] = expected;
                branchEVsByNode[nodeId] = branchEVs;
                return expected;
            }

            case DecisionNodeDefinition decision:
            {
                // Under fixed policy, pick the chosen option
                if (policy.TryGetValue(decision.Name, out var chosen))
                {
                    // Matches the first option with this exact name; if the policy names an option
                    // that does not exist, the fallback below runs instead.
                    var option = decision.Options.FirstOrDefault(o => o.Name == chosen);
                    if (option is not null)
                    {
                        double ev = ComputeSubtreeEV(
                            model, option.ChildId, policy,
                            accumulatedValue + option.Value,
                            subtreeEVs, branchEVsByNode);
                        subtreeEVs[nodeId] = ev;
                        return ev;
                    }
                }

                // Fallback: best option per objective
                double best = model.Settings.Maximize ? double.MinValue : double.MaxValue;
                // Every option is evaluated here, so subtreeEVs and branchEVsByNode also get
                // entries for subtrees the policy would not reach.
                foreach (var option in decision.Options)
                {
                    double ev = ComputeSubtreeEV(
                        model, option.ChildId, policy,
                        accumulatedValue + option.Value,
                        subtreeEVs, branchEVsByNode);
                    // Ties keep the earlier option because the comparison is strict. If there are
                    // no options, the seed value double.MinValue or double.MaxValue is returned.
                    if (model.Settings.Maximize ? ev > best : ev < best)
                    {
                        best = ev;
                    }
                }
                subtreeEVs[nodeId] = best;
                return best;
            }

            default:
                // Any other node type contributes zero, and nothing below it is explored.
                subtreeEVs[nodeId] = 0.0;
                return 0.0;
        }
    }

    /// <summary>
    /// Pre-order traversal: compute path probabilities under fixed policy.
    /// PathProb accumulates branch probabilities from root to each node.
    /// For decision nodes, only the chosen option's child inherits the full path prob.
    /// </summary>
    private static void ComputePathProbabilities(
        DecisionTreeModel model,
        string nodeId,
        IReadOnlyDictionary<string, string> policy,
        double pathProb,
        Dictionary<string, double> pathProbs)
    {
        // pathProb is the probability of reaching this node from the root
        // For terminal nodes, also record it. For internal nodes, only the chosen child
        // gets the parent's pathProb; non-chosen children get 0.
        if (pathProbs.ContainsKey(nodeId))
        {
            // A node reachable by more than one path (a shared child) sums its reaching
            // probabilities rather than overwriting them.
            pathProbs[nodeId] += pathProb;
        }
        else
        {
            pathProbs[nodeId] = pathProb;
        }

        var node = model.Nodes[nodeId];
        switch (node)
        {
            case TerminalNodeDefinition:
                // Nothing further
                break;

            case ChanceNodeDefinition chance:
                foreach (var branch in chance.Branches)
                {
                    ComputePathProbabilities(
                        model, branch.ChildId, policy,
                        pathProb * branch.Probability,
                        pathProbs);
                }
                break;

            case DecisionNodeDefinition decision:
                if (policy.TryGetValue(decision.Name, out var chosen))
                {
                    var option = decision.Options.FirstOrDefault(o => o.Name == chosen);
                    if (option is not null)
                    {
                        ComputePathProbabilities(
                            model, option.ChildId, policy, pathProb, pathProbs);
                        break;
                    }
                }

                // This fallback follows the best option by EV, as ComputeSubtreeEV's fallback does,
                // so the two trace the same path.
                if (decision.Options.Count > 0)
                {
                    // Fallback: best option per objective
                    var bestOption = decision.Options[0];
                    double bestEV = model.Settings.Maximize ? double.MinValue : double.MaxValue;
                    var scratchEVs = new Dictionary<string, double>(StringComparer.Ordinal);
                    var scratchBranchEVs = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);
                    foreach (var opt in decision.Options)
                    {
                        double ev = ComputeSubtreeEV(
                            model, opt.ChildId, policy, opt.Value, scratchEVs, scratchBranchEVs);
                        if (model.Settings.Maximize ? ev > bestEV : ev < bestEV)
                        {
                            bestEV = ev;
                            bestOption = opt;
                        }
                    }
                    ComputePathProbabilities(
                        model, bestOption.ChildId, policy, pathProb, pathProbs);
                }
                break;
        }
    }

    /// <summary>
    /// Computes ∂EV/∂theta for a single parameter under the fixed policy.
    /// </summary>
    private static double ComputePartialDerivative(
        DecisionTreeModel model,
        Dictionary<string, double> pathProbs,
        Dictionary<string, double> subtreeEVs,
        Dictionary<string, Dictionary<string, double>> branchEVsByNode,
        IReadOnlyDictionary<string, string> policy,
        SensitivityInput param)
    {
        string nodeId = param.NodeId;
        string paramName = param.ParameterName;

        // Unknown node ids get a zero derivative rather than an exception.
        if (!model.Nodes.TryGetValue(nodeId, out var node)) return 0.0;

        // Nodes off the policy path have no entry and so get a zero derivative.
        double pathProb = pathProbs.GetValueOrDefault(nodeId, 0.0);

        // Terminal node value
        if (paramName == "value" && node is TerminalNodeDefinition)
        {
            return pathProb; // ∂EV/∂value(t) = PathProb(t)
        }

        // Parse branch-specific parameters: "probability:branchName", "value:branchName", "cost:branchName"
        int colonIndex = paramName.IndexOf(':');
        // Keys without a colon (other than terminal "value") are not recognised and give zero.
        if (colonIndex < 0) return 0.0;

        string paramType = paramName.Substring(0, colonIndex);
        // Only the first colon splits the key, so a branch name may itself contain colons.
        string branchName = paramName.Substring(colonIndex + 1);

        // Chance node branch probability: ∂EV/∂p_j = PathProb * [EV_child_j - EV_avg_others]
        if (paramType == "probability" && node is ChanceNodeDefinition chance)
        {
            if (!branchEVsByNode.TryGetValue(nodeId, out var branchEVs)) return 0.0;
            // The branch name must match one recorded during the subtree pass, or the result is
            // zero.
            if (!branchEVs.TryGetValue(branchName, out double childEV)) return 0.0;

            // Branches with no recorded EV are left out of both sums, so they do not dilute the
            // average.
            double sumOtherProbs = 0.0;
            double sumOtherWeightedEV = 0.0;
            foreach (var b in chance.Branches)
            {
                if (b.Name != branchName && branchEVs.TryGetValue(b.Name, out double bEV))
                {
                    sumOtherProbs += b.Probability;
                    sumOtherWeightedEV += b.Probability * bEV;
                }
            }

            // ∂EV/∂p_j = PathProb * ∂[Σ_i p_i * EV(child_i)]/∂p_j
            // With the other branches rescaled proportionally: = PathProb * [EV(child_j) - EV_avg_others]
            // where EV_avg_others = weighted average of other children's EVs by their probs
            double avgOther = sumOtherProbs > 1e-12 ? sumOtherWeightedEV / sumOtherProbs : 0.0;
            // Example: PathProb 0.5, child EV 100, others weighted mean 40 gives 0.5 × 60 = 30.
            // With no other probability mass, avgOther is 0 and the result is PathProb × childEV.
            return pathProb * (childEV - avgOther);
        }

        // Chance node branch value or cost
        if ((paramType == "value" || paramType == "cost") && node is ChanceNodeDefinition chanceVal)
        {
            // For chance node value, parameter is a per-branch offset: the EV contribution
            // of branch b increases by PathProb(chance) * p(b). The cumulative derivative
            // across all branches of this node = PathProb(chance).
            // So for a specific branch, ∂EV/∂value(this branch) = PathProb(chance) * p(branch).
            var branch = chanceVal.Branches.FirstOrDefault(b => b.Name == branchName);
            if (branch is null) return 0.0;
            // "value" and "cost" share this formula, so both get the same sign of derivative.
            return pathProb * branch.Probability;
        }

        // Decision node value or cost: ∂EV/∂value(option) = PathProb(decision = option)
        if ((paramType == "value" || paramType == "cost") && node is DecisionNodeDefinition decisionVal)
        {
            // If the policy has no entry for this decision, every option gets 0, even though the
            // subtree pass followed the best option.
            if (policy.TryGetValue(decisionVal.Name, out var chosen) && chosen == branchName)
                return pathProb;
            return 0.0;
        }

        return 0.0;
    }
}
