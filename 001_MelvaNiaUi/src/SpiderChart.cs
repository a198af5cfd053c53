/*
 * Converts one-way sensitivity results into series of percent change against expected value, and
 * shows them as line plots in a modal dialog next to a colour legend. FromSensitivityResults
 * builds the series. ShowChart constructs the dialog, whose constructor lays out a chart panel, a
 * legend panel and a bottom panel with a close button. Both paint handlers read the same `_series`
 * list and pick colours by series index, so each legend swatch matches its line. All layout is
 * recomputed from the current panel size on every paint.
 */
using MelvaNia.Core;

namespace MelvaNia.Ui;

/// <summary>
/// Spider graph: multiple one-way sensitivity relationships plotted on the same axes.
/// X-axis = % change from base value of each input.
/// Y-axis = Expected Value of the output.
/// </summary>
public sealed class SpiderChart : ChartBase
{
    /// <summary>
    /// Colours are picked by series index modulo 8, so the ninth series reuses the first colour.
    /// </summary>
    private static readonly Color[] LineColors = new[]
    {
        Color.FromArgb(68, 114, 196),
        Color.FromArgb(220, 80, 60),
        Color.FromArgb(80, 170, 80),
        Color.FromArgb(200, 150, 40),
        Color.FromArgb(150, 80, 200),
        Color.FromArgb(40, 180, 180),
        Color.FromArgb(220, 120, 60),
        Color.FromArgb(150, 150, 150),
    };

    /// <summary>One series on the spider chart: a variable name and its data points.</summary>
    public sealed record SpiderSeries(string Label, IReadOnlyList<SpiderPoint> Points);

    /// <summary>One data point: percent change from base, and expected value.</summary>
    public sealed record SpiderPoint(double PercentChange, double ExpectedValue);

    /// <summary>
    /// Held by reference rather than copied, so both paint handlers draw whatever the caller's list
    /// holds at repaint time.
    /// </summary>
    private readonly List<SpiderSeries> _series;
    private readonly double _baselineEV;
    private readonly Panel _chartPanel;
    private readonly Panel _legendPanel;

    /// <summary>
    /// Create spider data from sensitivity results.
    /// Each variable's input range is converted to % change from its midpoint (base value).
    /// </summary>
    public static List<SpiderSeries> FromSensitivityResults(
        IReadOnlyList<(string Name, OneWaySensitivityResult Result)> results)
    {
        var list = new List<SpiderSeries>();
        foreach (var (name, result) in results)
        {
            // The base is the midpoint of the input range: Min 80 and Max 120 give a base of 100,
            // so an input of 90 becomes -10%. Dividing by the absolute base keeps the sign tied to
            // direction: a base of -100 with an input of -90 gives +10%.
            double baseVal = (result.Input.MinValue + result.Input.MaxValue) / 2.0;
            // A percent change from a zero base is undefined, so such variables are dropped, and
            // the returned list can be shorter than `results`.
            if (Math.Abs(baseVal) < 1e-12)
            {
                continue;
            }

            // Points keep the order of `DataPoints`, which is the order DrawLines later connects
            // them in.
            var points = result.DataPoints.Select(dp => new SpiderPoint(
                PercentChange: (dp.InputValue - baseVal) / Math.Abs(baseVal) * 100.0,
                ExpectedValue: dp.ExpectedValue)).ToList();

            list.Add(new SpiderSeries(name, points));
        }

        return list;
    }

    /// <summary>Show the spider chart in a modal dialog.</summary>
    public static void ShowChart(
        List<SpiderSeries> series,
        double baselineEV,
        string title = "Spider Graph",
        IWin32Window? owner = null)
    {
        DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            // The dialog is disposed by `using` once ShowDialog returns.
            using var chart = new SpiderChart(series, baselineEV, title);
            chart.ShowDialog(owner);
        });
    }

    public SpiderChart(List<SpiderSeries> series, double baselineEV, string title = "Spider Graph")
    {
        // A null list throws here, but an empty list is accepted and shows the no-data message.
        _series = series ?? throw new ArgumentNullException(nameof(series));
        _baselineEV = baselineEV;
        Text = title;
        Size = new Size(850, 600);
        MinimumSize = new Size(500, 350);

        _chartPanel = CreateChartPanel();
        _chartPanel.Paint += OnChartPaint;

        _legendPanel = new Panel
        {
            Dock = DockStyle.Right,
            Width = 200,
            BackColor = Color.FromArgb(248, 248, 250),
            Padding = new Padding(8),
        };
        _legendPanel.Paint += OnLegendPaint;
        // Forces a full repaint on resize so ellipsis-truncated labels are redrawn for the new
        // width.
        _legendPanel.Resize += (_, _) => _legendPanel.Invalidate();

        var closeBtn = new Button
        {
            Text = "Close",
            Width = 80,
            Height = 28,
            DialogResult = DialogResult.Cancel,
            Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
        };
        // The button sits 12 px from the right and 10 px from the bottom of the 40 px bottom
        // panel; the bottom anchor keeps those offsets when the dialog is resized.
        closeBtn.Location = new Point(ClientSize.Width - 92, 40 - 38);
        // Escape triggers the close button, whose Cancel result closes the modal dialog.
        CancelButton = closeBtn;

        var bottomPanel = new Panel { Dock = DockStyle.Bottom, Width = ClientSize.Width, Height = 40, BackColor = Color.White };
        bottomPanel.Controls.Add(closeBtn);

        // WinForms docks controls in reverse add order, so the bottom panel, added last, takes the
        // full width before the legend takes the right side.
        Controls.Add(_chartPanel);
        Controls.Add(_legendPanel);
        Controls.Add(bottomPanel);
    }

    private void OnChartPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        Rectangle panelRect = _chartPanel.ClientRectangle;

        // DrawLines needs at least two points, so the chart falls back to a message when no series
        // has two.
        if (_series.Count == 0 || _series.All(s => s.Points.Count < 2))
        {
            using var noDataFont = new Font("Segoe UI", 11);
            TextRenderer.DrawText(g, "No sensitivity data to display", noDataFont, panelRect,
                Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        using var axisFont = new Font("Segoe UI", 7.5f);
        using var labelFont = new Font("Segoe UI", 9);

        // Compute data range across all series
        double xMin = _series.SelectMany(s => s.Points).Min(p => p.PercentChange);
        // The ranges include points from one-point series, even though those series are not drawn.
        double xMax = _series.SelectMany(s => s.Points).Max(p => p.PercentChange);
        double yMin = _series.SelectMany(s => s.Points).Min(p => p.ExpectedValue);
        double yMax = _series.SelectMany(s => s.Points).Max(p => p.ExpectedValue);

        double xRange = xMax - xMin;
        double yRange = yMax - yMin;

        // A flat x range is set to 1 only so the mapping avoids dividing by zero. A flat y range
        // is widened around the value: all values of 50 give 49.5 to 50.5 before padding.
        if (xRange < 1e-10) { xRange = 1; }
        if (yRange < 1e-10) { yMin -= 0.5; yMax += 0.5; yRange = 1; }

        // Pad y range slightly
        yMin -= yRange * 0.05;
        // Adds 5% on each side: 0 to 100 becomes -5 to 105, with yRange 110.
        yMax += yRange * 0.05;
        yRange = yMax - yMin;

        // Margins
        int yLabelHeight = (int)Math.Ceiling(labelFont.GetHeight(g)); // rotated title
        int topMargin = 50;
        int bottomMargin = 60;

        int maxYTextW = 0;
        int yTicks = 5;
        // Measures the widest y tick label with the same formula the gridlines use, so the margin
        // fits the labels actually drawn.
        for (int i = 0; i <= yTicks; i++)
        {
            double v = yMin + yRange * i / yTicks;
            int w = TextRenderer.MeasureText(g, v.ToString("N1"), axisFont).Width;
            if (w > maxYTextW) { maxYTextW = w; }
        }

        // The margin holds the title column, a 6 px gap, the widest label and 8 px before the
        // axis, with a minimum of 70.
        int leftMargin = yLabelHeight + 6 + maxYTextW + 8;
        leftMargin = Math.Max(leftMargin, 70);

        int maxXTextW = 0;
        int xTicks = 6;
        for (int i = 0; i <= xTicks; i++)
        {
            double v = xMin + xRange * i / xTicks;
            // The three format sections give "+12.5%" for positive values, "-12.5%" for negative
            // values and "0%" for zero.
            string label = $"{v:+0.0;-0.0;0}%";
            int w = TextRenderer.MeasureText(g, label, axisFont).Width;
            // Only half a label's width is kept because x labels are centred on their ticks, so
            // the rightmost label overhangs by half.
            if (w / 2 > maxXTextW) { maxXTextW = w / 2; }
        }

        int rightMargin = Math.Max(maxXTextW + 5, 20);
        int chartW = panelRect.Width - leftMargin - rightMargin;
        int chartH = panelRect.Height - topMargin - bottomMargin;

        // A panel too small for a 50 px plot area is left blank, without even the title.
        if (chartW < 50 || chartH < 50) { return; }

        // Title
        using var titleFont = new Font("Segoe UI", 12, FontStyle.Bold);
        string titleStr = "Spider Graph";
        var titleSize = TextRenderer.MeasureText(g, titleStr, titleFont);
        TextRenderer.DrawText(g, titleStr, titleFont,
            new Point(leftMargin + (chartW - titleSize.Width) / 2, 8), Color.FromArgb(50, 50, 60));

        // Gridlines
        using var gridPen = new Pen(Color.FromArgb(230, 230, 235));
        using var axisPen = new Pen(Color.FromArgb(160, 160, 165));

        // The height of one line of text, used to centre each y label on its gridline.
        int baseTextH = TextRenderer.MeasureText(g, "0", axisFont).Height;
        for (int i = 0; i <= yTicks; i++)
        {
            double v = yMin + yRange * i / yTicks;
            float y = ToPxY(v);
            g.DrawLine(gridPen, leftMargin, y, leftMargin + chartW, y);
            string lbl = v.ToString("N1");
            TextRenderer.DrawText(g, lbl, axisFont,
                new Rectangle(yLabelHeight + 6, (int)y - baseTextH / 2,
                              leftMargin - (yLabelHeight + 6) - 4, baseTextH),
                Color.Gray, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }

        for (int i = 0; i <= xTicks; i++)
        {
            double v = xMin + xRange * i / xTicks;
            float x = ToPxX(v);
            g.DrawLine(gridPen, x, topMargin, x, topMargin + chartH);
            string lbl = $"{v:+0.0;-0.0;0}%";
            int w = TextRenderer.MeasureText(g, lbl, axisFont).Width;
            TextRenderer.DrawText(g, lbl, axisFont,
                new Point((int)x - w / 2, topMargin + chartH + 5), Color.Gray);
        }

        // Baseline reference lines
        if (_baselineEV >= yMin && _baselineEV <= yMax)
        {
            using var basePen = new Pen(Color.FromArgb(150, 100, 100, 110), 1.5f);
            basePen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
            float basePy = ToPxY(_baselineEV);
            g.DrawLine(basePen, leftMargin, basePy, leftMargin + chartW, basePy);
        }

        // 0% X line
        if (xMin <= 0 && xMax >= 0)
        {
            using var basePen = new Pen(Color.FromArgb(150, 100, 100, 110), 1.5f);
            basePen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
            float basePx = ToPxX(0);
            g.DrawLine(basePen, basePx, topMargin, basePx, topMargin + chartH);
        }

        // Axes
        g.DrawLine(axisPen, leftMargin, topMargin, leftMargin, topMargin + chartH);
        g.DrawLine(axisPen, leftMargin, topMargin + chartH, leftMargin + chartW, topMargin + chartH);

        // Data lines
        for (int s = 0; s < _series.Count; s++)
        {
            var series = _series[s];
            if (series.Points.Count < 2) { continue; }

            // Indexing by `s`, including skipped series, keeps the colours aligned with the legend
            // rows.
            Color color = LineColors[s % LineColors.Length];
            using var linePen = new Pen(color, 2f);
            var pts = series.Points.Select(p => new PointF(ToPxX(p.PercentChange), ToPxY(p.ExpectedValue))).ToArray();

            g.DrawLines(linePen, pts);

            // Marker dots
            using var dotBrush = new SolidBrush(color);
            foreach (var pt in pts)
            {
                g.FillEllipse(dotBrush, pt.X - 2.5f, pt.Y - 2.5f, 5f, 5f);
            }
        }

        // X-axis title
        string xAxisTitle = "% Change from Base Value";
        var xTitleSize = TextRenderer.MeasureText(g, xAxisTitle, labelFont);
        TextRenderer.DrawText(g, xAxisTitle, labelFont,
            new Point(leftMargin + (chartW - xTitleSize.Width) / 2,
                      topMargin + chartH + 28), Color.FromArgb(80, 80, 90));

        // Y-axis title (rotated)
        string yAxisTitle = "Expected Value ($)";
        // Moves the origin into the title column at the plot's mid-height and rotates it so the
        // text reads bottom to top. Drawing at minus half the text width centres the title on the
        // plot.
        g.TranslateTransform(yLabelHeight / 2 + 2, topMargin + chartH / 2);
        g.RotateTransform(-90);
        using var yTitleBrush = new SolidBrush(Color.FromArgb(80, 80, 90));
        var yTitleSize = g.MeasureString(yAxisTitle, labelFont);
        g.DrawString(yAxisTitle, labelFont, yTitleBrush, -yTitleSize.Width / 2, 0);
        // Undoes the rotation so it cannot affect later drawing on this Graphics.
        g.ResetTransform();
        // The return ends the drawing. The local functions below capture the margins, sizes and
        // padded ranges computed above.
        return;

        // Maps xMin to the left axis and xMax to the right edge: with xMin -20, xRange 40 and
        // chartW 400, 0% lands 200 px right of the axis.
        float ToPxX(double val) => leftMargin + (float)((val - xMin) / xRange * chartW);
        // Screen y grows downward, so the value is subtracted from the bottom edge to put yMin at
        // the bottom.
        float ToPxY(double val) => topMargin + chartH - (float)((val - yMin) / yRange * chartH);
    }

    private void OnLegendPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        using var titleFont = new Font("Segoe UI", 9, FontStyle.Bold);
        using var labelFont = new Font("Segoe UI", 8);

        TextRenderer.DrawText(g, "Variables", titleFont, new Point(8, 10), Color.FromArgb(50, 50, 60));

        int legendW = _legendPanel.ClientSize.Width;
        // "Xg" includes an ascender and a descender, so rows fit the full glyph height.
        int rowH = TextRenderer.MeasureText(g, "Xg", labelFont).Height;
        // The swatch is at least 10 px and is centred vertically in its row.
        int swatchSize = Math.Max(10, rowH - 4);
        int titleH = TextRenderer.MeasureText(g, "Variables", titleFont).Height;
        int y = 10 + titleH + 6;
        for (int s = 0; s < _series.Count; s++)
        {
            Color color = LineColors[s % LineColors.Length];
            using var swatchBrush = new SolidBrush(color);
            g.FillRectangle(swatchBrush, 10, y + (rowH - swatchSize) / 2, swatchSize, swatchSize);

            // The text box starts 6 px after the swatch and ends 6 px before the panel edge, and
            // long names are cut with an ellipsis.
            TextRenderer.DrawText(g, _series[s].Label, labelFont,
                new Rectangle(10 + swatchSize + 6, y, legendW - swatchSize - 22, rowH), Color.FromArgb(60, 60, 70),
                TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // Rows are spaced 3 px apart and are not limited to the panel height.
            y += rowH + 3;
        }
    }
}
