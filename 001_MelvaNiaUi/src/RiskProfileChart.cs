/*
 * Shows a modal dialog that plots one or more named discrete risk profiles as grouped bars of
 * probability against payoff, with a text side panel of per-profile statistics. The static
 * ShowChart overloads wrap a single profile under a fixed name, then build and show the dialog
 * inside a system-aware DPI context. The constructor lays out the chart, stats and bottom panels
 * and fills the stats text once, while the chart is redrawn on every paint of the chart panel.
 * Painting merges the payoffs of all profiles into one sorted axis, so bars and EV markers are
 * placed by slot index rather than by payoff distance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using MelvaNia.Core;

namespace MelvaNia.Ui
{
	/// <summary>
	/// Chart control that plots a discrete <see cref="RiskProfile"/> as a probability
	/// distribution (bar chart). X-axis = possible payoff values, Y-axis = probability.
	/// Supports multiple profiles for branch comparison.
	/// Statistics (EV, Min, Max, StdDev) are displayed in a side panel, not overlaid on the chart.
	/// </summary>
	public sealed class RiskProfileChart : ChartBase
	{
		/// <summary>
		/// The dictionary's enumeration order sets each profile's colour, its bar offset within a
		/// group, its EV label row and its legend position. The reference is stored as given, so
		/// each repaint reads the current contents, but the stats text keeps the values it had at
		/// construction.
		/// </summary>
		private readonly Dictionary<string, RiskProfile> _profiles;
		private readonly Panel _chartPanel;
		private readonly Panel _statsPanel;

		/// <summary>
		/// Convenience method: show the risk profile chart for a single profile.
		/// </summary>
		public static void ShowChart(
			RiskProfile profile,
			string title = "Risk Profile",
			IWin32Window? owner = null)
		{
			// A one-entry dictionary means the chart reserves no legend strip, and the stats panel
			// uses the single-profile heading.
			ShowChart(new Dictionary<string, RiskProfile>
			{
				{ "Entire Model", profile }
			}, title, owner);
		}

		public static void ShowChart(
			Dictionary<string, RiskProfile> profiles,
			string title = "Risk Profile",
			IWin32Window? owner = null)
		{
			// The dialog is created, shown modally and disposed inside the lambda, so its whole
			// lifetime runs in that DPI context.
			DpiHelper.RunInSystemAwareDpiContext(() =>
			{
				using var dlg = new RiskProfileChart(profiles, title);
				dlg.ShowDialog(owner);
			});
		}

		public RiskProfileChart(
			Dictionary<string, RiskProfile> profiles,
			string title = "Risk Profile")
		{
			// A null dictionary throws. An empty one is accepted, and painting then shows the "No
			// data to display" message.
			_profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));

			Text = title;
			Size = new Size(960, 620);
			MinimumSize = new Size(600, 400);

			// --- Chart area ---
			_chartPanel = new Panel
			{
				Dock = DockStyle.Fill,
				BackColor = Color.White
			};
			_chartPanel.Paint += OnChartPaint;

			// --- Stats side panel ---
			_statsPanel = new Panel
			{
				Dock = DockStyle.Right,
				Width = 200,
				BackColor = Color.FromArgb(248, 248, 250),
				Padding = new Padding(8)
			};

			var statsLabel = new TextBox
			{
				Multiline = true,
				ReadOnly = true,
				Dock = DockStyle.Fill,
				Font = new Font("Consolas", 9f),
				BackColor = Color.FromArgb(248, 248, 250),
				BorderStyle = BorderStyle.None,
				ScrollBars = ScrollBars.Vertical
			};

			var statsText = new System.Text.StringBuilder();
			foreach (var kvp in _profiles)
			{
				// With several profiles each block is headed by its name. With one profile a fixed
				// heading and a rule are used instead.
				if (_profiles.Count > 1)
					statsText.AppendLine($"--- {kvp.Key} ---");
				else
				{
					statsText.AppendLine("STATISTICS");
					statsText.AppendLine(new string('─', 18));
				}
				// The ",12" alignment right-aligns each value in 12 characters, so the numbers
				// line up in the fixed-width font.
				statsText.AppendLine($"EV:      {kvp.Value.ExpectedValue,12:N2}");
				statsText.AppendLine($"Min:     {kvp.Value.Minimum,12:N2}");
				statsText.AppendLine($"Max:     {kvp.Value.Maximum,12:N2}");
				statsText.AppendLine($"Std Dev: {kvp.Value.StandardDeviation,12:N2}");
				statsText.AppendLine($"Outcomes:{kvp.Value.Entries.Count,5}");
				statsText.AppendLine();
			}
			statsLabel.Text = statsText.ToString();

			_statsPanel.Controls.Add(statsLabel);

			// --- Close button ---
			var closeButton = new Button
			{
				Text = "Close",
				Width = 80,
				Height = 28,
				DialogResult = DialogResult.Cancel,
				Anchor = AnchorStyles.Bottom | AnchorStyles.Right
			};
			// ClientSize here comes from the Size set above. The right and bottom anchor keeps the
			// button at the panel's right edge as the form resizes.
			closeButton.Location = new Point(ClientSize.Width - 92, 6);
			CancelButton = closeButton;

			var bottomPanel = new Panel
			{
				Dock = DockStyle.Bottom,
				Width = ClientSize.Width,
				Height = 40,
				BackColor = Color.White
			};
			bottomPanel.Controls.Add(closeButton);

			// Add controls
			Controls.Add(_chartPanel);
			// The fill-docked chart panel was added before the right and bottom panels, so it gets
			// only the space those panels leave.
			Controls.Add(_statsPanel);
			Controls.Add(bottomPanel);
		}

		private void OnChartPaint(object? sender, PaintEventArgs e)
		{
			var g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;
			g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

			var r = _chartPanel.ClientRectangle;

			int padLeft = 72;
			int padRight = 24;
			int padTop = 48;
			int padBottom = 56;
			// The legend strip sits below the bottom padding and is reserved only when there is
			// more than one profile.
			int legendHeight = _profiles.Count > 1 ? 48 : 0;

			int plotW = r.Width - padLeft - padRight;
			int plotH = r.Height - padTop - padBottom - legendHeight;

			// When the panel is too small for a usable plot, nothing is drawn at all.
			if (plotW < 50 || plotH < 50)
				return;

			// Gather all distinct payoff values
			var payoffSet = new SortedSet<double>();
			double maxProb = 0;
			foreach (var kvp in _profiles)
			{
				foreach (var entry in kvp.Value.Entries)
				{
					// Rounding to 10 decimals merges payoffs that differ only by floating-point
					// noise. The bar lookup rounds the same way, so its keys match these slots.
					payoffSet.Add(Math.Round(entry.Payoff, 10));
					if (entry.Probability > maxProb)
						maxProb = entry.Probability;
				}
			}

			if (payoffSet.Count == 0)
			{
				// No data — display a centered message
				using var msgFont = new Font("Segoe UI", 11f);
				TextRenderer.DrawText(g, "No data to display", msgFont,
					r, Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
				return;
			}

			// Y-axis: probability
			if (maxProb < 1e-12)
				maxProb = 1.0;

			// For example, a largest probability of 0.37 gives a y-axis top of 0.5.
			double yMax = CeilToNice(maxProb);

			var orderedPayoffs = payoffSet.ToList();
			int barCount = orderedPayoffs.Count;
			int groupWidth = _profiles.Count;
			// Example: plotW 600, 10 payoffs and 2 profiles give 60 px per group and 60 / 2.5 = 24
			// px per bar. The two bars fill 48 px and leave a 12 px gap of half a bar.
			double groupWidthPx = (double)plotW / barCount;
			double barWidthPx = groupWidthPx / (groupWidth + 0.5);

			// --- Title ---
			using var titleFont = new Font("Segoe UI", 13f, FontStyle.Bold);
			var titleSize = TextRenderer.MeasureText("Risk Profile", titleFont);
			TextRenderer.DrawText(g, "Risk Profile", titleFont,
				new Point(padLeft + (plotW - titleSize.Width) / 2, 10),
				Color.FromArgb(50, 50, 60));

			// --- Grid lines ---
			using var gridPen = new Pen(Color.FromArgb(235, 235, 240), 1f);
			int yTicks = 5;
			for (int i = 1; i <= yTicks; i++)
			{
				double val = yMax * i / yTicks;
				// The loop starts at 1, because the zero line is drawn by the x-axis.
				float yy = padTop + plotH - (float)((plotH * val) / yMax);
				g.DrawLine(gridPen, padLeft, yy, padLeft + plotW, yy);
			}

			// Axes
			using var axisPen = new Pen(Color.FromArgb(140, 140, 150), 1.2f);
			g.DrawLine(axisPen, padLeft, padTop, padLeft, padTop + plotH);
			g.DrawLine(axisPen, padLeft, padTop + plotH, padLeft + plotW, padTop + plotH);

			// --- Draw bars ---
			for (int pi = 0; pi < _profiles.Count; pi++)
			{
				// Values and Keys enumerate in the same order, so index pi pairs this profile with
				// its name in the EV labels and the legend.
				var profile = _profiles.Values.ElementAt(pi);
				// With more than six profiles the colours wrap around and repeat.
				var baseColor = SeriesColors[pi % SeriesColors.Length];

				using var barBrush = new SolidBrush(Color.FromArgb(210, baseColor));
				using var barBorderPen = new Pen(Color.FromArgb(255, baseColor), 0.5f);

				// Build a lookup: payoff → probability
				var probLookup = new Dictionary<double, double>();
				foreach (var entry in profile.Entries)
					probLookup[Math.Round(entry.Payoff, 10)] = entry.Probability;

				for (int i = 0; i < orderedPayoffs.Count; i++)
				{
					double payoff = orderedPayoffs[i];
					double prob;
					// A profile with no probability at this payoff leaves its place in the group
					// empty.
					if (!probLookup.TryGetValue(payoff, out prob) || prob < 1e-15)
						continue;

					// Heights are truncated to whole pixels, so a very small probability can give
					// a zero-height bar.
					int barHeight = (int)((plotH * prob) / yMax);
					int barX = padLeft + (int)(i * groupWidthPx + pi * barWidthPx);
					int barW = Math.Max(1, (int)barWidthPx - 1);
					int barY = padTop + plotH - barHeight;

					var barRect = new Rectangle(barX, barY, barW, barHeight);
					g.FillRectangle(barBrush, barRect);

					// Add highlight border when few bars for clarity
					if (orderedPayoffs.Count <= 30)
						g.DrawRectangle(barBorderPen, barRect);
				}
			}

			// --- X-axis labels (payoff values) ---
			using var xFont = new Font("Segoe UI", 7.5f);
			// labelStep is about how many 65 px labels fit across the plot, and labelCount is the
			// stride between labelled slots. Example: plotW 650 gives 10, and 37 payoffs then give
			// a stride of (37 + 9) / 10 = 4.
			int labelStep = Math.Max(1, plotW / 65);
			int labelCount = Math.Max(1, (orderedPayoffs.Count + labelStep - 1) / labelStep);

			for (int i = 0; i < orderedPayoffs.Count; i++)
			{
				// The last slot is always labelled, even when it falls off the stride.
				if (i % labelCount != 0 && i != orderedPayoffs.Count - 1)
					continue;

				float xx = padLeft + (float)((i + 0.5) * groupWidthPx);
				// "N0" shows payoffs as whole numbers in the current culture, so fractional
				// payoffs appear rounded.
				string label = orderedPayoffs[i].ToString("N0");
				var sz = TextRenderer.MeasureText(label, xFont);
				TextRenderer.DrawText(g, label, xFont,
					new Point((int)(xx - sz.Width / 2), padTop + plotH + 6),
					Color.FromArgb(90, 90, 100));
			}

			// --- Y-axis labels (probability percentages) ---
			using var yFont = new Font("Segoe UI", 7.5f);
			for (int i = 0; i <= yTicks; i++)
			{
				double val = yMax * i / yTicks;
				float yy = padTop + plotH - (float)((plotH * val) / yMax);
				// Ticks run from 0 to yMax in five steps. With yMax 0.5 this gives 0.0%, 10.0%, …
				// 50.0%.
				string label = (val * 100.0).ToString("N1") + "%";
				var sz = TextRenderer.MeasureText(label, yFont);
				TextRenderer.DrawText(g, label, yFont,
					new Point(padLeft - sz.Width - 2, (int)yy - sz.Height / 2),
					Color.FromArgb(90, 90, 100));
			}

			// --- Expected value markers ---
			// Draw EV vertical dashed lines (one per profile)
			for (int pi = 0; pi < _profiles.Count; pi++)
			{
				var profile = _profiles.Values.ElementAt(pi);
				var color = SeriesColors[pi % SeriesColors.Length];
				// The EV line is placed on the same index-slot scale as the bars, interpolated
				// between the centres of the two neighbouring payoff slots.
				float evX = padLeft + (float)((SlotPosition(orderedPayoffs, profile.ExpectedValue) + 0.5) * groupWidthPx);
				using var evPen = new Pen(Color.FromArgb(200, color), 2f);
				evPen.DashStyle = DashStyle.Dash;
				g.DrawLine(evPen, evX, padTop, evX, padTop + plotH);

				using var evLabelFont = new Font("Segoe UI", 7.5f, FontStyle.Italic);
				string evLabel = _profiles.Count > 1
					? $"EV({_profiles.Keys.ElementAt(pi)})={profile.ExpectedValue:N1}"
					: $"EV={profile.ExpectedValue:N1}";
				// Each profile's label is moved down 15 px by its index, so labels of nearby EV
				// lines do not overprint.
				TextRenderer.DrawText(g, evLabel, evLabelFont,
					new Point((int)evX + 4, padTop + 4 + pi * 15), color);
			}

			// --- Axis labels ---
			using var axisLabelFont = new Font("Segoe UI", 9.5f);
			string xLabel = "Payoff ($)";
			var xLabelSize = TextRenderer.MeasureText(xLabel, axisLabelFont);
			TextRenderer.DrawText(g, xLabel, axisLabelFont,
				new Point(padLeft + (plotW - xLabelSize.Width) / 2, padTop + plotH + 32),
				Color.FromArgb(70, 70, 80));

			string yLabel = "Probability";
			using var yLabelBrush = new SolidBrush(Color.FromArgb(70, 70, 80));
			var yLabelSize = g.MeasureString(yLabel, axisLabelFont);
			// Translating to the left margin at the plot's middle height and then rotating by -90
			// makes the text read bottom to top. The negative half-width offset centres it
			// vertically.
			g.TranslateTransform(16f, padTop + plotH / 2f);
			g.RotateTransform(-90);
			g.DrawString(yLabel, axisLabelFont, yLabelBrush, -yLabelSize.Width / 2f, 0);
			// Resetting the transform is needed so the legend below is drawn unrotated.
			g.ResetTransform();

			// --- Legend (only for multi-profile mode) ---
			if (_profiles.Count > 1)
			{
				// The legend sits in the strip reserved by legendHeight, just below the bottom
				// padding.
				int legendY = padTop + plotH + padBottom + 4;
				using var legendFont = new Font("Segoe UI", 8.5f);
				// Each item takes its text width plus 30 px for the 12 px swatch, the text offset
				// and the gap. The total is used to centre the legend under the plot.
				int totalW = 0;
				foreach (var kvp in _profiles)
					totalW += TextRenderer.MeasureText(kvp.Key, legendFont).Width + 30;

				int legendStart = padLeft + (plotW - totalW) / 2;
				for (int pi = 0; pi < _profiles.Count; pi++)
				{
					using var sw = new SolidBrush(SeriesColors[pi % SeriesColors.Length]);
					g.FillRectangle(sw, legendStart, legendY + 1, 12, 12);
					TextRenderer.DrawText(g, _profiles.Keys.ElementAt(pi), legendFont,
						new Point(legendStart + 16, legendY - 1), Color.FromArgb(60, 60, 70));
					legendStart += TextRenderer.MeasureText(_profiles.Keys.ElementAt(pi), legendFont).Width + 30;
				}
			}
		}

		/// <summary>
		/// Returns a fractional slot index by linear interpolation between neighbouring payoffs,
		/// clamped to the first and last slots. Example: for [0, 100, 300] and value 200 the result
		/// is 1 + 100/200 = 1.5. The list must be non-empty, which the paint handler's empty check
		/// ensures. Its values are distinct, so the divisor is never zero.
		/// </summary>
		private static double SlotPosition(List<double> ordered, double value)
		{
			if (value <= ordered[0])
				return 0;
			for (int i = 1; i < ordered.Count; i++)
				if (value <= ordered[i])
					return i - 1 + (value - ordered[i - 1]) / (ordered[i] - ordered[i - 1]);
			return ordered.Count - 1;
		}

		/// <summary>
		/// Rounds up to 1, 2, 5 or 10 times a power of ten. Example: 0.37 has magnitude 0.1 and
		/// normalized value 3.7, which becomes 5, giving 0.5. Zero or negative input gives 1.
		/// </summary>
		private static double CeilToNice(double value)
		{
			if (value <= 0)
				return 1.0;

			double magnitude = Math.Pow(10, Math.Floor(Math.Log10(value)));
			double normalized = value / magnitude;
			double nice = normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10;
			return nice * magnitude;
		}

		/// <summary>
		/// Alpha is applied where the colours are used: 210 for bar fills, 200 for EV lines, and
		/// opaque for bar borders, legend swatches and EV labels.
		/// </summary>
		private static readonly Color[] SeriesColors = new[]
		{
			Color.FromArgb(68, 114, 196),   // blue
			Color.FromArgb(237, 125, 49),   // orange
			Color.FromArgb(165, 165, 165),  // grey
			Color.FromArgb(255, 192, 0),    // gold
			Color.FromArgb(91, 155, 213),   // light blue
			Color.FromArgb(112, 173, 71),   // green
		};
	}
}
