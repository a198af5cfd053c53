
namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Converts PrecisionTree VBA node arrays into a ModelDef + control area cells for Excel.
/// </summary>
internal sealed partial class PrecisionTreeConverter
{
    /// <summary>
    /// One raw PrecisionTree node; ChildIds and ParentId refer to other nodes' Index values.
    /// </summary>
    private sealed record PtRawNode(
        int Index, string BranchName, double Value, double Probability,
        int NodeType, int ChildCount, int[] ChildIds, int ParentId,
        string NodeName, bool IsCollapsed);

    /// <summary>
    /// Everything written to the worksheet control area, with ControlAreaRowCount giving its height
    /// in rows.
    /// </summary>
    internal sealed record ControlAreaData(
        List<ControlAreaCell> Cells,
        List<SourceNamedRange> NamedRanges,
        List<BranchFormula> BranchFormulas,
        int ControlAreaRowCount,
        string? ModelSheetName = null);
}
