using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Resources;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Sub-command that runs model validation and displays issues (errors + warnings).
/// </summary>
internal sealed class ModelErrorsCommand
{
    // System DPI awareness context (DPI_AWARENESS_CONTEXT_SYSTEM_AWARE = -2).
    private static readonly nint DPI_AWARENESS_CONTEXT_SYSTEM_AWARE = new IntPtr(-2);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetThreadDpiAwarenessContext(nint dpiContext);

    /// <summary>
    /// Executes the error check: validates active model and shows the results dialog.
    /// </summary>
    public void Execute()
    {
        var model = TreeInteractionManager.Instance.ActiveModel;
        if (model is null)
        {
            MessageBox.Show(
                Strings.Get("Msg.NoActiveTree"),
                Strings.Get("Msg.Title.CheckErrors"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        var report = new ModelValidator().Validate(model);

        // System DPI awareness on the dialog's UI thread; the previous context
        // is restored once the dialog closes.
        var dpiPriorCtx = IntPtr.Zero;
        // The call may throw when user32 lacks this entry point; the dialog is then shown with the
        // thread's existing DPI awareness.
        try { dpiPriorCtx = SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_SYSTEM_AWARE); }
        catch { }
        try
        {
            using var dialog = new CheckErrorsDialog(report, model);
            dialog.ShowDialog();
        }
        finally
        {
            // A zero return means the call failed or had no prior context, so there is nothing to
            // restore.
            if (dpiPriorCtx != IntPtr.Zero)
            {
                // Restores the thread's original awareness because the thread is Excel's and
                // outlives the dialog.
                try { SetThreadDpiAwarenessContext(dpiPriorCtx); }
                catch { }
            }
        }

        // Counts are logged only after the modal dialog has closed.
        Diagnostics.Log($"ModelErrorsCommand: {report.Errors.Count} errors, {report.Warnings.Count} warnings.");
    }
}
