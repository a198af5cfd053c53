/*
 * Reads and writes single cells of the running Excel instance through late-bound dynamic calls on
 * the application object. Every public method finds its cell the same way: text before the first
 * '!' names a worksheet in the active workbook, and an unqualified address uses the active sheet.
 * Failures never reach the caller; they are logged through Diagnostics and turned into a neutral
 * result (0, null, an empty label pair, or no write).
 */
using System;
using System.Globalization;
using ExcelDna.Integration;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Resolves cell addresses (e.g. "Sheet1!A1") to numeric values via IDispatch.
/// Never uses XLL interop types directly.
/// </summary>
internal sealed class CellReferenceResolver
{
    /// <summary>
    /// An empty cell, non-numeric text and a failed lookup all return 0, so the caller can't tell
    /// them apart.
    /// </summary>
    public double ResolveValue(string cellAddress)
    {
        if (string.IsNullOrWhiteSpace(cellAddress)) return 0d;
        try
        {
            dynamic? app = ExcelDnaUtil.Application;
            if (app == null) return 0d;

            dynamic? wb = app.ActiveWorkbook;
            if (wb == null) return 0d;

            dynamic? cell;
            if (cellAddress.Contains('!'))
            {
                // With a count of 2 the split happens only at the first '!', so "'My Sheet'!B3"
                // gives sheet "My Sheet" and address "B3". The trim strips the quotes that wrap
                // names containing spaces.
                var parts   = cellAddress.Split('!', 2);
                string sheet = parts[0].Trim('\'', '"');
                string addr  = parts[1];
                // The sheet is looked up by name in the active workbook only. An unknown name
                // throws and ends in the catch below.
                dynamic? ws  = wb.Worksheets[sheet];
                cell = ws.Range[addr];
            }
            else
            {
                // No sheet qualifier → use the active sheet.
                dynamic? ws = app.ActiveSheet;
                cell = ws.Range[cellAddress];
            }

            object? raw = cell.Value2;
            // Value2 gives doubles for numbers and dates. Text is parsed with the invariant
            // culture, so "1,234.5" reads as 1234.5 whatever the user's locale is. Booleans and
            // error codes (Int32, such as #N/A) fall through to 0.
            return raw switch
            {
                null         => 0d,
                double d     => d,
                int          => 0d,
                long l       => l,
                string s when double.TryParse(
                    s, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed) => parsed,
                _            => 0d,
            };
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"CellReferenceResolver.ResolveValue('{cellAddress}') failed: {ex.Message}");
            return 0d;
        }
    }

    /// <summary>Reads the cell as text.</summary>
    public string? ResolveText(string cellAddress)
    {
        if (string.IsNullOrWhiteSpace(cellAddress)) return null;
        try
        {
            dynamic? app = ExcelDnaUtil.Application;
            if (app == null) return null;

            dynamic? wb = app.ActiveWorkbook;
            if (wb == null) return null;

            dynamic? cell;
            if (cellAddress.Contains('!'))
            {
                var parts    = cellAddress.Split('!', 2);
                string sheet = parts[0].Trim('\'', '"');
                string addr  = parts[1];
                dynamic? ws  = wb.Worksheets[sheet];
                cell = ws.Range[addr];
            }
            else
            {
                dynamic? ws = app.ActiveSheet;
                cell = ws.Range[cellAddress];
            }

            // Numbers come back as doubles, and double.ToString uses the current culture, so 3.5
            // may read "3,5" on some locales.
            object? raw = cell.Value2;
            if (raw == null) return null;
            string text = raw.ToString() ?? "";
            // Whitespace-only text is reported as null, the same as an empty cell.
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"CellReferenceResolver.ResolveText('{cellAddress}') failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Looks one cell up and one cell to the left of <paramref name="cellAddress"/> for text
    /// labels. Each direction's label is found independently.
    /// </summary>
    public (string? Above, string? Left) GetAdjacentLabels(string cellAddress)
    {
        string? above = null;
        string? left  = null;

        // There is no blank-address guard here. A null address fails at Contains inside the try,
        // is logged, and yields (null, null).
        try
        {
            dynamic? app = ExcelDnaUtil.Application;
            if (app == null) return (null, null);

            dynamic? wb = app.ActiveWorkbook;
            if (wb == null) return (null, null);

            dynamic? cell;
            if (cellAddress.Contains('!'))
            {
                var parts    = cellAddress.Split('!', 2);
                string sheet = parts[0].Trim('\'', '"');
                string addr  = parts[1];
                dynamic? ws  = wb.Worksheets[sheet];
                cell = ws.Range[addr];
            }
            else
            {
                dynamic? ws = app.ActiveSheet;
                cell = ws.Range[cellAddress];
            }

            // Column A has no left neighbour, and an Offset past the sheet edge would throw. Both
            // lookups share one try, so such a throw would also lose the above label; this guard
            // keeps the two lookups independent.
            if ((int)cell.Column > 1)
            {
                object? raw = cell.Offset[0, -1].Value2;
                // Only string values count as labels, so a number or date in the neighbour is
                // ignored. For B5 with "Rate: " in A5, left becomes "Rate".
                if (raw is string s && !string.IsNullOrWhiteSpace(s))
                    left = s.Trim().TrimEnd(':');
            }

            if ((int)cell.Row > 1)
            {
                // The same rule applies to the row above; from B5 this reads B4.
                object? raw = cell.Offset[-1, 0].Value2;
                if (raw is string s && !string.IsNullOrWhiteSpace(s))
                    above = s.Trim().TrimEnd(':');
            }
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"CellReferenceResolver.GetAdjacentLabels('{cellAddress}') failed: {ex.Message}");
        }

        return (above, left);
    }

    /// <summary>
    /// Writes <paramref name="value"/> into the cell at <paramref name="cellAddress"/>.
    /// </summary>
    public void SetValue(string cellAddress, double value)
    {
        if (string.IsNullOrWhiteSpace(cellAddress)) return;
        try
        {
            dynamic? app = ExcelDnaUtil.Application;
            if (app == null) return;

            dynamic? wb = app.ActiveWorkbook;
            if (wb == null) return;

            dynamic? cell;
            if (cellAddress.Contains('!'))
            {
                var parts    = cellAddress.Split('!', 2);
                string sheet = parts[0].Trim('\'', '"');
                string addr  = parts[1];
                dynamic? ws  = wb.Worksheets[sheet];
                cell = ws.Range[addr];
            }
            else
            {
                dynamic? ws = app.ActiveSheet;
                cell = ws.Range[cellAddress];
            }

            // Assigning Value2 replaces whatever the cell held, including a formula.
            cell.Value2 = value;
        }
        catch (Exception ex)
        {
            // The attempted value goes into the log, but the caller gets no sign that the write
            // failed.
            Diagnostics.Log($"CellReferenceResolver.SetValue('{cellAddress}', {value}) failed: {ex.Message}");
        }
    }
}
