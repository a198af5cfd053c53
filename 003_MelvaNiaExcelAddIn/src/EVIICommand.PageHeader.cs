using MelvaNia.ExcelAddIn.Resources;

namespace MelvaNia.ExcelAddIn;

internal sealed partial class EVIICommand
{
    /// <summary>
    /// Writes the report header with title, metadata, and formatting.
    /// </summary>
    /// <param name="sheet">Excel sheet to write the header to.</param>
    /// <param name="startRow">Row number where the header should start.</param>
    /// <param name="testName">Name of the test being analyzed.</param>
    /// <param name="modelName">Name of the model file.</param>
    /// <param name="chanceNodeName">Name of the chance node being analyzed.</param>
    private static void WritePageHeader(dynamic sheet, int startRow, string testName, string modelName, string chanceNodeName)
    {
        string? sysUserName = GetExcelUserName();
        // The header always takes four rows, startRow through startRow + 3; the shaded range below
        // must cover the same rows.
        sheet.Range[$"B{startRow}"].Value2 = Strings.Get("Report.EVII.Title");
        sheet.Range[$"B{startRow}"].Font.Bold = true;
        sheet.Range[$"B{startRow}"].Font.Size = xlInsideVertical;
        sheet.Range[$"B{startRow + 1}"].Value2 = Strings.Format("Report.Common.PerformedBy", sysUserName);
        // "F" gives the full date and long time in the current culture's pattern, using local
        // time.
        sheet.Range[$"B{startRow + 2}"].Value2 = Strings.Format("Report.Common.Date", DateTime.Now.ToString("F"));
        sheet.Range[$"B{startRow + 3}"].Value2 = Strings.Format("Report.EVII.TestInfo", testName, chanceNodeName, modelName);
        // Any error while shading the four header rows is swallowed, so the header text already
        // written stays in place.
        try { sheet.Rows[$"{startRow}:{startRow + 3}"].Interior.Color = TitleBgColor; } catch { }
    }
}
