/*
 * A modal prompt for trial sessions that lets the user type a trial activation code, open a web
 * page to request one, or hand off to the licence manager. The static Show builds the form and
 * runs it modally. Only after the form closes does it check a flag set by the licence link, so the
 * licence manager opens once this dialog is gone. The constructor sets fixed window properties and
 * places controls at absolute positions, and OnLoad then grows the intro label to its wrapped
 * height and shifts the fields below it. Activate trims the code and passes it to
 * LicenseGate.RedeemTrialCode, then either closes with OK or reports the error in a label and a
 * message box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MelvaNia.ExcelAddIn.Licensing;
using MelvaNia.Ui;
using MelvaNia.Ui.Resources;

namespace MelvaNia.ExcelAddIn.Welcome;

/// <summary>
/// A small prompt shown in a trial session when the user tries an action
/// that is not available. It offers the three things a trial user can do:
/// request a new trial activation code, enter an existing one, or open the
/// Licence Manager.
/// </summary>
internal sealed class TrialActivationDialog : DialogBase
{
    private static readonly Color ColAccent = Color.FromArgb(0x2B, 0x57, 0x9A);
    private static readonly Color ColBody = Color.FromArgb(0x1E, 0x1E, 0x28);
    private static readonly Color ColSecondary = Color.FromArgb(0x64, 0x64, 0x76);
    private static readonly Color ColSurface = Color.FromArgb(0xF8, 0xF8, 0xFA);
    private static readonly Color ColError = Color.FromArgb(0xC0, 0x00, 0x00);
    private const string UrlRequestTrial = "https://www.trial-downloads.example/Risk-In-Excel/Download-MelvaNia-trial.php";
    /// <summary>
    /// Left and right inset in pixels for every control; the content width is the client width
    /// minus twice this, so 480 - 44 = 436.
    /// </summary>
    private const int Margin = 22;

    private Label _intro = null!;
    private Label _codeLabel = null!;
    private TextBox _codeBox = null!;
    private Label _errorLabel = null!;
    /// <summary>
    /// Set only by the licence link handler and read by Show after ShowDialog returns.
    /// </summary>
    private bool _launchLicenceManager;

    /// <summary>
    /// Show the prompt. When the user asked for the Licence Manager we
    /// dispatch it once this dialog closes, so the Licence Manager window
    /// is not opened over our dialog.
    /// </summary>
    public static DialogResult Show(IWin32Window? owner)
    {
        using var dlg = new TrialActivationDialog();
        // ShowDialog blocks until the form closes, so the flag check below always runs after the
        // window is gone; a null owner uses the parameterless overload.
        var result = owner is not null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
        if (dlg._launchLicenceManager)
            TrialWelcomeDialog.DispatchLaunchLicenseManager();
        return result;
    }

    private TrialActivationDialog()
    {
        Text = Strings.Get("Dialog.TrialActivation.Title");
        Font = new Font("Segoe UI", 9f);
        BackColor = ColSurface;
        ForeColor = ColBody;
        ShowIcon = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // Base height of 244; OnLoad may enlarge or shrink it depending on how the intro text
        // wraps.
        ClientSize = new Size(480, 244);
        StartPosition = FormStartPosition.CenterScreen;
        BuildLayout();
    }

    private void BuildLayout()
    {
        var contentWidth = ClientSize.Width - 2 * Margin;

        var header = new Label
        {
            Text = Strings.Get("Dialog.TrialActivation.Header"),
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = ColAccent,
            Location = new Point(Margin, 18),
            AutoSize = true
        };
        Controls.Add(header);

        // Starts one line (18 px) tall with AutoSize off, so OnLoad can set the height itself from
        // the measured wrapped text.
        _intro = new Label
        {
            Text = Strings.Get("Dialog.TrialActivation.Intro"),
            Font = new Font("Segoe UI", 9f),
            ForeColor = ColSecondary,
            Location = new Point(Margin, 50),
            AutoSize = false,
            Size = new Size(contentWidth, 18),
            MaximumSize = new Size(contentWidth, 0),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(_intro);

        _codeLabel = new Label
        {
            Text = Strings.Get("Dialog.TrialActivation.CodeLabel"),
            Location = new Point(Margin, 82),
            AutoSize = true
        };
        Controls.Add(_codeLabel);

        // MaxLength caps typed or pasted input at 32 characters; TryActivate also trims
        // surrounding whitespace.
        _codeBox = new TextBox
        {
            Location = new Point(Margin, 104),
            Size = new Size(contentWidth, 26),
            Font = new Font("Segoe UI", 10f),
            MaxLength = 32,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(_codeBox);

        // Hidden until ShowError first runs, after which it stays visible with the latest message.
        _errorLabel = new Label
        {
            Font = new Font("Segoe UI", 8.25f),
            ForeColor = ColError,
            Location = new Point(Margin, 136),
            AutoSize = false,
            Size = new Size(contentWidth, 30),
            MaximumSize = new Size(contentWidth, 0),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Visible = false
        };
        Controls.Add(_errorLabel);

        // Row 1 inside the bottom area.
        var requestLink = new LinkLabel
        {
            Text = Strings.Get("Dialog.TrialActivation.RequestLink"),
            Font = new Font("Segoe UI", 8.25f),
            Location = new Point(Margin, ClientSize.Height - 54),
            AutoSize = true,
            LinkColor = ColAccent,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        // UseShellExecute lets the shell open the address with the default handler; any failure is
        // only logged and the dialog stays open.
        requestLink.LinkClicked += (_, _) =>
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = UrlRequestTrial,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Diagnostics.LogException(ex, "TrialActivationDialog.RequestLink");
            }
        };
        Controls.Add(requestLink);

        // Row 2 inside the bottom area — opens the Licence Manager.
        var licenceLink = new LinkLabel
        {
            Text = Strings.Get("Dialog.TrialActivation.LicenceLink"),
            Font = new Font("Segoe UI", 8.25f),
            Location = new Point(Margin, ClientSize.Height - 34),
            AutoSize = true,
            LinkColor = ColAccent,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        licenceLink.LinkClicked += (_, _) =>
        {
            // The flag must be set before Close so that Show sees it; the caller receives Cancel.
            _launchLicenceManager = true;
            DialogResult = DialogResult.Cancel;
            Close();
        };
        Controls.Add(licenceLink);

        var cancel = new Button
        {
            Text = Strings.Get("Button.Cancel"),
            Location = new Point(ClientSize.Width - Margin - 80, ClientSize.Height - 48),
            Size = new Size(80, 28),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            FlatStyle = FlatStyle.System,
            DialogResult = DialogResult.Cancel
        };
        Controls.Add(cancel);
        // With CancelButton set, Escape closes the form with Cancel, and the button's own
        // DialogResult closes it on click without any handler.
        CancelButton = cancel;

        var activate = new Button
        {
            Text = Strings.Get("Dialog.TrialActivation.Activate"),
            Location = new Point(cancel.Left - 8 - 120, ClientSize.Height - 48),
            Size = new Size(120, 28),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            FlatStyle = FlatStyle.System
        };
        activate.Click += (_, _) => TryActivate();
        Controls.Add(activate);
        // Activate has no DialogResult, so both a click and Enter run TryActivate and the form
        // stays open until a code is redeemed.
        AcceptButton = activate;
    }

    /// <summary>
    /// Re-measures the intro label and shifts the rest of the layout down by
    /// the extra height the wrapped text needs.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        try
        {
            // Measures at the label's current width with unbounded height and word breaking, plus
            // 2 px of padding. For example, a wrapped height of 48 gives measured = 50 and extra =
            // 32, so the fields move down 32 and the window grows from 244 to 276.
            var measured = string.IsNullOrWhiteSpace(_intro.Text)
                ? 0
                : TextRenderer.MeasureText(_intro.Text, _intro.Font,
                    new Size(_intro.Width, int.MaxValue),
                    TextFormatFlags.WordBreak).Height + 2;
            // Extra is negative when the intro is blank (0 - 18 = -18), which pulls the fields up
            // and shrinks the window.
            var extra = measured - _intro.Height;
            if (extra != 0)
            {
                // The buttons and links are bottom-anchored and follow the ClientSize change, so
                // only the top-anchored fields are shifted by hand.
                SuspendLayout();
                _intro.Height = measured;
                _codeLabel.Top += extra;
                _codeBox.Top += extra;
                _errorLabel.Top += extra;
                ClientSize = new Size(ClientSize.Width, ClientSize.Height + extra);
                ResumeLayout(performLayout: true);
                // Recentred because the height changed after the start position had already placed
                // the window.
                DpiHelper.CenterOnScreen(this);
            }
        }
        catch (Exception ex)
        {
            // On any failure the original fixed layout is left in place.
            Diagnostics.LogException(ex, "TrialActivationDialog.OnLoad reflow");
        }
    }

    private void TryActivate()
    {
        // Whitespace-only input trims to empty and is rejected without calling LicenseGate.
        var code = _codeBox.Text.Trim();
        if (string.IsNullOrEmpty(code))
        {
            ShowError(Strings.Get("Dialog.TrialActivation.Error.Empty"));
            return;
        }
        // On failure the error may be null or blank; ShowError substitutes the generic
        // invalid-code message in that case.
        if (LicenseGate.RedeemTrialCode(code, out var error))
        {
            try
            {
                // DaysLeft is read after the redeem call, so the message reports the newly applied
                // trial period.
                MessageBox.Show(this,
                    Strings.Format("Dialog.TrialActivation.Success",
                        LicenseGate.DaysLeft),
                    Strings.Get("Dialog.TrialActivation.Title"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch { /* dialog no longer valid — values are applied anyway */ }
            // Setting DialogResult on a modal form already ends it; Close is also called
            // explicitly.
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        ShowError(error);
    }

    private void ShowError(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            message = Strings.Get("Dialog.TrialActivation.Error.Invalid");
        // Visible label for at-a-glance feedback…
        _errorLabel.Text = message;
        _errorLabel.Visible = true;
        // Paints the label immediately, before the modal message box below blocks this form's
        // message loop.
        try { _errorLabel.Refresh(); } catch { /* layout in flux — fine to skip */ }
        // …plus a real modal message box so the reason the code was rejected
        // cannot be missed.
        try
        {
            MessageBox.Show(this, message,
                Strings.Get("Dialog.TrialActivation.Title"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch { /* dialog no longer valid — the label still shows it */ }
        try
        {
            // Returns focus to the code with all of its text selected, so the user can simply
            // retype it.
            _codeBox.Focus();
            _codeBox.SelectAll();
        }
        catch { /* dialog closed */ }
    }
}
