using System;
using System.Text.Json;
using ExcelDna.Integration;

namespace MelvaNia.ExcelAddIn;

internal sealed partial class EVIICommand
{
    /// <summary>
    /// Formats a table on the sheet: styled header row, thin borders on all cells
    /// and a medium line below the header.
    /// </summary>
    private static void ApplyTableFormatting(dynamic sheet, int headerRow, int dataEndRow, string firstCol, string lastCol)
    {
        try
        {
            string headerRange = $"{firstCol}{headerRow}:{lastCol}{headerRow}";
            // The range starts at the header row so the header gets borders too. For example,
            // headerRow 3, dataEndRow 10 and columns A to D give "A3:D3" and "A3:D10".
            string dataRange = $"{firstCol}{headerRow}:{lastCol}{dataEndRow}";

            // Header: bold + white on dark blue
            dynamic headerCells = sheet.Range[headerRange];
            headerCells.Font.Bold = true;
            headerCells.Font.Color = HeaderFontColor;
            headerCells.Interior.Color = HeaderBgColor;

            // Borders on all cells
            dynamic dataCells = sheet.Range[dataRange];
            // This has its own try so a failed border still leaves the header styling and the
            // medium line in place.
            try
            {
                // 8 = top edge
                dynamic borders = dataCells.Borders[8];
                // LineStyle 1 is a continuous line; Weight 2 is thin.
                borders.LineStyle = 1;
                borders.Weight = 2;

                // 9 = bottom edge
                borders = dataCells.Borders[9];
                borders.LineStyle = 1;
                borders.Weight = 2;

                // 7 = left edge
                borders = dataCells.Borders[7];
                borders.LineStyle = 1;
                borders.Weight = 2;

                borders = dataCells.Borders[xlEdgeRight];
                borders.LineStyle = 1;
                borders.Weight = 2;

                borders = dataCells.Borders[xlInsideVertical];
                borders.LineStyle = 1;
                borders.Weight = 2;

                borders = dataCells.Borders[xlInsideHorizontal];
                borders.LineStyle = 1;
                borders.Weight = 2;
            }
            catch { }

            // Medium line below the header
            try
            {
                // This must run after the thin borders, or the inside horizontal line under the
                // header would overwrite this medium weight.
                dynamic headerBottom = sheet.Range[headerRange].Borders[9];
                headerBottom.LineStyle = 1;
                headerBottom.Weight = xlMedium;
            }
            catch { }
        }
        catch { }
    }
}
