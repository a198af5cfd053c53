/*
 * Builds a strategy table on a sheet in the active workbook or a new one. Each strategy gets one
 * numbered row with its choice under each decision-point column, then its expected value, risk
 * figures and flags. The risk figures come from a separate list and are joined to the strategies
 * by a key built from each strategy's choices.
 */
using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Resources;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Writes the strategy table (one row per strategy: its choice at each decision, expected value
/// and risk figures, optimal and efficient-frontier flags) to the MC_StrategyTable sheet.
/// </summary>
public sealed class ExportStrategyTableCommand
{
    public void Execute(StrategyTable table, RiskReturnResult riskReturn, string modelName, bool newWorkbook)
    {
        dynamic app = ExcelDnaUtil.Application;
        // When newWorkbook is false and no workbook is open, a new workbook is created anyway.
        dynamic wb = newWorkbook ? app.Workbooks.Add() : app.ActiveWorkbook ?? app.Workbooks.Add();
        dynamic ws = ReportSheet.GetOrCreate(wb, "MC_StrategyTable");

        // The risk analysis ranks its own copy of the strategies, so rows are matched by choices.
        var risk = riskReturn.Strategies.ToDictionary(r => Key(r.Strategy));

        int row = ReportSheet.Title(ws, Strings.Get("Report.StrategyTable.Title"), modelName);
        var headers = new List<string> { "#" };
        headers.AddRange(table.DecisionPoints.Select(d => d.DecisionName));
        headers.AddRange(new[]
        {
            Strings.Get("Report.Common.ExpectedValue"), Strings.Get("Report.Common.StdDev"),
            Strings.Get("Report.Common.Minimum"), Strings.Get("Report.Common.Maximum"),
            Strings.Get("Report.Common.Optimal"), Strings.Get("Report.StrategyTable.Frontier"),
        });
        ReportSheet.Header(ws, row++, headers.ToArray());

        // With n decision points, columns 3 to 2+n hold the choices, followed by 3+n value, 4+n
        // std dev, 5+n min, 6+n max, 7+n optimal and 8+n frontier. For n = 2 the value lands in
        // column 5 and the frontier flag in column 10.
        int n = table.DecisionPoints.Count;
        for (int i = 0; i < table.Strategies.Count; i++, row++)
        {
            var s = table.Strategies[i];
            ReportSheet.Set(ws, row, 2, (double)(i + 1));
            for (int d = 0; d < n; d++)
                ReportSheet.Set(ws, row, 3 + d,
                    s.Choices.TryGetValue(table.DecisionPoints[d].DecisionName, out var choice) ? choice : "");
            // The optimal strategy's expected value is written bold.
            ReportSheet.Set(ws, row, 3 + n, s.ExpectedValue, "#,##0.00", s.IsOptimal);
            // A strategy with no match in the risk results leaves its std dev, min, max and
            // frontier cells blank, but its optimal flag is still written below.
            if (risk.TryGetValue(Key(s), out var r))
            {
                ReportSheet.Set(ws, row, 4 + n, r.StandardDeviation, "#,##0.00");
                ReportSheet.Set(ws, row, 5 + n, r.Minimum, "#,##0.00");
                ReportSheet.Set(ws, row, 6 + n, r.Maximum, "#,##0.00");
                ReportSheet.Set(ws, row, 8 + n, r.IsPareto ? Strings.Get("Report.Common.Yes") : "");
            }
            ReportSheet.Set(ws, row, 7 + n, s.IsOptimal ? Strings.Get("Report.Common.Yes") : "");
        }

        ReportSheet.Finish(ws);
        // Other sheets are removed only from a workbook created by this call.
        if (newWorkbook) ReportSheet.RemoveOtherSheets(app, wb);
    }

    /// <summary>
    /// Choices are sorted by decision name with ordinal comparison and joined with the U+001F
    /// separator, so {Price=High, Build=Yes} and {Build=Yes, Price=High} give the same key.
    /// </summary>
    private static string Key(Strategy s) =>
        string.Join("\u001f", s.Choices.OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => c.Key + "=" + c.Value));
}
