namespace MelvaNia.Core;

/// <summary>
/// The rolled-back value of one node, with its children keyed by option or branch name (null for
/// terminals). IsOptimalPath stays true unless a decision node marks a losing option.
/// </summary>
public sealed record RollbackResult(TreeNode Node, double ExpectedValue)
{
    public string? SelectedDecisionOption { get; init; }

    public bool IsOptimalPath { get; init; } = true;

    public IReadOnlyDictionary<string, RollbackResult>? Children { get; init; }

    public IReadOnlyDictionary<string, double>? BranchExpectedValues { get; init; }
}
