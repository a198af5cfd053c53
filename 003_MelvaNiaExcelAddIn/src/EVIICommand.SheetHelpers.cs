/*
 * Helpers for writing a report: they read the Excel user name, get an emptied or new worksheet by
 * name, and write text into cells addressed by a zero-based column index and an Excel row number.
 */
using ExcelDna.Integration;

#pragma warning disable CS8618, CS9113, CA1416, CA1707, CA1822, CA1859, CA2211, MWA001, IDE0060

namespace MelvaNia.ExcelAddIn;

internal sealed partial class EVIICommand
{
    private static string GetExcelUserName()
    {
        // If the Excel application or its UserName cannot be read, the operating-system user name
        // is returned instead.
        try
        {
            dynamic? app = ExcelDnaUtil.Application;
            return (string)app.UserName;
        }
        catch { return Environment.UserName; }
    }

    private static dynamic? GetOrCreateSheet(dynamic wb, string name)
    {
        try
        {
            foreach (dynamic ws in wb.Worksheets)
            {
                if (string.Equals((string)ws.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    // The name match ignores case, and a reused sheet is cleared so no old values
                    // remain.
                    ws.Cells.Clear();
                    return ws;
                }
            }
        }
        catch { }

        // Errors while searching are swallowed, so a new sheet is added after the last one.
        dynamic sheet = wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
        sheet.Name = name;
        return sheet;
    }

    private static string ColLetter(int zeroBasedCol)
    {
        // Convert 0-based column index to Excel column letter (A, B, ..., AA, AB...)
        int n = zeroBasedCol;
        if (n < 26)
        {
            char c = (char)('A' + n);
            return c.ToString();
        }
        // Two-letter form: index 27 gives lead 'A' and follow 'B', so "AB".
        char lead = (char)('A' + n / 26 - 1);
        char follow = (char)('A' + n % 26);
        return $"{lead}{follow}";
    }

    private static void SetCell(dynamic sheet, int row, int col, string value, bool bold = false)
    {
        // The row is used as given, so it must be 1-based: row 3, col 0 gives "A3".
        string addr = $"{ColLetter(col)}{row}";
        sheet.Range[addr].Value2 = value;
        if (bold)
            sheet.Range[addr].Font.Bold = true;
    }
}
