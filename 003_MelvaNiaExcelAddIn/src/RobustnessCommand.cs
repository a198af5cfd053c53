using System;
using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Resources;
using MelvaNia.Ui;
using System.Windows.Forms;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Errors go to a message box when started from the Ribbon and only to the log when run headless,
/// so the auto command never shows a dialog.
/// </summary>
public sealed class RobustnessCommand
{
    // =========================================================================
    // RIBBON ENTRY POINT  – interactive, shows a WinForms input dialog
    // =========================================================================

    /// <summary>
    /// Entry point registered as the Ribbon command.
    /// Runs <see cref="Execute"/> interactively, which shows the
    /// RobustnessInputDialog so the user can configure options.
    /// </summary>
    [ExcelCommand(Name = "MC_Robustness")]
    public static void ShowRobustnessCommand()
    {
        try
        {
            new RobustnessCommand().Execute(headless: false);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Strings.Get("Msg.Title.Robustness"));
        }
    }

    /// <summary>
    /// Auto-execute entry point registered as a separate Excel command; runs without dialogs.
    /// </summary>
    [ExcelCommand(Name = "MC_Robustness_Auto")]
    public static void RunRobustnessAuto()
    {
        try
        {
            new RobustnessCommand().Execute(headless: true);
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"RobustnessCommand (auto): {ex.Message}");
        }
    }

    // =========================================================================
    // EXECUTE
    // =========================================================================

    /// <summary>
    /// Runs the robustness analysis.
    /// When <paramref name="headless"/> is <c>false</c> (ribbon click) an input
    /// dialog is shown first so the user can select report options.
    /// When <paramref name="headless"/> is <c>true</c> the dialog is skipped
    /// and fixed default options are used.
    /// </summary>
    public void Execute(bool headless)
    {
        var manager = TreeInteractionManager.Instance;
        var model = manager.ActiveModel;
        if (model is null)
        {
            if (!headless)
                MessageBox.Show(Strings.Get("Msg.NoActiveTree"), Strings.Get("Msg.Title.Default"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // This compiles and rolls back the tree a first time only to obtain the expected value and
        // set the value scale before the analysis runs.
        SensitivityCommand.SetModelValueScale(model.Compile().Rollback().ExpectedValue,
            model.Settings.Display?.CalculatedValueFormat);

        // Compile the tree so that we can check the number of root strategies (BreakDecision).
        var compiledRoot = model.Compile();

        var strategies = new StrategyAnalyzer().Analyze(compiledRoot).Strategies;
        // Fewer than two strategies leaves no alternative for the best choice to be compared with,
        // so the analysis stops here before any options are asked for or any workbook is touched.
        if (strategies.Count < 2)
        {
            if (!headless)
                MessageBox.Show(Strings.Get("Msg.BreakDecisionMinStrategies"),
                    Strings.Get("Msg.Title.BreakDecision"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        RobustnessReportOptions _resolvedOptions;
        if (headless)
            _resolvedOptions = new RobustnessReportOptions(IncludeVerdictSection: true, IncludeVulnerabilitySection: true, IncludeJointBoundarySection: true, IncludeThreatSection: true, IncludeProbabilistic: false, SimulationIterations: 0, PlaceInNewWorkbook: true);
        else
        {
            var previousPlaceInNew = AppSettingsStore.Current.PlaceReportsInNewWorkbook;
            var dialogOptions = RobustnessInputDialog.Show(model, previousPlaceInNew);
            // A cancelled dialog ends the command without running the analysis.
            if (dialogOptions is null) { Diagnostics.Log("RobustnessCommand: Dialog cancelled."); return; }
            _resolvedOptions = dialogOptions;
        }
        var resolvedOptions = _resolvedOptions;

        // Run the analysis.
        Diagnostics.Log("RobustnessCommand: Running robustness analysis...");
        var result = new RobustnessAnalyzer().Analyze(model, null, resolvedOptions.SimulationIterations, null);
        Diagnostics.Log($"RobustnessCommand: Analysis complete. Verdict={result.Verdict}, " +
            $"MinDistance={result.MinBoundaryDistance:F4}, Thresholds={result.UnivariateThresholds.Count}, " +
            $"JointBoundaries={result.JointBoundaries.Count}");

        // Get target workbook
        dynamic xlApp = ExcelDnaUtil.Application;
        dynamic targetWb;
        if (resolvedOptions.PlaceInNewWorkbook)
        {
            targetWb = xlApp.Workbooks.Add();
        }
        else
        {
            targetWb = xlApp.ActiveWorkbook;
            // With no workbook open, a new one is created even though a new workbook was not
            // requested; the cleanup below still runs only when PlaceInNewWorkbook is set.
            if (targetWb is null)
            {
                targetWb = xlApp.Workbooks.Add();
            }
        }

        bool previousSU = true;
        // Both the read and the write are guarded, so a failure leaves previousSU at true and the
        // finally block then turns screen updating on.
        try { previousSU = (bool)xlApp.ScreenUpdating; xlApp.ScreenUpdating = false; } catch { }
        try
        {
            // Render report
            RobustnessReportRenderer.Render(result, resolvedOptions, model, targetWb);

            // Post-render cleanup for new workbooks
            if (resolvedOptions.PlaceInNewWorkbook)
            {
                // Alerts are turned off so each Delete does not stop for a confirmation prompt. If
                // rendering or a delete throws, this stays false, because only ScreenUpdating is
                // restored in the finally block.
                xlApp.DisplayAlerts = false;
                int wsCount = (int)targetWb.Worksheets.Count;
                // Counts down from the last sheet so each Delete leaves the indexes still to visit
                // unchanged; counting up would skip the sheet after each one removed.
                for (int i = wsCount; i >= 1; i--)
                {
                    var ws = targetWb.Worksheets[i];
                    string wsName = (string)ws.Name;
                    // Only sheets whose names start with "MC_", in any case, are kept; every other
                    // sheet in the new workbook, including the default blank ones, is removed.
                    if (!wsName.StartsWith("MC_", StringComparison.OrdinalIgnoreCase))
                    {
                        ws.Delete();
                    }
                }
                xlApp.DisplayAlerts = true;
            }

            Diagnostics.Log("RobustnessCommand: Report rendered successfully.");
        }
        finally
        {
            try { xlApp.ScreenUpdating = previousSU; } catch { }
        }
    }
}
