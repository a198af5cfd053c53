using MelvaNia.Core.Resources;

namespace MelvaNia.Core;

/// <summary>
/// Performs structural and quality checks on a <see cref="DecisionTreeModel"/>.
/// Returns a <see cref="ModelValidationReport"/> with categorised findings.
/// Stateless — safe to use from any thread.
///
/// <para><b>Usage:</b></para>
/// <code>
/// var validator = new ModelValidator();
/// var report = validator.Validate(model);
/// if (!report.IsValid)
///     foreach (var error in report.Errors)
///         Console.WriteLine($"Validation error: {error}");
/// </code>
/// </summary>
public sealed class ModelValidator
{
    /// <summary>
    /// Runs all validation checks against the supplied model and returns a
    /// consolidated report. If the model is structurally invalid, the report's
    /// <see cref="ModelValidationReport.Errors"/> list is populated accordingly.
    /// </summary>
    public ModelValidationReport Validate(DecisionTreeModel model)
    {
        if (model == null)
            throw new ArgumentNullException(nameof(model));

        var errors = new List<string>();
        var warnings = new List<string>();
        var info = new List<string>();

        // ---- 1. Structural validation (delegates to the model itself) ----
        var structural = model.Validate();
        // Checks continue after structural errors, so every later walk must tolerate cycles,
        // missing nodes and dangling edges.
        if (!structural.IsValid)
        {
            errors.AddRange(structural.Errors);
        }

        // ---- 2. Root node check ----
        if (model.Nodes.TryGetValue(model.RootId, out var root))
        {
            // A root ID missing from Nodes skips this check without adding a finding here.
            if (root is TerminalNodeDefinition terminal)
            {
                warnings.Add(Strings.Format("Validation.RootIsTerminal", terminal.Name));
            }
            else if (root is ChanceNodeDefinition chance)
            {
                info.Add(Strings.Format("Validation.RootIsChance", chance.Name));
            }
        }

        // ---- 3. Orphan nodes (unreachable from root) ----
        var reachable = new HashSet<string>(StringComparer.Ordinal);
        CollectReachable(model, model.RootId, reachable);
        foreach (var (id, node) in model.Nodes)
        {
            if (!reachable.Contains(id))
            {
                warnings.Add(Strings.Format("Validation.OrphanNode", node.Name, id));
            }
        }

        // ---- 4. Walk every chance node checking chance-specific rules ----
        foreach (var (id, node) in model.Nodes)
        {
            if (node is ChanceNodeDefinition chance)
            {
                // 4a. Chance node with probabilities < 0.001 (near-impossible branches)
                foreach (var branch in chance.Branches)
                {
                    // Zero-probability branches are left out; only strictly positive values under
                    // 0.001 are noted.
                    if (branch.Probability > 0 && branch.Probability < 0.001)
                    {
                        // Surface the exact probability (not just <0.001).
                        info.Add(Strings.Format("Validation.SmallProbability",
                            chance.Name, branch.Name, branch.Probability.ToString("G4")));
                    }
                }

                // 4b. All branches have exactly equal probability (suspicious)
                if (chance.Branches.Count > 1 &&
                    chance.Branches.All(b => Math.Abs(b.Probability - chance.Branches[0].Probability) < 1e-9))
                {
                    // Surface the common probability value for context.
                    info.Add(Strings.Format("Validation.EqualProbabilities",
                        chance.Name, chance.Branches[0].Probability.ToString("G4")));
                }

                // 4c. Chance node with a single branch (degenerate)
                // — the EV equals that branch's expected value.
                if (chance.Branches.Count == 1)
                {
                    warnings.Add(Strings.Format("Validation.SingleBranch", chance.Name));
                }
            }
        }

        // Separate passes fix the order of findings: all decision-node warnings come before any
        // duplicate-branch warning, and within a pass nodes follow dictionary enumeration order.
        foreach (var (id, node) in model.Nodes)
        {
            if (node is DecisionNodeDefinition decision)
            {
                // 4c. Decision node with only one option (not really a decision)
                if (decision.Options.Count == 1)
                {
                    warnings.Add(Strings.Format("Validation.SingleOption", decision.Name));
                }

                // 4d. Duplicate option names within a decision node
                foreach (var dup in decision.Options
                    .Select(o => o.Name)
                    .ToList()
                    .GroupBy(n => n)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key))
                {
                    warnings.Add(Strings.Format("Validation.DuplicateOption", decision.Name, dup));
                }
            }
        }

        // 4e. Duplicate branch names within a chance node
        foreach (var (id, node) in model.Nodes)
        {
            if (node is ChanceNodeDefinition chance)
            {
                // Default string equality is case-sensitive, so "Yes" and "yes" are not
                // duplicates. Each repeated name is reported once, however often it repeats.
                foreach (var dup in chance.Branches
                    .Select(b => b.Name)
                    .ToList()
                    .GroupBy(n => n)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key))
                {
                    warnings.Add(Strings.Format("Validation.DuplicateBranch", chance.Name, dup));
                }
            }
        }

        // ---- 5. Depth / breadth summary ----
        var depth = ComputeMaxDepth(model, model.RootId, new HashSet<string>(StringComparer.Ordinal));
        // 20 counts nodes on the longest path, so the note first appears at 21 nodes, terminal
        // included.
        if (depth > 20)
        {
            info.Add(Strings.Format("Validation.DeepTree", depth));
        }

        // 5b. Shape summary
        var decisionCount = model.Nodes.Values.Count(n => n is DecisionNodeDefinition);
        var chanceCount = model.Nodes.Values.Count(n => n is ChanceNodeDefinition);
        var terminalCount = model.Nodes.Values.Count(n => n is TerminalNodeDefinition);
        // The summary is always added, so Info is never empty.
        info.Add(Strings.Format("Validation.Summary", model.Nodes.Count, decisionCount, chanceCount, terminalCount, depth));

        return new ModelValidationReport(errors, warnings, info);
    }

    /// <summary>
    /// Depth-first walk from <paramref name="nodeId"/> collecting every
    /// node ID that is reachable via either chance branch edges or decision
    /// option edges.
    /// </summary>
    private static void CollectReachable(DecisionTreeModel model, string nodeId, HashSet<string> reachable)
    {
        // Marking before recursing stops cycles. The start ID is added even if it names no node.
        if (!reachable.Add(nodeId))
        {
            return; // already visited
        }

        // A dangling child ID stays in the set, which is harmless because the orphan check only
        // iterates real nodes.
        if (!model.Nodes.TryGetValue(nodeId, out var node))
        {
            return;
        }

        switch (node)
        {
            case ChanceNodeDefinition chance:
                foreach (var branch in chance.Branches)
                {
                    CollectReachable(model, branch.ChildId, reachable);
                }
                break;
            case DecisionNodeDefinition decision:
                foreach (var option in decision.Options)
                {
                    CollectReachable(model, option.ChildId, reachable);
                }
                break;
        }
    }

    /// <summary>
    /// Depth-first walk computing the longest path from <paramref name="nodeId"/>
    /// to any terminal. Cycle-safe via the <paramref name="visited"/> set.
    /// </summary>
    private static int ComputeMaxDepth(DecisionTreeModel model, string nodeId, HashSet<string> visited)
    {
        // The set holds only the nodes on the current path, so a repeat means a cycle and counts
        // as depth 0 instead of recursing forever.
        if (!visited.Add(nodeId))
        {
            return 0;
        }
        // A child ID with no node adds no level, so a dangling edge doesn't lengthen the path.
        if (!model.Nodes.TryGetValue(nodeId, out var node))
        {
            return 0;
        }
        var maxChild = 0;
        switch (node)
        {
            case ChanceNodeDefinition chance:
                foreach (var branch in chance.Branches)
                {
                    maxChild = Math.Max(maxChild, ComputeMaxDepth(model, branch.ChildId, visited));
                }
                break;
            case DecisionNodeDefinition decision:
                foreach (var option in decision.Options)
                {
                    maxChild = Math.Max(maxChild, ComputeMaxDepth(model, option.ChildId, visited));
                }
                break;
        }
        // Because of this backtrack, a node shared by several parents is walked once per path, so
        // heavily shared subtrees are revisited many times.
        visited.Remove(nodeId);  // backtrack so siblings can revisit shared descendants
        // Depth counts nodes, not edges: root decision → chance → terminal gives 3.
        return 1 + maxChild;
    }
}
