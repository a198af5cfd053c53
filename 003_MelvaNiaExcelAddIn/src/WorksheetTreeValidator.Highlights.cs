using System.Collections.Generic;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Validates the structure annotations on a worksheet rectangle and marks offending
/// cells with a yellow background and a cell comment.
/// </summary>
internal static partial class WorksheetTreeValidator
{
    private static void ApplyHighlights(dynamic sheet, List<(int r, int c, string message)> highlights)
    {
        foreach (var (row, col, msg) in highlights)
        {
            try
            {
                dynamic cell = sheet.Cells[row, col];
                try
                {
                    // AddComment throws when the cell already holds a comment, so any old note is
                    // removed first. A failed delete is ignored, and the outer catch then still
                    // colours the cell.
                    var existing = cell.Comment;
                    if (existing != null) existing.Delete();
                }
                catch { }
                // Excel reads Color as BGR, so 51150 (0x00C7CE) gives R=0xCE, G=0xC7, B=0.
                cell.Interior.Color = 51150; // RGB(206, 199, 0) yellow
                cell.AddComment("MelvaNia: " + msg);
            }
            catch
            {
                // Best-effort: fall back to only colouring the cell.
                try
                {
                    // The cell is fetched again because the first lookup itself may be what threw.
                    dynamic cell = sheet.Cells[row, col];
                    cell.Interior.Color = 51150;
                }
                catch { }
            }
        }
    }
}
