/*
 * Draws a modal cumulative risk chart for one or more named risk profiles, with each profile drawn
 * as a step curve of cumulative probability against payoff. The static helpers build the form
 * inside DpiHelper.RunInSystemAwareDpiContext and show it as a dialog. The constructor only lays
 * out a fill panel and a bottom Close panel. All drawing happens in the panel's Paint handler,
 * which recomputes the layout and a shared payoff range from the current panel size on every
 * repaint. It then draws every profile against the same axes, along with per-profile
 * expected-value markers and, for more than one profile, a legend.
 */
using MelvaNia.Core;

namespace MelvaNia.Ui;

/// <summary>Cumulative risk profile chart: sorted payoffs vs cumulative probability (step ogive).</summary>
public sealed class CumulativeRiskChart : ChartBase
{
    /// <summary>
    /// Keys are the series names shown in the EV labels and the legend; the dictionary's
    /// enumeration order sets each series' colour and the vertical stacking of its EV label.
    /// </summary>
    private readonly Dictionary<string, RiskProfile> _profiles;
    private readonly Panel _chartPanel;

    /// <summary>Static helper: single cumulative risk profile.</summary>
    public static void ShowChart(RiskProfile profile, string title = "Cumulative Risk Profile", IWin32Window? owner = null)
    {
        // Wraps the single profile under the key "Entire Model"; with a count of 1 no legend space
        // is reserved and the EV label omits the key.
        ShowChart(new Dictionary<string, RiskProfile> { ["Entire Model"] = profile }, title, owner);
    }

    /// <summary>Static helper: multiple cumulative risk profiles overlaid.</summary>
    public static void ShowChart(Dictionary<string, RiskProfile> profiles, string title = "Cumulative Risk Profile", IWin32Window? owner = null)
    {
        // The form is created, shown modally and disposed entirely inside this callback, so its
        // whole lifetime falls within that call.
        DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var frm = new CumulativeRiskChart(profiles, title);
            frm.ShowDialog(owner);
        });
    }

    public CumulativeRiskChart(Dictionary<string, RiskProfile> profiles, string title = "Cumulative Risk Profile")
    {
        // A null dictionary is rejected here rather than failing later inside the paint handler.
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        Text = title;
        Size = new Size(960, 620);
        MinimumSize = new Size(600, 400);

        _chartPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        _chartPanel.Paint += OnChartPaint;

        // DialogResult.Cancel together with CancelButton lets both the button and the Esc key end
        // ShowDialog without a click handler.
        var btnClose = new Button { Text = "Close", Width = 80, Height = 28, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        // The button is placed within the bottom panel, which starts at the form's client width;
        // the bottom-right anchor then keeps it at that offset as the form resizes.
        btnClose.Location = new Point(ClientSize.Width - 92, 6);
        CancelButton = btnClose;

        var btnPanel = new Panel { Dock = DockStyle.Bottom, Width = ClientSize.Width, Height = 40, BackColor = Color.White };
        btnPanel.Controls.Add(btnClose);

        Controls.Add(_chartPanel);
        Controls.Add(btnPanel);
    }

    /// <summary>
    /// Series colours are picked by index modulo the array length, so with six entries a seventh
    /// profile reuses the first colour.
    /// </summary>
    private static readonly Color[] SeriesColors = {
        Color.FromArgb(68, 114, 196), Color.FromArgb(237, 125, 49),
        Color.FromArgb(165, 165, 165), Color.FromArgb(255, 192, 0),
        Color.FromArgb(91, 155, 213), Color.FromArgb(112, 173, 71)
    };

    private void OnChartPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var panel = _chartPanel.ClientRectangle;

        int leftMargin = 80, rightMargin = 30, topMargin = 48, bottomMargin = 56;
        // The legend strip sits below the bottom margin and is only reserved when two or more
        // profiles are overlaid.
        int legendH = _profiles.Count > 1 ? 48 : 0;
        int chartW = panel.Width - leftMargin - rightMargin;
        int chartH = panel.Height - topMargin - bottomMargin - legendH;
        // A plot area smaller than 50 px in either direction is left blank rather than drawn with
        // negative or cramped sizes.
        if (chartW < 50 || chartH < 50) return;

        // Compute global X/Y ranges across all profiles
        double globalXMin = double.MaxValue, globalXMax = double.MinValue;
        // Each non-empty profile is sorted only to read its smallest and largest payoff; empty
        // profiles add nothing to the shared range.
        foreach (var kv in _profiles)
        {
            if (kv.Value.Entries.Count == 0) continue;
            var sorted = kv.Value.Entries.OrderBy(e2 => e2.Payoff).ToList();
            if (sorted.First().Payoff < globalXMin) globalXMin = sorted.First().Payoff;
            if (sorted.Last().Payoff > globalXMax) globalXMax = sorted.Last().Payoff;
        }
        // Min still exceeding max means no entry was seen at all, either because every profile is
        // empty or because the dictionary has none.
        if (globalXMin > globalXMax)
        {
            using var noDataFont = new Font("Segoe UI", 11f);
            TextRenderer.DrawText(g, "No data to display", noDataFont, panel, Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        // Example: payoffs spanning -100..300 give xRange 400, so 5% padding widens the axis to
        // -120..320 with xRange 440. A single payoff of 50 first gets xRange 1, giving an axis of
        // 49.95..50.05.
        double xRange = globalXMax - globalXMin;
        if (xRange < 1e-10) xRange = 1;
        // Add small padding
        globalXMin -= xRange * 0.05;
        globalXMax += xRange * 0.05;
        xRange = globalXMax - globalXMin;

        // Example: with an axis of -120..320, chartW 800 and leftMargin 80, a payoff of 100 maps
        // to 80 + 220/440 * 800 = 480.
        float ToX(double val) => leftMargin + (float)((val - globalXMin) / xRange * chartW);
        // Probability 0 lands on the x-axis and 1 on the top margin; with chartH 300, 0.5 maps to
        // 48 + 300 - 150 = 198.
        float ToY(double val) => topMargin + chartH - (float)(val * chartH); // 0-1 cumulative probability

        using var titleFont = new Font("Segoe UI", 13f, FontStyle.Bold);
        const string chartTitle = "Cumulative Risk Profile";
        var titleSize = TextRenderer.MeasureText(chartTitle, titleFont);
        TextRenderer.DrawText(g, chartTitle, titleFont,
            new Point(leftMargin + (chartW - titleSize.Width) / 2, 10),
            Color.FromArgb(50, 50, 60));

        using var gridPen = new Pen(Color.FromArgb(235, 235, 240), 1f);
        using var axisPen = new Pen(Color.FromArgb(140, 140, 150), 1.2f);
        using var tickFont = new Font("Segoe UI", 7.5f);

        // Horizontal grid + Y labels (0% to 100%)
        for (int i = 0; i <= 5; i++)
        {
            // Six labels from 0% to 100% in 20% steps; no grid line is drawn at 0% because the
            // x-axis is drawn there.
            double pct = i / 5.0;
            float py = ToY(pct);
            if (i > 0) g.DrawLine(gridPen, leftMargin, py, leftMargin + chartW, py);
            string lbl = $"{pct * 100:N0}%";
            var sz = TextRenderer.MeasureText(lbl, tickFont);
            TextRenderer.DrawText(g, lbl, tickFont,
                new Point(leftMargin - sz.Width - 2, (int)py - sz.Height / 2),
                Color.FromArgb(90, 90, 100));
        }

        // Vertical grid + X labels
        int vTicks = 6;
        for (int j = 0; j <= vTicks; j++)
        {
            // Labels divide the padded range into six equal intervals, so they generally fall
            // between data payoffs rather than on them.
            double val = globalXMin + xRange * j / vTicks;
            float px = ToX(val);
            // Only interior vertical grid lines are drawn; the first one would overlap the y-axis,
            // and the last one marks the right edge of the plot area.
            if (j > 0 && j < vTicks) g.DrawLine(gridPen, px, topMargin, px, topMargin + chartH);
            string lbl = val.ToString("N0");
            var sz = TextRenderer.MeasureText(lbl, tickFont);
            TextRenderer.DrawText(g, lbl, tickFont,
                new Point((int)px - sz.Width / 2, topMargin + chartH + 6),
                Color.FromArgb(90, 90, 100));
        }

        g.DrawLine(axisPen, leftMargin, topMargin, leftMargin, topMargin + chartH);
        g.DrawLine(axisPen, leftMargin, topMargin + chartH, leftMargin + chartW, topMargin + chartH);

        // Horizontal reference line at 50%
        float evY = ToY(0.5);
        // The semi-transparent dashed line marks the 50% cumulative level across the full width.
        using var refPen = new Pen(Color.FromArgb(100, 180, 180, 180), 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
        g.DrawLine(refPen, leftMargin, evY, leftMargin + chartW, evY);

        int seriesIdx = 0;
        foreach (var kv in _profiles)
        {
            var profile = kv.Value;
            var color = SeriesColors[seriesIdx % SeriesColors.Length];
            using var linePen = new Pen(color, 2.5f);
            using var dotBrush = new SolidBrush(color);

            // Probabilities are summed in ascending payoff order, so each point holds the total
            // probability of payoffs up to and including it; the top level therefore equals the
            // profile's probability total.
            var sorted = profile.Entries.OrderBy(e2 => e2.Payoff).ToList();
            var pts = new List<(double payoff, double cumProb)>();
            double cumProb = 0;
            foreach (var entry in sorted)
            {
                cumProb += entry.Probability;
                pts.Add((entry.Payoff, cumProb));
            }
            // The curve starts at the padded left edge at probability 0.
            float prevX = ToX(globalXMin), prevY = ToY(0);
            // Step ogive: horizontal-first segments
            for (int i = 0; i < pts.Count; i++)
            {
                // Example: entries (10, 0.3) and (20, 0.7) run along 0 to payoff 10, up to 0.3,
                // along to 20, then up to 1.0. Equal payoffs produce a zero-length horizontal step
                // with stacked rises.
                float cx = ToX(pts[i].payoff);
                float cy = ToY(pts[i].cumProb);
                // Horizontal segment to current X at previous cumProb
                g.DrawLine(linePen, prevX, prevY, cx, prevY);
                // Vertical segment to current cumProb
                g.DrawLine(linePen, cx, prevY, cx, cy);
                prevX = cx;
                prevY = cy;
            }
            // The final level is extended to the padded right edge.
            g.DrawLine(linePen, prevX, prevY, ToX(globalXMax), prevY);

            // Dots are drawn only for profiles with at most 30 points, where individual steps are
            // still distinguishable.
            if (pts.Count <= 30)
            {
                foreach (var (px, cumP) in pts)
                {
                    float cx = ToX(px), cy = ToY(cumP);
                    g.FillEllipse(dotBrush, cx - 3f, cy - 3f, 6f, 6f);
                }
            }

            // EV line for this profile
            float evx = ToX(profile.ExpectedValue);
            using var evPen = new Pen(Color.FromArgb(200, color), 1.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
            g.DrawLine(evPen, evx, topMargin, evx, topMargin + chartH);
            using var evFont = new Font("Segoe UI", 7.5f, FontStyle.Italic);
            string evLabel = _profiles.Count > 1 ? $"EV({kv.Key})={profile.ExpectedValue:N1}" : $"EV={profile.ExpectedValue:N1}";
            // Each series' EV label is offset 15 px lower than the previous one so overlapping EV
            // lines stay readable.
            TextRenderer.DrawText(g, evLabel, evFont,
                new Point((int)evx + 4, topMargin + 4 + seriesIdx * 15), color);

            seriesIdx++;
        }

        // Axis labels
        using var axisLabelFont = new Font("Segoe UI", 9.5f);
        string xAxisLabel = "Payoff ($)";
        var xLabelSize = TextRenderer.MeasureText(xAxisLabel, axisLabelFont);
        TextRenderer.DrawText(g, xAxisLabel, axisLabelFont,
            new Point(leftMargin + (chartW - xLabelSize.Width) / 2, topMargin + chartH + 32),
            Color.FromArgb(70, 70, 80));

        string yAxisLabel = "Cumulative Probability";
        using var yBrush = new SolidBrush(Color.FromArgb(70, 70, 80));
        var yLabelSize = g.MeasureString(yAxisLabel, axisLabelFont);
        // The origin is moved to the left margin at the vertical centre and rotated; drawing at
        // minus half the text width centres the vertical text on the chart height.
        g.TranslateTransform(16, topMargin + chartH / 2f);
        g.RotateTransform(-90);
        g.DrawString(yAxisLabel, axisLabelFont, yBrush, -yLabelSize.Width / 2, 0);
        g.ResetTransform();

        // Multi-series legend
        if (_profiles.Count > 1)
        {
            // The legend row sits inside the reserved legend strip, just below the bottom margin.
            int legendY = topMargin + chartH + bottomMargin + 4;
            using var legendFont = new Font("Segoe UI", 8.5f);
            int totalW = 0;
            foreach (var kv in _profiles)
            {
                var ls = TextRenderer.MeasureText(kv.Key, legendFont);
                totalW += ls.Width + 30;
            }
            // The legend is centred by first summing each name's width plus 30 px for its swatch
            // and gap.
            int lx = leftMargin + (chartW - totalW) / 2;
            seriesIdx = 0;
            foreach (var kv in _profiles)
            {
                // The colour index restarts at 0 and follows the same dictionary enumeration as
                // the series loop, so each swatch matches its curve.
                using var sb = new SolidBrush(SeriesColors[seriesIdx % SeriesColors.Length]);
                g.FillRectangle(sb, lx, legendY + 1, 12, 12);
                TextRenderer.DrawText(g, kv.Key, legendFont, new Point(lx + 16, legendY - 1), Color.FromArgb(60, 60, 70));
                var sz = TextRenderer.MeasureText(kv.Key, legendFont);
                lx += sz.Width + 30;
                seriesIdx++;
            }
        }
    }
}
