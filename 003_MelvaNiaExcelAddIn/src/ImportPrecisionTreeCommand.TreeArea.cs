using ExcelDna.Integration;
using System;
using System.Windows.Forms;

namespace MelvaNia.ExcelAddIn;

internal sealed partial class ImportPrecisionTreeCommand
{
    /// <summary>
    /// Clears cell values (but not formatting) in the tree area on a tree-styled sheet.
    /// </summary>
    private static void ClearTreeAreaCells(dynamic worksheet, int treeStartRow)
    {
        try
        {
            dynamic usedRange = worksheet.UsedRange;
            int firstRow = (int)usedRange.Row;
            // UsedRange can start below row 1 or right of column A, so the last row and column are
            // the start plus count minus one. Example: a used range at row 3 with 10 rows ends at
            // row 12.
            int lastRow = firstRow + (int)usedRange.Rows.Count - 1;
            int firstCol = (int)usedRange.Column;
            int lastCol = firstCol + (int)usedRange.Columns.Count - 1;

            // Nothing in the used range reaches the tree start row, so there is nothing to clear.
            if (lastRow < treeStartRow) { return; }

            // Clear only values, preserve cell formatting
            dynamic treeRange = worksheet.Range[worksheet.Cells[treeStartRow, 1], worksheet.Cells[lastRow, lastCol]];
            treeRange.ClearContents();

            Diagnostics.Log($"ImportPrecisionTree: Cleared tree area cells from row {treeStartRow} to {lastRow}, cols 1-{lastCol}.");
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"ImportPrecisionTree: Error clearing tree area cells — {ex.Message}");
        }
    }

    /// <summary>
    /// Finds the name of the first visible worksheet, or "Sheet1" as a fallback.
    /// </summary>
    private static string FindFirstVisibleSheet(dynamic workbook)
    {
        try
        {
            int sheetCount = (int)workbook.Worksheets.Count;
            for (int i = 1; i <= sheetCount; i++)
            {
                dynamic sheet = workbook.Worksheets[i];
                // Only fully visible sheets count; hidden and very hidden sheets are skipped.
                if ((int)sheet.Visible == -1) // xlSheetVisible = -1
                {
                    return (string)sheet.Name;
                }
            }
        }
        catch { }
        // Also reached when no visible sheet exists or the COM calls throw.
        return "Sheet1";
    }
}
