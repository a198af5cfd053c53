namespace MelvaNia.Core;

/// <summary>
/// The structural problems found in a model and the ids of the nodes at fault.
/// </summary>
public sealed record DecisionTreeValidationResult(
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> ErrorNodeIds)
{
    /// <summary>True when <see cref="Errors"/> is empty.</summary>
    public bool IsValid => Errors.Count == 0;
}
