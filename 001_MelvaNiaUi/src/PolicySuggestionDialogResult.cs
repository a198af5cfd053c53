namespace MelvaNia.Ui;

/// <summary>
/// Choices made in <see cref="PolicySuggestionDialog"/>. SelectedNodeId is null when the whole
/// model is chosen.
/// </summary>
public sealed record PolicySuggestionDialogResult(
    string? SelectedNodeId,
    bool IncludeDecisionTable,
    bool IncludeOptimalTree,
    bool PlaceInNewWorkbook);
