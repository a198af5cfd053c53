/*
 * Lays out the decision brief from top to bottom on one sheet. A running row counter is advanced
 * by each helper call, so sections stack with one blank row between them. The number format and
 * the value label are chosen once, from whether the brief is MCDA, and every value cell reuses
 * them. The recommendation and the optimal decisions always appear. The risk snapshot, key drivers
 * and threats appear only when their option is set and their data is present, and the strategy
 * table only when its option is set. ThreatTable writes the threat block and returns the row after
 * it.
 */
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Resources;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Writes the one-page decision brief computed by <see cref="DecisionBriefEngine"/> to the
/// MC_DecisionBrief sheet of the target workbook.
/// </summary>
internal static class DecisionBriefRenderer
{
    public static void Render(DecisionBriefData data, DecisionBriefOptions options, DecisionTreeModel model, dynamic target)
    {
        dynamic ws = ReportSheet.GetOrCreate(target, "MC_DecisionBrief");
        // MCDA roots are normalized scores, not money.
        string fmt = data.IsMcda ? "0.000" : ReportSheet.ValueFormat(model);
        string valueLabel = Strings.Get(data.IsMcda ? "Report.Common.CompositeScore" : "Report.Common.ExpectedValue");

        // Title returns the first free row under the heading. The narrative from NarrativeEngine
        // goes there, and the next section starts two rows further down.
        int row = ReportSheet.Title(ws, Strings.Get("Report.Brief.Title"), data.ModelName);
        ReportSheet.Paragraph(ws, row, NarrativeEngine.Build(data, options));
        row += 2;

        ReportSheet.Section(ws, row++, Strings.Get("Report.Brief.Recommendation"));
        ReportSheet.Pair(ws, row++, Strings.Get("Report.Brief.RecommendedStrategy"), data.OptimalStrategy);
        ReportSheet.Pair(ws, row++, valueLabel, data.RootEV, fmt);
        // The runner-up block appears only when a second-best strategy exists. Its choices are
        // joined with " / " in the order the Choices dictionary yields them.
        if (data.SecondBestStrategy is { } second)
        {
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Brief.RunnerUp"), string.Join(" / ", second.Choices.Values));
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Brief.RunnerUpValue"), second.ExpectedValue, fmt);
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Common.Margin"), data.EvMargin, fmt);
            // The margin percentage arrives on a 0-100 scale, and Excel's percent format
            // multiplies by 100, so it is divided first: 12.5 becomes 0.125 and shows as 12.5%.
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Common.MarginPct"), data.EvMarginPct / 100, "0.0%");
        }
        // The risk tolerance is printed with G4, so 1234.567 shows as 1235.
        if (data.IsUtility)
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Brief.Utility"), $"{data.UtilityType} (R = {data.UtilityRiskTolerance:G4})");
        row++;

        ReportSheet.Section(ws, row++, Strings.Get("Report.Brief.OptimalDecisions"));
        ReportSheet.Header(ws, row++, Strings.Get("Report.Common.Decision"), Strings.Get("Report.Common.Choice"));
        // Each optimal decision takes one row, with the node in column 2 and the chosen branch in
        // column 3.
        foreach (var d in data.OptimalDecisions)
        {
            ReportSheet.Set(ws, row, 2, d.Node);
            ReportSheet.Set(ws, row++, 3, d.Branch);
        }
        row++;

        if (options.IncludeRiskSnapshot && data.RiskProfile is { } risk)
        {
            ReportSheet.Section(ws, row++, Strings.Get("Report.Brief.RiskSnapshot"));
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Common.Minimum"), risk.Minimum, fmt);
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Common.Maximum"), risk.Maximum, fmt);
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Common.StdDev"), risk.StandardDeviation, fmt);
            // PLoss goes straight into a percent format, so it is taken as a 0-1 fraction, unlike
            // the margin above: 0.25 shows as 25.0%.
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Brief.PLoss"), data.PLoss, "0.0%");
            // The EVPI and EVWPI rows are skipped when the engine left those values null.
            if (data.Evpi is double evpi)
                ReportSheet.Pair(ws, row++, Strings.Get("Report.Brief.Evpi"), evpi, fmt);
            if (data.Evwpi is double evwpi)
                ReportSheet.Pair(ws, row++, Strings.Get("Report.Brief.Evwpi"), evwpi, fmt);
            row++;
        }

        if (options.IncludeKeyDrivers && data.Drivers is { Count: > 0 } drivers)
        {
            ReportSheet.Section(ws, row++, Strings.Get("Report.Brief.KeyDrivers"));
            ReportSheet.Header(ws, row++, Strings.Get("Report.Common.Input"), Strings.Get("Report.Common.BaseValue"),
                Strings.Get("Report.Brief.EvLow"), Strings.Get("Report.Brief.EvHigh"), Strings.Get("Report.Brief.EvRange"),
                Strings.Get("Report.Brief.DecisionChanges"));
            foreach (var d in drivers)
            {
                ReportSheet.Set(ws, row, 2, d.Label);
                // Probability inputs show as percentages and all other inputs as two-decimal
                // numbers. The EV columns use the sheet's value format.
                ReportSheet.Set(ws, row, 3, d.BaseValue, d.ParameterType == "probability" ? "0.0%" : "#,##0.00");
                ReportSheet.Set(ws, row, 4, d.EvLow, fmt);
                ReportSheet.Set(ws, row, 5, d.EvHigh, fmt);
                ReportSheet.Set(ws, row, 6, d.EvRange, fmt);
                ReportSheet.Set(ws, row++, 7, Strings.Get(d.DecisionChanged ? "Report.Common.Yes" : "Report.Common.No"));
            }
            row++;
        }

        if (options.IncludeThreats && data.Threats is { Count: > 0 } threats)
        {
            ReportSheet.Section(ws, row++, Strings.Get("Report.Common.Threats"));
            // ThreatTable hands back the row after its last card, so the counter continues from
            // there.
            row = ThreatTable(ws, row, threats, fmt);
            row++;
        }

        // The strategy table is the last block, so no blank row follows it.
        if (options.IncludeStrategyTable)
        {
            ReportSheet.Section(ws, row++, Strings.Get("Report.Brief.Strategies"));
            ReportSheet.Header(ws, row++, Strings.Get("Report.Common.Strategy"), valueLabel, Strings.Get("Report.Common.Optimal"));
            foreach (var s in data.Strategies)
            {
                ReportSheet.Set(ws, row, 2, string.Join(" / ", s.Choices.Values));
                ReportSheet.Set(ws, row, 3, s.ExpectedValue, fmt);
                ReportSheet.Set(ws, row++, 4, s.IsOptimal ? Strings.Get("Report.Common.Yes") : "");
            }
        }

        ReportSheet.Finish(ws);
    }

    /// <summary>Writes the threat cards as a table and returns the row after it; shared with
    /// the robustness report.</summary>
    internal static int ThreatTable(dynamic ws, int row, IEnumerable<ThreatCard> threats, string fmt)
    {
        // The table has five columns, 2 to 6: the alternative, the EV gap in the value format, the
        // boundary distance to three decimals, the threat level as its enum name, and the win
        // probability.
        ReportSheet.Header(ws, row++, Strings.Get("Report.Common.Alternative"), Strings.Get("Report.Threat.EvGap"),
            Strings.Get("Report.Threat.BoundaryDistance"), Strings.Get("Report.Threat.Level"), Strings.Get("Report.Threat.WinProbability"));
        foreach (var t in threats)
        {
            ReportSheet.Set(ws, row, 2, t.AlternativeStrategy);
            ReportSheet.Set(ws, row, 3, t.EVGap, fmt);
            ReportSheet.Set(ws, row, 4, t.BoundaryDistance, "0.000");
            ReportSheet.Set(ws, row, 5, t.ThreatLevel.ToString());
            // Win probabilities are percentages (0-100).
            if (t.WinProbability is double p) ReportSheet.Set(ws, row, 6, p / 100, "0.0%");
            // The row advances even when a card has no win probability, which leaves column 6
            // blank.
            row++;
        }
        return row;
    }
}
