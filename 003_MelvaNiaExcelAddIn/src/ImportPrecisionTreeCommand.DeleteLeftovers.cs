/*
 * Removes leftovers of an earlier import from an Excel workbook through late-bound COM calls. It
 * deletes worksheets whose names start with a given prefix, and shapes placed at or below a given
 * row of one worksheet. Both methods first collect their targets into a list and delete them in a
 * second pass, so nothing is removed from the collection while it is being walked. Failures are
 * written to Diagnostics.Log instead of being thrown.
 */
namespace MelvaNia.ExcelAddIn;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using ExcelDna.Integration;

internal sealed partial class ImportPrecisionTreeCommand
{
    /// <summary>
    /// Deletes each worksheet whose name starts with prefix, ignoring case, so a prefix of "Tmp"
    /// also matches a sheet named "TMP_tree".
    /// </summary>
    private static void DeleteHiddenSheets(dynamic workbook, string prefix)
    {
        try
        {
            var excelApp = workbook.Application;
            bool oldAlerts = excelApp.DisplayAlerts;
            // With alerts off, Excel does not show its delete confirmation prompt, which would
            // otherwise block the deletion; the finally block restores the previous setting even
            // if a step throws.
            excelApp.DisplayAlerts = false;
            try
            {
                var toDelete = new List<object>();
                int sheetCount = (int)workbook.Worksheets.Count;
                // Excel's Worksheets collection is 1-based, so the loop runs from 1 to Count
                // inclusive.
                for (int i = 1; i <= sheetCount; i++)
                {
                    dynamic sheet = workbook.Worksheets[i];
                    string name = (string)sheet.Name;
                    if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        toDelete.Add(sheet);
                }
                foreach (dynamic sheet in toDelete)
                {
                    try
                    {
                        // Make the sheet visible before deleting it.
                        sheet.Visible = -1; // xlSheetVisible
                        sheet.Delete();
                        // The log line shows the prefix pattern, not the actual name of the
                        // deleted sheet.
                        Diagnostics.Log($"ImportPrecisionTree: Deleted hidden sheet '{prefix}*'");
                    }
                    catch (Exception ex)
                    {
                        // A sheet that cannot be deleted is logged and skipped, and the remaining
                        // sheets are still processed.
                        Diagnostics.Log($"ImportPrecisionTree: Could not delete sheet — {ex.Message}");
                    }
                }
            }
            finally
            {
                excelApp.DisplayAlerts = oldAlerts;
            }
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"ImportPrecisionTree: Error deleting hidden sheets — {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes shapes on the worksheet whose top-left cell is at or below
    /// <paramref name="treeStartRow"/> (1-based).  Shapes above that row (e.g.
    /// information text frames placed by the user) are preserved.
    /// </summary>
    private static void DeletePrecisionTreeShapes(dynamic worksheet, int treeStartRow)
    {
        try
        {
            dynamic shapes = worksheet.Shapes;
            int total = (int)shapes.Count;
            // Returning early here also skips the summary log at the end.
            if (total == 0) return;

            var toDelete = new List<object>();
            int preserved = 0;
            foreach (var item in (IEnumerable)shapes)
            {
                try
                {
                    dynamic shape = item;
                    int shapeTopRow = (int)shape.TopLeftCell.Row;
                    // Only the top-left cell counts: with treeStartRow 10, a shape starting on row
                    // 9 is kept even if it reaches down into row 12, while a shape starting on row
                    // 10 is deleted.
                    if (shapeTopRow < treeStartRow)
                    {
                        // Information or info-table shape — leave it alone.
                        preserved++;
                        string sName = "?";
                        try { sName = (string)shape.Name; } catch { }
                        Diagnostics.Log($"ImportPrecisionTree: Preserved shape '{sName}' (row {shapeTopRow} < TreeStartRow {treeStartRow})");
                        continue;
                    }
                    toDelete.Add(item);
                }
                catch
                {
                    toDelete.Add(item); // safety: include if we can't determine position
                }
            }

            int deleted = 0;
            foreach (var shape in toDelete)
            {
                // Failed deletions are ignored, so deleted can be lower than the number of
                // collected shapes, and total also includes the preserved shapes.
                try { ((dynamic)shape).Delete(); deleted++; } catch { }
            }

            Diagnostics.Log($"ImportPrecisionTree: Deleted {deleted}/{total} shapes from tree area (preserved {preserved} above row {treeStartRow}).");
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"ImportPrecisionTree: Error deleting shapes — {ex.Message}");
        }
    }
}
