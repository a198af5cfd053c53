/*
 * Writes a Force-to-Outcome result as a titled narrative followed by up to three blocks, all
 * advancing one shared row counter. The summary of current and target values and the verdict
 * always appears. A recipe table follows when there are recipes, and the searched parameters with
 * their ranges when there are any. MCDA results use three-decimal scores, while other results use
 * the model's value format. Probability figures use percent format, and other inputs use two
 * decimals.
 */
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Resources;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Writes a Force-to-Outcome result (verdict, narrative, recipes and the parameters searched) to
/// the MC_ForceToOutcome sheet of the target workbook.
/// </summary>
internal static class ForceToOutcomeRenderer
{
    public static void Render(ForceToOutcomeResult result, ForceToOutcomeOptions options, DecisionTreeModel model, dynamic target)
    {
        dynamic ws = ReportSheet.GetOrCreate(target, "MC_ForceToOutcome");
        string fmt = result.IsMcda ? "0.000" : ReportSheet.ValueFormat(model);
        string valueLabel = Strings.Get(result.IsMcda ? "Report.Common.CompositeScore" : "Report.Common.ExpectedValue");

        int row = ReportSheet.Title(ws, Strings.Get("Report.Force.Title"), result.ModelName);
        ReportSheet.Paragraph(ws, row, result.Narrative);
        row += 2;

        ReportSheet.Section(ws, row++, Strings.Get("Report.Force.Summary"));
        ReportSheet.Pair(ws, row++, Strings.Get("Report.Force.CurrentOptimal"), result.CurrentOptimalStrategy);
        ReportSheet.Pair(ws, row++, valueLabel, result.CurrentOptimalEV, fmt);
        // A missing target name shows as an empty cell. The target value, threshold and gap rows
        // are each written only when that value is present.
        ReportSheet.Pair(ws, row++, Strings.Get("Report.Force.Target"), result.TargetStrategyName ?? "");
        if (result.CurrentTargetEV is double targetEv)
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Force.TargetValue"), targetEv, fmt);
        if (result.TargetEV is double threshold)
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Force.Threshold"), threshold, fmt);
        if (result.GapToTarget is double gap)
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Force.Gap"), gap, fmt);
        ReportSheet.Pair(ws, row++, Strings.Get("Report.Force.MustBeOptimal"),
            Strings.Get(options.MustBeOptimal ? "Report.Common.Yes" : "Report.Common.No"));
        // AlreadyMet takes precedence over Achievable when both hold; otherwise the verdict is
        // Achievable or NotAchievable.
        ReportSheet.Pair(ws, row++, Strings.Get("Report.Force.Outcome"), Strings.Get(
            result.IsAlreadyMet ? "Report.Force.AlreadyMet" : result.IsAchievable ? "Report.Force.Achievable" : "Report.Force.NotAchievable"));
        // When the target is out of reach, the nearest gap is formatted into text with the current
        // culture, so under an English culture 1234.5 for parameter p1 becomes "1,234.50 (p1)" and
        // the cell is not numeric.
        if (!result.IsAchievable && result.NearestGap is double nearest)
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Force.NearestGap"),
                $"{nearest:#,##0.00} ({result.NearestParam})");
        row++;

        if (result.Recipes.Count > 0)
        {
            ReportSheet.Section(ws, row++, Strings.Get("Report.Force.Recipes"));
            ReportSheet.Header(ws, row++, Strings.Get("Report.Force.Recipe"), Strings.Get("Report.Common.Parameter"),
                Strings.Get("Report.Force.CurrentValue"), Strings.Get("Report.Force.RequiredValue"), Strings.Get("Report.Force.Change"),
                Strings.Get("Report.Force.ResultingValue"), Strings.Get("Report.Force.Feasibility"), Strings.Get("Report.Force.Difficulty"));
            // Column 2 holds the recipe number, columns 3 to 6 hold one adjustment per row, and
            // columns 7 to 9 hold the resulting value, feasibility and difficulty. A recipe with
            // two adjustments fills two rows, and the next recipe starts on the third.
            for (int i = 0; i < result.Recipes.Count; i++)
            {
                var recipe = result.Recipes[i];
                // The recipe-level figures go on the recipe's first row only.
                ReportSheet.Set(ws, row, 2, (double)(i + 1));
                ReportSheet.Set(ws, row, 7, recipe.ResultingEV, fmt);
                ReportSheet.Set(ws, row, 8, recipe.FeasibilityScore, "0.00");
                ReportSheet.Set(ws, row, 9, recipe.Difficulty);
                foreach (var adj in recipe.Adjustments)
                {
                    // Each adjustment picks its own format, so probability and value changes can
                    // sit in the same recipe.
                    string pf = adj.IsProbability ? "0.0%" : "#,##0.00";
                    ReportSheet.Set(ws, row, 3, adj.DisplayName);
                    ReportSheet.Set(ws, row, 4, adj.CurrentValue, pf);
                    ReportSheet.Set(ws, row, 5, adj.RequiredValue, pf);
                    ReportSheet.Set(ws, row++, 6, adj.AbsoluteChange, pf);
                }
                // A recipe with no adjustments still takes one row, so the next recipe does not
                // overwrite its recipe-level figures.
                if (recipe.Adjustments.Count == 0) row++;
            }
            row++;
        }

        // The parameters block comes last and gets no trailing blank row.
        if (result.Parameters.Count > 0)
        {
            ReportSheet.Section(ws, row++, Strings.Get("Report.Force.Parameters"));
            ReportSheet.Header(ws, row++, Strings.Get("Report.Common.Parameter"), Strings.Get("Report.Force.CurrentValue"),
                Strings.Get("Report.Common.Minimum"), Strings.Get("Report.Common.Maximum"));
            foreach (var p in result.Parameters)
            {
                string pf = p.IsProbability ? "0.0%" : "#,##0.00";
                ReportSheet.Set(ws, row, 2, p.Name);
                ReportSheet.Set(ws, row, 3, p.CurrentValue, pf);
                ReportSheet.Set(ws, row, 4, p.RangeLow, pf);
                ReportSheet.Set(ws, row++, 5, p.RangeHigh, pf);
            }
        }

        ReportSheet.Finish(ws);
    }
}
