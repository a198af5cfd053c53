namespace MelvaNia.Core;

/// <summary>The suggested policy: its steps from the root and the expected value it reaches.</summary>
public sealed record PolicySuggestion(IReadOnlyList<PolicyStep> Steps, double ExpectedValue);
