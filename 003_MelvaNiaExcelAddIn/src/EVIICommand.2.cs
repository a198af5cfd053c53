using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Licensing;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Evaluates EVII and writes a structured summary table to a new worksheet.
/// </summary>
internal sealed partial class EVIICommand
{
    internal static void RenderResults(EVIIResult result, TestSpecification spec,
        string chanceNodeName, string modelName, bool newWorkbook)
    {
        dynamic excel = ExcelDnaUtil.Application!;

        dynamic wb;
        if (newWorkbook)
        {
            // RE-19: Only ScreenUpdating is disabled around the content write and
            // restored in the finally block. Watermarking is handled later by
            // ApplyHeaderOnlyToAllSheets.
            wb = excel.Workbooks.Add();
        }
        else
        {
            wb = excel.ActiveWorkbook!;
        }

        // This returns before ScreenUpdating is touched, so there is nothing to restore.
        if (wb == null) return;

        dynamic ws = RangeWriter.GetOrCreateSheet(wb, "MC_EVII");
        ws.Activate();
        // Disabled after Activate so the sheet switch is still shown. The finally block always
        // turns it back on.
        try { excel.ScreenUpdating = false; } catch { }
        try
        {
            int row = 1;
            RangeWriter.WritePageHeader(ws, row,
                spec.Name,
                modelName,
                chanceNodeName);
            // The key values section starts at a fixed row 6, whatever the page header used above
            // it.
            row = 6;

            // --- Scalar results ---
            RangeWriter.AddSectionLabel(ws, row, Resources.Strings.Get("Report.EVII.KeyValues"));
            row++;
            int keyHeaderRow = row;
            // Column index 0 is written to sheet column B, and column A is left as a narrow margin
            // (see the width set at the end).
            RangeWriter.SetCell(ws, row, 0, Resources.Strings.Get("Report.Common.Metric"), bold: true);
            RangeWriter.SetCell(ws, row, 1, Resources.Strings.Get("Report.Common.Value"), bold: true);
            row++;

            RangeWriter.SetCell(ws, row, 0, Resources.Strings.Get("Report.EVII.PriorEV"));
            RangeWriter.SetCellNumber(ws, row, 1, result.PriorEV, "#,##0.00");
            row++;

            RangeWriter.SetCell(ws, row, 0, Resources.Strings.Get("Report.EVII.EVPIUpperBound"));
            RangeWriter.SetCellNumber(ws, row, 1, result.EVPI, "#,##0.00");
            row++;

            RangeWriter.SetCell(ws, row, 0, Resources.Strings.Get("Report.EVII.EVIITestValue"));
            RangeWriter.SetCellNumber(ws, row, 1, result.EVII, "#,##0.00");
            row++;

            RangeWriter.SetCell(ws, row, 0, Resources.Strings.Get("Report.EVII.TestCost"));
            RangeWriter.SetCellNumber(ws, row, 1, result.TestCost, "#,##0.00");
            row++;

            RangeWriter.SetCell(ws, row, 0, Resources.Strings.Get("Report.EVII.NetValue"));
            RangeWriter.SetCellNumber(ws, row, 1, result.NetValue, "#,##0.00");

            // RE-14: Color-code Net Value (green if positive, red if negative).
            try
            {
                // The value column is C, because SetCell index 1 maps to column C. The row number
                // is used directly as the Excel row.
                string cRowRef = $"C{row}";
                ws.Range[cRowRef].Font.Bold = true;
                if (result.NetValue > 0)
                    ws.Range[cRowRef].Font.Color = GreenColor;
                else if (result.NetValue < 0)
                    ws.Range[cRowRef].Font.Color = RedColor;
            }
            catch { /* styling optional */ }
            row++;

            // row - 1 is the last data row, because row was already advanced past the net value.
            RangeWriter.ApplyTableFormatting(ws, keyHeaderRow, row - 1, "B", "C");
            // Leaves one blank row before the recommendation.
            row += 2;

            // Recommendation, color-coded like the net value.
            RangeWriter.SetCell(ws, row, 0, result.Recommendation, bold: true);
            try
            {
                string bRowRef = $"B{row}";
                ws.Range[bRowRef].Font.Size = xlEdgeRight;
                if (result.NetValue > 0)
                    ws.Range[bRowRef].Font.Color = GreenColor;
                else if (result.NetValue < 0)
                    ws.Range[bRowRef].Font.Color = RedColor;
            }
            catch { /* styling optional */ }
            row++;

            // E-04: Action advice for displayed signals (marginal probability > 0).
            if (result.SignalDetails.Count > 0)
            {
                var adviceParts = new List<string>();
                foreach (var sd in result.SignalDetails)
                {
                    // Signals with effectively zero marginal probability get no advice. The signal
                    // details table below still lists every signal.
                    if (sd.MarginalProbability > 1e-12)
                    {
                        adviceParts.Add(Resources.Strings.Format("EVII.ActionAdvice",
                            sd.Signal, sd.OptimalDecision, sd.OptimalEV.ToString("N0")));
                    }
                }
                if (adviceParts.Count > 0)
                {
                    // Advice entries are joined with ".  " and end with a final period, e.g. "A.
                    // B.".
                    RangeWriter.SetCell(ws, row, 0, string.Join(".  ", adviceParts) + ".");
                    // Merge the advice cell across the header-width range so long
                    // recommendation text spills rather than being clipped.
                    try
                    {
                        // B:H is a fixed width and does not follow the signal table's column
                        // count.
                        ws.Range[$"B{row}:H{row}"].Merge();
                        ws.Range[$"B{row}"].WrapText = true;
                        ws.Range[$"B{row}"].Font.Italic = true;
                        ws.Range[$"B{row}"].Font.Color = 0x404040;
                    }
                    catch { /* merge optional */ }
                }
                // The advice row is consumed even when every signal was filtered out, so the
                // layout below stays the same.
                row++;
            }
            row++;

            // --- Signal details ---
            string sigLastCol = ColLetter(2 + spec.StateCount + 2 - 1);
            RangeWriter.AddSectionLabel(ws, row, Resources.Strings.Get("Report.EVII.SignalDetails"));
            row++;
            int sigHeaderRow = row;

            int headCol = 0;
            RangeWriter.SetCell(ws, row, headCol++, Resources.Strings.Get("Report.EVII.Signal"), bold: true);
            RangeWriter.SetCell(ws, row, headCol++, Resources.Strings.Get("Report.EVII.PSignal"), bold: true);

            for (int c = 0; c < spec.StateCount; c++)
                RangeWriter.SetCell(ws, row, headCol++, Resources.Strings.Format("Report.EVII.PosteriorHeader", spec.States[c]), bold: true);

            RangeWriter.SetCell(ws, row, headCol++, Resources.Strings.Get("Report.EVII.BestDecision"), bold: true);
            RangeWriter.SetCell(ws, row, headCol++, Resources.Strings.Get("Report.EVII.OptimalEV"), bold: true);
            row++;

            foreach (var sd in result.SignalDetails)
            {
                int dataCol = 0;
                RangeWriter.SetCell(ws, row, dataCol++, sd.Signal);
                RangeWriter.SetCellNumber(ws, row, dataCol++, sd.MarginalProbability, "0.0000");

                // The posterior count must equal spec.StateCount, or the values drift out from
                // under the per-state headers and the columns after them.
                foreach (var pp in sd.PosteriorProbabilities)
                    RangeWriter.SetCellNumber(ws, row, dataCol++, pp, "0.0000");

                RangeWriter.SetCell(ws, row, dataCol++, sd.OptimalDecision);
                RangeWriter.SetCellNumber(ws, row, dataCol++, sd.OptimalEV, "#,##0.00");
                row++;
            }

            // E-1..E-4: Style signal details.
            RangeWriter.ApplyTableFormatting(ws, sigHeaderRow, row - 1, "B", sigLastCol);
            row += 2;

            // --- Likelihood matrix ---
            string mxLastCol = ColLetter(spec.SignalCount);
            RangeWriter.AddSectionLabel(ws, row, Resources.Strings.Get("Report.EVII.LikelihoodMatrix"));
            row++;
            int mxHeaderRow = row;

            RangeWriter.SetCell(ws, row, 0, Resources.Strings.Get("Report.EVII.StateSignal"), bold: true);
            for (int s = 0; s < spec.SignalCount; s++)
                RangeWriter.SetCell(ws, row, s + 1, spec.Signals[s], bold: true);
            row++;

            for (int c = 0; c < spec.StateCount; c++)
            {
                RangeWriter.SetCell(ws, row, 0, spec.States[c]);
                for (int s = 0; s < spec.SignalCount; s++)
                    RangeWriter.SetCellNumber(ws, row, s + 1, spec.Likelihoods[c, s], "0.0000");
                row++;
            }
            // E-1..E-4: Style likelihood matrix.
            RangeWriter.ApplyTableFormatting(ws, mxHeaderRow, row - 1, "B", mxLastCol);

            // Auto-fit columns for readability
            try { ws.Columns.AutoFit(); } catch { }
            // Set after AutoFit so the margin column is not widened again.
            try { ws.Columns["A"].ColumnWidth = 1.5; } catch { }
            // Remove the default sheets of a new workbook, keeping only the
            // report sheets.
            if (newWorkbook)
            {
                try
                {
                    // Delete would otherwise raise a confirmation prompt for each sheet.
                    excel.DisplayAlerts = false;
                    int sheetCount = (int)wb.Worksheets.Count;
                    // Iterate from the last index down because each Delete shifts the later
                    // sheets' indexes; a forward loop would skip sheets.
                    for (int iter = sheetCount; iter >= 1; iter--)
                    {
                        dynamic sheet = wb.Worksheets[iter];
                        string sName = (string)sheet.Name;
                        // Only sheets whose names start with "MC_" survive, so the "MC_EVII" sheet
                        // written above is always kept and the workbook is never left without a
                        // sheet.
                        if (!sName.StartsWith("MC_", StringComparison.OrdinalIgnoreCase))
                        {
                            sheet.Delete();
                        }
                    }
                    excel.DisplayAlerts = true;
                }
                catch
                {
                    // On failure, re-enable DisplayAlerts in case the first
                    // call succeeded but the deletion loop failed.
                    try { excel.DisplayAlerts = true; } catch { }
                }
            }
            // RE-19: Watermark before restoring ScreenUpdating.
            try { ReportWatermark.ApplyHeaderOnlyToAllSheets(wb); }
            catch (Exception ex) { Diagnostics.Log($"EVIICommand: watermark — {ex.Message}"); }
        }
        finally
        {
            // RE-19: Restore ScreenUpdating that we disabled around the sheet writes.
            try { excel.ScreenUpdating = true; } catch { }
        }
    }
}
