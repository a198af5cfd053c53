using System.Linq;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// The tree's raw inputs in the column order of its row on the calc sheet. Column i holds the
/// input named IndexToNamedRange[i]: MC_BP_{node}_{child} and MC_BV_{node}_{child} (branch
/// probability and value cells on the tree sheet), MC_V_{terminal} (a terminal's payoff, written
/// as a constant or a calc override) and MC_CS_{terminal}_{criterion} (the chosen option's index,
/// MCDA only). KeyToIndex finds a column by the same name without "MC_", except payoffs, keyed
/// "TV_{terminal}". Only nodes the renderer lays out are mapped: walking from the root, children
/// of a collapsed node are skipped, since their cells are not drawn.
/// </summary>
internal sealed class CalcInputMap
{
    private enum InputKind { Probability, BranchValue, Payoff, CriterionOption }

    private readonly List<(InputKind Kind, string NodeId, string OtherId)> _inputs = new();
    private readonly Dictionary<string, int> _keyToIndex = new(StringComparer.Ordinal);
    private readonly List<string> _namedRanges = new();

    public int ColumnCount => _inputs.Count;
    public IReadOnlyDictionary<string, int> KeyToIndex => _keyToIndex;
    public IReadOnlyList<string> IndexToNamedRange => _namedRanges;

    public static CalcInputMap Build(DecisionTreeModel model)
    {
        var map = new CalcInputMap();
        var mcda = model.Settings.CalculationMethod == CalculationMethod.Mcda ? model.Settings.Mcda : null;
        map.Walk(model, model.RootId, mcda, new HashSet<string>(StringComparer.Ordinal));
        return map;
    }

    /// <summary>
    /// A copy of the model with the calc row's values in place of the mapped inputs; the model
    /// itself is left unchanged. Values past the mapped columns are ignored, and a missing value
    /// leaves the model's own.
    /// </summary>
    public DecisionTreeModel ApplyInputs(DecisionTreeModel model, double[] inputs)
    {
        var result = new DecisionTreeModel(model.RootId)
        {
            Nodes = new Dictionary<string, NodeDefinition>(model.Nodes, StringComparer.Ordinal),
            NodeMetadata = model.NodeMetadata,
            Settings = model.Settings,
            UserFormulas = model.UserFormulas,
            CalcOverrides = model.CalcOverrides,
        };

        for (int i = 0; i < Math.Min(inputs.Length, _inputs.Count); i++)
        {
            var (kind, nodeId, otherId) = _inputs[i];
            if (!result.Nodes.TryGetValue(nodeId, out var node)) continue;
            double v = inputs[i];
            result.Nodes[nodeId] = (kind, node) switch
            {
                (InputKind.Probability, ChanceNodeDefinition c) => c with
                {
                    Branches = c.Branches.Select(b => b.ChildId == otherId ? b with { Probability = v } : b).ToArray()
                },
                (InputKind.BranchValue, ChanceNodeDefinition c) => c with
                {
                    Branches = c.Branches.Select(b => b.ChildId == otherId ? b with { Value = v } : b).ToArray()
                },
                (InputKind.BranchValue, DecisionNodeDefinition d) => d with
                {
                    Options = d.Options.Select(o => o.ChildId == otherId ? o with { Value = v } : o).ToArray()
                },
                (InputKind.Payoff, TerminalNodeDefinition t) => t with { Value = v },
                (InputKind.CriterionOption, TerminalNodeDefinition t) => WithSelection(t, otherId, v, model.Settings.Mcda),
                _ => node,
            };
        }

        return result;
    }

    private void Walk(DecisionTreeModel model, string nodeId, McdaSettings? mcda, HashSet<string> visited)
    {
        if (!model.Nodes.TryGetValue(nodeId, out var node) || !visited.Add(nodeId)) return;

        if (node is TerminalNodeDefinition)
        {
            Add(InputKind.Payoff, nodeId, "", "TV_" + nodeId, "MC_V_" + nodeId);
            foreach (var criterion in mcda?.Criteria ?? [])
                Add(InputKind.CriterionOption, nodeId, criterion.Id, $"CS_{nodeId}_{criterion.Id}", $"MC_CS_{nodeId}_{criterion.Id}");
            return;
        }

        if (model.NodeMetadata.TryGetValue(nodeId, out var meta) && meta.IsCollapsed) return;

        switch (node)
        {
            case ChanceNodeDefinition chance:
                foreach (var branch in chance.Branches.Where(b => model.Nodes.ContainsKey(b.ChildId)))
                {
                    AddBranch(InputKind.Probability, "BP_", nodeId, branch.ChildId);
                    AddBranch(InputKind.BranchValue, "BV_", nodeId, branch.ChildId);
                    Walk(model, branch.ChildId, mcda, visited);
                }
                break;
            case DecisionNodeDefinition decision:
                foreach (var option in decision.Options.Where(o => model.Nodes.ContainsKey(o.ChildId)))
                {
                    AddBranch(InputKind.BranchValue, "BV_", nodeId, option.ChildId);
                    Walk(model, option.ChildId, mcda, visited);
                }
                break;
        }
    }

    private void AddBranch(InputKind kind, string prefix, string parentId, string childId)
    {
        string key = prefix + parentId + "_" + childId;
        Add(kind, parentId, childId, key, "MC_" + key);
    }

    private void Add(InputKind kind, string nodeId, string otherId, string key, string namedRange)
    {
        _keyToIndex[key] = _inputs.Count;
        _inputs.Add((kind, nodeId, otherId));
        _namedRanges.Add(namedRange);
    }

    /// <summary>The calc cell holds the zero-based index of the chosen option; an index off the ladder changes nothing.</summary>
    private static TerminalNodeDefinition WithSelection(TerminalNodeDefinition terminal, string criterionId, double index, McdaSettings? mcda)
    {
        var criterion = mcda?.Criteria.FirstOrDefault(c => c.Id == criterionId);
        int i = (int)index;
        if (criterion is null || i < 0 || i >= criterion.Options.Count) return terminal;

        var selections = terminal.CriteriaScores?.Selections.ToDictionary(s => s.Key, s => s.Value, StringComparer.Ordinal)
            ?? new Dictionary<string, string>(StringComparer.Ordinal);
        selections[criterionId] = criterion.Options[i];
        return terminal with { CriteriaScores = new CriteriaScoreSet(selections) };
    }
}
