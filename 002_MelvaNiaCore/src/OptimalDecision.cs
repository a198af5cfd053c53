namespace MelvaNia.Core;

/// <summary>A decision node name and the selected branch name, for the decision brief.</summary>
public sealed record OptimalDecision(string Node, string Branch);
