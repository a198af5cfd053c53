using MelvaNia.Core;

namespace MelvaNia.Ui;

/// <summary>
/// What <see cref="NodeEditorDialog"/> hands back: either a delete request, or the edited node
/// with the cell formulas set or cleared in the dialog (keyed by the cell's range name, such as
/// MC_BV_parent_child). Branches added in the editor carry placeholder child ids.
/// </summary>
public sealed class NodeEditorResult
{
    public bool DeleteRequested { get; init; }
    public NodeDefinition? UpdatedNode { get; init; }
    public IReadOnlyDictionary<string, string>? EditedFormulas { get; init; }
    public IReadOnlyList<string>? RemovedFormulaKeys { get; init; }
}
