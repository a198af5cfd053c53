using System;
using System.Windows.Forms;
using ExcelDna.Integration;

namespace MelvaNia.ExcelAddIn;

internal sealed partial class CellWriter
{
    /// <summary>
    /// Adds a named range to a worksheet; if adding fails, re-points an existing name of the same name.
    /// </summary>
    /// <param name="worksheet">The Excel Worksheet object.</param>
    /// <param name="name">Named range name.</param>
    /// <param name="cellAddress">Cell reference relative to worksheet (e.g., "$C$4").</param>
    private static void TryAddNamedRange(object worksheet, string name, string cellAddress)
    {
        // Any failure here, not only a duplicate name, falls through to re-pointing an existing
        // name.
        try
        {
            string sheetName = (string)((dynamic)worksheet).Name;
            // Apostrophes in the sheet name are doubled inside the quotes, so a sheet named
            // O'Brien gives ='O''Brien'!$C$4.
            string refersTo = $"='{sheetName?.Replace("'", "''")}'!{cellAddress}";
            ((dynamic)worksheet).Names.Add(Name: name, RefersTo: refersTo);
        }
        catch
        {
            // Name may already exist; update its reference instead
            try
            {
                // If no such name exists either, the inner catch swallows the failure.
                object existing = ((dynamic)worksheet).Names.Item(name);
                // The sheet name is read again because the first read may be what threw.
                string sheetName = (string)((dynamic)worksheet).Name;
                ((dynamic)existing).RefersTo = $"='{sheetName?.Replace("'", "''")}'!{cellAddress}";
            }
            catch { }
        }
    }
}
