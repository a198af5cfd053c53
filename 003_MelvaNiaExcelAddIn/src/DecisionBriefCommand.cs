using System;
using ExcelDna.Integration;
using MelvaNia.Core;
using System.Windows.Forms;

namespace MelvaNia.ExcelAddIn
{
    public sealed class DecisionBriefCommand
    {
        [ExcelCommand(Name = "MC_DecisionBrief")]
        public static void ShowDecisionBriefCommand()
        {
            try
            {
                new DecisionBriefCommand().Execute(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, MelvaNia.ExcelAddIn.Resources.Strings.Get("Msg.Title.DecisionBrief"));
            }
        }

        [ExcelCommand(Name = "MC_DecisionBrief_Auto")]
        public static void RunDecisionBriefAuto()
        {
            try
            {
                // Errors go to the log rather than a message box, so an unattended run never
                // blocks on a dialog.
                new DecisionBriefCommand().Execute(headless: true);
            }
            catch (Exception ex)
            {
                Diagnostics.Log("DecisionBriefCommand (auto): " + ex.Message);
            }
        }

        public void Execute(bool headless)
        {
            var activeModel = TreeInteractionManager.Instance.ActiveModel;
            if (activeModel == null)
            {
                // With no active tree, headless runs return silently and only interactive runs
                // show a notice.
                if (!headless)
                {
                    MessageBox.Show(
                        MelvaNia.ExcelAddIn.Resources.Strings.Get("Msg.NoActiveTree"),
                        MelvaNia.ExcelAddIn.Resources.Strings.Get("Msg.Title.Default"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                return;
            }

            // Set the numeric scale from the expected value before running any sweep.
            SensitivityCommand.SetModelValueScale(
                activeModel.Compile().Rollback().ExpectedValue,
                activeModel.Settings.Display?.CalculatedValueFormat);

            DecisionBriefOptions? options;
            if (headless)
            {
                // Sensible defaults: all sections, in-place update, no workbook copy
                options = new DecisionBriefOptions
                {
                    IncludeKeyDrivers      = true,
                    IncludeRiskSnapshot    = true,
                    IncludeThreats         = true,
                    IncludeStrategyTable   = true,
                    NewWorkbook            = false
                };
            }
            else
            {
                // Read the configured default for whether reports should go into a new workbook
                bool reportInNewWorkbook = AppSettingsStore.Current.PlaceReportsInNewWorkbook;

                // Show the configuration dialog
                options = Ui.DecisionBriefDialog.Show(activeModel, reportInNewWorkbook);
            }
            // A null result means the dialog was cancelled; headless runs always set options, so
            // this return is reached only from the dialog.
            if (options == null)
            {
                Diagnostics.Log("DecisionBriefCommand: Dialog cancelled.");
                return;
            }

            // Run analyses (this may take a while, but we do it before creating the workbook)
            Diagnostics.Log($"DecisionBriefCommand: Running analyses (headless={headless})...");
            // Runs before any workbook is created or screen updating is paused, so a failure here
            // leaves Excel untouched.
            var data = DecisionBriefEngine.Compute(activeModel, options);
            Diagnostics.Log($"DecisionBriefCommand: Analyses complete. " +
                            $"Strategies={data.Strategies.Count}, " +
                            $"Drivers={data.Drivers?.Count ?? 0}, " +
                            $"Threats={data.Threats?.Count ?? 0}");

            dynamic xlApp = ExcelDnaUtil.Application;

            dynamic targetWb;
            if (options.NewWorkbook)
            {
                targetWb = xlApp.Workbooks.Add();
            }
            else
            {
                targetWb = xlApp.ActiveWorkbook;
                // Falls back to a new workbook when nothing is open, but options.NewWorkbook stays
                // false, so its default blank sheets are not removed afterwards.
                if (targetWb == null)
                {
                    targetWb = xlApp.Workbooks.Add();
                }
            }

            // Suppress screen redraws while we populate cells and shapes. We always
            // restore the flag in the finally block so an exception mid-render
            // doesn't leave Excel hidden.
            bool savedScreenUpdating = true;
            try
            {
                // The previous value is read before it is changed, so the finally block puts back
                // whatever the user had instead of forcing true.
                savedScreenUpdating = (bool)xlApp.ScreenUpdating;
                xlApp.ScreenUpdating = false;
            }
            catch { /* application gone; proceed without flag */ }

            try
            {
                DecisionBriefRenderer.Render(data, options, activeModel, targetWb);

                // If the new workbook has extra blank sheets (Sheet2, Sheet3…), drop them
                if (options.NewWorkbook)
                {
                    // Turns off the delete-confirmation prompt for each sheet; it is switched back
                    // on only after the loop, so an exception inside the loop leaves alerts off.
                    xlApp.DisplayAlerts = false;
                    int scount = targetWb.Worksheets.Count;
                    // Walks from the last sheet down to index 1, because deleting a sheet shifts
                    // the indexes of the ones after it; a forward loop would skip the sheet that
                    // moves into the deleted slot.
                    for (int si = scount; si >= 1; si--)
                    {
                        dynamic s = targetWb.Worksheets[si];
                        string n  = (string)s.Name;
                        // Keeps only sheets whose names start with "MC_", ignoring case, so the
                        // renderer's output sheets must use that prefix or they are deleted here
                        // too.
                        if (!n.StartsWith("MC_", StringComparison.OrdinalIgnoreCase)) s.Delete();
                    }
                    xlApp.DisplayAlerts = true;
                }

                Diagnostics.Log("DecisionBriefCommand: Report rendered successfully.");
            }
            finally
            {
                try { xlApp.ScreenUpdating = savedScreenUpdating; }
                catch { /* ignore — host may already be tearing down */ }
            }
        }
    }
}
