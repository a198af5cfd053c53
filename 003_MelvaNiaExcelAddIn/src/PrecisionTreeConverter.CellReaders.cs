using System.Globalization;
using System.Linq;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Converts a PrecisionTree-style sheet layout into a DecisionTreeModel.
/// </summary>
internal sealed partial class PrecisionTreeConverter
{
    // Direct COM helpers that read a cell's Value2 through late binding.
    private static string? ReadCellText(dynamic sheet, int row, int col)
    {
        // Every read swallows COM errors, so a bad sheet or address returns null or 0 instead of
        // throwing.
        try { return sheet.Cells[row, col].Value2?.ToString(); } catch { return null; }
    }
    private static double ReadCellDouble(dynamic sheet, int row, int col)
    {
        try
        {
            // Value2 yields double for numbers, string for text and null for empty cells, so any
            // other type or a failed read becomes 0; an int is an Excel error code (#N/A and so on).
            object? raw = sheet.Cells[row, col].Value2;
            if (raw is double d) return d;
            if (raw is int) return 0;
            // Text is parsed with the invariant culture, so "1.5" reads the same under any
            // regional setting while "1,5" fails and gives 0.
            if (raw is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double p)) return p;
            return 0;
        }
        catch { return 0; }
    }
    private static int ReadCellInt(dynamic sheet, int row, int col)
    {
        try
        {
            object? raw = sheet.Cells[row, col].Value2;
            // The cast drops the fraction toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
            if (raw is double d) return (int)d;
            if (raw is int i) return i;
            // Unlike ReadCellDouble, text is parsed with the current culture and only as an
            // integer, so "3.0" falls through to 0.
            if (raw is string s && int.TryParse(s, out int p)) return p;
            return 0;
        }
        catch { return 0; }
    }
    /// <summary>
    /// Reads a cell's Value2 as the requested reference type; returns null
    /// when the value is not of that type or the cell cannot be read.
    /// </summary>
    private static T? ReadCellValue<T>(dynamic sheet, int row, int col) where T : class
    {
        try { return sheet.Cells[row, col].Value2 as T; } catch { return null; }
    }

    /// <summary>
    /// Result of converting a PrecisionTree sheet.
    ///
    /// ControlArea holds the Control Area data captured during the conversion.
    /// ModelSheetName identifies the sheet that was converted.
    /// </summary>
    internal sealed record ConversionResult(
        DecisionTreeModel? Model,
        bool Success,
        string? ErrorMessage,
        int NodeCount,
        ControlAreaData? ControlArea = null,
        string? ModelSheetName = null);

    /// <summary>
    /// One captured cell from the Control Area.
    /// </summary>
    internal sealed record ControlAreaCell(int Row, int Column, object? Value, string? Formula);

    /// <summary>
    /// One captured named range that the model sheet defines.
    /// </summary>
    internal sealed record SourceNamedRange(string Name, string RefersTo);

    /// <summary>Formula payload for one branch.</summary>
    internal sealed partial record BranchFormula(int NodeIndex, int ParentIndex, string? ValueFormula, string? ProbFormula);
}
