using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelvaNia.Core;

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
    [JsonIgnore]
    public override double ExpectedValue
    {
        get
        {
            Validate();
            // For example, 0.3 × 100 + 0.7 × (−20) = 30 − 14 = 16.
            return Branches.Sum(b => b.Probability * b.Child.ExpectedValue);
        }
    }

    public override RollbackResult Rollback()
    {
        Validate();

        var branchEvs = new Dictionary<string, double>(StringComparer.Ordinal);
        var children = new Dictionary<string, RollbackResult>(StringComparer.Ordinal);

        foreach (var branch in Branches)
        {
            var childResult = branch.Child.Rollback();
            // Branches with the same name overwrite each other here, but ExpectedValue still sums
            // every branch.
            branchEvs[branch.Name] = childResult.ExpectedValue;
            children[branch.Name] = childResult;
        }

        // ExpectedValue walks the whole subtree again instead of reusing branchEvs.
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

        if (Branches.Any(b => b.Probability < 0))
            throw new InvalidOperationException("Branch probabilities must be >= 0.");

        var sum = Branches.Sum(b => b.Probability);
        // A tolerance of 1e-6 lets sums like 0.1 + 0.2 + 0.7 pass despite floating-point rounding.
        if (Math.Abs(sum - 1.0) > 1e-6)
            throw new InvalidOperationException($"Branch probabilities must sum to 1. Current sum: {sum}");
    }
}

public sealed record DecisionOption(
    string Name,
    TreeNode Child);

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
            return Maximize
                ? Options.OrderByDescending(o => o.Child.ExpectedValue).First()
                : Options.OrderBy(o => o.Child.ExpectedValue).First();
        }
    }

    public override RollbackResult Rollback()
    {
        var children = new Dictionary<string, RollbackResult>(StringComparer.Ordinal);
        DecisionOption? best = null;
        var bestValue = Maximize ? double.NegativeInfinity : double.PositiveInfinity;

        foreach (var option in Options)
        {
            var child = option.Child.Rollback();
            // Every option starts unmarked, and only the chosen one is flagged below. Options with
            // the same name overwrite each other here.
            children[option.Name] = child with { IsOptimalPath = false };

            var isBetter = Maximize
                ? child.ExpectedValue > bestValue
                : child.ExpectedValue < bestValue;

            // The best is null check makes the first option win even when its value cannot beat
            // the starting infinity, such as NaN. The strict comparison keeps the earliest option
            // on ties, as the stable sort in BestOption does.
            if (isBetter || best is null)
            {
                best = option;
                bestValue = child.ExpectedValue;
            }
        }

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
