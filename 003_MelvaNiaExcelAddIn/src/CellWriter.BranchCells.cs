/*
 * Fills in the cells next to one child branch of a worksheet tree: a probability value or a
 * decision formula goes in the parent's column on the child's row, and the branch cost goes one
 * row below. Each cell it writes is styled and given a named range made from a prefix plus the
 * parent and child node ids.
 */
using System;

namespace MelvaNia.ExcelAddIn;

internal sealed partial class CellWriter
{
    /// <summary>
    /// Writes the branch cells of a child node.
    /// Writes the probability value or the decision formula, plus the branch cost.
    /// </summary>
    public void WriteBranchCells(dynamic worksheet, NodeLayout parent, NodeLayout child,
        double? probability, bool isDecisionBranch = false, double? branchCost = null,
        string? calcRangeName = null)
    {
        try
        {
            // The column comes from the parent and the row from the child, so all branches of one
            // parent share a column, each on its own row.
            int colIdx = parent.CellColumn;
            int baseRow = child.CellRow;
            string probAddr = ExcelHelper.CellAddress(baseRow, colIdx);

            // A probability takes precedence over isDecisionBranch; if neither is set, the top
            // cell is left alone and only the cost may be written.
            if (probability.HasValue)
            {
                // Probability node — has a probability value
                dynamic probCell = worksheet.Range[probAddr];
                probCell.Value2 = probability.Value;
                probCell.NumberFormat = InputProbFmt;
                probCell.Font.Size = 8;
                probCell.Font.Name = "Arial";
                probCell.Font.Bold = false;
                probCell.Font.Color = ExcelHelper.ColorToRgb(DataTextColor);
                probCell.HorizontalAlignment = -4152;
                TryAddNamedRange(worksheet, BranchProbPrefix + parent.NodeId + "_" + child.NodeId, probAddr);
            }
            else if (isDecisionBranch)
            {
                // Decision child — compute value via MC_NodeDecision (crossref to CalcSheet)
                dynamic probCell = worksheet.Range[probAddr];
                string sheetName = (string)worksheet.Name;
                // A calcRangeName that is passed in is used as given; otherwise one is derived
                // from this worksheet's name.
                string calcRef = calcRangeName ?? CalcSheetWriter.GetCalcRangeName(sheetName);
                probCell.Formula = $"=MC_NodeDecision({calcRef},\"{child.NodeId}\"{_settingsParam})";
                probCell.Font.Size = 8;
                probCell.Font.Name = "Arial";
                probCell.Font.Bold = false;
                probCell.Font.Color = ExcelHelper.ColorToRgb(OptimalIndicatorColor);
                probCell.HorizontalAlignment = -4152;
                TryAddNamedRange(worksheet, BranchDecisionPrefix + parent.NodeId + "_" + child.NodeId, probAddr);
            }

            if (branchCost.HasValue)
            {
                // The cost sits directly below the probability cell, so a child on row 5 gets its
                // cost on row 6.
                string valAddr = ExcelHelper.CellAddress(baseRow + 1, colIdx);
                dynamic valCell = worksheet.Range[valAddr];
                valCell.Value2 = branchCost.Value;
                valCell.NumberFormat = InputValueFmt;
                valCell.Font.Size = 8;
                valCell.Font.Name = "Arial";
                valCell.Font.Bold = false;
                valCell.Font.Color = ExcelHelper.ColorToRgb(DataTextColor);
                valCell.HorizontalAlignment = -4152;
                TryAddNamedRange(worksheet, BranchValuePrefix + parent.NodeId + "_" + child.NodeId, valAddr);
            }
        }
        catch { }
    }
}
