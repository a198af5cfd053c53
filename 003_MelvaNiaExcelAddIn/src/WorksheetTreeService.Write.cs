using System;
using System.Linq;
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

internal static partial class WorksheetTreeService
{
    /// <summary>
    /// Writes the model onto the MC_Tree tab: the root id goes in B1, one row per node from row 4,
    /// and one row per chance branch or decision option from row 11 down.
    /// </summary>
    public static void WriteModelToSheet(DecisionTreeModel model)
    {
        if (model == null)
        {
            throw new ArgumentNullException(nameof(model));
        }

        // Node rows fit only in rows 4 to 9, above the edge headers in row 10.
        if (model.Nodes.Count > 6)
        {
            throw new InvalidOperationException($"The MC_Tree tab holds at most 6 nodes; this model has {model.Nodes.Count}.");
        }

        EnsureTemplate();

        dynamic app = ExcelDnaUtil.Application;
        dynamic workbook = app.ActiveWorkbook;
        dynamic sheet = workbook.Worksheets["MC_Tree"];

        sheet.Range["B1"].Value2 = model.RootId;
        // Both blocks are cleared first so rows left by a larger earlier model do not survive; row
        // 10 and everything past column D or row 4000 are left as they are.
        sheet.Range["A4:D9"].ClearContents();
        sheet.Range["A11:D4000"].ClearContents();

        var row = 4;
        // Ordinal sorting fixes the row order whatever the dictionary order is, so "N10" lands
        // above "N2".
        foreach (var node in model.Nodes.Values.OrderBy(n => n.Id, StringComparer.Ordinal))
        {
            sheet.Cells[row, 1].Value2 = node.Id;
            sheet.Cells[row, 2].Value2 = node.Name;

            // A node of any other type still gets its id and name, but column C stays blank.
            switch (node)
            {
                case TerminalNodeDefinition terminal:
                    sheet.Cells[row, 3].Value2 = "terminal";
                    sheet.Cells[row, 4].Value2 = terminal.Value;
                    break;
                case ChanceNodeDefinition:
                    sheet.Cells[row, 3].Value2 = "chance";
                    break;
                case DecisionNodeDefinition:
                    sheet.Cells[row, 3].Value2 = "decision";
                    break;
            }

            row++;
        }

        // Edge rows follow the dictionary's enumeration order, not the sorted node order; each row
        // holds parent id, name, probability and child id.
        var branchRow = 11;
        foreach (var node in model.Nodes.Values)
        {
            if (node is ChanceNodeDefinition chance)
            {
                foreach (var branch in chance.Branches)
                {
                    sheet.Cells[branchRow, 1].Value2 = chance.Id;
                    sheet.Cells[branchRow, 2].Value2 = branch.Name;
                    sheet.Cells[branchRow, 3].Value2 = branch.Probability;
                    sheet.Cells[branchRow, 4].Value2 = branch.ChildId;
                    branchRow++;
                }
            }
            else if (node is DecisionNodeDefinition decision)
            {
                foreach (var option in decision.Options)
                {
                    sheet.Cells[branchRow, 1].Value2 = decision.Id;
                    sheet.Cells[branchRow, 2].Value2 = option.Name;
                    // Options carry no probability, so column C is written empty.
                    sheet.Cells[branchRow, 3].Value2 = string.Empty;
                    sheet.Cells[branchRow, 4].Value2 = option.ChildId;
                    branchRow++;
                }
            }
        }

        sheet.Columns.AutoFit();
    }
}
