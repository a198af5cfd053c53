using System;
using System.Windows.Forms;
using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Loading;
using MelvaNia.Ui;
using MelvaNia.Ui.Common;
using UserResources = MelvaNia.Ui.Resources.Strings;

namespace MelvaNia.ExcelAddIn
{
    /// <summary>
    /// Application Settings command: opens the Application Settings dialog,
    /// saves the result, applies the language and load mode, and re-renders
    /// the active tree. Load Mode changes take effect at the next Excel restart.
    /// </summary>
    public sealed class AppSettingsCommand
    {
        [ExcelCommand(Name = "MC_ShowAppSettings")]
        public static void ShowAppSettingsCommand()
        {
            try
            {
                new AppSettingsCommand().Execute();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "MelvaNia Application Settings");
            }
        }

        public void Execute()
        {
            // Capture the persisted mode before the dialog, so a change of
            // load mode can be followed by a "restart needed" note.
            var previousMode = AppSettingsStore.Current.LoadMode;

            var result = AppSettingsDialog.ShowSettings(AppSettingsStore.Current);

            if (result != null)
            {
                AppSettingsStore.Apply(result);
                // Both localisation targets get the same language so dialogs and help stay in
                // step.
                LocalizationManager.SetLanguage(result.Language);
                HelpLauncher.SetLanguage(result.Language);
                Diagnostics.Log("AppSettingsCommand: Application settings updated and saved.");

                // Apply the chosen load mode.
                try
                {
                    // The add-in's own XLL path (save/restore fallback).
                    var fallbackXllPath = ResolveXllPath();

                    // Runs after settings are saved, so a failure here leaves the new settings on
                    // disk and only shows a warning.
                    LoadModeManager.ApplyMode(result.LoadMode, fallbackXllPath);

                    // The restart note shows only when the mode actually changed; re-saving the
                    // same mode stays silent.
                    if (result.LoadMode != previousMode)
                    {
                        MessageBox.Show(
                            UserResources.Get("Dialog.AppSettings.LoadMode.RestartNote"),
                            UserResources.Get("Dialog.AppSettings.Title"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics.LogException(ex, "AppSettingsCommand: LoadModeManager.ApplyMode");
                    MessageBox.Show(
                        "Could not apply the load mode: " + ex.Message,
                        UserResources.Get("Dialog.AppSettings.Title"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }

                // Refresh the active tree so the changed settings show.
                var treeManager = TreeInteractionManager.Instance;
                // Without an active model there is nothing to redraw; the settings are still
                // saved.
                if (treeManager.ActiveModel != null)
                {
                    // Cached rollback state was rendered under the old settings, so it is cleared
                    // before re-rendering.
                    treeManager.InvalidateRollbackCache();
                    treeManager.ReRenderActiveTree();
                }
            }
            else
            {
                Diagnostics.Log("AppSettingsCommand: Application settings dialog cancelled.");
            }
        }

        /// <summary>
        /// Resolves the full file path of this add-in's own XLL for the save/restore
        /// fallback, using Excel-DNA's record of the XLL it actually loaded.
        /// </summary>
        private static string ResolveXllPath()
        {
            return ExcelDnaUtil.XllPath;
        }
    }
}
