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

        dynamic ws = GetOrCreateSheet(wb, "MC_EVII");
        ws.Activate();
        // Disabled after Activate so the sheet switch is still shown. The finally block always
        // turns it back on.
        try { excel.ScreenUpdating = false; } catch { }
        try
        {
            int row = 1;
            WritePageHeader(ws, row,
                spec.Name,
                modelName,
                chanceNodeName);
            // The key values section starts at a fixed row 6, whatever the page header used above
            // it.
            row = 6;

            // --- Scalar results ---
            AddSectionLabel(ws, row, Resources.Strings.Get("Report.EVII.KeyValues"));
            row++;
            int keyHeaderRow = row;
            // SetCell columns are 0-based (1 = column B), and column A is left as a narrow margin
            // (see the width set at the end).
            SetCell(ws, row, 1, Resources.Strings.Get("Report.Common.Metric"), bold: true);
            SetCell(ws, row, 2, Resources.Strings.Get("Report.Common.Value"), bold: true);
            row++;

            SetCell(ws, row, 1, Resources.Strings.Get("Report.EVII.PriorEV"));
            SetCellNumber(ws, row, 2, result.PriorEV, "#,##0.00");
            row++;

            SetCell(ws, row, 1, Resources.Strings.Get("Report.EVII.EVPIUpperBound"));
            SetCellNumber(ws, row, 2, result.EVPI, "#,##0.00");
            row++;

            SetCell(ws, row, 1, Resources.Strings.Get("Report.EVII.EVIITestValue"));
            SetCellNumber(ws, row, 2, result.EVII, "#,##0.00");
            row++;

            SetCell(ws, row, 1, Resources.Strings.Get("Report.EVII.TestCost"));
            SetCellNumber(ws, row, 2, result.TestCost, "#,##0.00");
            row++;

            SetCell(ws, row, 1, Resources.Strings.Get("Report.EVII.NetValue"));
            SetCellNumber(ws, row, 2, result.NetValue, "#,##0.00");

            // RE-14: Color-code Net Value (green if positive, red if negative).
            try
            {
                // The value column is C, because SetCell index 2 maps to column C. The row number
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
            ApplyTableFormatting(ws, keyHeaderRow, row - 1, "B", "C");
            // Leaves one blank row before the recommendation.
            row += 2;

            // Recommendation, color-coded like the net value.
            SetCell(ws, row, 1, result.Recommendation, bold: true);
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
                    SetCell(ws, row, 1, string.Join(".  ", adviceParts) + ".");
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
            string sigLastCol = ColLetter(2 + spec.StateCount + 2);
            AddSectionLabel(ws, row, Resources.Strings.Get("Report.EVII.SignalDetails"));
            row++;
            int sigHeaderRow = row;

            int headCol = 1;
            SetCell(ws, row, headCol++, Resources.Strings.Get("Report.EVII.Signal"), bold: true);
            SetCell(ws, row, headCol++, Resources.Strings.Get("Report.EVII.PSignal"), bold: true);

            for (int c = 0; c < spec.StateCount; c++)
                SetCell(ws, row, headCol++, Resources.Strings.Format("Report.EVII.PosteriorHeader", spec.States[c]), bold: true);

            SetCell(ws, row, headCol++, Resources.Strings.Get("Report.EVII.BestDecision"), bold: true);
            SetCell(ws, row, headCol++, Resources.Strings.Get("Report.EVII.OptimalEV"), bold: true);
            row++;

            foreach (var sd in result.SignalDetails)
            {
                int dataCol = 1;
                SetCell(ws, row, dataCol++, sd.Signal);
                SetCellNumber(ws, row, dataCol++, sd.MarginalProbability, "0.0000");

                // The posterior count must equal spec.StateCount, or the values drift out from
                // under the per-state headers and the columns after them.
                foreach (var pp in sd.PosteriorProbabilities)
                    SetCellNumber(ws, row, dataCol++, pp, "0.0000");

                SetCell(ws, row, dataCol++, sd.OptimalDecision);
                SetCellNumber(ws, row, dataCol++, sd.OptimalEV, "#,##0.00");
                row++;
            }

            // E-1..E-4: Style signal details.
            ApplyTableFormatting(ws, sigHeaderRow, row - 1, "B", sigLastCol);
            row += 2;

            // --- Likelihood matrix ---
            string mxLastCol = ColLetter(spec.SignalCount + 1);
            AddSectionLabel(ws, row, Resources.Strings.Get("Report.EVII.LikelihoodMatrix"));
            row++;
            int mxHeaderRow = row;

            SetCell(ws, row, 1, Resources.Strings.Get("Report.EVII.StateSignal"), bold: true);
            for (int s = 0; s < spec.SignalCount; s++)
                SetCell(ws, row, s + 2, spec.Signals[s], bold: true);
            row++;

            for (int c = 0; c < spec.StateCount; c++)
            {
                SetCell(ws, row, 1, spec.States[c]);
                for (int s = 0; s < spec.SignalCount; s++)
                    SetCellNumber(ws, row, s + 2, spec.Likelihoods[c, s], "0.0000");
                row++;
            }
            // E-1..E-4: Style likelihood matrix.
            ApplyTableFormatting(ws, mxHeaderRow, row - 1, "B", mxLastCol);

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
