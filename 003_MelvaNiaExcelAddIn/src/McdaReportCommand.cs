using System;
using System.Linq;
using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Resources;
using MelvaNia.Ui;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Excel command for generating MCDA report on demand (manual mode).
/// </summary>
public sealed class McdaReportCommand
{
    /// <summary>
    /// Shows MCDA report generator dialog and on-demand renders report.
    /// </summary>
    [ExcelCommand(Name = "MC_McdaReport")]
    public static void ShowMcdaReportCommand()
    {
        try
        {
            new McdaReportCommand().Execute(headless: false);
        }
        catch (System.Exception ex)
        {
            // The interactive command reports failures in a dialog, while the headless one below
            // only logs them, so nothing blocks automation.
            System.Windows.Forms.MessageBox.Show(
                ex.Message,
                Strings.Get("Msg.Title.McdaReport"));
        }
    }

    /// <summary>
    /// Headless variant of <see cref="ShowMcdaReportCommand"/>: skips the options
    /// dialog and uses the first decision node plus default options. Intended
    /// for tests and automation where the dialog can't be interacted with.
    /// </summary>
    [ExcelCommand(Name = "MC_McdaReport_Auto")]
    public static void RunMcdaReportAuto()
    {
        try
        {
            new McdaReportCommand().Execute(headless: true);
        }
        catch (System.Exception ex)
        {
            Diagnostics.Log($"McdaReportCommand (auto): {ex.Message}");
        }
    }

    /// <summary>
    /// Executes the MCDA report command logic.
    /// </summary>
    public void Execute(bool headless)
    {
        var model = TreeInteractionManager.Instance.ActiveModel;
        if (model is null)
        {
            if (!headless)
            {
                System.Windows.Forms.MessageBox.Show(
                    Strings.Get("Msg.NoActiveTree"),
                    Strings.Get("Msg.Title.Default"),
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
            return;
        }

        // Only models using the MCDA decision table method can produce this report; other methods
        // stop here.
        if (model.Settings.CalculationMethod != CalculationMethod.Mcda)
        {
            if (!headless)
            {
                System.Windows.Forms.MessageBox.Show(
                    Strings.Get("Msg.McdaMethodRequired"),
                    Strings.Get("Msg.Title.McdaReport.Error"),
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
            return;
        }

        McdaReportOptions options;
        if (headless)
        {
            // FirstOrDefault on an empty dictionary yields a default pair whose Key is null, so
            // the id falls back to an empty string when there is no decision node.
            var firstDecisionId = model.Nodes
                .FirstOrDefault(kvp => kvp.Value is DecisionNodeDefinition)
                .Key ?? "";
            options = new McdaReportOptions(firstDecisionId, true, true, true, false);
        }
        else
        {
            var defaultSheet = AppSettingsStore.Current.PlaceReportsInNewWorkbook;
            var dialogOptions = McdaReportDialog.Show(model, defaultSheet);
            // A null result means the user cancelled, and no report is generated.
            if (dialogOptions is null)
            {
                Diagnostics.Log("McdaReportCommand: Dialog cancelled.");
                return;
            }
            options = dialogOptions;
        }

        Diagnostics.Log($"McdaReportCommand: Generating report for node '{options.DecisionNodeId}'.");

        // Generate report data
        var report = McdaReportGenerator.Generate(
            model,
            options.DecisionNodeId,
            McdaReportMode.Deterministic,
            20);

        var app = ExcelDnaUtil.Application;
        dynamic excelApp = app;

        // Determine target workbook
        dynamic wb;
        if (options.PlaceInNewWorkbook)
        {
            wb = excelApp.Workbooks.Add();
        }
        else
        {
            // With no active workbook the report still gets a target, because a fresh workbook is
            // created instead.
            wb = excelApp.ActiveWorkbook ?? excelApp.Workbooks.Add();
        }

        // Suspend screen updating while rendering; restore it even if rendering fails.
        bool prevScreenUpdating = true;
        try
        {
            // Reading or setting ScreenUpdating may throw; that failure is ignored and the restore
            // still uses the default of true.
            prevScreenUpdating = (bool)excelApp.ScreenUpdating;
            excelApp.ScreenUpdating = false;
        }
        catch { }
        try
        {
            McdaReportRenderer.Render(report, options, model, wb);

            // In a new workbook, remove the default sheets that the renderer did not create.
            if (options.PlaceInNewWorkbook)
            {
                // Alerts are turned off so each Delete runs without a confirmation prompt; they
                // are set back to true afterwards rather than to their previous value.
                excelApp.DisplayAlerts = false;
                // Deletes run from the last index down to 1, so removing a sheet never shifts the
                // index of one still to be checked.
                for (int i = (int)wb.Worksheets.Count; i >= 1; i--)
                {
                    dynamic candidate = wb.Worksheets[i];
                    // Sheets the renderer adds are told apart from the default ones only by the
                    // "MC_" prefix, compared ignoring case.
                    if (!((string)candidate.Name).StartsWith("MC_", StringComparison.OrdinalIgnoreCase))
                    {
                        candidate.Delete();
                    }
                }
                excelApp.DisplayAlerts = true;
            }

            Diagnostics.Log("McdaReportCommand: Report rendered successfully.");
        }
        finally
        {
            // Runs even when rendering throws, so Excel is not left with screen updating off.
            try { excelApp.ScreenUpdating = prevScreenUpdating; } catch { }
        }
    }
}
