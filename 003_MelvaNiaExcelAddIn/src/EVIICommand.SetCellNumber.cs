using System;
using System.Text.Json;
using ExcelDna.Integration;

namespace MelvaNia.ExcelAddIn;

internal sealed partial class EVIICommand
{
    /// <summary>Formats <paramref name="value"/> with <paramref name="format"/>,
    /// sets the cell's NumberFormat to text and writes the formatted text
    /// into the cell.</summary>
    private static void SetCellNumber(dynamic sheet, int row, int col, double value, string format)
    {
        string addr = $"{ColLetter(col)}{row}";
        string formatted = format switch
        {
            "#,##0.00" => value.ToString("#,##0.00"),
            "0.0000" => value.ToString("0.0000"),
            "0.0%" => (value * 100).ToString("0.0") + "%",
            _ => value.ToString(format),
        };
        // Text format must be set before Value2, or Excel parses the string back into a number and
        // reapplies its own display, losing the fixed precision.
        sheet.Range[addr].NumberFormat = "@"; // text
        sheet.Range[addr].Value2 = formatted;
    }
}
