/*
 * Turns an editable, id-keyed set of node definitions into an immutable tree of decision, chance
 * and terminal nodes that computes expected values and rollback results, and checks, serializes
 * and reloads that definition set. Compiling walks down from the root and carries a running sum of
 * option and branch values, so each terminal's payoff is that sum plus its own value. In MCDA
 * mode, that payoff is replaced by a composite score built on per-terminal financial scales
 * computed before compiling. Validation walks the same graph but collects errors instead of
 * throwing, so it can run before Compile to avoid its exceptions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MelvaNia.Core.Resources;

namespace MelvaNia.Core;

/// <summary>
/// Compiled terminals wrap their already-accumulated payoff in this, so the value is fixed at
/// compile time.
/// </summary>
public sealed record ConstantPayoff(double Value) : IPayoff
{
    public double ExpectedValue => Value;
}

public sealed record ChanceBranch(
    string Name,
    double Probability,
    TreeNode Child);

public sealed record ChanceNode(
    string Name,
    IReadOnlyList<ChanceBranch> Branches) : TreeNode(Name)
{
    /// <summary>
    /// Derived from the subtree on every read and never stored or serialized; each read walks the
    /// whole subtree again.
    /// </summary>
    [JsonIgnore]
    public override double ExpectedValue
    {
        get
        {
            // Validation runs on each read, so a malformed node throws before summing. Example:
            // probabilities 0.3 and 0.7 over child values 100 and -50 give 30 - 35 = -5.
            Validate();
            return Branches.Sum(b => b.Probability * b.Child.ExpectedValue);
        }
    }

    /// <summary>
    /// Rolls back every child first, then reads ExpectedValue, which walks the subtree a second
    /// time to get the same number.
    /// </summary>
    public override RollbackResult Rollback()
    {
        Validate();

        // Keyed by branch name, so branches that share a name leave one entry: the last one.
        var branchEvs = new Dictionary<string, double>(StringComparer.Ordinal);
        var children = new Dictionary<string, RollbackResult>(StringComparer.Ordinal);

        foreach (var branch in Branches)
        {
            var childResult = branch.Child.Rollback();
            branchEvs[branch.Name] = childResult.ExpectedValue;
            children[branch.Name] = childResult;
        }

        return new RollbackResult(this, ExpectedValue)
        {
            BranchExpectedValues = branchEvs,
            Children = children
        };
    }

    private void Validate()
    {
        if (Branches is null || Branches.Count == 0)
            throw new InvalidOperationException("Chance node must have branches.");

        // Negatives are checked before the sum, so 1.5 and -0.5 are rejected even though they
        // total 1.
        if (Branches.Any(b => b.Probability < 0))
            throw new InvalidOperationException("Branch probabilities must be >= 0.");

        var sum = Branches.Sum(b => b.Probability);
        // A fixed 1e-6 tolerance, apart from Settings.ProbabilityTolerance, which Validate uses. A
        // sum of 0.9999995 passes here, while 0.999 throws.
        if (Math.Abs(sum - 1.0) > 1e-6)
            throw new InvalidOperationException($"Branch probabilities must sum to 1. Current sum: {sum}");
    }
}

public sealed record DecisionOption(
    string Name,
    TreeNode Child);

/// <summary>
/// Compile sets Maximize from Settings.Maximize. When it is false, the lowest child value is
/// chosen.
/// </summary>
public sealed record DecisionNode(
    string Name,
    IReadOnlyList<DecisionOption> Options,
    bool Maximize = true) : TreeNode(Name)
{
    [JsonIgnore]
    public override double ExpectedValue
    {
        get
        {
            Validate();
            return Maximize
                ? Options.Max(o => o.Child.ExpectedValue)
                : Options.Min(o => o.Child.ExpectedValue);
        }
    }

    [JsonIgnore]
    public DecisionOption BestOption
    {
        get
        {
            Validate();
            // These sorts are stable, so on a tie the earliest option in list order wins, as in
            // Rollback.
            return Maximize
                ? Options.OrderByDescending(o => o.Child.ExpectedValue).First()
                : Options.OrderBy(o => o.Child.ExpectedValue).First();
        }
    }

    /// <summary>
    /// Does not validate. With no options the loop never runs, bestValue stays at the starting
    /// infinity and no option is selected.
    /// </summary>
    public override RollbackResult Rollback()
    {
        var children = new Dictionary<string, RollbackResult>(StringComparer.Ordinal);
        DecisionOption? best = null;
        var bestValue = Maximize ? double.NegativeInfinity : double.PositiveInfinity;

        foreach (var option in Options)
        {
            var child = option.Child.Rollback();
            // Every child is first stored as not optimal; only the winner is flagged afterwards.
            // Flags deeper down come from each child's own Rollback.
            children[option.Name] = child with { IsOptimalPath = false };

            var isBetter = Maximize
                ? child.ExpectedValue > bestValue
                : child.ExpectedValue < bestValue;

            // The null check ensures the first option is taken even when no value beats the
            // starting infinity. Example: maximizing over 10, 25, 25 picks the second option with
            // 25.
            if (isBetter || best is null)
            {
                best = option;
                bestValue = child.ExpectedValue;
            }
        }

        // Flagged by name, so with duplicate option names the stored result, which is the last one
        // with that name, is flagged.
        if (best is not null && children.ContainsKey(best.Name))
        {
            children[best.Name] = children[best.Name] with { IsOptimalPath = true };
        }

        return new RollbackResult(this, bestValue)
        {
            SelectedDecisionOption = best?.Name,
            Children = children
        };
    }

    private void Validate()
    {
        if (Options is null || Options.Count == 0)
            throw new InvalidOperationException("Decision node must have options.");
    }
}

public sealed record TerminalNode(
    string Name,
    IPayoff Payoff) : TreeNode(Name)
{
    [JsonIgnore]
    public override double ExpectedValue => Payoff.ExpectedValue;

    /// <summary>
    /// A leaf result with no children or selected option.
    /// </summary>
    public override RollbackResult Rollback() => new(this, ExpectedValue);
}

/// <summary>
/// The editable tree: node definitions keyed by id, per-node metadata and the model's settings.
/// Values on options and branches add up along the path into each terminal's payoff when the
/// model is compiled.
/// </summary>
public sealed class DecisionTreeModel
{
    /// <summary>
    /// Shared defaults: indented output, and property names matched without regard to case when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions DefaultJsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public DecisionTreeModel(string rootId)
    {
        RootId = rootId;
    }

    /// <summary>
    /// Changed only through SetRoot. It can name a node that does not exist, which Validate
    /// reports.
    /// </summary>
    public string RootId { get; private set; }

    public Dictionary<string, NodeDefinition> Nodes { get; init; } = new(StringComparer.Ordinal);

    public Dictionary<string, NodeMetadata> NodeMetadata { get; init; } = new(StringComparer.Ordinal);

    public ModelSettings Settings { get; init; } = new();

    public Dictionary<string, string> UserFormulas { get; init; } = new(StringComparer.Ordinal);

    public Dictionary<string, string> CalcOverrides { get; init; } = new(StringComparer.Ordinal);

    public void SetRoot(string rootId) => RootId = rootId;

    /// <summary>
    /// A definition with an existing Id replaces the old one.
    /// </summary>
    public void AddOrUpdate(NodeDefinition node) => Nodes[node.Id] = node;

    /// <summary>
    /// Parents that still point at the removed id are left as they are. Validate then reports a
    /// missing child, and Compile throws.
    /// </summary>
    public bool Remove(string nodeId) => Nodes.Remove(nodeId);

    public TreeNode Compile() => CompileWithMap().Root;

    public (TreeNode Root, IReadOnlyDictionary<string, TreeNode> NodesById) CompileWithMap()
    {
        // A node reachable along several paths is compiled once per path with different sums, so
        // the map keeps the last compiled instance.
        var map = new Dictionary<string, TreeNode>(StringComparer.Ordinal);
        // Starts at sum 0 with an empty path. The breakdowns dictionary is thrown away, but in
        // MCDA mode the payoffs are still composites.
        var root = CompileNode(RootId, 0.0, new HashSet<string>(StringComparer.Ordinal), map,
            TerminalPayoff(new Dictionary<string, McdaBreakdown>(StringComparer.Ordinal)));
        return (root, map);
    }

    /// <summary>
    /// In MCDA mode each terminal's payoff is its MCDA composite (in <see cref="Compile"/> too); the
    /// breakdowns are keyed by terminal id. In any other mode this is <see cref="Compile"/> with no breakdowns.
    /// </summary>
    public (TreeNode Root, IReadOnlyDictionary<string, McdaBreakdown> Breakdowns) CompileWithMcda()
    {
        // Filled as terminals compile. A terminal reached along several paths keeps the breakdown
        // from the last one.
        var breakdowns = new Dictionary<string, McdaBreakdown>(StringComparer.Ordinal);
        var root = CompileNode(RootId, 0.0, new HashSet<string>(StringComparer.Ordinal),
            new Dictionary<string, TreeNode>(StringComparer.Ordinal), TerminalPayoff(breakdowns));
        return (root, breakdowns);
    }

    private Func<TerminalNodeDefinition, double, double> TerminalPayoff(Dictionary<string, McdaBreakdown> breakdowns)
    {
        var mcda = Settings.Mcda;
        // Outside MCDA, the payoff is the path sum plus the terminal's value. Example: option 10,
        // branch -3 and terminal 50 give 57.
        if (Settings.CalculationMethod != CalculationMethod.Mcda || mcda is null)
            return (terminal, accumulated) => accumulated + terminal.Value;

        // Computed once, before compiling, from the same definitions, so every terminal the
        // compile reaches has an entry.
        var scales = FinancialScales();
        return (terminal, accumulated) =>
        {
            // Terminals with no criteria scores are scored against the empty set.
            var (composite, breakdown) = McdaCompositor.ComputeComposite(
                terminal.CriteriaScores ?? CriteriaScoreSet.Empty, accumulated + terminal.Value, mcda, scales[terminal.Id]);
            breakdowns[terminal.Id] = breakdown;
            return composite;
        };
    }

    private TreeNode CompileNode(
        string nodeId,
        double accumulated,
        HashSet<string> path,
        Dictionary<string, TreeNode> map,
        Func<TerminalNodeDefinition, double, double> terminalPayoff)
    {
        // Both checks throw, unlike Validate, which reports them. Run Validate first for a full
        // list.
        if (!Nodes.TryGetValue(nodeId, out var definition))
            throw new InvalidOperationException(Strings.Format("Validation.MissingNode", nodeId));
        // The path holds only the ids on the current root-to-node chain, so a node shared by two
        // branches is not a cycle, but re-entering an ancestor is.
        if (!path.Add(nodeId))
            throw new InvalidOperationException(Strings.Format("Validation.Cycle", definition.Name, nodeId));

        TreeNode compiled;
        switch (definition)
        {
            case TerminalNodeDefinition terminal:
                compiled = new TerminalNode(terminal.Name, new ConstantPayoff(terminalPayoff(terminal, accumulated)));
                break;
            case DecisionNodeDefinition decision:
                // Options compile in list order, and each child receives the running sum plus that
                // option's value.
                compiled = new DecisionNode(
                    decision.Name,
                    decision.Options
                        .Select(o => new DecisionOption(o.Name, CompileNode(o.ChildId, accumulated + o.Value, path, map, terminalPayoff)))
                        .ToList(),
                    Settings.Maximize);
                break;
            case ChanceNodeDefinition chance:
                var sum = chance.Branches.Sum(b => b.Probability);
                // AutoNormalize rescales the weights to sum to 1: 2 and 3 sum to 5, a scale of
                // 0.2, giving 0.4 and 0.6. With a sum of 0 or another mode they pass unchanged,
                // and the compiled node may then throw when evaluated.
                var scale = Settings.ChanceProbabilities == ChanceProbabilityMode.AutoNormalize && sum > 0 ? 1.0 / sum : 1.0;
                compiled = new ChanceNode(
                    chance.Name,
                    chance.Branches
                        .Select(b => new ChanceBranch(b.Name, b.Probability * scale, CompileNode(b.ChildId, accumulated + b.Value, path, map, terminalPayoff)))
                        .ToList());
                break;
            default:
                throw new UnsupportedNodeTypeException(definition.GetType().Name);
        }

        // Leaving the path only after all children are done is what lets siblings share a subtree
        // without a false cycle.
        path.Remove(nodeId);
        map[nodeId] = compiled;
        return compiled;
    }

    /// <summary>
    /// The sum of the option and branch values on the path from the root down to the node, not
    /// counting the node's own value. Zero for the root or a node the root does not reach.
    /// </summary>
    public double GetAccumulatedValue(string nodeId)
    {
        return FindAccumulated(RootId, nodeId, 0.0, new HashSet<string>(StringComparer.Ordinal)) ?? 0.0;
    }

    /// <summary>
    /// Depth-first in option and branch order. The first route found wins, so a node reachable
    /// along several paths gets the first route's sum.
    /// </summary>
    private double? FindAccumulated(string currentId, string targetId, double accumulated, HashSet<string> path)
    {
        // Checked before entering the path, so the root itself yields 0.
        if (currentId == targetId) return accumulated;
        // A cycle or an unknown id ends this route with no result, and the search goes on with the
        // next edge.
        if (!path.Add(currentId) || !Nodes.TryGetValue(currentId, out var node)) return null;

        IEnumerable<(string ChildId, double Value)> edges = node switch
        {
            DecisionNodeDefinition d => d.Options.Select(o => (o.ChildId, o.Value)),
            ChanceNodeDefinition c => c.Branches.Select(b => (b.ChildId, b.Value)),
            _ => Enumerable.Empty<(string, double)>()
        };
        foreach (var (childId, value) in edges)
        {
            var found = FindAccumulated(childId, targetId, accumulated + value, path);
            if (found.HasValue) return found;
        }

        // Leaving the path after a failed search lets other routes pass through this node again.
        path.Remove(currentId);
        return null;
    }

    /// <summary>
    /// The financial scale of each terminal's payoff in MCDA, for the bounds the settings leave unset: the
    /// payoffs of the terminals under its decision node (the outermost one, so that every option compared
    /// below it is on one scale; the root where it has none), through <see cref="McdaCompositor.AutoFinancialBounds"/>.
    /// </summary>
    public Dictionary<string, (double Min, double Max)> FinancialScales()
    {
        var scales = new Dictionary<string, (double Min, double Max)>(StringComparer.Ordinal);
        CollectPayoffs(RootId, 0.0, new HashSet<string>(StringComparer.Ordinal), scales);
        return scales;
    }

    /// <summary>
    /// Returns each terminal under the node with its payoff (path sum plus its value) and records
    /// bounds into scales on the way back up.
    /// </summary>
    private List<(string Id, double Payoff)> CollectPayoffs(
        string nodeId, double accumulated, HashSet<string> path, Dictionary<string, (double Min, double Max)> scales)
    {
        // A cycle or an unknown id contributes no terminals.
        if (!path.Add(nodeId) || !Nodes.TryGetValue(nodeId, out var node)) return new();
        var payoffs = node switch
        {
            TerminalNodeDefinition t => new List<(string Id, double Payoff)> { (t.Id, accumulated + t.Value) },
            DecisionNodeDefinition d => d.Options.SelectMany(o => CollectPayoffs(o.ChildId, accumulated + o.Value, path, scales)).ToList(),
            ChanceNodeDefinition c => c.Branches.SelectMany(b => CollectPayoffs(b.ChildId, accumulated + b.Value, path, scales)).ToList(),
            _ => new()
        };
        path.Remove(nodeId);
        // Deeper decision nodes are done first, so the outermost one sets the scale.
        if (node is DecisionNodeDefinition || nodeId == RootId)
        {
            var bounds = McdaCompositor.AutoFinancialBounds(payoffs.Select(p => p.Payoff));
            foreach (var (id, _) in payoffs)
                if (node is DecisionNodeDefinition || !scales.ContainsKey(id)) scales[id] = bounds;
        }
        return payoffs;
    }

    /// <summary>
    /// Checks the structure reachable from the root. Never throws: every problem becomes an
    /// error, and the nodes at fault are listed.
    /// </summary>
    public DecisionTreeValidationResult Validate()
    {
        var errors = new List<string>();
        var errorNodeIds = new List<string>();

        void Fail(string nodeId, string message)
        {
            errors.Add(message);
            // Each node id is listed once, however many errors it has.
            if (!errorNodeIds.Contains(nodeId)) errorNodeIds.Add(nodeId);
        }

        // Without a valid root nothing else can be walked, so this is the only error.
        if (string.IsNullOrEmpty(RootId) || !Nodes.ContainsKey(RootId))
        {
            Fail(RootId ?? "", Strings.Format("Validation.MissingRoot", RootId ?? ""));
            return new DecisionTreeValidationResult(errors, errorNodeIds);
        }

        // Visited marks nodes already checked; path holds the current chain, for cycle detection.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var path = new HashSet<string>(StringComparer.Ordinal);

        void Visit(string nodeId)
        {
            var node = Nodes[nodeId];
            // The path is checked first, so an edge back to an ancestor is reported as a cycle
            // even though that ancestor is already visited.
            if (!path.Add(nodeId))
            {
                Fail(nodeId, Strings.Format("Validation.Cycle", node.Name, nodeId));
                return;
            }
            // A shared subtree is checked only once; the node leaves the path before returning.
            if (!visited.Add(nodeId))
            {
                path.Remove(nodeId);
                return;
            }

            var childIds = new List<string>();
            switch (node)
            {
                case DecisionNodeDefinition decision:
                    if (decision.Options.Count == 0)
                        Fail(nodeId, Strings.Format("Validation.DecisionWithoutOptions", node.Name));
                    childIds.AddRange(decision.Options.Select(o => o.ChildId));
                    break;
                case ChanceNodeDefinition chance:
                    if (chance.Branches.Count == 0)
                        Fail(nodeId, Strings.Format("Validation.ChanceWithoutBranches", node.Name));
                    // Each negative branch is its own error.
                    foreach (var branch in chance.Branches.Where(b => b.Probability < 0))
                        Fail(nodeId, Strings.Format("Validation.NegativeProbability", node.Name, branch.Name));
                    var sum = chance.Branches.Sum(b => b.Probability);
                    // MustTotal100 requires the sum to be within Settings.ProbabilityTolerance of
                    // 1; any other mode requires only a positive sum. Example: 0.5 and 0.4 with
                    // tolerance 0.01 fail under MustTotal100 but pass otherwise.
                    if (chance.Branches.Count > 0
                        && (Settings.ChanceProbabilities == ChanceProbabilityMode.MustTotal100
                            ? Math.Abs(sum - 1.0) > Settings.ProbabilityTolerance
                            : sum <= 0))
                        Fail(nodeId, Strings.Format("Validation.ProbabilitySum", node.Name, sum));
                    childIds.AddRange(chance.Branches.Select(b => b.ChildId));
                    break;
            }

            foreach (var childId in childIds)
            {
                // A missing child is charged to the parent that refers to it.
                if (Nodes.ContainsKey(childId))
                    Visit(childId);
                else
                    Fail(nodeId, Strings.Format("Validation.MissingChild", node.Name, childId));
            }

            path.Remove(nodeId);
        }

        Visit(RootId);
        return new DecisionTreeValidationResult(errors, errorNodeIds);
    }

    public string ToJson(JsonSerializerOptions? options = null) =>
        JsonSerializer.Serialize(this, options ?? DefaultJsonOptions);

    public static DecisionTreeModel FromJson(string json, JsonSerializerOptions? options = null)
    {
        try
        {
            // A document of just null deserializes to nothing. That error is itself a
            // JsonException, so it is caught and wrapped like any parse failure, with the cause
            // kept as the inner exception.
            return JsonSerializer.Deserialize<DecisionTreeModel>(json, options ?? DefaultJsonOptions)
                ?? throw new JsonException(Strings.Get("Json.EmptyModel"));
        }
        catch (JsonException ex)
        {
            throw new JsonException(Strings.Format("Json.InvalidModel", ex.Message), ex);
        }
    }
}
