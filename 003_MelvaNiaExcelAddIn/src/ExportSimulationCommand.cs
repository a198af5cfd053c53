using ExcelDna.Integration;
using Microsoft.Win32;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Exports simulation history to CSV or Excel.
/// </summary>
internal sealed partial class ExportSimulationCommand
{
    private const string SheetName = "MC_Simulation";

    /// <summary>
    /// Writes the run's statistics to columns A:B and every simulated payoff to column D of the
    /// MC_Simulation sheet, which is created or cleared first.
    /// </summary>
    public void Execute(SimulationResult result, string modelName)
    {
        dynamic wb = ExcelDnaUtil.Application.ActiveWorkbook ?? ExcelDnaUtil.Application.Workbooks.Add();
        dynamic sheet;
        try { sheet = wb.Worksheets[SheetName]; sheet.Cells.Clear(); }
        catch { sheet = wb.Worksheets.Add(); sheet.Name = SheetName; }

        const string valueFormat = "#,##0.00";
        sheet.Range["A1"].Value2 = $"MelvaNia — Simulation Results: {modelName}";
        sheet.Range["A1"].Font.Bold = true;
        int row = 3;
        WriteStatRow(sheet, row++, "Iterations", result.Iterations, "#,##0");
        WriteStatRow(sheet, row++, "Mean", result.MeanEV, valueFormat);
        WriteStatRow(sheet, row++, "Std Dev", result.StandardDeviation, valueFormat);
        WriteStatRow(sheet, row++, "Minimum", result.Minimum, valueFormat);
        WriteStatRow(sheet, row++, "Maximum", result.Maximum, valueFormat);
        WriteStatRow(sheet, row++, "Median", result.Median, valueFormat);
        // Percentiles holds the 5th, 25th, 50th, 75th and 95th, or nothing for an empty run.
        string[] percentileLabels = { "5th percentile", "25th percentile", "50th percentile", "75th percentile", "95th percentile" };
        for (int i = 0; i < result.Percentiles.Count; i++)
            WriteStatRow(sheet, row++, percentileLabels[i], result.Percentiles[i], valueFormat);
        WriteStatRow(sheet, row++, $"{result.ConfidenceLevel * 100:0}% CI low", result.ConfidenceLow, valueFormat);
        WriteStatRow(sheet, row++, $"{result.ConfidenceLevel * 100:0}% CI high", result.ConfidenceHigh, valueFormat);

        sheet.Range["D1"].Value2 = "Simulated payoff";
        sheet.Range["D1"].Font.Bold = true;
        int n = result.RawResults.Count;
        if (n > 0)
        {
            // One block write of n rows, D2 down.
            var data = new object[n, 1];
            for (int i = 0; i < n; i++) data[i, 0] = result.RawResults[i];
            dynamic block = sheet.Range[sheet.Cells[2, 4], sheet.Cells[n + 1, 4]];
            block.Value2 = data;
            block.NumberFormat = valueFormat;
        }
        sheet.Columns["A"].AutoFit();
        sheet.Columns["D"].AutoFit();
    }

    /// <summary>
    /// Writes the label to column A and the value to column B of the given row; the row number is
    /// used as-is in the A1 address.
    /// </summary>
    private static void WriteStatRow(dynamic sheet, int row, string label, double value, string? format = null)
    {
        sheet.Range[$"A{row}"].Value2 = label;
        sheet.Range[$"B{row}"].Value2 = value;
        // A null format leaves column B's existing number format untouched.
        if (format != null) sheet.Range[$"B{row}"].NumberFormat = format;
    }
}
