/*
 * Runs sensitivity sweeps on a decision tree model. Each sample point deep-copies the model
 * through JSON, overrides one or two parameters with `ApplyParameter`, compiles and rolls back the
 * copy, and records the expected value, the selected option and each child's expected value. The
 * sweep methods never touch the caller's model. `ApplyParameter`, however, replaces node
 * definitions in whatever model it is handed. The static helpers enumerate candidate parameters
 * with default ranges, read a parameter's current value, and turn percentage-style ranges into
 * absolute ones. Parameter names are either "value" for terminals or "type:BranchName".
 */
namespace MelvaNia.Core;

public sealed class SensitivityAnalyzer : ISensitivityAnalyzer
{
    /// <summary>
    /// Performs one-way sensitivity analysis by sweeping a single parameter
    /// across the specified range and recording the rolled-back values.
    /// </summary>
    public OneWaySensitivityResult AnalyzeOneWay(
        DecisionTreeModel model,
        SensitivityInput input)
    {
        if (model is null) throw new ArgumentNullException(nameof(model));
        if (input is null) throw new ArgumentNullException(nameof(input));

        // `firstOptimal` holds the reference selection. `optimalChanges` becomes true as soon as
        // any later step selects a different option.
        var dataPoints = new List<SensitivityDataPoint>();
        string? firstOptimal = null;
        bool optimalChanges = false;

        for (var step = 0; step < input.Steps; step++)
        {
            // The sweep interpolates evenly and includes both ends. For example, Min 0, Max 10 and
            // Steps 5 give 0, 2.5, 5, 7.5 and 10. Steps of 1 samples only MinValue, and Steps of 0
            // or less yields no data points.
            var paramValue = input.Steps > 1
                ? input.MinValue + (input.MaxValue - input.MinValue) * step / (input.Steps - 1)
                : input.MinValue;

            // A fresh clone per step keeps overrides from accumulating across steps.
            var clone = CloneModel(model);
            ApplyParameter(clone, input.NodeId, input.ParameterName, paramValue);

            var result = clone.Compile().Rollback();
            var selectedOption = result.SelectedDecisionOption;

            Dictionary<string, double>? childValues = null;
            // When the rollback has no children, `OptionExpectedValues` is stored as null rather
            // than as an empty dictionary.
            if (result.Children is not null)
            {
                childValues = result.Children.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ExpectedValue);
            }

            dataPoints.Add(new SensitivityDataPoint(
                InputValue: paramValue,
                ExpectedValue: result.ExpectedValue,
                OptimalDecision: selectedOption,
                OptionExpectedValues: childValues));

            // A null selection at the first step leaves `firstOptimal` unset, so the first
            // non-null selection becomes the reference instead.
            if (firstOptimal is null)
            {
                firstOptimal = selectedOption;
            }
            else if (selectedOption != firstOptimal)
            {
                optimalChanges = true;
            }
        }

        return new OneWaySensitivityResult(input, dataPoints, optimalChanges);
    }

    /// <summary>
    /// Performs two-way sensitivity analysis by sweeping two parameters
    /// in a grid across their respective ranges.
    /// </summary>
    public TwoWaySensitivityResult AnalyzeTwoWay(
        DecisionTreeModel model,
        SensitivityInput input1,
        SensitivityInput input2)
    {
        if (model is null) throw new ArgumentNullException(nameof(model));
        if (input1 is null) throw new ArgumentNullException(nameof(input1));
        if (input2 is null) throw new ArgumentNullException(nameof(input2));

        // Rows follow input1's steps and columns follow input2's. A 10 by 10 grid costs 100 clones
        // and rollbacks.
        var grid = new List<IReadOnlyList<TwoWayDataPoint>>();

        for (var i = 0; i < input1.Steps; i++)
        {
            var v1 = input1.Steps > 1
                ? input1.MinValue + (input1.MaxValue - input1.MinValue) * i / (input1.Steps - 1)
                : input1.MinValue;

            var row = new List<TwoWayDataPoint>();

            for (var j = 0; j < input2.Steps; j++)
            {
                var v2 = input2.Steps > 1
                    ? input2.MinValue + (input2.MaxValue - input2.MinValue) * j / (input2.Steps - 1)
                    : input2.MinValue;

                var clone = CloneModel(model);
                // Overrides are applied in order. If both inputs name the same parameter, the
                // second value wins. Two probabilities on one chance node interact, because the
                // second call rescales the branch set by the first.
                ApplyParameter(clone, input1.NodeId, input1.ParameterName, v1);
                ApplyParameter(clone, input2.NodeId, input2.ParameterName, v2);

                var result = clone.Compile().Rollback();

                Dictionary<string, double>? childValues = null;
                if (result.Children is not null)
                {
                    childValues = result.Children.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ExpectedValue);
                }

                row.Add(new TwoWayDataPoint(
                    Input1Value: v1,
                    Input2Value: v2,
                    ExpectedValue: result.ExpectedValue,
                    OptimalDecision: result.SelectedDecisionOption,
                    OptionExpectedValues: childValues));
            }

            grid.Add(row);
        }

        return new TwoWaySensitivityResult(input1, input2, grid);
    }

    /// <summary>
    /// Enumerates all sensitivity-able parameters in a model.
    /// For each non-terminal node with non-trivial values, generates a sensitivity input.
    /// </summary>
    public static List<SensitivityInput> GetAllInputs(
        DecisionTreeModel model,
        double rangeFraction = 0.1,
        int steps = 10)
    {
        var inputs = new List<SensitivityInput>();

        // Only terminal, chance and decision nodes add inputs. Any other node type is skipped.
        foreach (var (_, node) in model.Nodes)
        {
            switch (node)
            {
                // Near-zero values are skipped because a proportional range around zero would be
                // empty. For example, value -500 with fraction 0.1 gives a delta of 50 and a range
                // of -550 to -450.
                case TerminalNodeDefinition terminal when Math.Abs(terminal.Value) > 1e-12:
                {
                    var delta = Math.Abs(terminal.Value) * rangeFraction;
                    inputs.Add(new SensitivityInput(terminal.Id, "value",
                        terminal.Value - delta, terminal.Value + delta, steps));
                    break;
                }
                case ChanceNodeDefinition chance:
                {
                    foreach (var branch in chance.Branches)
                    {
                        if (Math.Abs(branch.Value) > 1e-12)
                        {
                            var delta = Math.Abs(branch.Value) * rangeFraction;
                            inputs.Add(new SensitivityInput(chance.Id, $"value:{branch.Name}",
                                branch.Value - delta, branch.Value + delta, steps));
                        }

                        // Probabilities vary only when strictly between 0 and 1 on a node with
                        // several branches. The delta is capped at 0.2 and the range is clamped to
                        // [0.01, 0.99]. For example, p 0.5 with fraction 0.1 gives 0.45 to 0.55,
                        // and with fraction 3 it gives 0.3 to 0.7.
                        if (branch.Probability > 1e-12 && branch.Probability < (1.0 - 1e-12) && chance.Branches.Count > 1)
                        {
                            var delta = Math.Min(branch.Probability * rangeFraction, 0.2);
                            var lo = Math.Max(0.01, branch.Probability - delta);
                            var hi = Math.Min(0.99, branch.Probability + delta);
                            inputs.Add(new SensitivityInput(chance.Id, $"probability:{branch.Name}", lo, hi, steps));
                        }
                    }
                    break;
                }
                case DecisionNodeDefinition decision:
                {
                    foreach (var option in decision.Options)
                    {
                        if (Math.Abs(option.Value) > 1e-12)
                        {
                            var delta = Math.Abs(option.Value) * rangeFraction;
                            inputs.Add(new SensitivityInput(decision.Id, $"value:{option.Name}",
                                option.Value - delta, option.Value + delta, steps));
                        }
                    }
                    break;
                }
            }
        }

        return inputs;
    }

    /// <summary>
    /// Gets the current baseline value for a parameter from the model.
    /// </summary>
    public static double GetCurrentValue(DecisionTreeModel model, string nodeId, string parameterName)
    {
        // A missing node, an unparsable name and a missing branch all yield 0.0, so a result of
        // zero does not prove that the parameter exists.
        if (!model.Nodes.TryGetValue(nodeId, out var node))
            return 0.0;

        // Plain "value" on a non-terminal node has no colon and so ends up returning 0.0 below.
        if (parameterName == "value" && node is TerminalNodeDefinition terminal)
            return terminal.Value;

        var colonIdx = parameterName.IndexOf(':');
        if (colonIdx < 0) return 0.0;

        var paramType = parameterName[..colonIdx];
        var branchName = parameterName[(colonIdx + 1)..];

        switch (paramType)
        {
            // "cost" reads the same Value field as "value". Branch names are matched exactly, and
            // the first match is used.
            case "probability" when node is ChanceNodeDefinition chance:
            {
                var branch = chance.Branches.FirstOrDefault(b => b.Name == branchName);
                return branch?.Probability ?? 0.0;
            }
            case "value" or "cost" when node is ChanceNodeDefinition chance2:
            {
                var branch = chance2.Branches.FirstOrDefault(b => b.Name == branchName);
                return branch?.Value ?? 0.0;
            }
            case "value" or "cost" when node is DecisionNodeDefinition decision:
            {
                var option = decision.Options.FirstOrDefault(o => o.Name == branchName);
                return option?.Value ?? 0.0;
            }
            default:
                return 0.0;
        }
    }

    /// <summary>
    /// Resolves the input range against the current model baseline if method is percentage-based.
    /// Returns a new input with MinValue/MaxValue set from the range.
    /// </summary>
    public static SensitivityInput ResolveToActualRange(DecisionTreeModel model, SensitivityInput input)
    {
        // Absolute ranges pass through unchanged, and no baseline lookup happens for them.
        if (input.Method == VariationMethod.ActualMinMax)
            return input;

        var baseline = GetCurrentValue(model, input.NodeId, input.ParameterName);
        return ResolveToActualRange(input, baseline);
    }

    /// <summary>
    /// Resolves the input range against a caller-provided baseline value if method is percentage-based.
    /// The baseline should capture the value at dispatch time to avoid TOCTOU issues.
    /// </summary>
    public static SensitivityInput ResolveToActualRange(SensitivityInput input, double currentValue)
    {
        if (input.Method == VariationMethod.ActualMinMax)
            return input;

        var (lo, hi) = input.ResolveRange(currentValue);
        // The result is marked ActualMinMax, so resolving it again returns it unchanged.
        return input with { MinValue = lo, MaxValue = hi, Method = VariationMethod.ActualMinMax };
    }

    private static DecisionTreeModel CloneModel(DecisionTreeModel model)
    {
        // Round-trip through JSON is the simplest way to deep-clone a DecisionTreeModel.
        var json = model.ToJson();
        // Every sweep sample pays a full serialize and deserialize of the whole model.
        return DecisionTreeModel.FromJson(json)!;
    }

    /// <summary>
    /// Applies a parameter override to a node in the model.
    /// Supported parameter names: "value", "probability:ChildName", "value:ChildName", "cost:ChildName".
    /// </summary>
    public static void ApplyParameter(
        DecisionTreeModel model,
        string nodeId,
        string parameterName,
        double value)
    {
        // Throws ArgumentException for an unknown node, name or branch, and replaces the node
        // through `AddOrUpdate` in the given model.
        if (!model.Nodes.TryGetValue(nodeId, out var node))
            throw new ArgumentException($"Node '{nodeId}' not found in model.");

        // Format: "value" for terminal nodes
        if (parameterName == "value")
        {
            // Only a bare "value" is restricted to terminals. "value:Name" and "cost:Name" take
            // the branch path.
            if (node is not TerminalNodeDefinition terminal)
                throw new ArgumentException($"Node '{nodeId}' is not a terminal node; cannot set 'value'.");

            model.AddOrUpdate(terminal with { Value = value });
            return;
        }

        // Format: "paramType:branchName" for chance/decision nodes
        var colonIdx = parameterName.IndexOf(':');
        if (colonIdx < 0)
            throw new ArgumentException($"Unknown parameter name '{parameterName}'. Expected 'value', 'probability:Name', or 'value:Name'.");

        var paramType = parameterName[..colonIdx];
        var branchName = parameterName[(colonIdx + 1)..];

        switch (paramType)
        {
            case "probability":
                ApplyProbability(model, nodeId, node, branchName, value);
                break;

            case "value" or "cost":
                ApplyBranchValue(model, nodeId, node, branchName, value);
                break;

            default:
                throw new ArgumentException($"Unknown parameter type '{paramType}'.");
        }
    }

    private static void ApplyProbability(
        DecisionTreeModel model,
        string nodeId,
        NodeDefinition node,
        string branchName,
        double newProb)
    {
        if (node is not ChanceNodeDefinition chance)
            throw new ArgumentException($"Node '{nodeId}' is not a chance node; cannot set probability.");

        // The branches are copied and changed through `with`, so the old node object stays
        // unchanged until `AddOrUpdate` replaces it.
        var branches = chance.Branches.ToList();
        var idx = branches.FindIndex(b => b.Name == branchName);
        if (idx < 0)
            throw new ArgumentException($"Branch '{branchName}' not found on chance node '{nodeId}'.");

        var oldProb = branches[idx].Probability;
        // The other branches' total is taken as 1 minus the old probability, not summed from the
        // branches. It is exact only when the branches sum to 1.
        var oldOtherSum = 1.0 - oldProb;

        // Set the target probability
        branches[idx] = branches[idx] with { Probability = newProb };

        // Redistribute remainder proportionally among other branches
        if (oldOtherSum > 1e-12 && branches.Count > 1)
        {
            var newOtherSum = 1.0 - newProb;
            var scale = newOtherSum / oldOtherSum;

            for (var i = 0; i < branches.Count; i++)
            {
                if (i == idx) continue;
                branches[i] = branches[i] with { Probability = branches[i].Probability * scale };
            }
        }

        model.AddOrUpdate(chance with { Branches = branches });
    }

    private static void ApplyBranchValue(
        DecisionTreeModel model,
        string nodeId,
        NodeDefinition node,
        string branchName,
        double newValue)
    {
        // For a chance node this changes only the branch value, and probabilities stay untouched.
        // "value" and "cost" both write the same Value field.
        if (node is ChanceNodeDefinition chance)
        {
            var branches = chance.Branches.ToList();
            var idx = branches.FindIndex(b => b.Name == branchName);
            if (idx < 0)
                throw new ArgumentException($"Branch '{branchName}' not found on chance node '{nodeId}'.");

            branches[idx] = branches[idx] with { Value = newValue };
            model.AddOrUpdate(chance with { Branches = branches });
        }
        else if (node is DecisionNodeDefinition decision)
        {
            var options = decision.Options.ToList();
            var idx = options.FindIndex(o => o.Name == branchName);
            if (idx < 0)
                throw new ArgumentException($"Option '{branchName}' not found on decision node '{nodeId}'.");

            options[idx] = options[idx] with { Value = newValue };
            model.AddOrUpdate(decision with { Options = options });
        }
        else
        {
            throw new ArgumentException($"Node '{nodeId}' is not a chance or decision node; cannot set branch value.");
        }
    }
}
