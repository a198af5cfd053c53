/*
 * Lays out a robustness result on the MC_Robustness sheet of the given workbook, using
 * ReportSheet's column-B helpers. Each section is written only when its option is set: the verdict
 * with narrative and monitoring triggers, thresholds with investigation priorities, joint
 * boundaries, threat cards and simulation results. A running row counter carries the position from
 * one section to the next. MCDA models use a plain three-decimal format for values and other
 * models use the money format.
 */
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Resources;
using MelvaNia.Ui;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Writes a <see cref="RobustnessResult"/> ("Break the Decision") to the MC_Robustness sheet,
/// with the sections the options select.
/// </summary>
internal static class RobustnessReportRenderer
{
    public static void Render(RobustnessResult result, RobustnessReportOptions options, DecisionTreeModel model, dynamic target)
    {
        // target is a workbook; an existing MC_Robustness sheet in it is cleared, otherwise one is
        // added after the last sheet.
        dynamic ws = ReportSheet.GetOrCreate(target, "MC_Robustness");
        // MCDA results are composite scores, so they get "0.000"; other models get the model's
        // display format or "#,##0.00".
        string fmt = model.Settings.CalculationMethod == CalculationMethod.Mcda ? "0.000" : ReportSheet.ValueFormat(model);

        // Title fills rows 2 to 4 and returns 6, where the first selected section begins.
        int row = ReportSheet.Title(ws, Strings.Get("Report.Robustness.Title"), model.Settings.ModelName ?? "Untitled");

        if (options.IncludeVerdictSection)
        {
            ReportSheet.Section(ws, row++, Strings.Get("Report.Robustness.Verdict"));
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Robustness.OptimalStrategy"), result.OptimalStrategy);
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Robustness.BaselineValue"), result.BaselineEV, fmt);
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Robustness.Verdict"), result.Verdict.ToString());
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Robustness.MinDistance"), result.MinBoundaryDistance, "0.000");
            // The robustness score is a percentage (0-100).
            if (result.RobustnessScore is double score)
                ReportSheet.Pair(ws, row++, Strings.Get("Report.Robustness.Score"), score / 100, "0.0%");
            // When a score exists it is written as score/100 under a percent format, so 72 shows
            // as 72.0%, and without one that row is skipped; this blank row follows whichever came
            // last.
            row++;
            // Paragraph merges B:H and wraps the text; a result without its own summary gets one
            // from the template engine, and the extra row after it leaves a gap.
            ReportSheet.Paragraph(ws, row, result.PlainLanguageSummary ?? RobustnessTemplateEngine.GenerateSummary(result));
            row += 2;
            ReportSheet.Paragraph(ws, row, RobustnessTemplateEngine.GenerateDecisionReadiness(result));
            row += 2;
            // Each monitoring trigger gets its own merged paragraph row, with no blank rows
            // between them.
            ReportSheet.Section(ws, row++, Strings.Get("Report.Robustness.Monitoring"));
            foreach (var trigger in RobustnessTemplateEngine.GenerateMonitoringTriggers(result))
                ReportSheet.Paragraph(ws, row++, trigger);
            row++;
        }

        if (options.IncludeVulnerabilitySection)
        {
            ReportSheet.Section(ws, row++, Strings.Get("Report.Robustness.Thresholds"));
            ReportSheet.Header(ws, row++, Strings.Get("Report.Common.Parameter"), Strings.Get("Report.Common.BaseValue"),
                Strings.Get("Report.Robustness.Threshold"), Strings.Get("Report.Robustness.RelativeChange"),
                Strings.Get("Report.Robustness.Distance"), Strings.Get("Report.Robustness.FlipsTo"));
            foreach (var t in result.UnivariateThresholds)
            {
                // Approximate thresholds are marked with a trailing asterisk in the parameter
                // column.
                ReportSheet.Set(ws, row, 2, t.ParameterName + (t.IsApproximate ? " *" : ""));
                ReportSheet.Set(ws, row, 3, t.BaselineValue, "#,##0.####");
                ReportSheet.Set(ws, row, 4, t.ThresholdValue, "#,##0.####");
                // RelativeChange is written unchanged under a percent format, so 0.25 shows as
                // 25.0%.
                ReportSheet.Set(ws, row, 5, t.RelativeChange, "0.0%");
                ReportSheet.Set(ws, row, 6, t.NormalizedDistance, "0.000");
                ReportSheet.Set(ws, row++, 7, t.FlipsToStrategy);
            }
            row++;
            // The priorities table is written only when there are priorities, and it has no
            // section heading of its own.
            if (result.InvestigationPriorities.Count > 0)
            {
                ReportSheet.Header(ws, row++, Strings.Get("Report.Common.Parameter"), Strings.Get("Report.Robustness.Priority"),
                    Strings.Get("Report.Robustness.Rationale"));
                foreach (var p in result.InvestigationPriorities)
                {
                    ReportSheet.Set(ws, row, 2, p.ParameterName);
                    ReportSheet.Set(ws, row, 3, p.Priority, "0.00");
                    ReportSheet.Set(ws, row++, 4, p.Rationale);
                }
                row++;
            }
        }

        if (options.IncludeJointBoundarySection)
        {
            ReportSheet.Section(ws, row++, Strings.Get("Report.Robustness.JointBoundaries"));
            ReportSheet.Header(ws, row++, Strings.Get("Report.Common.Alternative"), Strings.Get("Report.Robustness.Distance"),
                Strings.Get("Report.Robustness.Shifts"));
            foreach (var j in result.JointBoundaries)
            {
                ReportSheet.Set(ws, row, 2, j.AlternativeStrategy);
                ReportSheet.Set(ws, row, 3, j.NormalizedDistance, "0.000");
                // All shifts are joined into one cell with four significant digits, e.g. "Price:
                // 12.5 → 9.875; Cost: 40 → 43.2".
                ReportSheet.Set(ws, row++, 4, string.Join("; ", j.Shifts.Select(s =>
                    $"{s.ParameterName}: {s.BaselineValue:G4} → {s.BoundaryValue:G4}")));
            }
            row++;
        }

        if (options.IncludeThreatSection)
        {
            ReportSheet.Section(ws, row++, Strings.Get("Report.Common.Threats"));
            // ThreatTable writes from the given row and returns the next free one, which keeps the
            // counter in step.
            row = DecisionBriefRenderer.ThreatTable(ws, row, result.ThreatCards, fmt);
            row++;
        }

        // The simulation block needs both the option and a simulation with at least one iteration;
        // a result with zero iterations is skipped.
        if (options.IncludeProbabilistic && result.Probabilistic is { TotalIterations: > 0 } sim)
        {
            ReportSheet.Section(ws, row++, Strings.Get("Report.Robustness.Simulation"));
            // The iteration count is written as a double with a thousands format. The score and
            // win shares are percentages divided by 100 to suit the 0.0% format.
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Robustness.Iterations"), (double)sim.TotalIterations, "#,##0");
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Robustness.Score"), sim.RobustnessScore / 100, "0.0%");
            ReportSheet.Pair(ws, row++, Strings.Get("Report.Robustness.Confidence"), sim.ConfidenceLevel);
            ReportSheet.Header(ws, row++, Strings.Get("Report.Common.Strategy"), Strings.Get("Report.Robustness.WinShare"));
            // Strategies are listed from the highest win share down.
            foreach (var kv in sim.StrategyWinPercents.OrderByDescending(kv => kv.Value))
            {
                ReportSheet.Set(ws, row, 2, kv.Key);
                ReportSheet.Set(ws, row++, 3, kv.Value / 100, "0.0%");
            }
        }

        // No blank row follows the last section because nothing else is written; Finish fits the
        // columns, narrows column A, applies the watermark header and activates the sheet.
        ReportSheet.Finish(ws);
    }
}
