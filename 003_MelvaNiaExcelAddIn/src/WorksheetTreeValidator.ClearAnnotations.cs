using ExcelDna.Integration;

namespace MelvaNia.ExcelAddIn;

internal static partial class WorksheetTreeValidator
{
    /// <summary>
    /// Values are cleared only in rows 14–200, but fills across rows 1–2000.
    /// </summary>
    private static void ClearAnnotations(dynamic sheet)
    {
        // Clear old annotation band in tree area so reruns never accumulate stale info.
        sheet.Range["A14:H200"].ClearContents();

        // Clear old fill colors too, so colouring from an earlier run does not remain.
        try
        {
            sheet.Range["A1:H2000"].Interior.ColorIndex = 0;
        }
        catch { }
        try
        {
            sheet.Range["A1:H2000"].ClearComments();
        }
        catch { }
        try
        {
            // Must follow the fill reset, which also blanks rows 3 and 10; reversed, the banner
            // rows would end up uncoloured.
            sheet.Range["A3:D3"].Interior.Color = 14279154;
            sheet.Range["A10:D10"].Interior.Color = 14279154;
        }
        catch { }
    }
}
