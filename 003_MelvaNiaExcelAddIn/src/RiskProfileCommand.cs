/*
 * Builds risk profiles for the active tree and writes them to the MC_RiskProfile sheet. Execute
 * takes the dialog's starting node, path mode and output flags, compiles the model and has
 * RiskProfileGenerator produce profiles keyed by series label. RenderResults lays out the sheet
 * with SensitivityCommand's column-A helpers, so the money format it reads depends on
 * SetModelValueScale being called first. The statistics table, the payoff distribution and the two
 * chart windows are each switched on separately by the dialog's choices.
 */
using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Resources;
using MelvaNia.Ui;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Risk profile: the dialog's choices → RiskProfileGenerator → the MC_RiskProfile sheet, then the
/// probability and cumulative chart windows.
/// </summary>
internal sealed class RiskProfileCommand
{
    /// <summary>
    /// The MC_ prefix keeps this sheet when RemoveOtherSheets cleans a new workbook; a rerun clears
    /// and reuses it.
    /// </summary>
    internal const string SheetName = "MC_RiskProfile";

    public void Execute()
    {
        var model = TreeInteractionManager.Instance.ActiveModel;
        if (model == null)
        {
            System.Windows.Forms.MessageBox.Show(Strings.Get("Msg.NoActiveTree"), Strings.Get("Msg.Title.Default"));
            return;
        }

        // The dialog starts from the stored preference for placing reports in a new workbook.
        var choice = RiskProfileDialog.ShowRiskProfileDialog(model, AppSettingsStore.Current.PlaceReportsInNewWorkbook);
        if (choice == null) return;

        var (root, nodesById) = model.CompileWithMap();
        // A starting node missing from the compiled tree (unreachable from the root) falls back to the root.
        var start = choice.StartingNodeId != null && nodesById.TryGetValue(choice.StartingNodeId, out var node) ? node : root;
        var generator = new RiskProfileGenerator();
        // A decision start gets one series per option; any other start one series for its subtree.
        var profiles = choice.PathMode == RiskProfilePathMode.AllBranches
            ? generator.GeneratePerOptionAllBranches(start)
            : generator.GeneratePerOption(start);
        // If a node was chosen but not found, start is the root and the title shows the root's
        // name rather than "Entire Model".
        string title = choice.StartingNodeId == null ? "Entire Model" : start.Name;

        // This sets the static state that SensitivityCommand.ValueFormat reads in RenderResults,
        // so it must come first. The scale comes from the whole tree's expected value even when
        // the profile starts lower. For example, an EV of -2500 with no model format gives
        // "#,##0".
        SensitivityCommand.SetModelValueScale(root.Rollback().ExpectedValue, model.Settings.Display?.CalculatedValueFormat);
        RenderResults(profiles, model.Settings.ModelName ?? "Untitled", title,
            includeData: choice.IncludeStatisticalSummary, includeBars: choice.IncludeProbabilityChart,
            includeCurve: choice.IncludeCumulativeChart, newWorkbook: choice.PlaceReportInNewWorkbook);

        if (choice.IncludeProbabilityChart) RiskProfileChart.ShowChart(profiles, "Risk Profile — " + title);
        if (choice.IncludeCumulativeChart) CumulativeRiskChart.ShowChart(profiles, "Cumulative Risk Profile — " + title);
    }

    /// <summary>
    /// Writes the profiles to the MC_RiskProfile sheet: the statistics per series (includeData),
    /// the probability of each payoff (includeBars) and the cumulative probability (includeCurve).
    /// </summary>
    public void RenderResults(Dictionary<string, RiskProfile> profiles, string modelName, string title,
        bool includeData, bool includeBars, bool includeCurve, bool newWorkbook = false)
    {
        dynamic app = ExcelDnaUtil.Application;
        // A new workbook is added when asked for; otherwise the active workbook is used, or a new
        // one if none is open.
        dynamic wb = newWorkbook ? app.Workbooks.Add() : (app.ActiveWorkbook ?? app.Workbooks.Add());
        object ws = SensitivityCommand.GetOrCreateSheet(wb, SheetName);
        string money = SensitivityCommand.ValueFormat;

        // WriteTitle fills rows 1 to 3 and returns 5, so the starting point is on row 5 and the
        // first section starts on row 7.
        int row = SensitivityCommand.WriteTitle(ws, "MelvaNia — Risk Profile", modelName);
        SensitivityCommand.Put(ws, row, 1, "Starting point", bold: true);
        SensitivityCommand.Put(ws, row, 2, title);
        row += 2;

        if (includeData)
        {
            SensitivityCommand.Put(ws, row++, 1, "Statistics", bold: true);
            row = Header(ws, row, "Series", "Expected value", "Minimum", "Maximum", "Standard deviation", "Outcomes");
            // Series rows follow the dictionary's enumeration order.
            foreach (var (label, p) in profiles)
            {
                SensitivityCommand.Put(ws, row, 1, label);
                SensitivityCommand.Put(ws, row, 2, p.ExpectedValue, money);
                SensitivityCommand.Put(ws, row, 3, p.Minimum, money);
                SensitivityCommand.Put(ws, row, 4, p.Maximum, money);
                SensitivityCommand.Put(ws, row, 5, p.StandardDeviation, money);
                // The outcome count is the number of entries in the profile, written as a double.
                SensitivityCommand.Put(ws, row++, 6, (double)p.Entries.Count);
            }
            row++;
        }

        if (includeBars || includeCurve)
        {
            SensitivityCommand.Put(ws, row++, 1, "Distribution", bold: true);
            // The columns after Payoff depend on the flags. With both set, Probability is in C and
            // Cumulative probability in D; with only the curve, the cumulative column is in C.
            row = Header(ws, row, new[] { "Series", "Payoff" }
                .Concat(includeBars ? new[] { "Probability" } : Array.Empty<string>())
                .Concat(includeCurve ? new[] { "Cumulative probability" } : Array.Empty<string>()).ToArray());
            foreach (var (label, p) in profiles)
            {
                // The running total restarts for each series and follows entry order, so
                // probabilities 0.3, 0.5 and 0.2 give 0.3, 0.8 and 1.0.
                double cumulative = 0;
                foreach (var e in p.Entries)
                {
                    cumulative += e.Probability;
                    // col starts at C and moves to D only after a probability is written, which
                    // matches the header built above.
                    int col = 3;
                    SensitivityCommand.Put(ws, row, 1, label);
                    SensitivityCommand.Put(ws, row, 2, e.Payoff, money);
                    if (includeBars) SensitivityCommand.Put(ws, row, col++, e.Probability, "0.0000");
                    if (includeCurve) SensitivityCommand.Put(ws, row, col, cumulative, "0.0000");
                    row++;
                }
            }
        }

        SensitivityCommand.FinishSheet(ws);
        // This runs after the sheet is finished, so MC_RiskProfile exists and is kept while the
        // other sheets of the new workbook are deleted.
        if (newWorkbook) ReportSheet.RemoveOtherSheets(app, wb);
        Diagnostics.Log($"RiskProfileCommand: {profiles.Count} series written to {SheetName}.");
    }

    /// <summary>
    /// Headers start in column A, as in the SensitivityCommand layout, and the method returns the
    /// next data row.
    /// </summary>
    private static int Header(object ws, int row, params string[] heads)
    {
        for (int c = 0; c < heads.Length; c++) SensitivityCommand.Put(ws, row, c + 1, heads[c], bold: true);
        return row + 1;
    }
}
