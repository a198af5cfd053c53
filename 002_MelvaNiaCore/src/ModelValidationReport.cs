namespace MelvaNia.Core;

/// <summary>
/// The result of a validation pass over a decision tree, carrying separate
/// lists for errors (true problems), warnings (likely-but-not-certain issues),
/// and informational findings (things the user may want to review but are
/// technically valid).
/// </summary>
public sealed record ModelValidationReport(
    /// <summary>Structural errors that prevent the model from being evaluated.</summary>
    IReadOnlyList<string> Errors,

    /// <summary>Problems that won't crash the engine but almost certainly signal a modelling mistake (unreachable nodes, single-option decisions, duplicate names, etc.).</summary>
    IReadOnlyList<string> Warnings,

    /// <summary>Technically valid observations the user may want to review (e.g. "chance node X has a branch with probability < 0.001").</summary>
    IReadOnlyList<string> Info)
{
    /// <summary>
    /// True when <see cref="Errors"/> is empty, meaning the model is safe to hand to the
    /// evaluation engine. Warnings and info findings do not affect this property.
    /// </summary>
    public bool IsValid => Errors.Count == 0;

    /// <summary>
    /// True when neither <see cref="Errors"/> nor <see cref="Warnings"/> contain any findings.
    /// </summary>
    public bool IsClean => Errors.Count == 0 && Warnings.Count == 0;

    /// <summary>Total count of findings that need the user's attention (errors + warnings). Info-level findings are excluded by design.</summary>
    public int IssueCount => Errors.Count + Warnings.Count;
}
