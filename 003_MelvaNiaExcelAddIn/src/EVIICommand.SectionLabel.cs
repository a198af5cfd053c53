/*
 * Writes bold label text into column B of a worksheet row through late-bound Excel calls.
 */
using System;
using ExcelDna.Integration;

namespace MelvaNia.ExcelAddIn
{
    internal sealed partial class EVIICommand
    {
        private static void AddSectionLabel(dynamic sheet, int row, string text)
        {
            // The row must be a valid sheet row number.
            sheet.Range[$"B{row}"].Value2 = text;
            sheet.Range[$"B{row}"].Font.Bold = true;
            sheet.Range[$"B{row}"].Font.Size = xlInsideVertical;
        }
    }
}
