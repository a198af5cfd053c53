using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace MelvaNia.Ui;

/// <summary>
/// Displays a Tornado chart showing the sensitivity width of each input parameter. Each bar
/// spans from the LowEV to HighEV of that input, centered on the baseline. Bars are sorted
/// by swing (widest at top) to produce the characteristic tornado shape.
/// Rendered entirely with Windows Forms GDI+ — no external chart or charting libraries.
/// </summary>
public sealed class TornadoChart : ChartBase
{
    /// <summary>Shows the Tornado chart. Blocks until closed.</summary>
    /// <param name="bars">List of TornadoBar items (will be sorted by swing).</param>
    /// <param name="baselineEV">The baseline EV for centering the chart.</param>
    /// <param name="title">Window title.</param>
    /// <param name="owner">Owner window.</param>
    public static void ShowChart(List<TornadoBar> bars, double baselineEV, string title = "Tornado Graph", IWin32Window? owner = null)
    {
        // The form is created and shown inside the system-aware DPI context, so its handle gets
        // that context and the window scales under it.
        DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var form = new TornadoChart(bars, baselineEV, title);
            form.ShowDialog(owner);
        });
    }

    private readonly List<TornadoBar> _bars;
    private readonly double _baselineEV;
    private readonly Panel _chartPanel;

    public TornadoChart(List<TornadoBar> bars, double baselineEV, string title = "Tornado Graph")
    {
        // A null list fails here, before any painting can happen. The list is kept as given, and
        // the paint handler never modifies it.
        _bars = bars ?? throw new ArgumentNullException(nameof(bars));
        _baselineEV = baselineEV;
        Text = title;
        Size = new Size(850, 600);
        MinimumSize = new Size(500, 350);

        _chartPanel = CreateChartPanel();
        _chartPanel.Paint += OnChartPaint;

        var closeButton = new Button
        {
            Text = "Close",
            Width = 80,
            Height = 28,
            DialogResult = DialogResult.Cancel,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
        };
        // The button sits in a 40-pixel bottom panel, and its position is taken from that panel's
        // size. The bottom-right anchor then keeps that offset as the form resizes.
        CancelButton = closeButton;

        var buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = Color.White };
        closeButton.Location = new Point(buttonPanel.Width - 92, buttonPanel.Height - 34);
        buttonPanel.Controls.Add(closeButton);

        // The chart panel is added before the bottom-docked panel so that docking gives the bottom
        // strip first and Fill takes what is left.
        Controls.Add(_chartPanel);
        Controls.Add(buttonPanel);
    }

    private void OnChartPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        var rect = _chartPanel.ClientRectangle;

        // This value is fixed, not measured: the 12pt title is drawn at y = 8 and has to fit above
        // it.
        const int topMargin = 50; // room for the title

        // Limit to 15 rows so labels stay readable.
        var sorted = _bars.Where(b => b.Swing > 0.01).OrderByDescending(b => b.Swing).Take(15).ToList();

        // Bars with a swing of 0.01 or less are dropped, so all-flat data also ends up here. An
        // empty list would make the Min and Max calls below throw.
        if (sorted.Count == 0)
        {
            using var font = new Font("Segoe UI", 11);
            TextRenderer.DrawText(g, "No sensitivity data to display", font, rect, Color.Gray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        const float labelFontSize = 8.5f;
        const float valueFontSize = 7.5f;
        const float legendFontSize = 8f;

        using var labelFont = new Font("Segoe UI", labelFontSize);
        using var valueFont = new Font("Segoe UI", valueFontSize);
        using var legendFont = new Font("Segoe UI", legendFontSize);

        int valueLineHeight = TextRenderer.MeasureText(g, "0", valueFont).Height;
        int legendSwatchSize = 14;
        int legendLineHeight = Math.Max(legendSwatchSize, TextRenderer.MeasureText(g, "Xg", legendFont).Height);
        int labelGap = 6; // gap between axis and tick labels
        int valueGap = 4; // gap between tick labels and the baseline EV label
        int legendGap = 4; // gap above the legend
        // The bottom band holds, from top to bottom: tick labels, the baseline EV label, and the
        // legend. The same sum is used again to place the baseline label and the legend.
        int bottomMargin = labelGap + valueLineHeight + valueGap + valueLineHeight + legendGap + legendLineHeight + 8;

        // Measure label column width.
        int maxLabelW = 0;
        foreach (var bar in sorted)
        {
            int w = TextRenderer.MeasureText(g, bar.Label, labelFont).Width;
            if (w > maxLabelW) maxLabelW = w;
        }

        // Width for EV value labels at the right end of the chart.
        double maxValW = sorted.Max(b => Math.Max(b.LowEV, b.HighEV));
        // This width is measured from the largest EV only. A longer string, such as a large
        // negative value, can be wider. The column is never narrower than 50 pixels.
        int valueColW = Math.Max(TextRenderer.MeasureText(g, maxValW.ToString("N1"), valueFont).Width + 12, 50);

        // The label column takes at least a fifth of the width and at most half. Labels wider than
        // that are cut off with an ellipsis.
        int leftMargin = Math.Max(maxLabelW + 16, rect.Width / 5);
        leftMargin = Math.Min(leftMargin, rect.Width / 2);
        int chartW = rect.Width - leftMargin - valueColW;
        int chartH = rect.Height - topMargin - bottomMargin;

        // Too small a window draws nothing but the background. This keeps the scale and the bar
        // heights positive.
        if (chartW < 50 || chartH < 50) return;

        // Compute scales with explicit "nice" tick values.
        double dataMin = sorted.Min(b => Math.Min(b.LowEV, b.HighEV));
        double dataMax = sorted.Max(b => Math.Max(b.LowEV, b.HighEV));
        // The baseline is included in the range so the dashed centre line always falls inside the
        // plot.
        dataMin = Math.Min(dataMin, _baselineEV);
        dataMax = Math.Max(dataMax, _baselineEV);
        double dataRange = dataMax - dataMin;
        // A zero range would divide by zero in ValueToX. A substitute range of 1 gives a usable
        // tick step.
        if (dataRange < 1.0e-10) dataRange = 1;

        double step = NiceTickStep(dataRange);
        double axisMin = Math.Floor(dataMin / step) * step;
        double axisMax = Math.Ceiling(dataMax / step) * step;
        // The axis is widened by 30% of a step past the outer ticks so the end bars and tick
        // labels do not touch the plot edges. For example, with data from 3 to 47 and a step of
        // 10, ticks run 0..50 and the axis runs -3..53.
        dataMin = axisMin - step * 0.3;
        dataMax = axisMax + step * 0.3;
        dataRange = dataMax - dataMin;

        double ValueToX(double val) => leftMargin + (val - dataMin) / dataRange * chartW;

        // Compute row heights and layout.
        int rowCount = sorted.Count;
        // Each bar fills 75% of its row, up to 30 pixels, leaving gaps between rows.
        double maxBarH = Math.Min(30, (double)chartH / rowCount * 0.75);
        double rowPitch = chartH / (double)rowCount;

        // Title.
        using var titleFont = new Font("Segoe UI", 12f, FontStyle.Bold);
        var titleSz = TextRenderer.MeasureText(g, "Tornado Chart", titleFont);
        TextRenderer.DrawText(g, "Tornado Chart", titleFont,
            new Point(leftMargin + (chartW - titleSz.Width) / 2, 8), Color.FromArgb(50, 50, 60));

        // Baseline center line (dashed gray).
        float baseX = (float)ValueToX(_baselineEV);
        using var basePen = new Pen(Color.FromArgb(100, 100, 110), 1.5f) { DashStyle = DashStyle.Dash };
        g.DrawLine(basePen, baseX, topMargin - 5, baseX, topMargin + chartH + 5);

        // Baseline EV label below the tick labels.
        string baseEvLabel = $"EV = {_baselineEV:N0}";
        var baseEvSz = TextRenderer.MeasureText(g, baseEvLabel, valueFont);
        TextRenderer.DrawText(g, baseEvLabel, valueFont,
            new Point((int)baseX - baseEvSz.Width / 2, topMargin + chartH + labelGap + valueLineHeight + valueGap),
            Color.FromArgb(100, 100, 110));

        // Bars.
        using var redBrush = new SolidBrush(Color.FromArgb(220, 80, 80));
        using var greenBrush = new SolidBrush(Color.FromArgb(80, 160, 80));
        // This is the height of the value font, despite its name. It is used to centre value
        // labels vertically on each row.
        int titleHeight = TextRenderer.MeasureText(g, "0", valueFont).Height;

        for (int i = 0; i < rowCount; i++)
        {
            var bar = sorted[i];
            float rowCenterY = topMargin + (float)(i * rowPitch + rowPitch / 2);
            float barTop = rowCenterY - (float)(maxBarH / 2);

            // Low portion.
            if (bar.LowEV < _baselineEV)
            {
                float x1 = (float)ValueToX(bar.LowEV);
                float x2 = (float)ValueToX(_baselineEV);
                g.FillRectangle(redBrush, x1, barTop, x2 - x1, (float)maxBarH);
            }
            else if (bar.LowEV > _baselineEV)
            {
                float x1 = (float)ValueToX(_baselineEV);
                float x2 = (float)ValueToX(bar.LowEV);
                g.FillRectangle(redBrush, x1, barTop, x2 - x1, (float)maxBarH);
            }

            // High portion.
            if (bar.HighEV > _baselineEV)
            {
                float x1 = (float)ValueToX(_baselineEV);
                float x2 = (float)ValueToX(bar.HighEV);
                g.FillRectangle(greenBrush, x1, barTop, x2 - x1, (float)maxBarH);
            }
            else if (bar.HighEV < _baselineEV)
            {
                float x1 = (float)ValueToX(bar.HighEV);
                float x2 = (float)ValueToX(_baselineEV);
                g.FillRectangle(greenBrush, x1, barTop, x2 - x1, (float)maxBarH);
            }

            // Row label (right-aligned in left margin).
            TextRenderer.DrawText(g, bar.Label, labelFont,
                new Rectangle(4, (int)barTop - 2, leftMargin - 10, (int)maxBarH + 4),
                Color.FromArgb(40, 40, 50),
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            // Value labels: on the row's centre line, just outside each bar end.
            double lowEv = Math.Min(bar.LowEV, bar.HighEV);
            double highEv = Math.Max(bar.LowEV, bar.HighEV);
            string lowEvStr = lowEv.ToString("N1");
            string highEvStr = highEv.ToString("N1");
            int lowW = TextRenderer.MeasureText(g, lowEvStr, valueFont).Width;
            int localTopY = (int)(rowCenterY - titleHeight / 2);

            // Low value — right-aligned at the left bar edge.
            int lowX = (int)ValueToX(lowEv) - lowW - 2;
            // A low label that would spill into the label column is left out rather than drawn
            // over the row names.
            if (lowX >= leftMargin)
                TextRenderer.DrawText(g, lowEvStr, valueFont,
                    new Point(lowX, localTopY), Color.FromArgb(100, 100, 110));

            // High value — left-aligned at the right bar edge.
            TextRenderer.DrawText(g, highEvStr, valueFont,
                new Point((int)ValueToX(highEv) + 4, localTopY),
                Color.FromArgb(100, 100, 110));
        }

        // X-axis line and tick labels at "nice" step values.
        using var axisPen = new Pen(Color.FromArgb(160, 160, 165), 1.0f);
        g.DrawLine(axisPen, leftMargin, topMargin + chartH, leftMargin + chartW, topMargin + chartH);

        // The small tolerance keeps the last tick when rounding in the repeated additions lands
        // just past axisMax.
        int tickDecimals = Math.Max(0, (int)Math.Ceiling(-Math.Log10(step) - 1e-9));
        for (double tick = axisMin; tick <= axisMax + step * 0.001; tick += step)
        {
            float px = (float)ValueToX(tick);
            g.DrawLine(axisPen, px, (float)(topMargin + chartH), px, (float)(topMargin + chartH + 4));
            string tickLabel = tick.ToString("N" + tickDecimals);
            int tw = TextRenderer.MeasureText(g, tickLabel, valueFont).Width;
            TextRenderer.DrawText(g, tickLabel, valueFont,
                new Point((int)px - tw / 2, topMargin + chartH + labelGap),
                Color.Gray);
        }

        // Legend — positioned below the tick labels and the baseline EV label.
        string dnLabel = "Downside", upLabel = "Upside";
        int dnTextW = TextRenderer.MeasureText(g, dnLabel, legendFont).Width;
        int upTextW = TextRenderer.MeasureText(g, upLabel, legendFont).Width;
        int legendGapBetween = 24;
        int totalLegendW = (legendSwatchSize + 4) + dnTextW + legendGapBetween + (legendSwatchSize + 4) + upTextW;
        int legendX = leftMargin + (chartW - totalLegendW) / 2;
        int legendY = topMargin + chartH + labelGap + valueLineHeight + valueGap + valueLineHeight + legendGap;
        // Legend text is centred vertically on the 14-pixel swatch. When the text is taller than
        // the swatch, the offset is negative.
        int legendTextY = legendY + (legendSwatchSize - TextRenderer.MeasureText(g, "X", legendFont).Height) / 2;

        g.FillRectangle(redBrush, legendX, legendY, legendSwatchSize, legendSwatchSize);
        TextRenderer.DrawText(g, dnLabel, legendFont,
            new Point(legendX + legendSwatchSize + 4, legendTextY), Color.FromArgb(80, 80, 90));
        int upSwatchX = legendX + (legendSwatchSize + 4) + dnTextW + legendGapBetween;
        g.FillRectangle(greenBrush, upSwatchX, legendY, legendSwatchSize, legendSwatchSize);
        TextRenderer.DrawText(g, upLabel, legendFont,
            new Point(upSwatchX + legendSwatchSize + 4, legendTextY), Color.FromArgb(80, 80, 90));
    }

    /// <summary>Computes a "nice" tick step (1, 2, 5, 10, 20, 50, 100, ...) for <paramref name="range"/>.</summary>
    private static double NiceTickStep(double range)
    {
        if (range <= 0) return 1;
        // The magnitude is the power of ten at or below the range. For example, a range of 44
        // gives 10, and candidate 10 is the first whose step count falls between 4 and 8 (44/10 =
        // 4.4).
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(range)));
        double[] candidates = [0.1, 0.2, 0.5, 1.0, 2.0, 5.0, 10.0];
        foreach (var c in candidates)
        {
            double step = c * magnitude;
            // Accept if the range spans between 4 and 8 steps.
            if (range / step >= 4 && range / step <= 8) return step;
        }
        // If no candidate gives 4 to 8 steps, the step falls back to the power of ten itself.
        return magnitude;
    }

    // ================================================================
    // Tornado bar — carries label and low/high EV of an input.
    // ================================================================
    /// <summary>
    /// Represents one tornado bar: a single input parameter swept between its low and high
    /// assumption values, with the resulting EV range.
    /// </summary>
    /// <param name="Label">Input label shown beside the bar.</param>
    /// <param name="LowEV">EV at the input's minimum assumption.</param>
    /// <param name="HighEV">EV at the input's maximum assumption.</param>
    /// <param name="Swing">Width of the bar. Used for sorting.</param>
    public sealed record TornadoBar(string Label, double LowEV, double HighEV, double Swing);
}
