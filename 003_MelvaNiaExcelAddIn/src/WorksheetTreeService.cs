using System;
using ExcelDna.Integration;

namespace MelvaNia.ExcelAddIn
{
    /// <summary>
    /// Ensures a structured tree template exists on a sheet: a root id cell,
    /// a node header row and an edge header row.
    /// </summary>
    internal static partial class WorksheetTreeService
    {
        public static void EnsureTemplate()
        {
            dynamic app = ExcelDnaUtil.Application;
            dynamic wb = app.ActiveWorkbook ?? throw new InvalidOperationException("No active workbook.");
            dynamic ws;
            // Indexing a missing sheet name throws, so the catch is what creates MC_Tree; any
            // other lookup failure also lands here and tries to add a sheet.
            try { ws = wb.Worksheets["MC_Tree"]; }
            catch { ws = wb.Worksheets.Add(); ws.Name = "MC_Tree"; }
            ws.Range["A1"].Value2 = "RootId";
            // B1 holds the root id value; it is only blanked when empty, so an existing id
            // survives reruns.
            if (ws.Range["B1"].Value2 == null) ws.Range["B1"].Value2 = "";
            dynamic table = ws.Range["A3"];
            for (var i = 0; i < WorksheetTreeSchema.NodeHeaders.Length; i++)
                table.Offset[0, i].Value2 = WorksheetTreeSchema.NodeHeaders[i];
            // Edge headers start at row 10, so node rows fit only in rows 4 to 9.
            dynamic edges = ws.Range["A10"];
            for (var i = 0; i < WorksheetTreeSchema.EdgeHeaders.Length; i++)
                edges.Offset[0, i].Value2 = WorksheetTreeSchema.EdgeHeaders[i];
            ws.Columns.AutoFit();
        }
    }
}
