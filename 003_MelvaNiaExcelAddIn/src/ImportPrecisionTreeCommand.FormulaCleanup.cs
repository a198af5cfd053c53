using System;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using Microsoft.Win32;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Replaces all PrecisionTree UDF formulas (PTreeNodeValue, PTreeNodeProb,
/// PTreeNodeType, PTreeDecision, PTreeBranch)
/// in the TM2 workbook with constant values, so that the workbook remains consistent
/// if the Add-In is removed and PrecisionTree.DLL is no longer registered.
///
/// Formula cells are replaced by their cached (last calculated) value
/// (Value2 contains the calculated result even while the Add-In is active).
/// Cells whose cached value is empty or an Excel error code are cleared.
/// </summary>
internal sealed partial class ImportPrecisionTreeCommand
{
    private static void CleanupPrecisionTreeFormulas(dynamic workbook)
    {
        // PrecisionTree functions to clean up – matched by case-insensitive substring search
        string[] ptMarkers = { "PTreeNodeValue", "PTreeNodeProb", "PTreeNodeType", "PTreeDecision", "PTreeBranch" };
        int converted = 0;

        try
        {
            int sheetCount = (int)workbook.Worksheets.Count;
            for (int s = 1; s <= sheetCount; s++)
            {
                dynamic? ws = null; dynamic? usedRange = null;
                try
                {
                    ws = workbook.Worksheets[s];
                    usedRange = ws.UsedRange;
                }
                catch { continue; }

                int firstRow = (int)usedRange.Row;
                int firstCol = (int)usedRange.Column;
                // UsedRange need not start at A1, so the bounds are taken from its origin plus its
                // size; for example, Row 3 with 5 rows gives rows 3 to 7.
                int lastRow = firstRow + (int)usedRange.Rows.Count - 1;
                int lastCol = firstCol + (int)usedRange.Columns.Count - 1;

                for (int r = firstRow; r <= lastRow; r++)
                {
                    for (int c = firstCol; c <= lastCol; c++)
                    {
                        try
                        {
                            dynamic cell = ws.Cells[r, c];
                            bool hasFormula = (bool)cell.HasFormula;
                            if (!hasFormula) continue;

                            string formula = (string)cell.Formula;

                            // Substring match against the PrecisionTree function names
                            bool isPt = false;
                            foreach (string marker in ptMarkers)
                            {
                                // Any formula containing a marker counts, even when the function
                                // name appears only inside a text literal or a longer name.
                                if (formula.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                                { isPt = true; break; }
                            }

                            if (!isPt) continue;

                            // Replace formula with cached value
                            try
                            {
                                object? val = cell.Value2;
                                // Excel error codes arrive through COM as negative int values, so
                                // a negative int is treated as an error result and cleared rather
                                // than written back as a number.
                                if (val is int iv && iv < 0)
                                    cell.ClearContents();
                                else if (val == null)
                                    cell.ClearContents();
                                else
                                    cell.Value2 = val;
                            }
                            catch
                            {
                                // If reading or writing the value fails, the cell is cleared so no
                                // add-in formula is left behind; any failure of the clear itself
                                // is ignored.
                                try { cell.ClearContents(); } catch { }
                            }

                            // Counts every matched formula, whether it was converted or cleared.
                            converted++;
                        }
                        catch { /* skip inaccessible cells */ }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A failure outside a single cell ends the scan early, but the count so far is still
            // logged below.
            Diagnostics.Log($"ImportPrecisionTree: Error cleaning up PT formulas — {ex.Message}");
        }

        Diagnostics.Log($"ImportPrecisionTree: Replaced {converted} PrecisionTree UDF formula(s) with static values.");
    }
}
