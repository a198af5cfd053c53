namespace MelvaNia.Core;

/// <summary>Policy — a döntési folyamat egy lépése</summary>
public sealed record PolicyStep(
    string NodeName,
    NodeType NodeType,
    double ExpectedValue,
    string? SelectedOption = null,
    IReadOnlyList<PolicyStep>? SubSteps = null,
    string? CriteriaInfo = null);
