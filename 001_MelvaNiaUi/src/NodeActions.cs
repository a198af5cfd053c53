namespace MelvaNia.Ui;

/// <summary>
/// Actions that can be performed on a tree node
/// </summary>
public enum NodeAction
{
    /// <summary>
    /// Numeric values are set explicitly, so reordering members keeps any stored or mapped values
    /// stable.
    /// </summary>
    AddDecisionBranch = 0,
    AddChanceBranch = 1,
    AddTerminalBranch = 2,
    AppendSubtree = 3,
    InsertDecisionBefore = 4,
    InsertChanceBefore = 5,
    CopyBranch = 6,
    PasteBranch = 7,
    ChangeToDecision = 8,
    ChangeToChance = 9,
    ChangeToTerminal = 10,
    CollapseExpand = 11,
    Delete = 12,
    EditProperties = 13
}

/// <summary>
/// Risk profile path mode
/// </summary>
public enum RiskProfilePathMode
{
    /// <summary>
    /// Explicit values keep the numbering stable if members are reordered.
    /// </summary>
    OptimalPath = 0,
    AllBranches = 1
}
