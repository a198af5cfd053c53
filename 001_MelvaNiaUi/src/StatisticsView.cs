/*
 * Builds two modal report windows over a decision-tree model. The first is a text summary of node
 * counts, tree shape, terminal payoffs, rollback results, utility settings and display settings.
 * The second is a grid listing every strategy in a strategy table. Each window has a static Show
 * method that builds the form inside a system-aware DPI context and shows it modally, owned by a
 * window when one is given. The statistics window walks the model's node dictionary by child ids,
 * using a set of ids on the current path to stop cycles, and reads payoffs either from a compiled
 * tree or from terminal definitions. The strategy window adds one column per decision point and
 * highlights optimal rows; its export button calls a callback that the Show method sets after
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using MelvaNia.Core;
using TreeNode = MelvaNia.Core.TreeNode;
using Timer = System.Windows.Forms.Timer;

namespace MelvaNia.Ui;


/// <summary>
/// Shows tree statistics: node counts by type, max depth, path count, etc.
/// </summary>
public sealed class StatisticsView : DialogBase
{
    /// <summary>
    /// The using declaration disposes the form once the modal loop returns, which is still inside
    /// the DPI-context delegate.
    /// </summary>
    public static void ShowStatistics(DecisionTreeModel model, RollbackResult? rollback = null, double? evpi = null,
        TreeNode? compiledRoot = null,
        IWin32Window? owner = null)
    {
        MelvaNia.Ui.DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var d = new StatisticsView(model, rollback, evpi, compiledRoot);
            if (owner is not null) d.ShowDialog(owner); else d.ShowDialog();
        });
    }

    /// <summary>
    /// All figures are computed once here, so the window shows a snapshot of the model as it was
    /// when it opened.
    /// </summary>
    public StatisticsView(DecisionTreeModel model, RollbackResult? rollback = null, double? evpi = null,
        TreeNode? compiledRoot = null)
    {
        if (model is null) throw new ArgumentNullException(nameof(model));

        // A null model name falls back to "Untitled", both in the title and in the first report
        // line.
        Text = MelvaNia.Ui.Resources.Strings.Format("Dialog.Statistics.TitleFormat", (object)(model.Settings.ModelName ?? "Untitled"));
        Size = new Size(480, 520);
        MinimumSize = new Size(400, 400);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;

        // Count node types
        int decisionCount = 0, chanceCount = 0, terminalCount = 0;
        // Min starts at MaxValue and max at MinValue, so the first payoff replaces both; if no
        // payoff is found, payoffCount stays 0 and the values section is skipped.
        double minPayoff = double.MaxValue, maxPayoff = double.MinValue, sumPayoff = 0;
        int payoffCount = 0;

        // Node types other than the three checked here add to the total at the TotalNodes line but
        // to none of the per-type counts.
        foreach (var nodeKvp in model.Nodes)
        {
            var node = nodeKvp.Value;
            if (node is DecisionNodeDefinition) decisionCount++;
            else if (node is ChanceNodeDefinition) chanceCount++;
            else if (node is TerminalNodeDefinition)
                terminalCount++;
        }

        // Collect terminal payoffs from compiled tree if available (has actual payoffs)
        if (compiledRoot is not null)
        {
            // The compiled walk counts a terminal once for each time the walk reaches it and reads
            // its payoff's expected value; the definition loop below counts each terminal
            // definition exactly once and reads its Value.
            CollectTerminalPayoffs(compiledRoot, ref minPayoff, ref maxPayoff, ref sumPayoff, ref payoffCount);
        }
        else
        {
            foreach (var nodeKvp in model.Nodes)
            {
                if (nodeKvp.Value is TerminalNodeDefinition tn)
                {
                    minPayoff = Math.Min(minPayoff, tn.Value);
                    maxPayoff = Math.Max(maxPayoff, tn.Value);
                    sumPayoff += tn.Value;
                    payoffCount++;
                }
            }
        }

        // Compute depth
        int maxDepth = ComputeMaxDepth(model, model.RootId, new HashSet<string>());

        // Compute paths (count from root to all terminals)
        int pathCount = CountPaths(model, model.RootId, new HashSet<string>());

        // Content
        var textBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            Font = new Font("Consolas", 9.5f),
            BackColor = System.Drawing.Color.White,
            WordWrap = true
        };

        var sb = new StringBuilder();
        // The yes and no labels are fetched once and reused by every boolean line below.
        string yesStr = Resources.Strings.Get("Dialog.Common.Yes");
        string noStr = Resources.Strings.Get("Dialog.Common.No");
        sb.AppendLine($"{Resources.Strings.Get("Dialog.Statistics.Model")}: {model.Settings.ModelName ?? "Untitled"}");
        sb.AppendLine($"{Resources.Strings.Get("Dialog.Statistics.Calculation")}: {model.Settings.CalculationMethod}");
        sb.AppendLine($"{Resources.Strings.Get("Dialog.Statistics.Optimize")}: {(model.Settings.Maximize ? Resources.Strings.Get("Dialog.Statistics.Maximize") : Resources.Strings.Get("Dialog.Statistics.Minimize"))}");
        sb.AppendLine();
        sb.AppendLine($"═══ {Resources.Strings.Get("Dialog.Statistics.NodeCounts")} ═══");
        // The -18 alignment pads each label to 18 characters, so values line up in the monospaced
        // font; a longer localized label pushes its value further right.
        sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.TotalNodes"),-18}{model.Nodes.Count}");
        sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.DecisionNodes"),-18}{decisionCount}");
        sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.ChanceNodes"),-18}{chanceCount}");
        sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.TerminalNodes"),-18}{terminalCount}");
        sb.AppendLine();
        sb.AppendLine($"═══ {Resources.Strings.Get("Dialog.Statistics.TreeStructure")} ═══");
        sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.MaxDepth"),-18}{maxDepth}");
        sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.UniquePaths"),-18}{pathCount}");
        sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.RootNode"),-18}{model.RootId}");
        sb.AppendLine();

        if (payoffCount > 0)
        {
            sb.AppendLine($"═══ {Resources.Strings.Get("Dialog.Statistics.TerminalValues")} ═══");
            sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.Minimum"),-18}{minPayoff:N2}");
            sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.Maximum"),-18}{maxPayoff:N2}");
            // Example: payoffs 10, 20 and 60 give minimum 10, maximum 60, average 90 / 3 = 30 and
            // range 50.
            sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.Average"),-18}{sumPayoff / payoffCount:N2}");
            sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.Range"),-18}{(maxPayoff - minPayoff):N2}");
            sb.AppendLine();
        }

        // Rollback results
        if (rollback is not null)
        {
            sb.AppendLine($"═══ {Resources.Strings.Get("Dialog.Statistics.RollbackResults")} ═══");
            sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.ExpectedValue"),-18}{rollback.ExpectedValue:N2}");
            if (rollback.SelectedDecisionOption is not null)
                sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.OptimalChoice"),-18}{rollback.SelectedDecisionOption}");
            // EVPI is printed only inside the rollback section, so an evpi passed without a
            // rollback result is ignored.
            if (evpi.HasValue)
            {
                sb.AppendLine();
                sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.EVPI"),-18}{evpi.Value:N2}");
                // Expected value with perfect information is rollback EV plus EVPI, e.g. 100 + 15
                // = 115.
                sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.EVwithPI"),-18}{(rollback.ExpectedValue + evpi.Value):N2}");
            }
            sb.AppendLine();
        }

        // Utility function info
        if (model.Settings.UtilityConfig is not null)
        {
            sb.AppendLine($"═══ {Resources.Strings.Get("Dialog.Statistics.UtilityFunction")} ═══");
            sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.Type"),-18}{model.Settings.UtilityConfig.FunctionType}");
            // Risk tolerance is shown only when the function type equals "Exponential" exactly,
            // since string == compares case-sensitively.
            if (model.Settings.UtilityConfig.FunctionType == "Exponential")
                sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.RTolerance"),-18}{model.Settings.UtilityConfig.RiskTolerance:G}");
            sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.ShowCE"),-18}{(model.Settings.UtilityConfig.ShowCertaintyEquivalent ? yesStr : noStr)}");
            sb.AppendLine();
        }

        // Display settings
        sb.AppendLine($"═══ {Resources.Strings.Get("Dialog.Statistics.DisplaySettings")} ═══");
        sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.DecimalPlaces"),-18}{model.Settings.Display.DecimalPlaces}");
        sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.ShowEV"),-18}{(model.Settings.Display.ShowExpectedValues ? yesStr : noStr)}");
        sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.ShowOptimal"),-18}{(model.Settings.Display.ShowOptimalLabels ? yesStr : noStr)}");
        sb.AppendLine($"  {Resources.Strings.Get("Dialog.Statistics.ShowRollback"),-18}{(model.Settings.Display.ShowRollbackValues ? yesStr : noStr)}");

        textBox.Text = sb.ToString();
        ShowIcon = false;

        // Bottom panel with close button
        var bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 44 };
        // DialogResult.Cancel makes a click close the modal form, and assigning it as CancelButton
        // also maps the Esc key to it.
        var closeBtn = new Button { Text = Resources.Strings.Get("Dialog.Common.Close"), Size = new Size(80, 26), DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
        // Keeps the button 12 px from the panel's right edge whenever the panel resizes.
        bottomPanel.Resize += (_, _) => closeBtn.Location = new Point(bottomPanel.ClientSize.Width - closeBtn.Width - 12, 8);
        // Initial placement uses the form's client width, because the panel has not been laid out
        // yet.
        closeBtn.Location = new Point(ClientSize.Width - closeBtn.Width - 12, 8);
        bottomPanel.Controls.Add(closeBtn);
        CancelButton = closeBtn;

        // The fill-docked text box is added before the bottom panel, so the panel claims its strip
        // first and the text box fills only the space that is left.
        Controls.Add(textBox);
        Controls.Add(bottomPanel);
    }

    /// <summary>
    /// Depth counts nodes along the longest path, so a terminal or a node with no children is 1 and
    /// decision → chance → terminal is 3. A missing id, or an id already on the current path, adds
    /// 0.
    /// </summary>
    private static int ComputeMaxDepth(DecisionTreeModel model, string nodeId, HashSet<string> visited)
    {
        // Add returns false when the id is already an ancestor on this path, which cuts a cycle
        // short instead of recursing forever.
        if (!visited.Add(nodeId)) return 0; // Prevent cycles
        if (!model.Nodes.TryGetValue(nodeId, out var node)) return 0;

        int maxChildDepth = 0;

        switch (node)
        {
            case ChanceNodeDefinition cn:
                foreach (var branch in cn.Branches)
                    maxChildDepth = Math.Max(maxChildDepth, ComputeMaxDepth(model, branch.ChildId, visited));
                break;
            case DecisionNodeDefinition dn:
                foreach (var option in dn.Options)
                    maxChildDepth = Math.Max(maxChildDepth, ComputeMaxDepth(model, option.ChildId, visited));
                break;
        }

        // Removing the id on the way out limits the set to the current path, so a node shared by
        // several parents is explored again under each one.
        visited.Remove(nodeId);
        return 1 + maxChildDepth;
    }

    /// <summary>
    /// Counts root-to-terminal paths: a terminal yields 1 and a branching node sums its children. A
    /// decision with 2 options, each leading to a chance node with 3 terminal branches, gives 6.
    /// Missing ids, cycles and unknown node types contribute 0.
    /// </summary>
    private static int CountPaths(DecisionTreeModel model, string nodeId, HashSet<string> visited)
    {
        if (!visited.Add(nodeId)) return 0;
        if (!model.Nodes.TryGetValue(nodeId, out var node)) return 0;

        int count = 0;
        switch (node)
        {
            case ChanceNodeDefinition cn:
                foreach (var branch in cn.Branches)
                    count += CountPaths(model, branch.ChildId, visited);
                break;
            case DecisionNodeDefinition dn:
                foreach (var option in dn.Options)
                    count += CountPaths(model, option.ChildId, visited);
                break;
            case TerminalNodeDefinition:
                count = 1;
                break;
        }

        visited.Remove(nodeId);
        return count;
    }

    /// <summary>
    /// The running min, max, sum and count are passed by ref, so every level of the recursion
    /// updates the caller's single set of totals. Unlike the two walks above, this one keeps no
    /// visited set.
    /// </summary>
    private static void CollectTerminalPayoffs(TreeNode node, ref double min, ref double max, ref double sum, ref int count)
    {
        switch (node)
        {
            case TerminalNode tn:
                // Uses the payoff's expected value, so a terminal with an uncertain payoff
                // contributes its mean.
                double val = tn.Payoff.ExpectedValue;
                min = Math.Min(min, val);
                max = Math.Max(max, val);
                sum += val;
                count++;
                break;
            case ChanceNode cn:
                foreach (var branch in cn.Branches)
                    CollectTerminalPayoffs(branch.Child, ref min, ref max, ref sum, ref count);
                break;
            case DecisionNode dn:
                foreach (var opt in dn.Options)
                    CollectTerminalPayoffs(opt.Child, ref min, ref max, ref sum, ref count);
                break;
        }
    }
}



/// <summary>
/// Displays a strategy table in a dedicated window.
/// </summary>
public sealed class StrategyTableView : DialogBase
{
    private readonly StrategyTable _table;
    /// <summary>
    /// Not readonly because ShowTable assigns it after construction; while it is null, the export
    /// button does nothing.
    /// </summary>
    private Action? _exportCallback;

    public static void ShowTable(StrategyTable table, string modelName, IWin32Window? owner = null, Action? exportCallback = null)
    {
        MelvaNia.Ui.DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var d = new StrategyTableView(table, modelName);
            // Must be set before ShowDialog, because the click handler reads the field when the
            // button is clicked.
            d._exportCallback = exportCallback;
            if (owner is not null) d.ShowDialog(owner); else d.ShowDialog();
        });
    }

    public StrategyTableView(StrategyTable table, string modelName)
    {
        _table = table ?? throw new ArgumentNullException(nameof(table));

        Text = "Strategy Table — " + modelName;
        Size = new Size(900, 600);
        MinimumSize = new Size(600, 400);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;

        // Summary header
        var summaryPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 80,
            BackColor = System.Drawing.Color.FromArgb(245, 246, 250),
            Padding = new Padding(12, 8, 12, 8)
        };

        // With no optimal strategy, the summary omits the optimal EV and the optimal label stays
        // empty.
        var optimalStrategy = table.OptimalStrategy;

        string summaryText = $"Decision Points: {table.DecisionPoints.Count}    |    " +
                             $"Total Strategies: {table.StrategyCount}";
        if (optimalStrategy is not null)
            summaryText += $"    |    Optimal EV: {optimalStrategy.ExpectedValue:N2}";

        var summaryLabel = new Label
        {
            Text = summaryText,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(12, 10)
        };

        string optimalText = "";
        if (optimalStrategy is not null)
        {
            var parts = new List<string>();
            foreach (var dp in table.DecisionPoints)
            {
                // A decision point missing from the strategy's choices is shown as "?".
                string opt = optimalStrategy.Choices.TryGetValue(dp.DecisionName, out var c) ? c : "?";
                parts.Add($"{dp.DecisionName}: {opt}");
            }
            optimalText = $"Optimal: {string.Join(" | ", parts)}";
        }

        var optimalLabel = new Label
        {
            Text = optimalText,
            Font = new Font("Segoe UI", 9f),
            ForeColor = System.Drawing.Color.FromArgb(0, 120, 60),
            AutoSize = true,
            Location = new Point(12, 38)
        };

        summaryPanel.Controls.AddRange(new Control[] { summaryLabel, optimalLabel });

        // Table grid
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToOrderColumns = true,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            BackgroundColor = System.Drawing.Color.White,
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 9f),
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = System.Drawing.Color.FromArgb(230, 232, 240),
                ForeColor = System.Drawing.Color.FromArgb(30, 30, 40),
                Padding = new Padding(4)
            },
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Padding = new Padding(4, 2, 4, 2)
            },
            AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = System.Drawing.Color.FromArgb(248, 248, 252)
            }
        };

        // Add columns
        grid.Columns.Add("colStrategy", "#");
        grid.Columns["colStrategy"].Width = 45;
        foreach (var dp in table.DecisionPoints)
        {
            // Column names are "col_" plus the decision name, and the header shows the raw name.
            grid.Columns.Add("col_" + dp.DecisionName, dp.DecisionName);
        }
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "colEV",
            HeaderText = "Expected Value",
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Format = "N2",
                Alignment = DataGridViewContentAlignment.MiddleRight
            }
        });
        grid.Columns.Add("colOptimal", "Optimal");
        grid.Columns["colOptimal"].Width = 65;

        // Add rows
        for (int i = 0; i < table.StrategyCount; i++)
        {
            // The loop runs to StrategyCount but indexes Strategies, so StrategyCount must not
            // exceed the number of entries there.
            var strat = table.Strategies[i];
            // One cell for the row number, one per decision point, one for EV and one for the
            // optimal mark. With 2 decision points that is 5 cells: 0 number, 1–2 choices, 3 EV, 4
            // star.
            var values = new object[2 + table.DecisionPoints.Count + 1];
            // Row numbers are 1-based for display.
            values[0] = i + 1;
            for (int d = 0; d < table.DecisionPoints.Count; d++)
            {
                var dp = table.DecisionPoints[d];
                values[1 + d] = strat.Choices.TryGetValue(dp.DecisionName, out var opt) ? opt : "?";
            }
            // EV is stored as a number, so the column's N2 format and right alignment apply to it.
            values[table.DecisionPoints.Count + 1] = strat.ExpectedValue;
            values[table.DecisionPoints.Count + 2] = strat.IsOptimal ? "★" : "";

            // Rows.Add returns the new row's index, which is used to style optimal rows.
            int rowIdx = grid.Rows.Add(values);
            if (strat.IsOptimal)
            {
                grid.Rows[rowIdx].DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(220, 255, 220);
                grid.Rows[rowIdx].DefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            }
        }

        // Bottom panel with buttons
        var bottomPanel = new Panel { Dock = DockStyle.Bottom, Width = ClientSize.Width, Height = 42 };

        var exportBtn = new Button
        {
            Text = "Export to Excel",
            Width = 120,
            Height = 28,
            Location = new Point(14, 7),
            Anchor = AnchorStyles.Left | AnchorStyles.Bottom
        };

        // Success is shown by changing the button text for a moment rather than opening a message
        // box.
        exportBtn.Click += (_, _) =>
        {
            if (_exportCallback is not null)
            {
                try
                {
                    _exportCallback();
                    // Show inline success instead of modal dialog
                    exportBtn.Text = "Exported!";
                    // Each successful export starts its own timer; on its first tick after 1.5 s
                    // it restores the label, then stops and disposes itself, so it fires only
                    // once.
                    var timer = new Timer { Interval = 1500 };
                    timer.Tick += (_, _) =>
                    {
                        exportBtn.Text = "Export to Excel";
                        timer.Stop();
                        timer.Dispose();
                    };
                    timer.Start();
                }
                catch (Exception ex)
                {
                    // An exception from the callback is reported in a message box, and the button
                    // text stays unchanged.
                    MessageBox.Show("Export failed: " + ex.Message, "Export Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        };

        // Placed from the client width at construction; the right anchor keeps that right-hand
        // offset when the form resizes.
        var closeBtn = new Button
        {
            Text = "Close",
            Width = 80,
            Height = 28,
            DialogResult = DialogResult.Cancel,
            Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
            Location = new Point(ClientSize.Width - 92, 7)
        };
        CancelButton = closeBtn;

        bottomPanel.Controls.AddRange(new Control[] { exportBtn, closeBtn });

        // The grid is added first so it fills only the space left between the top summary panel
        // and the bottom button panel.
        Controls.Add(grid);
        Controls.Add(summaryPanel);
        Controls.Add(bottomPanel);
    }
}
