using System.Drawing;
using System.Globalization;
using ExcelDna.Integration;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Small helpers for Excel addresses, colours and values.
/// </summary>
internal static class ExcelHelper
{
    /// <summary>Column letters for a 1-based column index: 1 → "A", 27 → "AA".</summary>
    public static string ColumnLetter(int column)
    {
        var letters = "";
        for (; column > 0; column = (column - 1) / 26)
            letters = (char)('A' + (column - 1) % 26) + letters;
        return letters;
    }

    /// <summary>Absolute A1 address of a 1-based row and column, as Excel's Range.Address gives it: (5, 3) → "$C$5".</summary>
    public static string CellAddress(int row, int column) => "$" + ColumnLetter(column) + "$" + row.ToString(CultureInfo.InvariantCulture);

    /// <summary>A range's Value2 as the 1-based grid COM gives for several cells; a single cell's scalar becomes a 1×1 grid.</summary>
    public static object[,]? Value2Grid(object? value2)
    {
        if (value2 is object[,] grid) return grid;
        if (value2 == null) return null;
        var cell = (object[,])System.Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 });
        cell[1, 1] = value2;
        return cell;
    }

    /// <summary>Excel's RGB value, red in the low byte: R + G·256 + B·65536.</summary>
    public static int ColorToRgb(Color color) => color.R | (color.G << 8) | (color.B << 16);

    /// <summary>
    /// Text of what Evaluate returned: the top-left value of an array or range, a number in the
    /// current culture; null for an empty cell or an Excel error.
    /// </summary>
    public static string? ScalarTextFromEvaluate(object? value)
    {
        switch (value)
        {
            case null:
            case int: // COM hands Excel errors back as Int32 codes (#NAME? is -2146826259)
            case ExcelError:
                return null;
            case string text:
                return text;
            case double number:
                return number.ToString(CultureInfo.CurrentCulture);
            case bool flag:
                return flag ? "TRUE" : "FALSE";
            case object[,] array:
                return array.Length == 0 ? null : ScalarTextFromEvaluate(array[array.GetLowerBound(0), array.GetLowerBound(1)]);
        }

        // A reference evaluates to a Range; its value is what the reference shows.
        try { return ScalarTextFromEvaluate((object?)((dynamic)value).Value2); }
        catch { return Convert.ToString(value, CultureInfo.CurrentCulture); }
    }
}
