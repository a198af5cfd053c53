/*
 * Draws a modal line chart of expected value against the values tried for one input variable, from
 * a OneWaySensitivityResult. The static helper creates the form inside
 * DpiHelper.RunInSystemAwareDpiContext and shows it as a dialog. The constructor keeps the result
 * and label, then lays out the chart panel and a Close button. The Paint handler derives both axis
 * ranges from the data points on every repaint and plots them in list order. When the result
 * reports a decision change, it marks each point where the optimal decision differs from the
 * previous point's decision.
 */
using MelvaNia.Core;

namespace MelvaNia.Ui;

/// <summary>One-way sensitivity chart: Expected Value vs. variable value.</summary>
public sealed class OneWaySensitivityChart : ChartBase
{
    /// <summary>
    /// Supplies the DataPoints that are drawn and the DecisionChanged flag that enables break-even
    /// markers.
    /// </summary>
    private readonly OneWaySensitivityResult _result;
    private readonly string _variableLabel;
    private readonly Panel _chartPanel;

    /// <summary>Static helper: show the one-way sensitivity chart as a modal dialog with DPI handling.</summary>
    public static void ShowChart(OneWaySensitivityResult result, string variableLabel,
        string title = "One-Way Sensitivity Graph", IWin32Window? owner = null)
    {
        DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var frm = new OneWaySensitivityChart(result, variableLabel, title);
            frm.ShowDialog(owner);
        });
    }

    public OneWaySensitivityChart(OneWaySensitivityResult result, string variableLabel, string title = "One-Way Sensitivity Graph")
    {
        // A null result is rejected here; the variable label is stored as given and is used both
        // in the title and as the x-axis caption.
        _result = result ?? throw new ArgumentNullException(nameof(result));
        _variableLabel = variableLabel;
        Text = title;
        Size = new Size(800, 550);
        MinimumSize = new Size(500, 350);

        _chartPanel = CreateChartPanel();
        _chartPanel.Paint += OnChartPaint;

        var btnClose = new Button { Text = "Close", Width = 80, Height = 28, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        CancelButton = btnClose;

        var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = Color.White };
        btnClose.Location = new Point(btnPanel.Width - 92, btnPanel.Height - 34);
        btnPanel.Controls.Add(btnClose);

        Controls.Add(_chartPanel);
        Controls.Add(btnPanel);
    }

    private void OnChartPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var panel = _chartPanel.ClientRectangle;

        int leftMargin = 90, rightMargin = 30, topMargin = 50, bottomMargin = 60;
        var dataPoints = _result.DataPoints;

        // Requiring two points keeps a line drawable and ensures the x tick count below is at
        // least 1, avoiding a division by zero.
        if (dataPoints.Count < 2)
        {
            using var noDataFont = new Font("Segoe UI", 11f);
            TextRenderer.DrawText(g, "Not enough data points", noDataFont, panel, Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        int chartW = panel.Width - leftMargin - rightMargin;
        int chartH = panel.Height - topMargin - bottomMargin;
        if (chartW < 50 || chartH < 50) return;

        double xMin = dataPoints.Min(p => p.InputValue);
        double xMax = dataPoints.Max(p => p.InputValue);
        double yMin = dataPoints.Min(p => p.ExpectedValue);
        double yMax = dataPoints.Max(p => p.ExpectedValue);

        double xRange = xMax - xMin;
        double yRange = yMax - yMin;
        // With identical inputs only the divisor is set to 1, so every point maps to the left axis
        // and the tick labels span xMin to xMin + 1.
        if (xRange < 1e-10) xRange = 1;
        // Example: all expected values equal to 10 give 9.5..10.5; after 5% padding the axis is
        // 9.45..10.55, so the flat line is centred.
        if (yRange < 1e-10) { yMin -= 0.5; yMax += 0.5; yRange = 1; }
        // Add padding to Y axis so the curve isn't pressed against edges
        yMin -= yRange * 0.05;
        yMax += yRange * 0.05;
        yRange = yMax - yMin;

        float ToX(double val) => leftMargin + (float)((val - xMin) / xRange * chartW);
        // Larger expected values map higher on screen, with yMin at the x-axis.
        float ToY(double val) => topMargin + chartH - (float)((val - yMin) / yRange * chartH);

        // Title
        using var titleFont = new Font("Segoe UI", 12f, FontStyle.Bold);
        string chartTitle = $"One-Way Sensitivity: {_variableLabel}";
        var titleSize = TextRenderer.MeasureText(g, chartTitle, titleFont);
        TextRenderer.DrawText(g, chartTitle, titleFont,
            new Point(leftMargin + (chartW - titleSize.Width) / 2, 8),
            Color.FromArgb(50, 50, 60));

        using var gridPen = new Pen(Color.FromArgb(230, 230, 235), 1f);
        using var axisPen = new Pen(Color.FromArgb(160, 160, 165), 1f);
        using var tickFont = new Font("Segoe UI", 7.5f);

        // Y grid + labels (5 ticks)
        int yTicks = 5;
        for (int i = 0; i <= yTicks; i++)
        {
            // Six evenly spaced labels across the padded range, formatted with one decimal and
            // drawn from the panel's left edge.
            double val = yMin + yRange * i / yTicks;
            float py = ToY(val);
            g.DrawLine(gridPen, leftMargin, py, leftMargin + chartW, py);
            TextRenderer.DrawText(g, val.ToString("N1"), tickFont,
                new Point(2, (int)py - 8), Color.Gray);
        }

        // X grid + labels (match data point count up to 10)
        int xTicks = Math.Min(dataPoints.Count - 1, 10);
        // The tick count is one less than the number of points, capped at 10; for example, 4
        // points give 4 intervals and 25 points give 10.
        for (int j = 0; j <= xTicks; j++)
        {
            double val = xMin + xRange * j / xTicks;
            float px = ToX(val);
            g.DrawLine(gridPen, px, topMargin, px, topMargin + chartH);
            TextRenderer.DrawText(g, val.ToString("N2"), tickFont,
                new Point((int)px - 20, topMargin + chartH + 5), Color.Gray);
        }

        // Axes
        g.DrawLine(axisPen, leftMargin, topMargin, leftMargin, topMargin + chartH);
        g.DrawLine(axisPen, leftMargin, topMargin + chartH, leftMargin + chartW, topMargin + chartH);

        // Plot line
        using var linePen = new Pen(Color.FromArgb(68, 114, 196), 2.5f);
        // Points are joined in the list's own order, so the line follows the input values only if
        // DataPoints is ordered by them.
        var linePoints = dataPoints.Select(p => new PointF(ToX(p.InputValue), ToY(p.ExpectedValue))).ToArray();
        if (linePoints.Length >= 2)
            g.DrawLines(linePen, linePoints);

        // Data points
        using var dotBrush = new SolidBrush(Color.FromArgb(68, 114, 196));
        foreach (var pt in linePoints)
            g.FillEllipse(dotBrush, pt.X - 3f, pt.Y - 3f, 6f, 6f);

        // Break-even markers (decision change points)
        if (_result.DecisionChanged)
        {
            using var beMarkerPen = new Pen(Color.FromArgb(200, 220, 60, 60), 1.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            string? prevDecision = null;
            // A marker goes at the first point of each new decision run; no comparison is made
            // while the previous decision is null, so the first point is never marked.
            for (int i = 0; i < dataPoints.Count; i++)
            {
                if (prevDecision != null && dataPoints[i].OptimalDecision != prevDecision)
                {
                    float bx = ToX(dataPoints[i].InputValue);
                    g.DrawLine(beMarkerPen, bx, topMargin, bx, topMargin + chartH);
                    using var beLabelFont = new Font("Segoe UI", 7f, FontStyle.Italic);
                    // The label names the decision taken from this point on, and "?" is shown when
                    // it is null.
                    TextRenderer.DrawText(g, dataPoints[i].OptimalDecision ?? "?", beLabelFont,
                        new Point((int)bx + 3, topMargin + 2), Color.FromArgb(200, 60, 60));
                }
                prevDecision = dataPoints[i].OptimalDecision;
            }
        }

        // Axis labels
        using var labelFont = new Font("Segoe UI", 9f);
        var axisLabelSize = TextRenderer.MeasureText(g, _variableLabel, labelFont);
        TextRenderer.DrawText(g, _variableLabel, labelFont,
            new Point(leftMargin + (chartW - axisLabelSize.Width) / 2, topMargin + chartH + 28),
            Color.FromArgb(80, 80, 90));

        string yLabel = "Expected Value ($)";
        // Rotating about the left-middle point and drawing at minus half the text width centres
        // the vertical caption on the plot height.
        g.TranslateTransform(14, topMargin + chartH / 2);
        g.RotateTransform(-90);
        using var yLabelBrush = new SolidBrush(Color.FromArgb(80, 80, 90));
        var yLabelSize = g.MeasureString(yLabel, labelFont);
        g.DrawString(yLabel, labelFont, yLabelBrush, -yLabelSize.Width / 2, 0);
        g.ResetTransform();
    }
}
