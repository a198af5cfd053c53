/*
 * Runs EVPI on demand as an Excel command: it takes the active decision model, compiles it to a
 * root, computes the optimal expected value and full-tree EVPI, then writes a labelled result
 * block to one worksheet. Control flows from RunEvpiAuto through ExecuteHeadless to WriteSheet,
 * which gets its target sheet from GetOrCreateSheet. Exceptions are written to the diagnostics log
 * instead of reaching Excel. MCDA models and a missing active model stop the run before anything
 * is written.
 */
using System;
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Computes EVPI on demand through the <c>MC_EVPI_Auto</c> Excel command. Works headless —
/// no UI open. If no tree has been activated yet, the command does nothing.
///
/// Writes a formatted result block to the MC_EVPI sheet: EV of the optimal decision, full-tree
/// EVPI, value with perfect information, and a note. The outcome is written to the diagnostics log.
/// </summary>
public sealed class EvpiCommand
{
    /// <summary>
    /// The same sheet is reused on every run, and its cells are cleared first, so anything else
    /// placed on it is lost.
    /// </summary>
    private const string SheetName = "MC_EVPI";

    [ExcelCommand(
        Name        = "MC_EVPI_Auto",
        Description = "MelvaNia: Compute full-tree EVPI for the active tree and write the MC_EVPI sheet.")]
    public static void RunEvpiAuto()
    {
        // Catching here means a failure shows up only as a log line, with no dialog in Excel.
        try
        {
            // no deferred dispatch, no UI checks — just run the work directly and inline
            new EvpiCommand().ExecuteHeadless();
        }
        catch (Exception ex)
        {
            Diagnostics.Log("EvpiCommand (auto): " + ex.Message);
        }
    }

    private void ExecuteHeadless()
    {
        var model = TreeInteractionManager.Instance.ActiveModel;
        // With no active model, the command returns without writing a log entry.
        if (model is null) return;

        if (model.Settings.CalculationMethod == CalculationMethod.Mcda)
        {
            Diagnostics.Log("EvpiCommand: EVPI is not defined for MCDA models.");
            return;
        }

        // Both EV and EVPI are derived from this single compiled root.
        var root = model.Compile();
        double ev   = root.ExpectedValue;

        double evpi;
        try   { evpi = new ValueOfInformation().ComputeFullTreeEVPI(root); }
        catch (Exception ex)
        {
            Diagnostics.Log("EvpiCommand: EVPI computation failed: " + ex.Message);
            return;
        }

        // If no workbook is open, a new one is created to hold the result sheet.
        dynamic wb = ExcelDnaUtil.Application.ActiveWorkbook
                  ?? ExcelDnaUtil.Application.Workbooks.Add();

        WriteSheet(wb, model.Settings.ModelName ?? "Untitled",
                   model.Settings.Maximize, ev, evpi,
                   model.Settings.Display?.CalculatedValueFormat);

        Diagnostics.Log($"EvpiCommand (auto): EV={ev}, EVPI={evpi}.");
    }

    private static void WriteSheet(dynamic wb, string modelName, bool maximize,
                                    double ev, double evpi, string valueFormat)
    {
        dynamic ws = GetOrCreateSheet(wb, SheetName);

        ws.Range["B2"].Value = "MelvaNia — Expected Value of Perfect Information";
        ws.Range["B2"].Font.Bold = true;
        ws.Range["B2"].Font.Size = 14;

        ws.Range["B4"].Value = "Model";             ws.Range["C4"].Value = modelName;
        ws.Range["B5"].Value = "Objective";         ws.Range["C5"].Value = maximize ? "Maximize" : "Minimize";
        ws.Range["B6"].Value = "Optimal expected value";
        ws.Range["C6"].Value = ev;
        ws.Range["B7"].Value = "Full-tree EVPI";
        ws.Range["C7"].Value = evpi;
        ws.Range["B8"].Value = "Value with perfect information";
        // Perfect information improves the objective in its own direction: EV 100 and EVPI 15 give
        // 115 when maximizing and 85 when minimizing.
        ws.Range["C8"].Value = maximize ? ev + evpi : ev - evpi;
        ws.Range["B10"].Value = "EVPI is the most you should pay for perfect information " +
                                "about all uncertainties before deciding. " +
                                "Zero means information cannot change the optimal choice.";

        foreach (string cell in new[] { "B4", "B5", "B6", "B7", "B8" })
            ws.Range[cell].Font.Bold = true;

        // If the model gives no format string, C6:C8 keep Excel's default number format.
        if (!string.IsNullOrEmpty(valueFormat))
        {
            ws.Range["C6"].NumberFormat = valueFormat;
            ws.Range["C7"].NumberFormat = valueFormat;
            ws.Range["C8"].NumberFormat = valueFormat;
        }

        ws.Columns["B"].AutoFit();
        ws.Columns["C"].AutoFit();
    }

    private static dynamic GetOrCreateSheet(dynamic wb, string sheetName)
    {
        dynamic ws;
        try
        {
            // Indexing by a sheet name that does not exist throws, which sends control to the
            // catch branch. Clearing an existing sheet keeps values from an earlier run out of the
            // new block.
            ws = wb.Worksheets[sheetName];
            ws.Cells.Clear();
        }
        catch
        {
            // Any other failure in the try branch also lands here and adds a sheet. Renaming it
            // fails if a sheet with this name already exists, and that exception escapes this
            // catch.
            ws = wb.Worksheets.Add();
            ws.Name = sheetName;
        }
        return ws;
    }
}
