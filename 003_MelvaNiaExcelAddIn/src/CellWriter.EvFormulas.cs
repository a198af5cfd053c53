/*
 * Fills a model sheet's node cells with MC_ worksheet formulas that read each node's result from a
 * calculation range. Terminal nodes get a probability formula with a value formula directly below
 * it, and chance or decision nodes with at least one branch or option get a value formula only.
 * Every formula names the same range and ends with the simulation-settings text that is stored in
 * _settingsParam before the loop.
 */
using static MelvaNia.ExcelAddIn.ExcelHelper;
using CoreModel = MelvaNia.Core.DecisionTreeModel;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Writes MC_ UDF formulas into model sheets.
/// </summary>
internal sealed partial class CellWriter
{
    // ── Write EV formulas for each node ────────────────────────────
    public void WriteEvFormulas(dynamic worksheet, CoreModel model, Dictionary<string, NodeLayout> layouts, string? calcRangeName = null)
    {
        string sheetName;
        // If the sheet's name can't be read, nothing is written.
        try { sheetName = (string)worksheet.Name; } catch { return; }

        var isProbValue = model.Settings.CalculationMethod == Core.CalculationMethod.Mcda;
        // Without an explicit range name, the range is derived from the sheet name.
        var calcRange = calcRangeName ?? CalcSheetWriter.GetCalcRangeName(sheetName);

        // Determine the simulation settings param
        _settingsParam = FindSimulationSettingsRef(worksheet);

        foreach (var (nodeName, layout) in layouts)
        {
            // Layouts for names the model doesn't contain are skipped.
            if (!model.Nodes.TryGetValue(nodeName, out var node))
                continue;

            if (node is Core.TerminalNodeDefinition)
            {
                // Failures are swallowed per node, so one bad cell leaves the remaining nodes to
                // be written.
                try
                {
                    // EV cell = Probability
                    var evAddr = CellAddress(layout.CellRow, layout.CellColumn);
                    var evFormula = $"=MC_NodeProbability({calcRange},\"{nodeName}\"{_settingsParam})";
                    worksheet.Range[evAddr].Formula = evFormula;

                    // Value cell (below EV)
                    var valAddr = CellAddress(layout.CellRow + 1, layout.CellColumn);
                    // For a layout at CellRow 5, the probability goes in row 5 and this value in
                    // row 6.
                    var valFormula = $"=MC_NodeValue({calcRange},\"{nodeName}\"{_settingsParam})";
                    worksheet.Range[valAddr].Formula = valFormula;

                    if (isProbValue)
                    {
                        // Under the Mcda method, values display with a "Score " prefix and four
                        // decimals.
                        worksheet.Range[valAddr].NumberFormat = "\"Score \"0.0000";
                    }
                }
                catch { }
                continue;
            }

            // Branch node (chance or decision)
            bool hasBranches = node switch
            {
                Core.ChanceNodeDefinition c => c.Branches.Count > 0,
                Core.DecisionNodeDefinition d => d.Options.Count > 0,
                _ => false
            };

            // Branchless nodes and any other node type get no formula.
            if (hasBranches)
            {
                try
                {
                    var valAddr = CellAddress(layout.ValueCellRow, layout.ValueCellColumn);
                    var valFormula = $"=MC_NodeValue({calcRange},\"{nodeName}\"{_settingsParam})";
                    worksheet.Range[valAddr].Formula = valFormula;

                    if (isProbValue)
                    {
                        worksheet.Range[valAddr].NumberFormat = "\"Score \"0.0000";
                    }
                }
                catch { }
            }
        }
    }
}
