using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

internal static class McdaScoreSheetWriter
{
    public const string SheetName = "MC_MCDA_Scores";
    public const string ScorePrefix = "MC_CS_";

    /// <summary>
    /// The model is not read: every call only removes the score sheet if the workbook has one.
    /// </summary>
    public static void WriteOrRemove(dynamic workbook, DecisionTreeModel model)
    {
        // Score sheet is no longer written or synced as part of Save.
        RemoveSheetIfExists(workbook);
    }

    /// <summary>
    /// This method is retained as a no-op for call-site compatibility.
    /// </summary>
    public static bool UpdateModelFromSheet(dynamic workbook, DecisionTreeModel model) => false;

    private static void RemoveSheetIfExists(dynamic workbook)
    {
        try
        {
            // Indexing a sheet name that is not in the workbook throws, and the catch below treats
            // that as nothing to remove.
            dynamic ws = workbook.Worksheets[SheetName];
            dynamic app = workbook.Application;
            bool prev = app.DisplayAlerts;
            // Turning alerts off keeps Delete from showing Excel's confirmation prompt; the
            // earlier setting is put back right after.
            app.DisplayAlerts = false;
            ws.Delete();
            app.DisplayAlerts = prev;
        }
        catch { /* sheet did not exist */ }
    }
}
