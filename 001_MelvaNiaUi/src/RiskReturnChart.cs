/*
 * A modal WinForms dialog plots each strategy in a RiskReturnResult as a point, with standard
 * deviation on the x-axis and expected value on the y-axis. It joins the Frontier entries with a
 * line, stars the first strategy flagged IsOptimal, and fills a side panel with a legend and
 * summary figures. ShowChart creates the form inside a system-aware DPI context and shows it
 * modally, while the constructor only lays out panels and wires up event handlers. OnChartPaint
 * and OnLegendPaint recompute scales, fonts and label layout from the read-only _result on every
 * paint, so no drawing state carries over between paints. Both paint handlers share DrawStar and
 * FormatStrategyLabel.
 */
using MelvaNia.Core;

namespace MelvaNia.Ui;

/// <summary>
/// Displays a risk-return scatter chart showing Pareto-optimal strategies and the efficient frontier.
/// X-axis = Risk (Standard Deviation), Y-axis = Expected Value.
/// </summary>
public sealed class RiskReturnChart : ChartBase
{
    /// <summary>
    /// Never null, because the constructor throws otherwise; its Strategies, Frontier and
    /// DecisionPoints collections drive everything drawn on both panels.
    /// </summary>
    private readonly RiskReturnResult _result;
    private readonly string _modelName;
    private readonly Panel _chartPanel;
    private readonly Panel _legendPanel;

    private static readonly Color FrontierColor = Color.FromArgb(68, 114, 196);
    private static readonly Color DominatedColor = Color.FromArgb(190, 190, 195);
    private static readonly Color OptimalColor = Color.FromArgb(220, 80, 60);
    /// <summary>
    /// The first argument is alpha, so the connecting line is a see-through version of
    /// FrontierColor (alpha 120 of 255).
    /// </summary>
    private static readonly Color FrontierLineColor = Color.FromArgb(120, 68, 114, 196);

    public static void ShowChart(RiskReturnResult result, string modelName,
        string title = "Risk-Return Frontier", IWin32Window? owner = null)
    {
        // The form is created, shown and disposed inside the callback, so its whole modal lifetime
        // runs in the system-aware DPI context; ShowDialog blocks until the form closes.
        DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var form = new RiskReturnChart(result, modelName, title);
            form.ShowDialog(owner);
        });
    }

    public RiskReturnChart(RiskReturnResult result, string modelName,
        string title = "Risk-Return Frontier")
    {
        // modelName is not checked; a null value interpolates as empty text in the chart title.
        _result = result ?? throw new ArgumentNullException(nameof(result));
        _modelName = modelName;

        Text = title;
        Size = new Size(850, 600);
        MinimumSize = new Size(500, 350);
        KeyPreview = true;
        // KeyPreview lets the form see F1 before the focused child control does, and Handled stops
        // the key from going any further.
        KeyDown += (_, args) =>
        {
            if (args.KeyCode == Keys.F1)
            {
                args.Handled = true;
                MelvaNia.Ui.Common.HelpLauncher.Open("analysis/strategy-table.html");
            }
        };

        _chartPanel = ChartBase.CreateChartPanel();
        _chartPanel.Paint += OnChartPaint;

        _legendPanel = new Panel
        {
            Dock = DockStyle.Right,
            Width = 220,
            BackColor = Color.FromArgb(248, 248, 250),
            Padding = new Padding(8),
        };
        _legendPanel.Paint += OnLegendPaint;
        _legendPanel.Resize += (_, __) => _legendPanel.Invalidate();

        var closeButton = new Button
        {
            Text = "Close",
            Width = 80,
            Height = 28,
            DialogResult = DialogResult.Cancel,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
        };
        // With CancelButton set, Escape clicks Close, and the button's DialogResult ends
        // ShowDialog.
        CancelButton = closeButton;

        var bottomPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Width = ClientSize.Width,
            Height = 40,
            BackColor = Color.White,
        };
        // The bottom panel's width is taken from ClientSize at construction. The Right/Bottom
        // anchor then keeps the button 12 px from the right edge once docking resizes the panel.
        // For example, a 40 px panel and a 28 px button give a top offset of 6.
        closeButton.Location = new Point(bottomPanel.Width - closeButton.Width - 12, (bottomPanel.Height - closeButton.Height) / 2);
        bottomPanel.Controls.Add(closeButton);

        // Controls added later sit lower in z-order and are docked first. The bottom strip
        // therefore spans the full width, and the legend takes the right side above it.
        Controls.Add(_chartPanel);
        Controls.Add(_legendPanel);
        Controls.Add(bottomPanel);
    }

    private void OnChartPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        var panel = _chartPanel.ClientRectangle;

        int topMargin = 50;
        int bottomMargin = 60;

        // With no strategies, the Min/Max calls below would throw on an empty sequence, so only a
        // centred message is drawn.
        if (_result.Strategies.Count == 0)
        {
            using var emptyFont = new Font("Segoe UI", 11f);
            TextRenderer.DrawText(g, "No strategies to display", emptyFont, panel, Color.Gray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        using var tickFont = new Font("Segoe UI", 7.5f);
        using var axisFont = new Font("Segoe UI", 9f);
        using var titleFont = new Font("Segoe UI", 12f, FontStyle.Bold);

        // Compute data range from all strategies
        double xMin = _result.Strategies.Min(s => s.StandardDeviation);
        double xMax = _result.Strategies.Max(s => s.StandardDeviation);
        double yMin = _result.Strategies.Min(s => s.ExpectedValue);
        double yMax = _result.Strategies.Max(s => s.ExpectedValue);

        double xRange = xMax - xMin;
        double yRange = yMax - yMin;

        // Avoid zero ranges
        if (xRange < 1e-10) { xMin -= 1; xMax += 1; xRange = 2; }
        if (yRange < 1e-10) { yMin -= 0.5; yMax += 0.5; yRange = 1; }

        // Add padding
        xMin -= xRange * 0.1;
        xMax += xRange * 0.1;
        yMin -= yRange * 0.05;
        yMax += yRange * 0.05;

        // Clamp to non-negative risk
        if (xMin < 0) xMin = 0;
        // The ranges are recomputed because padding and clamping moved the bounds, and ToX/ToY
        // divide by these values.
        xRange = xMax - xMin;
        yRange = yMax - yMin;

        // Y-axis labels dimensions
        int tickH = (int)Math.Ceiling(axisFont.GetHeight(g));
        int nYTicks = 5;
        int yLabelW = 0;
        // All six tick labels (i = 0..5) are measured with the exact "N1" text drawn later, so the
        // widest one sets the left margin.
        for (int i = 0; i <= nYTicks; i++)
        {
            double val = yMin + yRange * i / nYTicks;
            int w = TextRenderer.MeasureText(g, val.ToString("N1"), tickFont).Width;
            if (w > yLabelW) yLabelW = w;
        }

        int yLabelStartX = tickH + 6;
        int leftMargin = yLabelStartX + yLabelW + 8;
        // The left margin never drops below 70 px, even for short labels.
        leftMargin = Math.Max(leftMargin, 70);

        // Conservative X-axis margins
        int nXTicks = 5;
        int maxXTickLabelW = 0;
        for (int i = 0; i <= nXTicks; i++)
        {
            double val = xMin + xRange * i / nXTicks;
            int w = TextRenderer.MeasureText(g, val.ToString("N1"), tickFont).Width;
            if (w > maxXTickLabelW) maxXTickLabelW = w;
        }
        int halfXLabelW = maxXTickLabelW / 2;
        // The last x tick label is centred on the right edge of the plot, so half the widest label
        // must fit in the right margin.
        int rightMargin = Math.Max(halfXLabelW + 5, 20);

        int chartW = panel.Width - leftMargin - rightMargin;
        int chartH = panel.Height - topMargin - bottomMargin;

        // When the panel is too small, nothing further is drawn, including the title and axes.
        if (chartW < 50 || chartH < 50) return;

        // Helper functions
        float ToX(double val) => leftMargin + (float)((val - xMin) / xRange * chartW);
        float ToY(double val) => topMargin + chartH - (float)((val - yMin) / yRange * chartH);

        // Title
        string chartTitle = $"Risk-Return Frontier — {_modelName}";
        var titleSize = TextRenderer.MeasureText(g, chartTitle, titleFont);
        TextRenderer.DrawText(g, chartTitle, titleFont,
            new Point(leftMargin + (chartW - titleSize.Width) / 2, 8),
            Color.FromArgb(50, 50, 60));

        // Grid and axes
        using var gridPen = new Pen(Color.FromArgb(230, 230, 235), 1f);
        using var axisPen = new Pen(Color.FromArgb(160, 160, 165), 1f);
        // yTickH is used to centre each y label's rectangle vertically on its gridline.
        int yTickH = TextRenderer.MeasureText(g, "0", tickFont).Height;

        // Y-axis ticks
        for (int i = 0; i <= nYTicks; i++)
        {
            double val = yMin + yRange * i / nYTicks;
            float y = ToY(val);
            g.DrawLine(gridPen, leftMargin, y, leftMargin + chartW, y);
            string label = val.ToString("N1");
            TextRenderer.DrawText(g, label, tickFont,
                new Rectangle(yLabelStartX, (int)y - yTickH / 2, leftMargin - yLabelStartX - 4, yTickH),
                Color.Gray, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }

        // X-axis ticks
        for (int i = 0; i <= nXTicks; i++)
        {
            double val = xMin + xRange * i / nXTicks;
            float x = ToX(val);
            g.DrawLine(gridPen, x, topMargin, x, topMargin + chartH);
            string label = val.ToString("N1");
            int w = TextRenderer.MeasureText(g, label, tickFont).Width;
            TextRenderer.DrawText(g, label, tickFont, new Point((int)x - w / 2, topMargin + chartH + 5), Color.Gray);
        }

        // Axes lines
        g.DrawLine(axisPen, leftMargin, topMargin, leftMargin, topMargin + chartH);
        g.DrawLine(axisPen, leftMargin, topMargin + chartH, leftMargin + chartW, topMargin + chartH);

        // Draw frontier line (connecting frontier points)
        if (_result.Frontier.Count >= 2)
        {
            using var frontierPen = new Pen(FrontierLineColor, 2f);
            var frontierPoints = _result.Frontier.Select(s => new PointF(ToX(s.StandardDeviation), ToY(s.ExpectedValue))).ToArray();
            g.DrawLines(frontierPen, frontierPoints);
        }

        // Draw dominated strategies first (behind frontier)
        using var dominatedBrush = new SolidBrush(DominatedColor);
        foreach (var s in _result.Strategies)
        {
            // Only non-Pareto strategies are drawn in this pass, first, so the frontier markers
            // painted afterwards sit on top.
            if (s.IsPareto) continue;
            float x = ToX(s.StandardDeviation);
            float y = ToY(s.ExpectedValue);
            g.FillEllipse(dominatedBrush, x - 4, y - 4, 8, 8);
            using var outlinePen = new Pen(Color.FromArgb(160, 160, 165), 0.5f);
            g.DrawEllipse(outlinePen, x - 4, y - 4, 8, 8);
        }

        // Draw frontier points
        using var frontierBrush = new SolidBrush(FrontierColor);
        foreach (var s in _result.Frontier)
        {
            // The optimal frontier entry gets no dot, because the star drawn next marks its
            // position instead.
            if (s.IsOptimal) continue; // drawn later with star
            float x = ToX(s.StandardDeviation);
            float y = ToY(s.ExpectedValue);
            g.FillEllipse(frontierBrush, x - 5, y - 5, 10, 10);
        }

        // Draw optimal star
        var optimal = _result.Strategies.FirstOrDefault(s => s.IsOptimal);
        if (optimal != null)
        {
            float x = ToX(optimal.StandardDeviation);
            float y = ToY(optimal.ExpectedValue);
            DrawStar(g, x, y, 8f, OptimalColor);
        }

        // Frontier labels (strategy names at frontier points)
        using var labelFont = new Font("Segoe UI", 7f);
        // drawnRects accumulates every placed label rectangle, so each new frontier label is
        // tested against all earlier ones.
        var drawnRects = new List<Rectangle>();
        foreach (var s in _result.Frontier)
        {
            float x = ToX(s.StandardDeviation);
            float y = ToY(s.ExpectedValue);
            string label = FormatStrategyLabel(s);
            var sz = TextRenderer.MeasureText(g, label, labelFont);

            int labelX = (int)x + 8;
            int labelY = (int)y - 6;

            // Collision avoidance
            var candidate = new Rectangle(labelX, labelY, sz.Width, sz.Height);
            // A colliding label moves down by its height plus 2 px. There are up to eight moves,
            // and the position after the eighth move is used without being checked.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                if (!drawnRects.Any(r => r.IntersectsWith(candidate))) break;
                labelY += sz.Height + 2;
                candidate = new Rectangle(labelX, labelY, sz.Width, sz.Height);
            }

            TextRenderer.DrawText(g, label, labelFont, new Point(labelX, labelY), Color.FromArgb(80, 80, 90));
            drawnRects.Add(candidate);
        }

        // Axis labels
        string xLabel = "Risk (Standard Deviation)";
        var xSz = TextRenderer.MeasureText(g, xLabel, axisFont);
        TextRenderer.DrawText(g, xLabel, axisFont,
            new Point(leftMargin + (chartW - xSz.Width) / 2, topMargin + chartH + 28),
            Color.FromArgb(80, 80, 90));

        string yLabel = "Expected Value ($)";
        // The origin moves to the middle of the left strip and is rotated -90°, so the text reads
        // bottom to top. Drawing at x = -width/2 centres it along the axis.
        g.TranslateTransform(tickH / 2 + 2, (float)(topMargin + chartH / 2));
        g.RotateTransform(-90);
        using var yLabelBrush = new SolidBrush(Color.FromArgb(80, 80, 90));
        var yLabelSz = g.MeasureString(yLabel, axisFont);
        g.DrawString(yLabel, axisFont, yLabelBrush, -yLabelSz.Width / 2, 0);
        // Resetting leaves the paint Graphics without the rotation and translation.
        g.ResetTransform();
    }

    private void OnLegendPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        using var legendFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        using var legendSmallFont = new Font("Segoe UI", 8.5f);
        using var small = new Font("Segoe UI", 8f);
        using var infoFont = new Font("Segoe UI", 8f);

        // lx is the legend's client width and bounds both the separator lines and the clipped
        // strategy names.
        int lx = _legendPanel.ClientSize.Width;
        int y = 12;

        TextRenderer.DrawText(g, "Legend", legendFont, new Point(8, y), Color.FromArgb(50, 50, 60));
        y += 26;

        // Frontier dot
        using var fb = new SolidBrush(FrontierColor);
        g.FillEllipse(fb, 12, y + 2, 10, 10);
        TextRenderer.DrawText(g, "Efficient Frontier", legendSmallFont, new Point(28, y), Color.FromArgb(60, 60, 70));
        y += 22;

        // Dominated dot
        using var db = new SolidBrush(DominatedColor);
        g.FillEllipse(db, 12, y + 2, 10, 10);
        TextRenderer.DrawText(g, "Dominated", legendSmallFont, new Point(28, y), Color.FromArgb(60, 60, 70));
        y += 22;

        // Optimal star
        DrawStar(g, 17, y + 7, 6, OptimalColor);
        TextRenderer.DrawText(g, "EV-Optimal", legendSmallFont, new Point(28, y), Color.FromArgb(60, 60, 70));
        y += 30;

        // Separator
        using var sep = new Pen(Color.FromArgb(210, 210, 215), 1f);
        g.DrawLine(sep, 8, y, lx - 8, y);
        y += 10;

        // Summary info
        TextRenderer.DrawText(g, "Summary", legendFont, new Point(8, y), Color.FromArgb(50, 50, 60));
        y += 24;

        int total = _result.Strategies.Count;
        int frontierCount = _result.Frontier.Count;
        var best = _result.Strategies.FirstOrDefault(s => s.IsOptimal);

        TextRenderer.DrawText(g, $"Strategies: {total}", small, new Point(12, y), Color.FromArgb(80, 80, 90));
        y += 18;
        TextRenderer.DrawText(g, $"Frontier: {frontierCount}", small, new Point(12, y), Color.FromArgb(80, 80, 90));
        y += 18;
        if (best != null)
        {
            TextRenderer.DrawText(g, $"Best EV: {best.ExpectedValue:N2}", small, new Point(12, y), Color.FromArgb(80, 80, 90));
            y += 18;
            TextRenderer.DrawText(g, $"  Risk (σ): {best.StandardDeviation:N2}", small, new Point(12, y), Color.FromArgb(80, 80, 90));
            y += 22;
        }

        // Frontier strategy list
        if (_result.Frontier.Count > 0)
        {
            g.DrawLine(sep, 8, y, lx - 8, y);
            y += 10;
            TextRenderer.DrawText(g, "Frontier Strategies", legendFont, new Point(8, y), Color.FromArgb(50, 50, 60));
            y += 24;

            // Each entry takes 36 px. The loop stops once fewer than 30 px remain, and any
            // remaining frontier strategies are left off without a marker.
            for (int i = 0; i < _result.Frontier.Count && y < _legendPanel.ClientSize.Height - 30; i++)
            {
                var s = _result.Frontier[i];
                string name = FormatStrategyLabel(s);
                string info = $"EV={s.ExpectedValue:N1}  σ={s.StandardDeviation:N1}";

                // Names are cut to one line with an ellipsis inside lx - 24 px. The optimal entry
                // is coloured like the star.
                TextRenderer.DrawText(g, name, small, new Rectangle(12, y, lx - 24, 16),
                    s.IsOptimal ? OptimalColor : FrontierColor, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                y += 16;
                TextRenderer.DrawText(g, info, infoFont, new Point(16, y), Color.FromArgb(120, 120, 130));
                y += 20;
            }
        }
    }

    /// <summary>Draws a 5-pointed star centered at (cx, cy).</summary>
    private static void DrawStar(Graphics g, float cx, float cy, float radius, Color color)
    {
        // The ten vertices alternate between outer and inner radius (45% of the outer). They start
        // at π/2 (straight up) and step by π/5 (36°). Subtracting the sine flips the y direction
        // for screen coordinates.
        var points = new PointF[10];
        double innerRadius = radius * 0.45;
        for (int i = 0; i < 10; i++)
        {
            double angle = Math.PI / 2 + i * Math.PI / 5;
            double r = i % 2 == 0 ? radius : innerRadius;
            points[i] = new PointF(
                cx + (float)(r * Math.Cos(angle)),
                cy - (float)(r * Math.Sin(angle)));
        }
        using var brush = new SolidBrush(color);
        g.FillPolygon(brush, points);
    }

    /// <summary>Cleans up strategy choice names for display.</summary>
    private string FormatStrategyLabel(StrategyRiskReturn s)
    {
        // When there are no decision points, every strategy gets the same "Default" label.
        if (_result.DecisionPoints.Count == 0)
            return "Default";

        var parts = new List<string>();
        foreach (var dp in _result.DecisionPoints)
        {
            // Choices are listed in DecisionPoints order. Decisions that are missing from the
            // strategy's Choices are skipped without a placeholder.
            if (s.Strategy.Choices.TryGetValue(dp.DecisionName, out var choice))
                parts.Add(choice);
        }
        var combined = string.Join(", ", parts);
        // Text longer than 25 characters keeps its first 23 characters plus "..". For example, a
        // 30-character label becomes 25 characters.
        return combined.Length > 25 ? combined[..23] + ".." : combined;
    }
}
