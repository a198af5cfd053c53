using System.Windows.Forms;

namespace MelvaNia.Ui.Common;

/// <summary>
/// Attaches a small pinned "Help" link in the bottom-left corner of WinForms
/// dialogs. Idempotent — safe to call from form constructors after
/// <c>InitializeComponent()</c>. The <c>helpPage</c> string is relative to
/// the docs folder; pass <c>null</c> or <c>""</c> and the dialog's link
/// will open the docs index instead of a specific page.
/// </summary>
public static class HelpLinkHelper
{
    /// <summary>
    /// Add a Help link to <paramref name="form"/>. The link sits at the
    /// bottom-left of the form's client area and is anchored so it stays
    /// where it is when the form is resized.
    /// </summary>
    public static void AttachTo(Form form, string? helpPage)
    {
        if (form == null) return;

        // Skip if this form already has one — protects against double
        // attachment when AttachTo is called multiple times.
        var existingTag = "_melvania_help_link";
        // The link is found by its Name key, so a repeat call only updates the page and attaches
        // no second set of event handlers.
        if (form.Controls[existingTag] is LinkLabel existing)
        {
            // The click handler reads Tag at click time, so updating it here redirects the
            // existing link.
            existing.Tag = helpPage;
            return;
        }

        var link = new LinkLabel
        {
            Name = existingTag,
            Text = "Help",
            AutoSize = true,
            BackColor = System.Drawing.Color.Transparent,
            LinkColor = System.Drawing.Color.FromArgb(15, 110, 86), // brand teal
            ActiveLinkColor = System.Drawing.Color.FromArgb(11, 85, 66),
            LinkBehavior = LinkBehavior.HoverUnderline,
            Tag = helpPage,
            Font = new System.Drawing.Font("Segoe UI", 9f),
            Anchor = AnchorStyles.Left | AnchorStyles.Bottom
        };

        // Position the link in the bottom-left corner, ~12px in.
        void Reposition() => link.Location =
            new System.Drawing.Point(12, form.ClientSize.Height - link.Height - 10);

        // Shown is needed because ClientSize at construction may not yet be the final size; Resize
        // keeps the link 10px above the bottom edge.
        form.Shown += (_, _) => Reposition();
        form.Resize += (_, _) => Reposition();

        // A null or non-string Tag opens the docs index.
        link.LinkClicked += (_, _) => HelpLauncher.Open(link.Tag as string);

        form.Controls.Add(link);
        // Brought to front so it is not hidden behind docked or overlapping controls.
        link.BringToFront();
    }
}
