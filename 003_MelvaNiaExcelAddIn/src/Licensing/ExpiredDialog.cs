/*
 * Builds and shows a small modal dialog with a fixed layout: a coloured header, a body text and
 * two buttons. The header and body texts are picked by Mode, through string keys formed from the
 * mode's name. Clicking the Licence Manager button only sets a flag. Show reads that flag once the
 * modal loop ends, and only then launches the manager.
 */
using System.Drawing;
using System.Windows.Forms;
using MelvaNia.ExcelAddIn.Resources;
using MelvaNia.ExcelAddIn.Welcome;
using MelvaNia.Ui;

namespace MelvaNia.ExcelAddIn.Licensing;

/// <summary>
/// Tells the user that the licence or subscription has expired, or that the
/// licence expires soon, and offers the Licence Manager.
/// </summary>
internal sealed class ExpiredDialog : DialogBase
{
    /// <summary>
    /// Each member's name is appended to the header and body string keys, so renaming a member
    /// needs matching resource entries.
    /// </summary>
    public enum Mode
    {
        LicenceExpired,
        SubscriptionExpired,
        LicenceExpiringSoon
    }

    private static readonly Color ColAccent = Color.FromArgb(0x2B, 0x57, 0x9A);
    private static readonly Color ColBody = Color.FromArgb(0x1E, 0x1E, 0x28);
    private static readonly Color ColSurface = Color.FromArgb(0xF8, 0xF8, 0xFA);
    private static readonly Color ColError = Color.FromArgb(0xC0, 0x00, 0x00);
    /// <summary>
    /// This is the left and right padding in pixels. With the 460-pixel client width, the body
    /// label is 460 − 2·22 = 416 pixels wide.
    /// </summary>
    private const int Margin = 22;

    private bool _launchLicenceManager;

    /// <summary>
    /// Show the dialog. <paramref name="expiration"/> of <see cref="DateTime.MinValue"/>
    /// leaves the date out; <paramref name="daysLeft"/> is shown for
    /// <see cref="Mode.LicenceExpiringSoon"/>. The Licence Manager, when asked for, opens
    /// after this dialog has closed.
    /// </summary>
    public static void Show(IWin32Window? owner, Mode mode, DateTime expiration, int daysLeft)
    {
        using var dlg = new ExpiredDialog(mode, expiration, daysLeft);
        if (owner is not null) dlg.ShowDialog(owner); else dlg.ShowDialog();
        // The flag is read after ShowDialog returns and before the using declaration disposes the
        // dialog.
        if (dlg._launchLicenceManager)
            TrialWelcomeDialog.DispatchLaunchLicenseManager();
    }

    private ExpiredDialog(Mode mode, DateTime expiration, int daysLeft)
    {
        Text = Strings.Get("Dialog.Expired.Title");
        Font = new Font("Segoe UI", 9f);
        BackColor = ColSurface;
        ForeColor = ColBody;
        ShowIcon = false;
        ClientSize = new Size(460, 200);
        var contentWidth = ClientSize.Width - 2 * Margin;

        Controls.Add(new Label
        {
            Text = Strings.Get("Dialog.Expired.Header." + mode),
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = mode == Mode.LicenceExpiringSoon ? ColAccent : ColError,
            Location = new Point(Margin, 18),
            AutoSize = true
        });

        // daysLeft is handed to every mode's body format, whether or not that text uses it.
        var body = Strings.Format("Dialog.Expired.Body." + mode, daysLeft);
        // DateTime.MinValue means no date. Otherwise the date is appended after a blank line, in
        // the current culture's long date form.
        if (expiration != DateTime.MinValue)
            body += Environment.NewLine + Environment.NewLine
                + Strings.Format("Dialog.Expired.Date", expiration.ToLongDateString());
        Controls.Add(new Label
        {
            Text = body,
            Location = new Point(Margin, 54),
            Size = new Size(contentWidth, 80),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        });

        // The Close button sits 22 pixels from the right edge and 48 from the bottom: x = 460 − 22
        // − 80 = 358 and y = 200 − 48 = 152. Its Cancel result closes the dialog, and Escape
        // triggers it.
        var close = new Button
        {
            Text = Strings.Get("Dialog.Expired.Close"),
            Location = new Point(ClientSize.Width - Margin - 80, ClientSize.Height - 48),
            Size = new Size(80, 28),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            FlatStyle = FlatStyle.System,
            DialogResult = DialogResult.Cancel
        };
        Controls.Add(close);
        CancelButton = close;

        // This button is placed 8 pixels left of Close, at x = 358 − 8 − 160 = 190.
        var licence = new Button
        {
            Text = Strings.Get("Dialog.Expired.LicenceManager"),
            Location = new Point(close.Left - 8 - 160, ClientSize.Height - 48),
            Size = new Size(160, 28),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            FlatStyle = FlatStyle.System,
            DialogResult = DialogResult.OK
        };
        // The flag is set before ShowDialog returns. The OK result then closes the dialog, and
        // Enter triggers this button because it is the AcceptButton.
        licence.Click += (_, _) => _launchLicenceManager = true;
        Controls.Add(licence);
        AcceptButton = licence;
    }
}
