/*
 * Lays out an MCDA report on one sheet using a running row counter. It starts with a title and the
 * decision's name, then a summary of the recommended option, the margin and the per-criterion
 * display values. Optional scorecard, trade-off and weight-sensitivity blocks follow. Scores and
 * composites use three decimals, while weights and flip points use percent format. The scorecard's
 * column list supplies the criterion columns and also sets the order of the summary's criterion
 * lines.
 */
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Resources;
using MelvaNia.Ui;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Writes an <see cref="McdaReport"/> to the MC_McdaReport sheet: the summary (section A) always,
/// the scorecard (B), trade-offs (C) and weight sensitivity (D) as the options ask.
/// </summary>
internal static class McdaReportRenderer
{
    public static void Render(McdaReport report, McdaReportOptions options, DecisionTreeModel model, dynamic target)
    {
        dynamic ws = ReportSheet.GetOrCreate(target, "MC_McdaReport");
        var a = report.Summary;
        var b = report.Scorecard;

        // A null model name shows as Untitled. The decision line is skipped when the option's node
        // id is not in the model.
        int row = ReportSheet.Title(ws, Strings.Get("Report.Mcda.Title"), model.Settings.ModelName ?? "Untitled");
        if (model.Nodes.TryGetValue(options.DecisionNodeId, out var node))
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Common.Decision"), node.Name);
        row++;

        ReportSheet.Section(ws, row++, Strings.Get("Report.Mcda.Summary"));
        ReportSheet.Pair(ws, row++, Strings.Get("Report.Mcda.Recommended"), a.RecommendedOption);
        ReportSheet.Pair(ws, row++, Strings.Get("Report.Common.CompositeScore"), a.CompositeScore, "0.000");
        // An empty next-best name means there is no runner-up, so the margin lines are left out
        // too. The percent margin is on a 0-100 scale and is divided by 100 before the percent
        // format is applied.
        if (a.NextBestOption.Length > 0)
        {
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Mcda.NextBest"), a.NextBestOption);
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Common.Margin"), a.MarginAbsolute, "0.000");
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Common.MarginPct"), a.MarginPercent / 100, "0.0%");
        }
        // Criterion lines follow the scorecard column order, and a column with no display value is
        // skipped.
        foreach (var col in b.Columns)
            if (a.CriterionDisplayValues.TryGetValue(col.Id, out var shown))
                ReportSheet.Pair(ws, row++, col.Name, shown);
        row++;

        if (options.IncludeScorecard)
        {
            ReportSheet.Section(ws, row++, Strings.Get("Report.Mcda.Scorecard"));
            var headers = new List<string> { Strings.Get("Report.Common.Option") };
            headers.AddRange(b.Columns.Select(c => c.Name));
            headers.Add(Strings.Get("Report.Common.CompositeScore"));
            // Under the header come a bold Weight row and then one row per option. With three
            // criteria, the criteria fill columns 3 to 5 and the composite lands in column 6.
            ReportSheet.Header(ws, row++, headers.ToArray());
            ReportSheet.Set(ws, row, 2, Strings.Get("Report.Mcda.Weight"), bold: true);
            for (int j = 0; j < b.Columns.Count; j++)
                ReportSheet.Set(ws, row, 3 + j, b.Columns[j].Weight, "0.0%");
            row++;
            for (int i = 0; i < b.OptionNames.Count; i++)
            {
                // The option at OptimalIndex is written bold across its whole row, including the
                // composite.
                bool best = i == b.OptimalIndex;
                ReportSheet.Set(ws, row, 2, b.OptionNames[i], bold: best);
                for (int j = 0; j < b.Columns.Count; j++)
                    ReportSheet.Set(ws, row, 3 + j, b.RawLabels[i, j], bold: best);
                ReportSheet.Set(ws, row++, 3 + b.Columns.Count, b.Composites[i], "0.000", best);
            }
            row++;
        }

        if (options.IncludeTradeOffTable)
        {
            var c = report.TradeOff;
            ReportSheet.Section(ws, row++, Strings.Get("Report.Mcda.TradeOffs"));
            // The frontier options are listed in a single cell, separated by commas.
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Mcda.Frontier"), string.Join(", ", c.EfficientFrontier));
            row++;
            // The dominance and trade-off tables each appear only when they have entries, and each
            // is followed by a blank row.
            if (c.Dominance.Count > 0)
            {
                ReportSheet.Header(ws, row++, Strings.Get("Report.Mcda.Dominator"), Strings.Get("Report.Mcda.Dominated"),
                    Strings.Get("Report.Mcda.Explanation"));
                foreach (var d in c.Dominance)
                {
                    ReportSheet.Set(ws, row, 2, d.Dominator);
                    ReportSheet.Set(ws, row, 3, d.Dominated);
                    ReportSheet.Set(ws, row++, 4, d.Explanation);
                }
                row++;
            }
            if (c.TradeOffs.Count > 0)
            {
                ReportSheet.Header(ws, row++, Strings.Get("Report.Mcda.OptionA"), Strings.Get("Report.Mcda.OptionB"),
                    Strings.Get("Report.Mcda.Gains"), Strings.Get("Report.Mcda.Losses"), Strings.Get("Report.Mcda.NetEffect"));
                foreach (var t in c.TradeOffs)
                {
                    ReportSheet.Set(ws, row, 2, t.OptionA);
                    ReportSheet.Set(ws, row, 3, t.OptionB);
                    ReportSheet.Set(ws, row, 4, Items(t.Gains));
                    ReportSheet.Set(ws, row, 5, Items(t.Losses));
                    ReportSheet.Set(ws, row++, 6, t.NetCompositeEffect, "0.000");
                }
                row++;
            }
        }

        if (options.IncludeWeightSensitivity)
        {
            var d = report.WeightSensitivity;
            ReportSheet.Section(ws, row++, Strings.Get("Report.Mcda.WeightSensitivity"));
            // The verdict paragraph takes its row and the next one before the sweep table starts.
            ReportSheet.Paragraph(ws, row, d.Verdict);
            row += 2;
            ReportSheet.Header(ws, row++, Strings.Get("Report.Mcda.Criterion"), Strings.Get("Report.Mcda.FlipWeight"));
            foreach (var s in d.Sweeps)
            {
                ReportSheet.Set(ws, row, 2, s.CriterionName);
                // A criterion whose weight never flips the decision gets the NoFlip text instead
                // of a percentage.
                if (s.DecisionFlipWeight is double w) ReportSheet.Set(ws, row, 3, w, "0.0%");
                else ReportSheet.Set(ws, row, 3, Strings.Get("Report.Mcda.NoFlip"));
                row++;
            }
        }

        ReportSheet.Finish(ws);
    }

    /// <summary>
    /// Each item reads as the criterion name and both values, for example "Cost (10 vs 12); Risk
    /// (Low vs High)", with the values in their ToString form.
    /// </summary>
    private static string Items(IEnumerable<TradeOffItem> items) =>
        string.Join("; ", items.Select(i => $"{i.CriterionName} ({i.ValueA} vs {i.ValueB})"));
}
