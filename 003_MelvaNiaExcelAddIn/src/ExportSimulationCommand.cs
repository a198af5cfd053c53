using ExcelDna.Integration;
using Microsoft.Win32;
using MelvaNia.Core.Archive;
using MelvaNia.Core.SimulationExport;
using MelvaNia.Excel;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Exports simulation history to CSV or Excel.
/// </summary>
internal sealed partial class ExportSimulationCommand
{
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
