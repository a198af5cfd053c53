/*
 * Shows two modal result dialogs: one for a decision policy, one for simulation samples. The
 * policy dialog walks the `PolicySuggestion` step tree twice, recursively. `BuildStepNode` turns
 * it into `TreeView` nodes, and `AppendStep` turns it into an indented text summary that the copy
 * button puts on the clipboard. The simulation dialog computes summary statistics once, in its
 * constructor. It keeps the samples so its paint handler can rebuild and draw a histogram on every
 * repaint. Both static `Show` methods build, show and dispose their dialog inside
 * `DpiHelper.RunInSystemAwareDpiContext`.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MelvaNia.Core;
using TreeNode = System.Windows.Forms.TreeNode;

namespace MelvaNia.Ui
{
    /// <summary>
    /// Dialog showing the optimal decision tree policy as a hierarchical tree view.
    /// </summary>
    public sealed class PolicySuggestionView : DialogBase
    {
        /// <summary>
        /// Shows the policy in a modal dialog wrapped in an external DPI execution context,
        /// ensuring the dialog is not auto-scaled by the host process's per-monitor DPI awareness.
        /// </summary>
        public static void ShowPolicy(PolicySuggestion suggestion, string modelName, IWin32Window? owner = null)
        {
            // The dialog is created, shown and disposed inside the callback, so its whole lifetime
            // falls within that context. `ShowDialog` blocks until the user closes it, and `using`
            // then disposes it.
            DpiHelper.RunInSystemAwareDpiContext(() =>
            {
                using var dialog = new PolicySuggestionView(suggestion, modelName);
                dialog.ShowDialog(owner);
            });
        }

        /// <summary>
        /// Builds every control up front. A null suggestion throws, while a null `modelName` just
        /// shows as empty text in the interpolated strings.
        /// </summary>
        public PolicySuggestionView(PolicySuggestion suggestion, string modelName)
        {
            if (suggestion == null)
                throw new ArgumentNullException(nameof(suggestion));

            Text = $"Policy Suggestion — {modelName}";
            Size = new Size(550, 450);
            MinimumSize = new Size(420, 320);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;

            // Summary header
            var summaryPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = Color.FromArgb(240, 248, 240),
            };
            // The N2 format follows the current culture: in en-US, 1234.5 shows as "1,234.50".
            var summaryLabel = new Label
            {
                Text = $"Expected Value: {suggestion.ExpectedValue:N2}",
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 120, 60),
                AutoSize = true,
                Location = new Point(14, 14),
            };
            summaryPanel.Controls.Add(summaryLabel);

            // Tree view
            var tree = new TreeView
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9.5f),
                ShowLines = true,
                ShowPlusMinus = true,
                FullRowSelect = true,
                HideSelection = false,
            };

            // Each top-level step becomes a root node, and `BuildStepNode` attaches its whole
            // subtree recursively.
            foreach (var step in suggestion.Steps)
            {
                var node = BuildStepNode(step);
                tree.Nodes.Add(node);
            }

            // Runs after all nodes are added, so the whole tree starts out expanded.
            tree.ExpandAll();

            // Summary panel at bottom
            var summaryBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Bottom,
                Height = 100,
                Font = new Font("Consolas", 9f),
                BackColor = Color.FromArgb(250, 250, 252),
                BorderStyle = BorderStyle.FixedSingle,
            };
            // The same suggestion as plain indented text. The copy button copies this text, not
            // the tree.
            summaryBox.Text = BuildTextSummary(suggestion, modelName);

            // Buttons
            var btnPanel = new Panel { Dock = DockStyle.Bottom, Width = ClientSize.Width, Height = 40 };
            var closeBtn = new Button
            {
                Text = "Close",
                Width = 80,
                DialogResult = DialogResult.Cancel,
                Location = new Point(ClientSize.Width - 92, 6),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            };
            // Escape triggers `closeBtn`, and its `DialogResult` of Cancel closes the modal
            // dialog.
            CancelButton = closeBtn;

            var copyBtn = new Button
            {
                Text = "Copy to Clipboard",
                Width = 120,
                Location = new Point(14, 6),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
            };
            // On success the button reads "Copied!" for 1.5 seconds. Any exception from the
            // clipboard is swallowed, so the label just stays unchanged.
            copyBtn.Click += (_, _) =>
            {
                try
                {
                    Clipboard.SetText(summaryBox.Text);
                    copyBtn.Text = "Copied!";
                    // Each click makes its own timer. The timer stops and disposes itself on its
                    // first tick after restoring the label.
                    var timer = new System.Windows.Forms.Timer { Interval = 1500 };
                    timer.Tick += (_, _) =>
                    {
                        copyBtn.Text = "Copy to Clipboard";
                        timer.Stop();
                        timer.Dispose();
                    };
                    timer.Start();
                }
                catch { }
            };

            // Both buttons are anchored, so they stay at the panel's left and right edges when the
            // dialog is resized.
            btnPanel.Controls.AddRange(new Control[] { copyBtn, closeBtn });

            // WinForms docks controls in reverse order of addition. `btnPanel` takes the bottom
            // first, then `summaryPanel` the top, then `summaryBox` the bottom above the buttons,
            // and the tree fills whatever is left.
            Controls.Add(tree);
            Controls.Add(summaryBox);
            Controls.Add(summaryPanel);
            Controls.Add(btnPanel);
        }

        /// <summary>
        /// Builds one node and, recursively, all its children. A Decision with a null
        /// `SelectedOption` falls through to the generic "(EV: …)" text, and unknown node types get
        /// "·" and black text. Example: a Decision "Launch" with option "Yes" and EV 12.5 reads: ▪
        /// Launch  →  Choose "Yes"  (EV: 12.50).
        /// </summary>
        private static TreeNode BuildStepNode(PolicyStep step)
        {
            // Node type prefix icon
            string prefix = step.NodeType switch
            {
                NodeType.Decision => "▪",
                NodeType.Chance => "○",
                NodeType.Terminal => "▸",
                _ => "·",
            };

            string text;
            if (step.NodeType == NodeType.Decision && step.SelectedOption != null)
            {
                text = $"{prefix} {step.NodeName}  →  Choose \"{step.SelectedOption}\"  (EV: {step.ExpectedValue:N2})";
            }
            else if (step.NodeType == NodeType.Terminal)
            {
                text = $"{prefix} {step.NodeName}  =  {step.ExpectedValue:N2}";
            }
            else
            {
                text = $"{prefix} {step.NodeName}  (EV: {step.ExpectedValue:N2})";
            }

            var node = new TreeNode(text)
            {
                ForeColor = step.NodeType switch
                {
                    NodeType.Decision => Color.FromArgb(8, 80, 65),
                    NodeType.Chance => Color.FromArgb(153, 60, 29),
                    NodeType.Terminal => Color.FromArgb(24, 95, 165),
                    _ => Color.Black,
                },
            };

            // Only decision nodes are bold. Every decision node gets its own new `Font`.
            if (step.NodeType == NodeType.Decision)
            {
                node.NodeFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            }

            // A null `SubSteps` means a leaf. Recursion depth equals the depth of the step tree.
            if (step.SubSteps != null)
            {
                foreach (var sub in step.SubSteps)
                {
                    node.Nodes.Add(BuildStepNode(sub));
                }
            }

            return node;
        }
        /// <summary>
        /// Writes a header, a 45-character rule, the overall expected value and a blank line. Each
        /// top-level step is then appended at indent 0.
        /// </summary>
        private static string BuildTextSummary(PolicySuggestion suggestion, string modelName)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Optimal Policy for \"{modelName}\"");
            sb.AppendLine(new string('─', 45));
            sb.AppendLine($"Overall Expected Value: {suggestion.ExpectedValue:N2}");
            sb.AppendLine();

            foreach (var step in suggestion.Steps)
            {
                AppendStep(step, sb, 0);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Indents by three spaces per level: depth 2 gives six spaces. A Decision prints its EV
        /// only on the "-&gt; Choose" line, so without a selected option no EV appears. A node type
        /// outside the three cases prints no line of its own, but its children are still appended
        /// one level deeper.
        /// </summary>
        private static void AppendStep(PolicyStep step, System.Text.StringBuilder sb, int indent)
        {
            string prefix = new string(' ', indent * 3);
            switch (step.NodeType)
            {
                case NodeType.Decision:
                    sb.AppendLine($"{prefix}Decision \"{step.NodeName}\":");
                    if (step.SelectedOption != null)
                    {
                        sb.AppendLine($"{prefix}  -> Choose \"{step.SelectedOption}\" (EV = {step.ExpectedValue:N2})");
                    }
                    break;
                case NodeType.Chance:
                    sb.AppendLine($"{prefix}Chance \"{step.NodeName}\" (EV = {step.ExpectedValue:N2})");
                    break;
                case NodeType.Terminal:
                    sb.AppendLine($"{prefix}Terminal \"{step.NodeName}\" = {step.ExpectedValue:N2}");
                    break;
            }

            if (step.SubSteps != null)
            {
                foreach (var sub in step.SubSteps)
                {
                    AppendStep(sub, sb, indent + 1);
                }
            }
        }
    }  

	/// <summary>
	/// Dialog pairing a statistics text column on the left with a histogram drawn on the rest of
	/// the window.
	/// </summary>
	public sealed class SimulationResultView : DialogBase
    {
        /// <summary>
        /// Kept so `OnHistogramPaint` can rebin the data on each repaint. The constructor reads the
        /// same array for the statistics.
        /// </summary>
        private readonly double[] _samples;
        private readonly Panel _histogramPanel;
        /// <summary>
        /// Set by `ShowResults` after construction. While it is null, the export button does
        /// nothing.
        /// </summary>
        private Action? _exportCallback;

        /// <summary>
        /// Shows simulation results in a modal dialog wrapped in an external DPI execution context,
        /// ensuring the dialog is not auto-scaled by the host process's per-monitor DPI awareness.
        /// </summary>
        public static void ShowResults(double[] samples, string title = "Simulation Results", IWin32Window? owner = null, Action? exportCallback = null)
        {
            DpiHelper.RunInSystemAwareDpiContext(() =>
            {
                using var dialog = new SimulationResultView(samples, title);
                // Assigned before `ShowDialog`, so it is in place before any click can happen.
                dialog._exportCallback = exportCallback;
                dialog.ShowDialog(owner);
            });
        }

        public SimulationResultView(double[] samples, string title = "Simulation Results")
        {
            _samples = samples ?? throw new ArgumentNullException(nameof(samples));
            Text = title;
            Size = new Size(700, 500);
            MinimumSize = new Size(550, 400);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;

            // Left panel: statistics
            var statsPanel = new Panel
            {
                Dock = DockStyle.Left,
                Width = 200,
                BackColor = Color.FromArgb(248, 248, 250),
                Padding = new Padding(10),
            };

            var statsBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                Dock = DockStyle.Fill,
                Font = new Font("Consolas", 9f),
                BackColor = Color.FromArgb(248, 248, 250),
                BorderStyle = BorderStyle.None,
                ScrollBars = ScrollBars.Vertical,
            };

            // With an empty array no statistics are computed, since the indexing below would fail,
            // and a message is shown instead. The histogram shows its own "No data" text.
            if (samples.Length > 0)
            {
                // Sorts a copy so the caller's array keeps its order. Mean and deviation come from
                // the unsorted original, which gives the same result.
                var sorted = (double[])samples.Clone();
                Array.Sort(sorted);

                double mean = samples.Average();
                // Population standard deviation, dividing by N. Example: {2,4,4,4,5,5,7,9} has
                // mean 5 and squared deviations summing to 32; 32/8 = 4, so the deviation is 2.
                double stdDev = Math.Sqrt(samples.Sum(x => (x - mean) * (x - mean)) / samples.Length);
                double min = sorted[0];
                double max = sorted[^1];
                // For even counts this takes the upper middle value: length 4 gives index 2, the
                // third smallest.
                double median = sorted[sorted.Length / 2];

                // Percentiles
                double p5 = sorted[(int)(sorted.Length * 0.05)];
                // Each percentile is the element at floor(N·p). For N = 10: 5% → index 0, 25% → 2,
                // 75% → 7, 95% → 9. Because p < 1, the index always stays below N.
                double p25 = sorted[(int)(sorted.Length * 0.25)];
                double p75 = sorted[(int)(sorted.Length * 0.75)];
                double p95 = sorted[(int)(sorted.Length * 0.95)];

                // 95% CI
                double zScore = 1.96;
                // Half-width is 1.96·sd/√N. With sd = 2 and N = 100 it is 0.392, so the interval
                // is mean ± 0.392. Zero spread gives a zero-width interval.
                double ciHalfWidth = stdDev > 0 ? zScore * stdDev / Math.Sqrt(samples.Length) : 0;

                var stats = new System.Text.StringBuilder();
                stats.AppendLine("STATISTICS");
                stats.AppendLine(new string('─', 18));
                stats.AppendLine($"N:       {samples.Length:N0}");
                stats.AppendLine($"Mean:    {mean:N2}");
                stats.AppendLine($"Std Dev: {stdDev:N2}");
                stats.AppendLine($"Min:     {min:N2}");
                stats.AppendLine($"Max:     {max:N2}");
                stats.AppendLine($"Median:  {median:N2}");
                stats.AppendLine();
                stats.AppendLine("95% CONFIDENCE");
                stats.AppendLine(new string('─', 18));
                stats.AppendLine($"Low:     {mean - ciHalfWidth:N2}");
                stats.AppendLine($"High:    {mean + ciHalfWidth:N2}");
                // Shown with four decimals, since the half-width is often much smaller than the
                // values themselves.
                stats.AppendLine($"±        {ciHalfWidth:N4}");
                stats.AppendLine();
                stats.AppendLine("PERCENTILES");
                stats.AppendLine(new string('─', 18));
                stats.AppendLine($"  5%:    {p5:N2}");
                stats.AppendLine($" 25%:    {p25:N2}");
                stats.AppendLine($" 50%:    {median:N2}");
                stats.AppendLine($" 75%:    {p75:N2}");
                stats.AppendLine($" 95%:    {p95:N2}");

                statsBox.Text = stats.ToString();
            }
            else
            {
                statsBox.Text = "No simulation data available.\n\nSimulation requires ModelRisk integration.";
            }

            statsPanel.Controls.Add(statsBox);

            // Right panel: histogram
            _histogramPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
            };
            // The histogram is not cached: each repaint, such as after a resize, recomputes bins
            // for the current panel size.
            _histogramPanel.Paint += OnHistogramPaint;

            // Bottom buttons
            var btnPanel = new Panel { Dock = DockStyle.Bottom, Width = ClientSize.Width, Height = 40 };
            var exportBtn = new Button
            {
                Text = "Export to Excel",
                Width = 120,
                Location = new Point(14, 6),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
            };
            // With no callback the click is ignored. A failing callback shows its message in an
            // error box and leaves the label unchanged, and success shows "Exported!" for 1.5
            // seconds.
            exportBtn.Click += (_, _) =>
            {
                if (_exportCallback != null)
                {
                    try
                    {
                        _exportCallback();
                        exportBtn.Text = "Exported!";
                        var timer = new System.Windows.Forms.Timer { Interval = 1500 };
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
                        MessageBox.Show($"Export failed: {ex.Message}", "Export Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            };
            var closeBtn = new Button
            {
                Text = "Close",
                Width = 80,
                DialogResult = DialogResult.Cancel,
                Location = new Point(ClientSize.Width - 92, 6),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            };
            CancelButton = closeBtn;

            btnPanel.Controls.AddRange(new Control[] { exportBtn, closeBtn });

            // Layout: histogram first (so Fill dock fills remaining space), then stats, then buttons
            Controls.Add(_histogramPanel);
            // Added after the Fill panel, so it docks left first and the histogram gets the
            // remaining space.
            Controls.Add(statsPanel);
            Controls.Add(btnPanel);
        }

        /// <summary>
        /// Draws the axes, bars, a dashed mean line with its label, the min and max axis labels,
        /// and a title, all inside a 40-pixel margin.
        /// </summary>
        private void OnHistogramPaint(object? sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            var rect = _histogramPanel.ClientRectangle;
            int padding = 40;

            if (_samples.Length == 0)
            {
                using var grayFont = new Font("Segoe UI", 11f);
                TextRenderer.DrawText(g, "No data to display",
                    grayFont, rect, Color.Gray,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }

            int width = rect.Width - padding * 2;
            int height = rect.Height - padding * 2;

            // Draws nothing at all, not even axes, when the plot area is under 50 pixels, that is,
            // when the panel is under 130 pixels wide or tall.
            if (width < 50 || height < 50) return;

            // Build histogram
            int numBins = Math.Min(30, Math.Max(10, (int)Math.Sqrt(_samples.Length)));
            // The bin count set above is √N clamped to 10–30: N = 400 gives 20, N = 50 gives 7,
            // raised to 10, and N = 10000 gives 100, capped at 30.
            double min = _samples.Min();
            double max = _samples.Max();
            double range = max - min;
            // When all samples are equal, range is forced to 1 so `binWidth` is not zero. Every
            // sample then lands in bin 0.
            if (range < 1e-10) range = 1;

            double binWidth = range / numBins;
            int[] bins = new int[numBins];

            foreach (var x in _samples)
            {
                // Example: min 0, max 100, 10 bins gives `binWidth` 10, so x = 35 goes to bin 3. x
                // = 100 computes 10 and is clamped into the last bin, 9.
                int binIdx = (int)((x - min) / binWidth);
                if (binIdx >= numBins) binIdx = numBins - 1;
                if (binIdx < 0) binIdx = 0;
                bins[binIdx]++;
            }

            int maxBin = bins.Max();
            // Guards the division below. Since `_samples` is non-empty here, some bin always has a
            // count anyway.
            if (maxBin == 0) maxBin = 1;

            // Draw axes
            using var axisPen = new Pen(Color.FromArgb(160, 160, 165), 1);
            // The vertical axis sits at the left margin and the horizontal axis at the bottom
            // margin.
            g.DrawLine(axisPen, padding, padding, padding, rect.Height - padding);
            g.DrawLine(axisPen, padding, rect.Height - padding, rect.Width - padding, rect.Height - padding);

            // Draw bars
            double barStep = (double)width / numBins;
            using var barBrush = new SolidBrush(Color.FromArgb(180, 0, 120, 212));
            using var barBorder = new Pen(Color.FromArgb(0, 90, 180), 0.5f);

            for (int i = 0; i < numBins; i++)
            {
                // Heights are scaled so the fullest bin spans the whole plot height. Each bar's x
                // comes from the fractional step, so rounding does not build up across bars. Width
                // is one pixel less than the step to leave a gap, but never below 1.
                int barHeight = (int)((double)height * bins[i] / maxBin);
                int bx = padding + (int)(i * barStep);
                int bw = Math.Max(1, (int)barStep - 1);
                int bt = rect.Height - padding - barHeight;

                var barRect = new Rectangle(bx, bt, bw, barHeight);
                g.FillRectangle(barBrush, barRect);
                g.DrawRectangle(barBorder, barRect);
            }

            // Draw mean line
            double mean = _samples.Average();
            // Maps the mean linearly onto the x axis. With mean 25, min 0, range 100 and width
            // 400, `meanX` = 40 + 100 = 140. With identical samples, mean equals min and the line
            // sits on the left axis.
            float meanX = padding + (float)((mean - min) / range * width);
            using var meanPen = new Pen(Color.FromArgb(200, 220, 60, 60), 2);
            meanPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
            g.DrawLine(meanPen, meanX, padding, meanX, rect.Height - padding);

            // Draw mean label
            using var meanLabelFont = new Font("Segoe UI", 7f, FontStyle.Italic);
            TextRenderer.DrawText(g, $"Mean={mean:N1}",
                meanLabelFont,
                new Point((int)meanX + 3, padding + 2),
                Color.FromArgb(200, 60, 60));

            // X axis labels
            using var axisLabelFont = new Font("Segoe UI", 7.5f);
            // Only the two ends of the x axis are labelled, rounded to whole numbers.
            string minStr = min.ToString("N0");
            string maxStr = max.ToString("N0");
            TextRenderer.DrawText(g, minStr, axisLabelFont,
                new Point(padding - 5, rect.Height - padding + 4),
                Color.Gray);
            // Drawn 20 pixels left of the axis end, so short labels stay inside the panel.
            TextRenderer.DrawText(g, maxStr, axisLabelFont,
                new Point(rect.Width - padding - 20, rect.Height - padding + 4),
                Color.Gray);

            // Title
            using var titleFont = new Font("Segoe UI", 10f, FontStyle.Bold);
            TextRenderer.DrawText(g, "Distribution", titleFont,
                new Point(padding, 8),
                Color.FromArgb(50, 50, 60));
        }
    }
}
