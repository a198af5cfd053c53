/*
 * Builds a modal four-tab WinForms dialog that edits an AppSettings object: model defaults, tree
 * colors and line weights, report placement and colors, and load mode. The constructor seeds every
 * control from the given settings, and ToSettings reads the controls back into a new AppSettings.
 * ShowSettings ties these together and returns null unless the OK button's Click handler set
 * Confirmed. Color choices live only in the BackColor of small swatch panels and are converted
 * through ParseColor and ToHex. Layout is manual pixel math driven by a running y cursor per tab.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MelvaNia.Core;
using MelvaNia.Ui.Resources;

namespace MelvaNia.Ui;

public sealed class AppSettingsDialog : DialogBase
{
	/// <summary>
	/// Pad serves both as the outer margin and as the starting y of each tab; FieldX is the x where
	/// input controls begin on label rows.
	/// </summary>
	private const int Pad = 12;
	private const int RowHeight = 28;
	private const int FieldX = 170;

	/// <summary>
	/// Static fonts are shared by every dialog instance and by all the helper methods.
	/// </summary>
	private static readonly Font BaseFont = new("Segoe UI", 8.25f);
	private static readonly Font SectionFont = new("Segoe UI", 9.0f, FontStyle.Bold);
	private static readonly Color SectionColor = Color.FromArgb(50, 50, 60);

	private readonly ComboBox _cboOptimumPath;
	private readonly ComboBox _cboCalcMethod;
	private readonly ComboBox _cboChanceProb;
	private readonly NumericUpDown _nudTolerance;
	private readonly CheckBox _chkUtility;
	private readonly CheckBox _chkShowEV, _chkShowOptimal, _chkShowRollback;
	/// <summary>
	/// Swatch panels hold the chosen color in BackColor; ToSettings reads that property directly.
	/// </summary>
	private readonly Panel _swDecision, _swChance, _swTerminal;
	private readonly Panel _swOptimalPath, _swNonOptimalPath;
	private readonly NumericUpDown _nudOptimalWeight, _nudNonOptimalWeight;
	private readonly ComboBox _cboReportLocation;
	private readonly Panel _swReportTitle, _swReportHeader, _swReportTable;
	private readonly ComboBox _cboLanguage;
	private readonly RadioButton _rbLoadAlways, _rbLoadShortcut;
	/// <summary>
	/// Assigned in the constructor and later repositioned by ReflowFooterButtons once the form is
	/// shown.
	/// </summary>
	private Button _btnCancel = null!, _btnOk = null!, _btnReset = null!;
	public bool Confirmed { get; private set; }

	/// <summary>
	/// Parallel to the language combo's items; slot 0 is null, which stands for the automatic
	/// choice.
	/// </summary>
	private string[] _languageCodes = [];

	public AppSettingsDialog(AppSettings settings)
	{
		Text = Strings.Get("Dialog.AppSettings.Title");
		Font = BaseFont;
		HelpPage = "model-settings/app-settings.html";
		Size = new Size(460, 480);

		var tabs = new TabControl { Dock = DockStyle.None, Location = new(6, 6) };
		// Leaves 46 px below the tabs for the button row placed at ClientSize.Height - 34.
		tabs.Size = new(ClientSize.Width - Pad, ClientSize.Height - 46);
		tabs.Font = BaseFont;
		Controls.Add(tabs);
		// x2 is the combo width that makes combos end near the tab's right edge; for example, a
		// 430 px wide tab control gives w = 400 and x2 = 400 - 170 + 12 = 242.
		int w = tabs.Width - 30;
		int x2 = w - FieldX + Pad;
		const int cw = 200; // Single column width

		// ── Tab 1: Model Defaults ──
		var tab1 = new TabPage(Strings.Get("Dialog.AppSettings.TabModelDefaults")) { Padding = new Padding(Pad) };
		tabs.TabPages.Add(tab1);

		int y = Pad;
		AddLabel(tab1, Strings.Get("Dialog.AppSettings.Language"), Pad, y + 3);
		// Order must match the combo items below, since the selected index is used to look up the
		// code.
		_languageCodes = [null!, "en", "fr", "es", "de", "pt", "ja", "ru"];
		_cboLanguage = AddCombo(tab1, FieldX, y, x2, [
			Strings.Get("Dialog.AppSettings.LanguageAuto"), "English", "French", "Spanish",
			"German", "Portuguese", "Japanese", "Russian"]);
		// Matching starts at 1 to skip the null slot and ignores case, so "FR" selects index 2; an
		// empty or unknown code leaves index 0 (automatic).
		int langIdx = 0;
		if (!string.IsNullOrEmpty(settings.Language))
		{
			for (int i = 1; i < _languageCodes.Length; i++)
			if (string.Equals(_languageCodes[i], settings.Language, StringComparison.OrdinalIgnoreCase)) { langIdx = i; break; }
		}
		_cboLanguage.SelectedIndex = langIdx;
		y += RowHeight;

		AddLabel(tab1, Strings.Get("Dialog.AppSettings.OptimumPath"), Pad, y + 3);
		_cboOptimumPath = AddCombo(tab1, FieldX, y, x2, [
			Strings.Get("Dialog.AppSettings.MaxPayoff"),
			Strings.Get("Dialog.AppSettings.MinCost")]);
		// Index 0 means maximize, the same convention ToSettings uses.
		_cboOptimumPath.SelectedIndex = settings.DefaultMaximize ? 0 : 1;
		y += RowHeight;

		AddLabel(tab1, Strings.Get("Dialog.AppSettings.CalcMethod"), Pad, y + 3);
		// Only one item exists, so index 0 is the only value ToSettings can cast to
		// CalculationMethod.
		_cboCalcMethod = AddCombo(tab1, FieldX, y, x2, [
			Strings.Get("Dialog.AppSettings.CumulativePayoff"),
			]);
		_cboCalcMethod.SelectedIndex = 0;
		y += RowHeight;

		AddLabel(tab1, Strings.Get("Dialog.AppSettings.ChanceProb"), Pad, y + 3);
		_cboChanceProb = AddCombo(tab1, FieldX, y, x2, [
			Strings.Get("Dialog.AppSettings.MustTotal100"),
			Strings.Get("Dialog.AppSettings.AutoNormalize")]);
		// Assumes the enum's numeric values line up with the item order, 0 and 1.
		_cboChanceProb.SelectedIndex = (int)settings.DefaultChanceProbabilities;
		y += RowHeight;

		AddLabel(tab1, Strings.Get("Dialog.AppSettings.Tolerance"), Pad, y + 3);
		// The tolerance is stored as a fraction but shown as a percent: 0.005 becomes 0.50.
		// Minimum is set before Value in the initializer, and a stored value outside 0.0001–0.1
		// makes the Value setter throw ArgumentOutOfRangeException.
		_nudTolerance = new NumericUpDown
		{
			Location = new(FieldX, y), Width = 80, Font = BaseFont,
			DecimalPlaces = 2, Minimum = 0.01m, Maximum = 10.00m, Increment = 0.01m,
			Value = (decimal)(settings.DefaultProbabilityTolerance * 100.0),
		};
		tab1.Controls.Add(_nudTolerance);
		y += RowHeight;

		_chkUtility = AddCheck(tab1, Strings.Get("Dialog.AppSettings.UseUtility"), Pad, y,
			settings.DefaultUseUtilityFunction);
		// The larger step leaves a gap before the section heading.
		y += 36;

		// Display Defaults section
		AddSectionLabel(tab1, Strings.Get("Dialog.AppSettings.DisplayDefaults"), Pad, y, w);
		y += 26;
		_chkShowEV = AddCheck(tab1, Strings.Get("Dialog.AppSettings.ShowEV"), 20, y, settings.ShowExpectedValues); y += 22;
		_chkShowOptimal = AddCheck(tab1, Strings.Get("Dialog.AppSettings.ShowOptimalLabels"), 20, y, settings.ShowOptimalLabels); y += 22;
		_chkShowRollback = AddCheck(tab1, Strings.Get("Dialog.AppSettings.ShowRollback"), 20, y, settings.ShowRollbackValues);

		// ── Tab 2: Tree Settings ──
		var tab2 = new TabPage(Strings.Get("Dialog.AppSettings.TabTreeSettings")) { Padding = new Padding(Pad) };
		tabs.TabPages.Add(tab2);

		y = Pad;
		AddSectionLabel(tab2, Strings.Get("Dialog.AppSettings.NodeColors"), Pad, y, w); y += 26;
		_swDecision = AddColorRow(tab2, Strings.Get("Dialog.AppSettings.DecisionNode"), 20, y, cw,
			ParseColor(settings.DecisionNodeColor));
		y += 24;
		_swChance = AddColorRow(tab2, Strings.Get("Dialog.AppSettings.ChanceNode"), 20, y, cw,
			ParseColor(settings.ChanceNodeColor));
		y += 24;
		_swTerminal = AddColorRow(tab2, Strings.Get("Dialog.AppSettings.TerminalNode"), 20, y, cw,
			ParseColor(settings.TerminalNodeColor));
		y += 24;
		y += 6; // extra gap
		AddSectionLabel(tab2, Strings.Get("Dialog.AppSettings.PathSettings"), Pad, y, w); y += 26;
		_swOptimalPath = AddColorRow(tab2, Strings.Get("Dialog.AppSettings.OptimalPathColor"), 20, y, cw,
			ParseColor(settings.OptimalPathColor));
		// The weight label and spinner share the swatch's row, to the right of the cw column.
		AddLabel(tab2, Strings.Get("Dialog.AppSettings.LineWeight"), cw + 30, y + 3);
		// Weights run from 0.25 to 5 in quarter steps; a stored weight outside that range throws
		// when Value is set.
		_nudOptimalWeight = new NumericUpDown
		{
			Location = new(cw + 100, y), Width = 60, Font = BaseFont,
			DecimalPlaces = 2, Minimum = 0.25m, Maximum = 5.00m, Increment = 0.25m,
			Value = (decimal)settings.OptimalPathWeight,
		};
		tab2.Controls.Add(_nudOptimalWeight);
		y += 24;
		_swNonOptimalPath = AddColorRow(tab2, Strings.Get("Dialog.AppSettings.NonOptimalPathColor"), 20, y, cw,
			ParseColor(settings.NonOptimalPathColor));
		AddLabel(tab2, Strings.Get("Dialog.AppSettings.LineWeight"), cw + 30, y + 3);
		_nudNonOptimalWeight = new NumericUpDown
		{
			Location = new(cw + 100, y), Width = 60, Font = BaseFont,
			DecimalPlaces = 2, Minimum = 0.25m, Maximum = 5.00m, Increment = 0.25m,
			Value = (decimal)settings.NonOptimalPathWeight,
		};
		tab2.Controls.Add(_nudNonOptimalWeight);

		// ── Tab 3: Reports ──
		var tab3 = new TabPage(Strings.Get("Dialog.AppSettings.TabReports")) { Padding = new Padding(Pad) };
		tabs.TabPages.Add(tab3);

		y = Pad;
		AddLabel(tab3, Strings.Get("Dialog.AppSettings.PlaceReportsIn"), Pad, y + 3);
		_cboReportLocation = AddCombo(tab3, FieldX, y, x2, [
			Strings.Get("Dialog.AppSettings.NewWorkbook"),
			Strings.Get("Dialog.AppSettings.ActiveWorkbook")]);
		// Index 0 means a new workbook, matching the test in ToSettings.
		_cboReportLocation.SelectedIndex = settings.PlaceReportsInNewWorkbook ? 0 : 1;
		y += 36;

		AddSectionLabel(tab3, Strings.Get("Dialog.AppSettings.ReportColors"), Pad, y, w); y += 26;
		_swReportTitle = AddColorRow(tab3, Strings.Get("Dialog.AppSettings.TitleBackground"), 20, y, cw,
			ParseColor(settings.ReportTitleBackground));
		y += 24;
		_swReportHeader = AddColorRow(tab3, Strings.Get("Dialog.AppSettings.HeaderBackground"), 20, y, cw,
			ParseColor(settings.ReportHeaderBackground));
		y += 24;
		_swReportTable = AddColorRow(tab3, Strings.Get("Dialog.AppSettings.TableBackground"), 20, y, cw,
			ParseColor(settings.ReportTableBackground));

		// ── Tab 4: Loading ──
		var tab4 = new TabPage(Strings.Get("Dialog.AppSettings.TabLoading")) { Padding = new Padding(Pad) };
		tabs.TabPages.Add(tab4);
		y = Pad;
		AddSectionLabel(tab4, Strings.Get("Dialog.AppSettings.LoadModeSection"), Pad, y, w); y += 26;
		// AddRadio advances y by reference, so the second radio lands below the first one's
		// description. Both sit in tab4 and so form one exclusive group.
		_rbLoadAlways = AddRadio(tab4,
			Strings.Get("Dialog.AppSettings.LoadMode.Always"),
			Strings.Get("Dialog.AppSettings.LoadMode.AlwaysDesc"),
			Pad, ref y, w);
		_rbLoadShortcut = AddRadio(tab4,
			Strings.Get("Dialog.AppSettings.LoadMode.Shortcut"),
			Strings.Get("Dialog.AppSettings.LoadMode.ShortcutDesc"),
			Pad, ref y, w);
		// Any load mode other than Shortcut selects the Always option.
		if (settings.LoadMode == LoadMode.Shortcut) _rbLoadShortcut.Checked = true;
		else _rbLoadAlways.Checked = true;
		// Restart note below radios
		var noteLabel = new Label
		{
			Text = Strings.Get("Dialog.AppSettings.LoadMode.RestartNote"),
			Location = new(Pad, y + 8), Size = new(w, 36),
			Font = new Font(BaseFont.FontFamily, BaseFont.Size, FontStyle.Italic),
			ForeColor = Color.FromArgb(100, 100, 110),
		};
		tab4.Controls.Add(noteLabel);

		// ── Buttons ──
		int btnY = ClientSize.Height - 34;
		_btnCancel = new Button { Text = Strings.Get("Button.Cancel"), Width = 80, Height = 26,
			Location = new(ClientSize.Width - 8 - 80, btnY), Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
			Font = BaseFont, DialogResult = DialogResult.Cancel, };
		Controls.Add(_btnCancel);
		// Pressing Esc triggers this button and closes with Cancel, leaving Confirmed false.
		CancelButton = _btnCancel;

		_btnOk = new Button { Text = "OK", Width = 80, Height = 26,
			Location = new(_btnCancel.Left - 88, btnY),
			Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
			Font = BaseFont, DialogResult = DialogResult.OK, };
		// ShowSettings checks this flag rather than the dialog result.
		_btnOk.Click += (_, _) => { Confirmed = true; };
		Controls.Add(_btnOk);
		AcceptButton = _btnOk;

		_btnReset = new Button { Text = Strings.Get("Button.ResetDefaults"),
			Width = 120, Height = 26,
			Location = new(_btnOk.Left - 8 - 120, btnY),
			Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
			Font = BaseFont, AutoEllipsis = false, };
		_btnReset.Click += (_, _) =>
		{
			// Resetting only refills the controls; nothing is saved unless OK is then pressed.
			if (MessageBox.Show(Strings.Get("Dialog.AppSettings.ResetConfirm"),
				Strings.Get("Dialog.AppSettings.ResetTitle"),
			MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
				ResetToDefaults();
		};
		Controls.Add(_btnReset);
	}

	/// <summary>
	/// Rebuilds the footer from right to left with 8 px gaps using each button's current width, and
	/// keeps the existing Top.
	/// </summary>
	private void ReflowFooterButtons()
	{
		int y = _btnCancel.Top;
		_btnCancel.Left = ClientSize.Width - 8 - _btnCancel.Width;
		_btnCancel.Top = y;
		_btnOk.Left = _btnCancel.Left - 8 - _btnOk.Width;
		_btnOk.Top = y;
		_btnReset.Left = _btnOk.Left - 8 - _btnReset.Width;
		_btnReset.Top = y;
	}

	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		// Runs after the form is shown so that the final client size and button widths are used.
		ReflowFooterButtons();
	}

	/// <summary>
	/// Builds a fresh AppSettings from the current control state and does not modify the object
	/// passed to the constructor. A language index out of range, or index 0, yields null.
	/// </summary>
	public AppSettings ToSettings()
	{
		return new AppSettings
		{
			Language = _cboLanguage.SelectedIndex >= 0 && _cboLanguage.SelectedIndex < _languageCodes.Length ? _languageCodes[_cboLanguage.SelectedIndex] : null,
			DefaultMaximize = _cboOptimumPath.SelectedIndex == 0,
			DefaultCalculationMethod = (CalculationMethod)_cboCalcMethod.SelectedIndex,
			DefaultChanceProbabilities = (ChanceProbabilityMode)_cboChanceProb.SelectedIndex,
			DefaultProbabilityTolerance = (double)_nudTolerance.Value / 100.0,
			DefaultUseUtilityFunction = _chkUtility.Checked,
			DecisionNodeColor = ToHex(_swDecision.BackColor),
			ChanceNodeColor = ToHex(_swChance.BackColor),
			TerminalNodeColor = ToHex(_swTerminal.BackColor),
			OptimalPathColor = ToHex(_swOptimalPath.BackColor),
			NonOptimalPathColor = ToHex(_swNonOptimalPath.BackColor),
			OptimalPathWeight = (double)_nudOptimalWeight.Value,
			NonOptimalPathWeight = (double)_nudNonOptimalWeight.Value,
			ReportTitleBackground = ToHex(_swReportTitle.BackColor),
			ReportHeaderBackground = ToHex(_swReportHeader.BackColor),
			ReportTableBackground = ToHex(_swReportTable.BackColor),
			PlaceReportsInNewWorkbook = _cboReportLocation.SelectedIndex == 0,
			ShowExpectedValues = _chkShowEV.Checked,
			ShowOptimalLabels = _chkShowOptimal.Checked,
			ShowRollbackValues = _chkShowRollback.Checked,
			LoadMode = (_rbLoadShortcut.Checked ? LoadMode.Shortcut : LoadMode.Always),
		};
	}

	public static AppSettings? ShowSettings(AppSettings current)
	{
		// The form is created, shown and read inside the DPI context. The using disposes it only
		// after ToSettings has read the controls, and closing by any route other than OK returns
		// null.
		return DpiHelper.RunInSystemAwareDpiContext(() =>
		{
			using var form = new AppSettingsDialog(current);
			form.ShowDialog();
			return form.Confirmed ? form.ToSettings() : null;
		});
	}

	// ─── Helpers ───

	private static void AddLabel(Control parent, string text, int x, int y)
	{
		parent.Controls.Add(new Label { Text = text, Location = new(x, y), AutoSize = true, Font = BaseFont });
	}

	/// <summary>
	/// Places a bold radio button, then a 48 px description indented 22 px, and moves y by 76 in
	/// total. Starting at y = 38, the radio sits at 38, its text at 56, and the next row at 114.
	/// </summary>
	private static RadioButton AddRadio(Control parent, string title, string description, int x, ref int y, int width)
	{
		int descX = x + 22;
		int descW = width - x - 22;
		var rb = new RadioButton { Text = title, Location = new(x, y), Size = new(width - x, 18), AutoSize = false,
			Font = new Font(BaseFont.FontFamily, BaseFont.Size, FontStyle.Bold), UseCompatibleTextRendering = false };
		parent.Controls.Add(rb);
		y += 18;
		var desc = new Label { Text = description, Location = new(descX, y), Size = new(descW, 48),
			Font = BaseFont, ForeColor = Color.FromArgb(100, 100, 110), AutoSize = false };
		parent.Controls.Add(desc);
		y += 58;
		return rb;
	}

	/// <summary>
	/// Draws the heading with a 2 px etched rule 18 px below it, spanning the given width.
	/// </summary>
	private static void AddSectionLabel(Control parent, string text, int x, int y, int width)
	{
		parent.Controls.Add(new Label
		{
			Text = text, Location = new(x, y), AutoSize = true,
			Font = SectionFont, ForeColor = SectionColor
		});
		var sep = new Label { Location = new(x, y + 18), Size = new(width, 2), BorderStyle = BorderStyle.Fixed3D };
		parent.Controls.Add(sep);
	}

	private static ComboBox AddCombo(Control parent, int x, int y, int width, params string[] items)
	{
		// DropDownList blocks free text, so SelectedIndex always refers to one of the supplied
		// items or -1.
		var cbo = new ComboBox { Location = new(x, y), Width = width, DropDownStyle = ComboBoxStyle.DropDownList, Font = BaseFont };
		cbo.Items.AddRange(items);
		parent.Controls.Add(cbo);
		return cbo;
	}

	private static CheckBox AddCheck(Control parent, string text, int x, int y, bool isChecked)
	{
		var chk = new CheckBox { Text = text, Location = new(x, y), AutoSize = true, Font = BaseFont, Checked = isChecked };
		parent.Controls.Add(chk);
		return chk;
	}

	/// <summary>
	/// The label takes cellWidth - 30 px and the 22 px swatch follows it; with x = 20 and cellWidth
	/// = 200 the swatch starts at 190.
	/// </summary>
	private static Panel AddColorRow(Control parent, string label, int x, int y, int cellWidth, Color color)
	{
		parent.Controls.Add(new Label { Text = label, Location = new(x, y + 3), Size = new(cellWidth - 30, 16), Font = BaseFont });
		var swatch = new Panel { Location = new(x + cellWidth - 30, y + 1), Size = new(22, 18),
			BackColor = color, BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand };
		// The lambda captures this swatch, so each panel opens the picker for itself.
		swatch.Click += (_, _) => PickColor(swatch);
		parent.Controls.Add(swatch);
		return swatch;
	}

	private static void PickColor(Panel swatch)
	{
		using var dlg = new ColorDialog { Color = swatch.BackColor, FullOpen = true };
		// Canceling the color picker leaves the swatch unchanged.
		if (dlg.ShowDialog() == DialogResult.OK) swatch.BackColor = dlg.Color;
	}

	private void ResetToDefaults()
	{
		// Fills the controls from AppSettings.Default but sets the language to index 0, the
		// automatic choice, rather than reading it from d.
		AppSettings d = AppSettings.Default;
		_cboLanguage.SelectedIndex = 0;
		_cboOptimumPath.SelectedIndex = d.DefaultMaximize ? 0 : 1;
		_cboCalcMethod.SelectedIndex = (int)d.DefaultCalculationMethod;
		_cboChanceProb.SelectedIndex = (int)d.DefaultChanceProbabilities;
		_nudTolerance.Value = (decimal)(d.DefaultProbabilityTolerance * 100.0);
		_chkUtility.Checked = d.DefaultUseUtilityFunction;
		_chkShowEV.Checked = d.ShowExpectedValues;
		_chkShowOptimal.Checked = d.ShowOptimalLabels;
		_chkShowRollback.Checked = d.ShowRollbackValues;
		_swDecision.BackColor = ParseColor(d.DecisionNodeColor);
		_swChance.BackColor = ParseColor(d.ChanceNodeColor);
		_swTerminal.BackColor = ParseColor(d.TerminalNodeColor);
		_swOptimalPath.BackColor = ParseColor(d.OptimalPathColor);
		_swNonOptimalPath.BackColor = ParseColor(d.NonOptimalPathColor);
		_nudOptimalWeight.Value = (decimal)d.OptimalPathWeight;
		_nudNonOptimalWeight.Value = (decimal)d.NonOptimalPathWeight;
		_swReportTitle.BackColor = ParseColor(d.ReportTitleBackground);
		_swReportHeader.BackColor = ParseColor(d.ReportHeaderBackground);
		_swReportTable.BackColor = ParseColor(d.ReportTableBackground);
		_cboReportLocation.SelectedIndex = d.PlaceReportsInNewWorkbook ? 0 : 1;
	}

	/// <summary>
	/// ColorTranslator.FromHtml parses "#RRGGBB" and named colors; any parse exception falls back
	/// to gray instead of aborting dialog construction.
	/// </summary>
	private static Color ParseColor(string hex)
	{
        try { return ColorTranslator.FromHtml(hex); }
        catch { return Color.Gray; }
	}

	/// <summary>
	/// Writes only RGB as uppercase hex, dropping alpha: R=255, G=128, B=0 gives "#FF8000", which
	/// ParseColor reads back to the same color.
	/// </summary>
	private static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
}
