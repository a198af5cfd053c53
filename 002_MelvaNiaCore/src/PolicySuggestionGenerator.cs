/*
 * Builds a nested, step-by-step description of the optimal policy from a single rollback of the
 * tree. BuildSteps walks the tree alongside the rollback result. A decision node follows only the
 * option the rollback selected, a chance node turns each branch that has a child result into its
 * own branch step, and a terminal becomes a leaf. The model overload adds an MCDA score summary to
 * terminal steps when the model uses MCDA with at least one criterion. Both overloads return the
 * steps together with the root's expected value.
 */
namespace MelvaNia.Core;

public sealed class PolicySuggestionGenerator : IPolicySuggestionGenerator
{
    /// <inheritdoc />
    public PolicySuggestion Generate(TreeNode root)
    {
        if (root is null)
            throw new ArgumentNullException(nameof(root));

        var result = root.Rollback();
        var steps = new List<PolicyStep>();
        BuildSteps(root, result, steps, null);
        return new PolicySuggestion(steps, result.ExpectedValue);
    }

    /// <inheritdoc />
    public PolicySuggestion Generate(TreeNode root, DecisionTreeModel model)
    {
        if (root is null)
            throw new ArgumentNullException(nameof(root));

        var result = root.Rollback();
        var steps = new List<PolicyStep>();
        // Only an MCDA model with criteria is passed down. Otherwise null turns off the terminal
        // criteria text, giving the same output as the single-argument overload.
        var isMcda = model.Settings.CalculationMethod == CalculationMethod.Mcda
            && model.Settings.Mcda is { Criteria.Count: > 0 };
        BuildSteps(root, result, steps, isMcda ? model : null);
        return new PolicySuggestion(steps, result.ExpectedValue);
    }

    private static void BuildSteps(TreeNode node, RollbackResult result, List<PolicyStep> steps, DecisionTreeModel? model)
    {
        switch (node)
        {
            case TerminalNode t:
                steps.Add(new PolicyStep(t.Name, NodeType.Terminal, t.ExpectedValue, null, null,
                    BuildTerminalCriteriaInfo(t.Name, model)));
                break;

            case DecisionNode d:
                {
                    var bestName = result.SelectedDecisionOption;
                    var substeps = new List<PolicyStep>();
                    // If rollback selected no option, or the option or its child result is not
                    // found by name, the decision step is still added but has no substeps.
                    if (bestName is not null && result.Children is not null)
                    {
                        var bestOption = d.Options.FirstOrDefault(o => o.Name == bestName);
                        if (bestOption is not null && result.Children.TryGetValue(bestName, out var childResult))
                        {
                            BuildSteps(bestOption.Child, childResult, substeps, model);
                        }
                    }
                    // Empty substep lists become null, so leaves and unexpanded nodes carry no
                    // children.
                    steps.Add(new PolicyStep(d.Name, NodeType.Decision, result.ExpectedValue, bestName, substeps.Count > 0 ? substeps : null, null));
                    break;
                }

            case ChanceNode c:
                {
                    var substeps = new List<PolicyStep>();
                    if (result.Children is not null)
                    {
                        foreach (var branch in c.Branches)
                        {
                            if (result.Children.TryGetValue(branch.Name, out var childResult))
                            {
                                var childSteps = new List<PolicyStep>();
                                BuildSteps(branch.Child, childResult, childSteps, model);
                                // Each branch becomes a wrapper step named after the branch and
                                // carrying its own expected value. The chance node's children are
                                // therefore branches, with the nodes below nested inside them.
                                substeps.Add(new PolicyStep(branch.Name, NodeType.Chance, childResult.ExpectedValue, null, childSteps.Count > 0 ? childSteps : null, null));
                            }
                        }
                    }
                    steps.Add(new PolicyStep(c.Name, NodeType.Chance, result.ExpectedValue, null, substeps.Count > 0 ? substeps : null, null));
                    break;
                }
        }
    }

    private static string? BuildTerminalCriteriaInfo(string terminalName, DecisionTreeModel? model)
    {
        if (model is null)
            return null;

        var mcda = model.Settings.Mcda;
        if (mcda is null)
            return null;

        // The terminal definition is matched by name, so with duplicate names the first one found
        // in Nodes is used.
        var terminal = model.Nodes.Values
            .OfType<TerminalNodeDefinition>()
            .FirstOrDefault(t => t.Name == terminalName);

        var scores = terminal?.CriteriaScores;
        if (scores is null || scores.Selections.Count == 0)
            return null;

        // Compute composite score using the same logic as the solver
        try
        {
            // The composite is computed from the value accumulated along the path plus the
            // terminal's own value. Any exception returns null, so an unscorable terminal loses
            // only its own text.
            var accValue = model.GetAccumulatedValue(terminal!.Id) + terminal.Value;
            var compositeScore = McdaCompositor.ComputeComposite(scores, accValue, mcda, model.FinancialScales()[terminal.Id]).Item1;
            var parts = new List<string>();
            foreach (var criterion in mcda.Criteria)
            {
                if (scores.Selections.TryGetValue(criterion.Id, out var level))
                {
                    parts.Add($"{criterion.Name}: {level}");
                }
            }
            // Criteria appear in model order and those without a selection are skipped, e.g.
            // "Score: 0.73 | Cost: High, Risk: Low".
            return $"Score: {compositeScore:F2} | {string.Join(", ", parts)}";
        }
        catch
        {
            return null;
        }
    }
}
