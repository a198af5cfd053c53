/*
 * Evaluate checks its arguments and hands off to the static recursive Roll. Roll walks depth
 * first, so every child's certainty equivalent exists before its parent combines them. The utility
 * function is passed down rather than stored, so calls share no state.
 */
namespace MelvaNia.Core;

/// <summary>
/// Rolls back a tree by expected utility. Each result's ExpectedValue is the certainty equivalent
/// of its subtree: chance nodes average utilities and map the mean back to a payoff; decision
/// nodes take the option with the best certainty equivalent.
/// </summary>
public sealed class UtilityRollbackEngine : IUtilityRollbackEngine
{
    public RollbackResult Evaluate(TreeNode root, IUtilityFunction utilityFunction)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(utilityFunction);
        return Roll(root, utilityFunction);
    }

    private static RollbackResult Roll(TreeNode node, IUtilityFunction utility)
    {
        switch (node)
        {
            case ChanceNode chance:
            {
                var children = new Dictionary<string, RollbackResult>(StringComparer.Ordinal);
                double expectedUtility = 0;
                foreach (var branch in chance.Branches)
                {
                    var child = Roll(branch.Child, utility);
                    children[branch.Name] = child;
                    // Probabilities are used as given, without normalising. With utilities 4 and
                    // 16 at 0.5 each, the sum is 10, which UtilityToPayoff maps back to a payoff.
                    // A duplicate branch name overwrites the earlier child but still adds to the
                    // sum.
                    expectedUtility += branch.Probability * utility.PayoffToUtility(child.ExpectedValue);
                }

                return new RollbackResult(chance, utility.UtilityToPayoff(expectedUtility))
                {
                    Children = children,
                    BranchExpectedValues = children.ToDictionary(c => c.Key, c => c.Value.ExpectedValue, StringComparer.Ordinal)
                };
            }

            case DecisionNode decision:
            {
                var children = new Dictionary<string, RollbackResult>(StringComparer.Ordinal);
                DecisionOption? best = null;
                double bestValue = 0;
                foreach (var option in decision.Options)
                {
                    var child = Roll(option.Child, utility);
                    // Every child is first stored as off the optimal path, and only the winner is
                    // flipped back below; flags deeper in the subtree keep their own values.
                    children[option.Name] = child with { IsOptimalPath = false };
                    // The strict comparison keeps the first option on ties: two options worth 5
                    // select the earlier one.
                    if (best is null || (decision.Maximize ? child.ExpectedValue > bestValue : child.ExpectedValue < bestValue))
                    {
                        best = option;
                        bestValue = child.ExpectedValue;
                    }
                }

                // An empty options list throws rather than yielding 0.
                if (best is null)
                    throw new InvalidOperationException("Decision node must have options.");
                children[best.Name] = children[best.Name] with { IsOptimalPath = true };
                return new RollbackResult(decision, bestValue)
                {
                    SelectedDecisionOption = best.Name,
                    Children = children
                };
            }

            default:
                // Terminals and any other node kinds are not expanded; their own ExpectedValue is
                // used.
                return new RollbackResult(node, node.ExpectedValue);
        }
    }
}
