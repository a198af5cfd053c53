using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Licensing;
using MelvaNia.ExcelAddIn.Resources;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Sheet-writing helpers shared by the report renderers and export commands. Columns are 1-based
/// Excel columns; column A is left as a narrow margin, so tables start in column 2 (B).
/// </summary>
internal static class ReportSheet
{
    /// <summary>Returns the named sheet cleared, or a new sheet of that name after the last one.
    /// Report sheets are named "MC_…" so the callers' new-workbook cleanup keeps them.</summary>
    public static dynamic GetOrCreate(dynamic wb, string name)
    {
        dynamic ws;
        try { ws = wb.Worksheets[name]; ws.Cells.Clear(); }
        catch
        {
            ws = wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
            ws.Name = name;
        }
        return ws;
    }

    /// <summary>Writes the title block in B2:B4 and returns the first free row below it.</summary>
    public static int Title(dynamic ws, string title, string modelName)
    {
        ws.Range["B2"].Value2 = title;
        ws.Range["B2"].Font.Bold = true;
        ws.Range["B2"].Font.Size = 14;
        ws.Range["B3"].Value2 = Strings.Format("Report.Common.Model", modelName);
        ws.Range["B4"].Value2 = Strings.Format("Report.Common.Date", DateTime.Now.ToString("F"));
        try { ws.Rows["2:4"].Interior.Color = AppSettingsStore.ReportTitleBgr; } catch { }
        return 6;
    }

    public static void Section(dynamic ws, int row, string text)
    {
        ws.Range[$"B{row}"].Value2 = text;
        ws.Range[$"B{row}"].Font.Bold = true;
        ws.Range[$"B{row}"].Font.Size = 12;
    }

    /// <summary>Writes a long text merged across B:H with wrapping, so AutoFit leaves column B
    /// narrow.</summary>
    public static void Paragraph(dynamic ws, int row, string text)
    {
        ws.Range[$"B{row}"].Value2 = text;
        try
        {
            ws.Range[$"B{row}:H{row}"].Merge();
            ws.Range[$"B{row}"].WrapText = true;
            ws.Range[$"B{row}"].RowHeight = Math.Min(409, 15 * (1 + text.Length / 90));
        }
        catch { }
    }

    public static void Set(dynamic ws, int row, int col, object? value, string? format = null, bool bold = false)
    {
        dynamic cell = ws.Cells[row, col];
        if (format != null) cell.NumberFormat = format;
        cell.Value2 = value;
        if (bold) cell.Font.Bold = true;
    }

    /// <summary>Writes a label in B and its value in C.</summary>
    public static void Pair(dynamic ws, int row, string label, object? value, string? format = null)
    {
        Set(ws, row, 2, label, bold: true);
        Set(ws, row, 3, value, format);
    }

    /// <summary>Writes a table header row from column B: bold white text on the header colour.</summary>
    public static void Header(dynamic ws, int row, params string[] labels)
    {
        for (int i = 0; i < labels.Length; i++)
            Set(ws, row, 2 + i, labels[i], bold: true);
        try
        {
            dynamic range = ws.Range[ws.Cells[row, 2], ws.Cells[row, 1 + labels.Length]];
            range.Font.Color = 0xFFFFFF;
            range.Interior.Color = AppSettingsStore.ReportHeaderBgr;
        }
        catch { }
    }

    /// <summary>The model's display format for money values, "#,##0.00" when it has none.</summary>
    public static string ValueFormat(DecisionTreeModel model) =>
        model.Settings.Display?.CalculatedValueFormat is { Length: > 0 } f ? f : "#,##0.00";

    /// <summary>Fits the columns, applies the trial watermark header and shows the sheet.</summary>
    public static void Finish(dynamic ws)
    {
        try { ws.Columns.AutoFit(); } catch { }
        try { ws.Columns["A"].ColumnWidth = 1.5; } catch { }
        ReportWatermark.ApplyHeaderOnly(ws);
        try { ws.Activate(); } catch { }
    }

    /// <summary>Deletes the sheets of a new workbook that are not "MC_" report sheets.</summary>
    public static void RemoveOtherSheets(dynamic app, dynamic wb)
    {
        app.DisplayAlerts = false;
        try
        {
            for (int i = (int)wb.Worksheets.Count; i >= 1; i--)
            {
                dynamic sheet = wb.Worksheets[i];
                if (!((string)sheet.Name).StartsWith("MC_", StringComparison.OrdinalIgnoreCase))
                    sheet.Delete();
            }
        }
        finally { app.DisplayAlerts = true; }
    }
}
