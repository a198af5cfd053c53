using System;
using System.Drawing;
using System.Windows.Forms;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Licensing;
using MelvaNia.ExcelAddIn.Resources;
using MelvaNia.Ui;

namespace MelvaNia.ExcelAddIn.Welcome;

/// <summary>
/// Welcome shown on a cold start and from the ribbon. A trial user sees the
/// trial day and the days left, with a link to the Licence Manager; a licensed
/// user may opt out of seeing it again.
/// </summary>
internal sealed class TrialWelcomeDialog : DialogBase
{
    private static readonly Color ColAccent = Color.FromArgb(0x2B, 0x57, 0x9A);
    private static readonly Color ColBody = Color.FromArgb(0x1E, 0x1E, 0x28);
    private static readonly Color ColSurface = Color.FromArgb(0xF8, 0xF8, 0xFA);
    private const int Margin = 22;

    private CheckBox? _dontShow;
    private bool _launchLicenceManager;

    /// <summary>
    /// Show the welcome. <paramref name="dayNumber"/> is the trial day (1..15) and
    /// <paramref name="daysLeft"/> the days the trial has left; both are ignored
    /// when <paramref name="isTrial"/> is false.
    /// </summary>
    public static void Show(IWin32Window? owner, bool isTrial, int dayNumber, int daysLeft)
    {
        using var dlg = new TrialWelcomeDialog(isTrial, dayNumber, daysLeft);
        if (owner is not null) dlg.ShowDialog(owner); else dlg.ShowDialog();
        if (dlg._dontShow is { Checked: true })
        {
            AppSettingsStore.Current.DontShowTrialWelcome = true;
            AppSettingsStore.Save();
        }
        if (dlg._launchLicenceManager)
            DispatchLaunchLicenseManager();
    }

    /// <summary>
    /// Opens the Licence Manager through the licence gate. Called once the
    /// asking dialog has closed, so the manager never opens over it.
    /// </summary>
    public static void DispatchLaunchLicenseManager()
    {
        try
        {
            LicenseGate.Current.StartActivation();
        }
        catch (Exception ex)
        {
            Diagnostics.LogException(ex, "TrialWelcomeDialog.DispatchLaunchLicenseManager");
        }
    }

    private TrialWelcomeDialog(bool isTrial, int dayNumber, int daysLeft)
    {
        Text = Strings.Get("Dialog.Welcome.Title");
        Font = new Font("Segoe UI", 9f);
        BackColor = ColSurface;
        ForeColor = ColBody;
        ShowIcon = false;
        ClientSize = new Size(460, 210);
        var contentWidth = ClientSize.Width - 2 * Margin;

        Controls.Add(new Label
        {
            Text = Strings.Get(isTrial ? "Dialog.Welcome.Header.Trial" : "Dialog.Welcome.Header"),
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = ColAccent,
            Location = new Point(Margin, 18),
            AutoSize = true
        });

        Controls.Add(new Label
        {
            Text = isTrial
                ? Strings.Format("Dialog.Welcome.Body.Trial", dayNumber, daysLeft)
                : Strings.Get("Dialog.Welcome.Body"),
            Location = new Point(Margin, 54),
            Size = new Size(contentWidth, 80),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        });

        if (isTrial)
        {
            var licenceLink = new LinkLabel
            {
                Text = Strings.Get("Dialog.Welcome.LicenceLink"),
                Location = new Point(Margin, ClientSize.Height - 42),
                AutoSize = true,
                LinkColor = ColAccent,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            licenceLink.LinkClicked += (_, _) =>
            {
                _launchLicenceManager = true;
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(licenceLink);
        }
        else
        {
            _dontShow = new CheckBox
            {
                Text = Strings.Get("Dialog.Welcome.DontShow"),
                Location = new Point(Margin, ClientSize.Height - 44),
                AutoSize = true,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            Controls.Add(_dontShow);
        }

        var ok = new Button
        {
            Text = Strings.Get("Dialog.Welcome.Start"),
            Location = new Point(ClientSize.Width - Margin - 100, ClientSize.Height - 48),
            Size = new Size(100, 28),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            FlatStyle = FlatStyle.System,
            DialogResult = DialogResult.OK
        };
        Controls.Add(ok);
        AcceptButton = ok;
        CancelButton = ok;
    }
}
