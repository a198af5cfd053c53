namespace MelvaNia.Ui;

/// <summary>
/// Base form for the add-in's dialogs. Provides Excel-owned modal behaviour and F1/Help support.
/// Not used by pure-presentation chart windows; those use <see cref="ChartBase"/> directly.
/// </summary>
public abstract class DialogBase : Form
{
    /// <summary>Page within the add-in's Help folder opened by the <c>?</c> button and F1 key.</summary>
    protected string? HelpPage { get; set; }

    protected DialogBase()
    {
        // Centering is done in OnLoad, after DPI scaling has settled the final size.
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.None; // DpiHelper.ScaleForDpi already scales for the DPI

        // '?' title-bar button and F1 share one help launcher.
        HelpButton = true;
        HelpButtonClicked += (_, args) =>
        {
            // Cancelling stops the default context-help cursor mode, so the button behaves the
            // same as F1.
            args.Cancel = true;
            Common.HelpLauncher.Open(HelpPage);
        };

        // KeyPreview lets the form see F1 even when a child control has focus.
        KeyPreview = true;
        KeyDown += (_, args) =>
        {
            if (args.KeyCode == Keys.F1)
            {
                args.Handled = true;
                Common.HelpLauncher.Open(HelpPage);
            }
        };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The owner is set once the handle exists, because an owner cannot be assigned to a window
        // without one.
        DpiHelper.SetExcelAsOwner(this);
    }

    private object? _focusToken;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        DpiHelper.ScaleForDpi(this);
        Common.LocaleLayoutHelper.Apply(this);
        // The focus is captured on load so it can be restored when the last add-in dialog closes.
        _focusToken = DpiHelper.FocusContext.Capture();

        // Center only after scaling — scaling can resize the form.
        DpiHelper.CenterOnScreen(this);

        // Help link inside the dialog, alongside the '?' title-bar button and F1.
        if (!string.IsNullOrWhiteSpace(HelpPage))
            Common.HelpLinkHelper.AttachTo(this, HelpPage);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        DpiHelper.CenterOnScreen(this);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);

        // Only restore Excel's window when no other of the add-in's dialogs is still visible.
        foreach (Form open in Application.OpenForms)
        {
            // Only visible DialogBase forms block the restore. Chart windows do not take part.
            if (!ReferenceEquals(open, this) && open is DialogBase && open.Visible)
                return;
        }

        // Bring Excel forward and restore the focus captured on load.
        DpiHelper.ActivateExcel();
        DpiHelper.FocusContext.Restore(_focusToken);

        // Re-assert the restore later and watch for the expected focus for a bounded time.
        DpiHelper.FocusContext.RestoreDeferred(_focusToken);
        DpiHelper.FocusContext.ArmExpectedFocus(_focusToken, TimeSpan.FromSeconds(2));
    }
}
