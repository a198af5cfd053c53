/*
 * Runs a one-way sensitivity test for a single model input chosen by index, tabulates the
 * resulting series on a worksheet and reports status in Z11. Excel's cell Z10 supplies the index
 * into the input list from SensitivityAnalyzer.GetAllInputs. The active model comes from
 * TreeInteractionManager. Each data point becomes a row, with per-option expected values in extra
 * columns. Every failure path ends as an "ERROR:" string in Z11 plus a log entry.
 */
using System;
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

public static partial class Functions
{
    /// <summary>
    /// Test helper: run one-way sensitivity on the variable whose index is in Z10 and write the series to "MC_SensVar_{index}".
    /// The status is written to Z11.
    /// </summary>
    [ExcelCommand(Name = "MC_RunSensOneVar", Description = "MelvaNia: Run one-way sensitivity on one variable (test helper).")]
    public static void MC_RunSensOneVar()
    {
        try
        {
            dynamic app = ExcelDnaUtil.Application;
            // Value2 comes back as a double, so 2.7 truncates to index 2; a blank or non-numeric
            // Z10 makes the cast throw and lands in the outer catch.
            int varIndex = (int)(double)app.Range("Z10").Value2;

            var model = TreeInteractionManager.Instance.ActiveModel;
            if (model == null) { app.Range("Z11").Value2 = "ERROR:NoModel"; return; }

            var inputs = SensitivityAnalyzer.GetAllInputs(model, rangeFraction: 0.1, steps: 10);
            // With 5 inputs the valid indices are 0 to 4, so index 5 reports
            // "ERROR:IndexOutOfRange(5/5)".
            if (varIndex < 0 || varIndex >= inputs.Count)
            {
                app.Range("Z11").Value2 = $"ERROR:IndexOutOfRange({varIndex}/{inputs.Count})";
                return;
            }

            var input = inputs[varIndex];
            var result = new SensitivityAnalyzer().AnalyzeOneWay(model, input);

            // Reuse and clear the variable's sheet, or create it
            string sheetName = $"MC_SensVar_{varIndex}";
            dynamic wb = app.ActiveWorkbook;
            dynamic sheet;
            // Looking up a missing sheet name throws, which sends control to the catch that
            // creates the sheet; clearing a reused sheet keeps a shorter run from leaving old rows
            // behind.
            try { sheet = wb.Worksheets[sheetName]; sheet.Cells.Clear(); }
            catch { sheet = wb.Worksheets.Add(); sheet.Name = sheetName; }

            // Header
            sheet.Cells[1, 1].Value2 = "InputValue";
            sheet.Cells[1, 2].Value2 = "ExpectedValue";
            sheet.Cells[1, 3].Value2 = "OptimalDecision";
            sheet.Cells[1, 4].Value2 = "DecisionChanged";
            // Run metadata sits in columns F and G, rows 1 to 6, clear of the data in A to D and
            // of the option columns starting at H.
            sheet.Cells[1, 6].Value2 = "NodeId";
            sheet.Cells[1, 7].Value2 = input.NodeId;
            sheet.Cells[2, 6].Value2 = "ParameterName";
            sheet.Cells[2, 7].Value2 = input.ParameterName;
            sheet.Cells[3, 6].Value2 = "BaseValue";
            // The base value is read back from the model rather than taken from the input record.
            sheet.Cells[3, 7].Value2 = SensitivityAnalyzer.GetCurrentValue(model, input.NodeId, input.ParameterName);
            sheet.Cells[4, 6].Value2 = "MinValue";
            sheet.Cells[4, 7].Value2 = input.MinValue;
            sheet.Cells[5, 6].Value2 = "MaxValue";
            sheet.Cells[5, 7].Value2 = input.MaxValue;
            sheet.Cells[6, 6].Value2 = "DecisionChanged";
            sheet.Cells[6, 7].Value2 = result.DecisionChanged ? "TRUE" : "FALSE";

            // Data point i goes on sheet row i + 2, just below the header row.
            for (int i = 0; i < result.DataPoints.Count; i++)
            {
                var p = result.DataPoints[i];
                sheet.Cells[i + 2, 1].Value2 = p.InputValue;
                sheet.Cells[i + 2, 2].Value2 = p.ExpectedValue;
                sheet.Cells[i + 2, 3].Value2 = p.OptimalDecision ?? "";
                if (p.OptionExpectedValues != null)
                {
                    int col = 8;
                    foreach (var kv in p.OptionExpectedValues)
                    {
                        // Option headers come only from the first point's keys, and each later
                        // point fills columns H onward in its own enumeration order.
                        if (i == 0) sheet.Cells[1, col].Value2 = "EV:" + kv.Key;
                        sheet.Cells[i + 2, col].Value2 = kv.Value;
                        col++;
                    }
                }
            }

            app.Range("Z11").Value2 = $"OK:{result.DataPoints.Count} points";
            Diagnostics.Log($"MC_RunSensOneVar: var {varIndex} ({input.NodeId}/{input.ParameterName}) → {result.DataPoints.Count} points on '{sheetName}'.");
        }
        catch (Exception ex)
        {
            // This nested try keeps a failure while writing the error cell from escaping the
            // command, so the log call below still runs.
            try
            {
                dynamic app2 = ExcelDnaUtil.Application;
                app2.Range("Z11").Value2 = "ERROR:" + ex.Message;
            }
            catch { }
            Diagnostics.Log($"MC_RunSensOneVar failed: {ex}");
        }
    }
}
