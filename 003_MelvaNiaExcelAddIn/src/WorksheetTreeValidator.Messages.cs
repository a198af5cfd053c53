/*
 * Writes validation messages into column A of a sheet under a bold title in row 14, or a single
 * "OK" in row 15 when the list is empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelvaNia.ExcelAddIn;

internal static partial class WorksheetTreeValidator
{
    private static void WriteMessages(dynamic sheet, List<string> messages)
    {
        const int resultStartRow = 14;
        sheet.Cells[resultStartRow, 1].Value2 = "MelvaNia Validation Messages";
        sheet.Cells[resultStartRow, 1].Font.Bold = true;

        var row = resultStartRow + 1;
        if (messages.Count == 0)
        {
            sheet.Cells[row, 1].Value2 = "OK";
            return;
        }

        // Repeated messages are written only once, one per row downward from row 15.
        foreach (var message in messages.Distinct())
        {
            sheet.Cells[row, 1].Value2 = message;
            row++;
        }
    }
}
