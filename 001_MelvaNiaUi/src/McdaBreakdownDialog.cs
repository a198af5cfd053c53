/*
 * Builds a read-only grid with one row per breakdown entry. For the financial column and then each
 * criterion in order, it adds three columns (raw, normalised and weighted), followed by the
 * composite. Each cell is looked up by key in that terminal's McdaBreakdown dictionaries, and a
 * missing entry shows as a blank cell. Show runs the dialog modally in system-aware DPI mode; it
 * has only a Close button and returns nothing.
 */
using System.Globalization;
using MelvaNia.Core;
using MelvaNia.Ui.Resources;

namespace MelvaNia.Ui;

/// <summary>
/// Read-only table of the MCDA composite of each terminal node: for the financial column and each
/// criterion, the raw score (payoff or chosen option), the normalised score and the weighted
/// contribution.
/// </summary>
public sealed class McdaBreakdownDialog : DialogBase
{
    /// <summary>The breakdown key of the financial column.</summary>
    private const string FinancialKey = "_financial";

    public McdaBreakdownDialog(
        IReadOnlyList<CriterionDefinition> criteria,
        IReadOnlyDictionary<string, McdaBreakdown> breakdowns,
        DecisionTreeModel model)
    {
        Text = Strings.Get("Dialog.McdaBreakdown.Title");
        HelpPage = "mcda/breakdown.html";
        ShowIcon = false;
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.Sizable;
        ClientSize = new Size(760, 420);
        MinimumSize = new Size(400, 250);
        SuspendLayout();

        var grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true,
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
            BackgroundColor = Color.White, AccessibleName = "MCDA Breakdown",
        };
        grid.Columns.Add("Terminal", Strings.Get("Dialog.McdaBreakdown.Terminal"));
        // One key list drives both the headers and the row cells, so each row's values line up
        // with their columns: financial first, then the criteria in the given order.
        var columns = new List<(string Key, string Name)> { (FinancialKey, Strings.Get("Dialog.McdaBreakdown.Financial")) };
        columns.AddRange(criteria.Select(c => (c.Id, c.Name)));
        foreach (var (key, name) in columns)
        {
            grid.Columns.Add(key + ".raw", name);
            grid.Columns.Add(key + ".norm", Strings.Format("Dialog.McdaBreakdown.Normalized", name));
            grid.Columns.Add(key + ".weighted", Strings.Format("Dialog.McdaBreakdown.Weighted", name));
        }
        grid.Columns.Add("Composite", Strings.Get("Dialog.McdaBreakdown.Composite"));

        var culture = CultureInfo.CurrentCulture;
        // Rows follow the dictionary's enumeration order; each row has 1 + 3 × keys + 1 cells,
        // matching the column count.
        foreach (var (terminalId, bd) in breakdowns)
        {
            // Falls back to the raw id when the model has no node with that id.
            var row = new List<object> { model.Nodes.TryGetValue(terminalId, out var node) ? node.Name : terminalId };
            foreach (var (key, _) in columns)
            {
                row.Add(RawText(key, bd, criteria, culture));
                // Three decimals in the user's culture; for example, 0.4567 shows as "0.457".
                row.Add(bd.NormalizedScores.TryGetValue(key, out var n) ? n.ToString("0.000", culture) : "");
                row.Add(bd.WeightedScores.TryGetValue(key, out var w) ? w.ToString("0.000", culture) : "");
            }
            row.Add(bd.CompositeValue.ToString("0.000", culture));
            grid.Rows.Add(row.ToArray());
        }

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 44 };
        // Cancel as the DialogResult makes Close shut the dialog; the right anchor keeps the
        // button at the panel's right edge as the sizable form grows.
        var closeButton = new Button
        {
            Text = Strings.Get("Dialog.Common.Close"), DialogResult = DialogResult.Cancel, Size = new Size(80, 28),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        closeButton.Location = new Point(bottom.Width - closeButton.Width - 12, 8);
        bottom.Controls.Add(closeButton);
        CancelButton = closeButton;
        // The grid is added first so the docked panel keeps the bottom strip.
        Controls.Add(grid);
        Controls.Add(bottom);
        ResumeLayout();
    }

    /// <summary>The payoff for the financial column; for a criterion, the option label its index names.</summary>
    private static string RawText(string key, McdaBreakdown bd, IReadOnlyList<CriterionDefinition> criteria, CultureInfo culture)
    {
        // A key with no raw score gives a blank cell.
        if (!bd.RawScores.TryGetValue(key, out var raw)) return "";
        // The payoff shows with two decimals and group separators; for example, 12345.678 becomes
        // "12,345.68" in an English culture.
        if (key == FinancialKey) return raw.ToString("N2", culture);
        var criterion = criteria.FirstOrDefault(c => c.Id == key);
        // The raw score of a criterion is an option index stored as a double; 1.0 rounds to 1 and
        // picks Options[1]. An unknown criterion or an out-of-range index shows the number itself.
        int idx = (int)Math.Round(raw);
        return criterion != null && idx >= 0 && idx < criterion.Options.Count ? criterion.Options[idx] : raw.ToString(culture);
    }

    /// <summary>Shows the breakdown of each terminal's composite until the user closes it.</summary>
    public static void Show(
        IWin32Window? owner,
        IReadOnlyList<CriterionDefinition> criteria,
        IReadOnlyDictionary<string, McdaBreakdown> breakdowns,
        DecisionTreeModel model)
    {
        DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var dlg = new McdaBreakdownDialog(criteria, breakdowns, model);
            // The dialog's result is ignored, since the table only displays data.
            dlg.ShowDialog(owner);
        });
    }
}
