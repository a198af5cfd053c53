using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MelvaNia.Ui.Common;

/// <summary>
/// Auto-grows form labels and buttons to fit non-English translations.
///
/// WinForms controls are sized at design-time against the English source
/// strings. When the runtime language switches to (say) Chinese, the same
/// text often takes 30-50% more horizontal space and may wrap or clip.
/// This helper walks the form after the language switch has applied and
/// grows controls to their intended ("ideal") width based on their new text.
///
/// The walker handles the common cases in this codebase:
///   - Label: Width grows. Labels with a bounded MaximumSize are left alone.
///   - Button: Width grows.
///   - For any change in width, the helper also pushes right-side
///     neighbours east by the same delta so labels and buttons don't
///     overlap (e.g. a longer button label still doesn't collide with
///     the field to its right).
/// </summary>
public static class LocaleLayoutHelper
{
    private const int LabelGap = 8; // pixels between expanded label and right neighbour
    private const int FormPadding = 12; // pixels around outer controls
    private const int RowTolerance = 4; // pixels of vertical slack for "same row" detection

    /// <summary>
    /// Run one pass of auto-grow on the form's direct child container. Should
    /// be the LAST thing called on InitializeComponent so the design layout
    /// has been realised by the time widths are measured.
    ///
    /// Safe to call multiple times (idempotent once Width==ideal).
    /// </summary>
    public static void Apply(Form form)
    {
        if (form == null) return;
        try
        {
            // Layout is suspended so each width change does not trigger a relayout of the whole
            // form mid-walk.
            form.SuspendLayout();
            ApplyToContainer(form);
            GrowFormIfNeeded(form);
        }
        catch
        {
            // Locale auto-layout is best-effort. A failure here must not
            // break form construction.
        }
        finally
        {
            // Runs even after a swallowed failure, so the form is never left with layout
            // suspended.
            form.ResumeLayout(performLayout: true);
        }
    }

    /// <summary>
    /// Containers are recursed into first, so nested labels and buttons grow before this level's
    /// controls are measured and pushed.
    /// </summary>
    private static void ApplyToContainer(Control container)
    {
        // Snapshot the controls collection BEFORE iteration — Width updates
        // can reflow children.
        var children = container.Controls.Cast<Control>().ToArray();

        foreach (var child in children)
        {
            // Skip controls with their own layout management.
            if (IsSelfManaged(child)) continue;

            // Recurse into panels/groupboxes/splitcontainers/tabpages
            if (child is TabControl tabs)
            {
                // Each tab page is walked separately; the TabControl itself is not resized.
                foreach (TabPage page in tabs.TabPages)
                {
                    ApplyToContainer(page);
                }
                continue;
            }

            // A SplitContainer's panels are reached as its child controls.
            if (child is GroupBox || child is Panel || child is SplitContainer)
            {
                ApplyToContainer(child);
                continue;
            }
        }

        // Grow labels and buttons.
        foreach (var child in children)
        {
            if (child is Label label && !IsManagedByParent(label))
            {
                // A positive MaximumSize width marks a wrapping label, which is left at its design
                // width.
                if (label.MaximumSize.Width <= 0)
                {
                    // Four pixels of slack over the measured text width, e.g. text measuring 96px
                    // gives a 100px label.
                    var ideal = MeasureTextWidth(label, 4);
                    var delta = ideal - label.Width;
                    // Controls only ever grow; a shorter translation keeps the design width.
                    if (delta > 0)
                    {
                        var oldRight = label.Right;
                        label.Width = ideal;
                        PushNeighbourRight(container, label, oldRight, delta);
                    }
                }
            }
        }

        // Buttons run after labels, so a button pushed right by a label is measured at its new
        // position.
        foreach (var child in children)
        {
            if (child is Button button && !IsManagedByParent(button))
            {
                // 22px covers the button's border and inner padding on both sides.
                var ideal = MeasureTextWidth(button, 22);
                var delta = ideal - button.Width;
                if (delta > 0)
                {
                    var oldRight = button.Right;
                    button.Width = ideal;
                    // With the width now fitting the text, the ellipsis is turned off so text is
                    // shown in full.
                    button.AutoEllipsis = false;

                    // Right-anchored only: the button grows leftward and
                    // needs Left repositioning
                    if (IsRightAnchoredOnly(button))
                    {
                        // The right edge stays where the anchor holds it, e.g. right 300, new
                        // width 120 gives Left 180.
                        button.Left = oldRight - button.Width;
                        // Ensure the button doesn't go off the left edge
                        if (button.Left < 0)
                        {
                            // Clamped at zero, so a very wide button may then extend past its old
                            // right edge.
                            button.Left = 0;
                        }
                    }
                    else
                    {
                        // Left edge fixed: the button grows rightward, so push neighbours east
                        PushNeighbourRight(container, button, oldRight, delta);
                    }
                }
            }
        }
    }

    // ────────────── helpers ──────────────

    private static int MeasureTextWidth(Control c, int padding)
    {
        try
        {
            var text = c.Text ?? "";
            // TextRenderer.MeasureText is DPI-aware and uses the actual control
            // font rather than the parent's font.
            var sz = TextRenderer.MeasureText(text, c.Font);
            // The padding is added on top of the measured text; a 0-width text still yields the
            // padding.
            return sz.Width + padding;
        }
        catch
        {
            // Falling back to the current width gives a delta of zero, so a failed measurement
            // changes nothing.
            return c.Width; // never shrink
        }
    }

    /// <summary>
    /// Move every control on the same row as source (within ±RowTolerance)
    /// whose left edge starts at or after source's original right edge to the
    /// right by `delta`. Used when the source label/button grows and we
    /// want its visual neighbours to stay clear.
    /// </summary>
    private static void PushNeighbourRight(Control container, Control source, int originalRight, int delta)
    {
        // Only direct siblings are moved, and each by the full delta, so a chain of neighbours
        // keeps its spacing.
        foreach (Control candidate in container.Controls)
        {
            if (candidate == source) continue;
            if (!OverlapsVertically(source, candidate)) continue;
            // Right neighbour: starts at the source's right edge OR later
            if (candidate.Left >= originalRight - 2)
            {
                candidate.Left += delta;
            }
        }
    }

    private static bool OverlapsVertically(Control a, Control b)
    {
        var aTop = a.Top - RowTolerance;
        var aBot = a.Bottom + RowTolerance;
        // Each side of the source is widened by RowTolerance, so controls a few pixels off the
        // same baseline still count as one row.
        return aTop < b.Bottom && b.Top < aBot;
    }

    /// <summary>
    /// True if the control is right-anchored but not left-anchored. Such
    /// controls keep their right edge in place, so when their width changes
    /// their Left has to move instead.
    /// </summary>
    private static bool IsRightAnchoredOnly(Control c)
    {
        var anchor = c.Anchor;
        return (anchor & AnchorStyles.Right) != 0 && (anchor & AnchorStyles.Left) == 0;
    }

    /// <summary>
    /// True if this control's position is determined by its parent container
    /// (TableLayoutPanel, FlowLayoutPanel) and it must not be touched.
    /// </summary>
    private static bool IsManagedByParent(Control c)
    {
        var p = c.Parent;
        // Those panels place their children themselves, so changing Left or Width there would
        // fight their layout.
        return p is FlowLayoutPanel || p is TableLayoutPanel;
    }

    /// <summary>
    /// Controls with their own width/layout management that we should
    /// skip.
    /// </summary>
    private static bool IsSelfManaged(Control c)
    {
        return c is ComboBox
            || c is ListBox
            || c is DataGridView
            || c is NumericUpDown
            || c is DateTimePicker
            || c is TextBox
            || c is RichTextBox
            || c is ListView
            || c is TreeView
            || c is PictureBox
            || c is ProgressBar
            || c is TrackBar;
    }

    /// <summary>
    /// After all labels and buttons have grown, the form's own ClientSize may
    /// be too small to contain them — grow it to fit the right-most and
    /// bottom-most control plus padding.
    /// </summary>
    private static void GrowFormIfNeeded(Form form)
    {
        // Starting from the current size means the form only grows, never shrinks.
        int maxRight = form.ClientSize.Width;
        int maxBottom = form.ClientSize.Height;

        // Only top-level controls are checked; growth inside a nested container counts only
        // through that container's own bounds.
        foreach (Control c in form.Controls)
        {
            maxRight = Math.Max(maxRight, c.Right + FormPadding);
            maxBottom = Math.Max(maxBottom, c.Bottom + FormPadding);
        }

        if (maxRight > form.ClientSize.Width || maxBottom > form.ClientSize.Height)
        {
            form.ClientSize = new Size(maxRight, maxBottom);
        }
    }
}
