/*
 * Lets the user edit one tree's model settings on four tabs, returning a new settings object and
 * leaving the one passed in unchanged. The constructor builds every tab, filling each control from
 * the settings passed in. The AHP button hands the criteria names to AhpWeightDialog; the weights
 * it returns overwrite the financial weight and the grid weights, and its matrix and the weight
 * source wait in two fields. OK only checks the name and the criteria grid and sets Confirmed.
 * ShowSettings then calls ToSettings, which reads every control again and copies the fields no tab
 * shows from the original settings.
 */
using System.Globalization;
using MelvaNia.Core;
using MelvaNia.Ui.Resources;

namespace MelvaNia.Ui;

/// <summary>
/// Edits one tree's <see cref="ModelSettings"/> on four tabs: General, Display, MCDA and Utility.
/// The settings passed in are not changed; OK returns an edited copy.
/// </summary>
public sealed class ModelSettingsDialog : DialogBase
{
    /// <summary>
    /// Layout in pixels: labels sit at Pad, inputs start at FieldX and end at w + Pad, and each row
    /// moves down by RowHeight.
    /// </summary>
    private const int Pad = 12;
    private const int RowHeight = 28;
    private const int FieldX = 190;

    /// <summary>Utility function names as <see cref="UtilityFunctionFactory"/> knows them, in combo order.</summary>
    private static readonly string[] UtilityTypes = ["Exponential", "Logarithmic", "Linear", "Square Root"];

    /// <summary>
    /// Kept for the fields the tabs do not show, which ToSettings copies across unchanged.
    /// </summary>
    private readonly ModelSettings _current;
    private readonly TextBox _txtName;
    private readonly ComboBox _cboOptimum, _cboCalcMethod, _cboChanceProb;
    private readonly NumericUpDown _nudTolerance, _nudDecimals;
    private readonly CheckBox _chkShowEV, _chkShowOptimal, _chkShowRollback;
    private readonly TextBox _txtValueFmt, _txtProbFmt, _txtInputValueFmt, _txtInputProbFmt;
    private readonly NumericUpDown _nudFinWeight;
    private readonly ComboBox _cboAggregation;
    private readonly DataGridView _criteriaGrid;
    private readonly CheckBox _chkUtility, _chkShowCE;
    private readonly ComboBox _cboUtilityType;
    private readonly NumericUpDown _nudRiskTolerance;
    private readonly Label _statusLabel;
    /// <summary>
    /// Both start from the stored MCDA settings, change only in OnAhp and are written out by
    /// ToSettings.
    /// </summary>
    private WeightSource _weightSource;
    private double[,]? _ahpMatrix;

    /// <summary>
    /// Set only by an OK click that passes validation; ShowSettings reads it after the dialog
    /// closes.
    /// </summary>
    public bool Confirmed { get; private set; }

    public ModelSettingsDialog(ModelSettings current, int initialTab = 0)
    {
        _current = current;
        Text = Strings.Get("Dialog.ModelSettings.Title");
        HelpPage = "model-settings/model-settings.html";
        ShowIcon = false;
        Font = new Font("Segoe UI", 9f);
        // Only a starting size: the height is set again once the buttons are placed below the
        // tabs.
        ClientSize = new Size(500, 470);
        SuspendLayout();

        var tabs = new TabControl { Location = new Point(6, 6), Size = new Size(488, 410) };
        Controls.Add(tabs);
        // Usable width inside a tab page: 488 - 36 = 452, so a field at FieldX is 452 - 190 + 12 =
        // 274 wide and ends at 464.
        int w = tabs.Width - 36;

        // ── General ──
        var general = AddTab(tabs, "Dialog.ModelSettings.TabGeneral");
        int y = Pad;
        AddLabel(general, Strings.Get("Dialog.ModelSettings.ModelName"), y);
        _txtName = new TextBox { Location = new Point(FieldX, y), Width = w - FieldX + Pad, Text = current.ModelName, AccessibleName = "Model Name" };
        general.Controls.Add(_txtName);
        y += RowHeight;
        AddLabel(general, Strings.Get("Dialog.AppSettings.OptimumPath"), y);
        _cboOptimum = AddCombo(general, y, w, Strings.Get("Dialog.AppSettings.MaxPayoff"), Strings.Get("Dialog.AppSettings.MinCost"));
        // Index 0 is the maximizing choice; ToSettings reads it back the same way.
        _cboOptimum.SelectedIndex = current.Maximize ? 0 : 1;
        y += RowHeight;
        AddLabel(general, Strings.Get("Dialog.AppSettings.CalcMethod"), y);
        // Item order follows the CalculationMethod values, which are cast to and from the index.
        _cboCalcMethod = AddCombo(general, y, w, Strings.Get("Dialog.AppSettings.CumulativePayoff"), Strings.Get("Dialog.ModelSettings.MethodMcda"));
        _cboCalcMethod.SelectedIndex = (int)current.CalculationMethod;
        y += RowHeight;
        AddLabel(general, Strings.Get("Dialog.AppSettings.ChanceProb"), y);
        // Item order follows the ChanceProbabilityMode values.
        _cboChanceProb = AddCombo(general, y, w, Strings.Get("Dialog.AppSettings.MustTotal100"), Strings.Get("Dialog.AppSettings.AutoNormalize"));
        _cboChanceProb.SelectedIndex = (int)current.ChanceProbabilities;
        y += RowHeight;
        AddLabel(general, Strings.Get("Dialog.AppSettings.Tolerance"), y);
        // Stored as a fraction, edited as a percentage: 0.001 shows as 0.10.
        _nudTolerance = AddNumber(general, y, 0.01m, 10m, 2, current.ProbabilityTolerance * 100.0);

        // ── Display ──
        var display = AddTab(tabs, "Dialog.ModelSettings.TabDisplay");
        var d = current.Display;
        y = Pad;
        AddLabel(display, Strings.Get("Dialog.ModelSettings.DecimalPlaces"), y);
        _nudDecimals = AddNumber(display, y, 0, 10, 0, d.DecimalPlaces);
        y += RowHeight;
        _chkShowEV = AddCheck(display, Strings.Get("Dialog.AppSettings.ShowEV"), y, d.ShowExpectedValues); y += 24;
        _chkShowOptimal = AddCheck(display, Strings.Get("Dialog.AppSettings.ShowOptimalLabels"), y, d.ShowOptimalLabels); y += 24;
        // The larger step leaves a gap between the check boxes and the four format fields.
        _chkShowRollback = AddCheck(display, Strings.Get("Dialog.AppSettings.ShowRollback"), y, d.ShowRollbackValues); y += 34;
        // AddText moves y down one row itself, which is why y is passed by ref.
        _txtValueFmt = AddText(display, "Dialog.ModelSettings.CalcValueFormat", ref y, w, d.CalculatedValueFormat);
        _txtProbFmt = AddText(display, "Dialog.ModelSettings.CalcProbFormat", ref y, w, d.CalculatedProbabilityFormat);
        _txtInputValueFmt = AddText(display, "Dialog.ModelSettings.InputValueFormat", ref y, w, d.InputValueFormat);
        _txtInputProbFmt = AddText(display, "Dialog.ModelSettings.InputProbFormat", ref y, w, d.InputProbabilityFormat);

        // ── MCDA ──
        var mcdaTab = AddTab(tabs, "Dialog.ModelSettings.TabMcda");
        var mcda = current.Mcda;
        // A model with no MCDA settings starts with Direct weights and no AHP matrix.
        _weightSource = mcda?.WeightSource ?? WeightSource.Direct;
        _ahpMatrix = mcda?.AhpMatrix;
        y = Pad;
        AddLabel(mcdaTab, Strings.Get("Dialog.ModelSettings.FinancialWeight"), y);
        // Three decimals are shown, but AddNumber caps the arrow step at two, so each click moves
        // the value by 0.01.
        _nudFinWeight = AddNumber(mcdaTab, y, 0, 100, 3, mcda?.FinancialWeight ?? 0.5);
        y += RowHeight;
        AddLabel(mcdaTab, Strings.Get("Dialog.ModelSettings.Aggregation"), y);
        // Item order follows the McdaAggregationMethod values.
        _cboAggregation = AddCombo(mcdaTab, y, w,
            Strings.Get("Dialog.ModelSettings.WeightedSum"), Strings.Get("Dialog.ModelSettings.WeightedGeometric"), Strings.Get("Dialog.ModelSettings.Waspas"));
        _cboAggregation.SelectedIndex = (int)(mcda?.AggregationMethod ?? McdaAggregationMethod.WeightedSum);
        y += RowHeight + 4;
        mcdaTab.Controls.Add(new Label { Text = Strings.Get("Dialog.ModelSettings.Criteria"), Location = new Point(Pad, y), AutoSize = true });
        y += 20;
        _criteriaGrid = new DataGridView
        {
            Location = new Point(Pad, y), Size = new Size(w, 200),
            RowHeadersWidth = 24, BackgroundColor = Color.White, AccessibleName = "Criteria",
        };
        _criteriaGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = Strings.Get("Dialog.ModelSettings.ColName"), Width = 110 });
        _criteriaGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Weight", HeaderText = Strings.Get("Dialog.ModelSettings.ColWeight"), Width = 60 });
        _criteriaGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Maximize", HeaderText = Strings.Get("Dialog.ModelSettings.ColMaximize"), Width = 70 });
        _criteriaGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Options", HeaderText = Strings.Get("Dialog.ModelSettings.ColOptions"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        // Options are joined with ", " here and split on commas again by TryReadCriteria, so an
        // option name that contains a comma would come back as two options.
        foreach (var c in mcda?.Criteria ?? [])
        {
            // The weight is written in the current culture, the same culture TryReadCriteria
            // parses it with.
            int r = _criteriaGrid.Rows.Add(c.Name, c.Weight.ToString(CultureInfo.CurrentCulture), c.Maximize, string.Join(", ", c.Options));
            // The id is kept so terminal scores that refer to it stay valid.
            _criteriaGrid.Rows[r].Tag = c.Id;
        }
        mcdaTab.Controls.Add(_criteriaGrid);
        // Moves past the 200-pixel grid plus a 6-pixel gap.
        y += 206;
        mcdaTab.Controls.Add(new Label { Text = Strings.Get("Dialog.ModelSettings.CriteriaHint"), Location = new Point(Pad, y + 4), Size = new Size(w - 150, 32), ForeColor = Color.FromArgb(100, 100, 110) });
        // Right-aligned with the grid: its right edge is at Pad + w.
        var ahpButton = new Button { Text = Strings.Get("Dialog.ModelSettings.AhpButton"), Location = new Point(Pad + w - 140, y), Size = new Size(140, 28) };
        ahpButton.Click += (_, _) => OnAhp();
        mcdaTab.Controls.Add(ahpButton);

        // ── Utility ──
        var utilityTab = AddTab(tabs, "Dialog.ModelSettings.TabUtility");
        var u = current.UtilityConfig;
        y = Pad;
        // Utility is ticked exactly when the model has a utility configuration.
        _chkUtility = AddCheck(utilityTab, Strings.Get("Dialog.AppSettings.UseUtility"), y, u != null);
        y += RowHeight + 4;
        AddLabel(utilityTab, Strings.Get("Dialog.ModelSettings.UtilityFunction"), y);
        _cboUtilityType = AddCombo(utilityTab, y, w, UtilityTypes.Select(t => Strings.Get("Dialog.ModelSettings.Utility." + t.Replace(" ", ""))).ToArray());
        // A stored name missing from UtilityTypes gives IndexOf -1, which Math.Max turns into 0
        // (Exponential); no configuration also selects Exponential.
        _cboUtilityType.SelectedIndex = Math.Max(0, Array.IndexOf(UtilityTypes, u?.FunctionType ?? "Exponential"));
        y += RowHeight;
        AddLabel(utilityTab, Strings.Get("Dialog.ModelSettings.RiskTolerance"), y);
        _nudRiskTolerance = AddNumber(utilityTab, y, 0.01m, 1_000_000_000m, 2, u?.RiskTolerance ?? 1.0);
        _nudRiskTolerance.Width = 140;
        y += RowHeight;
        _chkShowCE = AddCheck(utilityTab, Strings.Get("Dialog.ModelSettings.ShowCE"), y, u?.ShowCertaintyEquivalent ?? true);
        // Only the exponential function reads the risk tolerance.
        void UpdateUtility()
        {
            // The function and certainty-equivalent controls follow the utility check box; the
            // risk tolerance is also disabled for any function other than index 0.
            _cboUtilityType.Enabled = _chkShowCE.Enabled = _chkUtility.Checked;
            _nudRiskTolerance.Enabled = _chkUtility.Checked && _cboUtilityType.SelectedIndex == 0;
        }
        _chkUtility.CheckedChanged += (_, _) => UpdateUtility();
        _cboUtilityType.SelectedIndexChanged += (_, _) => UpdateUtility();
        // Called once here so the controls start in the right enabled state before any event
        // fires.
        UpdateUtility();

        // A tab number outside the range is pulled to the nearest tab: 7 opens Utility (3), -2
        // opens General (0).
        tabs.SelectedIndex = Math.Max(0, Math.Min(initialTab, tabs.TabCount - 1));

        // ── Buttons ──
        int btnY = tabs.Bottom + 10;
        _statusLabel = new Label { Location = new Point(Pad, btnY + 6), Size = new Size(300, 20), ForeColor = Color.FromArgb(170, 40, 30) };
        // Cancel's right edge sits 8 pixels from the form edge: x = 500 - 8 - 80 = 412, and OK
        // lies 88 pixels to its left at 324.
        var cancelButton = new Button { Text = Strings.Get("Button.Cancel"), DialogResult = DialogResult.Cancel, Size = new Size(80, 28), Location = new Point(ClientSize.Width - 8 - 80, btnY) };
        // OK has no DialogResult of its own, so the form stays open until OnOk sets one after
        // validation passes.
        var okButton = new Button { Text = Strings.Get("Button.OK"), Size = new Size(80, 28), Location = new Point(cancelButton.Left - 88, btnY) };
        okButton.Click += OnOk;
        Controls.AddRange([_statusLabel, okButton, cancelButton]);
        AcceptButton = okButton;
        CancelButton = cancelButton;
        // Shrinks or grows the form to end 12 pixels below the buttons: 426 + 28 + 12 = 466.
        ClientSize = new Size(ClientSize.Width, btnY + 28 + 12);
        ResumeLayout();
    }

    /// <summary>
    /// Opens the AHP comparison for the financial weight and every criterion, then copies the
    /// resulting weights back into the spinner and the grid.
    /// </summary>
    private void OnAhp()
    {
        // Commits a cell still being edited so that a criterion name just typed reaches its label.
        _criteriaGrid.EndEdit();
        var rows = CriteriaRows().ToList();
        var labels = new List<string> { Strings.Get("Dialog.McdaBreakdown.Financial") };
        labels.AddRange(rows.Select(r => Convert.ToString(r.Cells["Name"].Value) ?? ""));
        var (weights, matrix) = AhpWeightDialog.Show(this, labels, _ahpMatrix);
        // A cancelled AHP dialog returns null weights, and nothing is changed.
        if (weights == null) return;
        // Weights come back in label order: the financial column first, then each criterion row.
        _nudFinWeight.Value = Clamp(_nudFinWeight, weights[0]);
        for (int i = 0; i < rows.Count; i++)
            rows[i].Cells["Weight"].Value = weights[i + 1].ToString("0.####", CultureInfo.CurrentCulture);
        _ahpMatrix = matrix;
        // The new matrix is kept so that a later AHP run opens with these comparisons.
        _weightSource = WeightSource.Ahp;
    }

    /// <summary>
    /// Skips the empty placeholder row the grid shows for adding a criterion.
    /// </summary>
    private IEnumerable<DataGridViewRow> CriteriaRows() =>
        _criteriaGrid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow);

    /// <summary>
    /// Validates before closing: a blank name is reported ahead of bad criteria, and the form stays
    /// open with the message until both pass.
    /// </summary>
    private void OnOk(object? sender, EventArgs e)
    {
        _criteriaGrid.EndEdit();
        // TryReadCriteria runs here only as a check; ToSettings reads the grid again after the
        // dialog closes.
        if (string.IsNullOrWhiteSpace(_txtName.Text) || TryReadCriteria() == null)
        {
            _statusLabel.Text = Strings.Get(string.IsNullOrWhiteSpace(_txtName.Text)
                ? "Dialog.ModelSettings.NameRequired" : "Dialog.ModelSettings.InvalidCriteria");
            return;
        }
        Confirmed = true;
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// The criteria in the grid, or null when a row lacks a name, has a negative or unreadable
    /// weight, or fewer than two options. New rows get an id not used yet.
    /// </summary>
    private List<CriterionDefinition>? TryReadCriteria()
    {
        var list = new List<CriterionDefinition>();
        // Seeded with the ids of all existing rows before the loop, so a new row never takes an id
        // that a later existing row already holds.
        var used = new HashSet<string>(CriteriaRows().Select(r => r.Tag as string).OfType<string>(), StringComparer.Ordinal);
        foreach (var row in CriteriaRows())
        {
            string name = Convert.ToString(row.Cells["Name"].Value)?.Trim() ?? "";
            // Splits on commas, trims each part and drops empty ones: "Low, , High" gives two
            // options.
            var options = (Convert.ToString(row.Cells["Options"].Value) ?? "")
                .Split(',').Select(o => o.Trim()).Where(o => o.Length > 0).ToList();
            // The first invalid row makes the whole read fail; a weight of zero is accepted.
            if (name.Length == 0 || options.Count < 2
                || !double.TryParse(Convert.ToString(row.Cells["Weight"].Value), NumberStyles.Float, CultureInfo.CurrentCulture, out var weight)
                || weight < 0)
                return null;
            if (row.Tag is not string id)
            {
                // Takes the smallest free "crit" number: with crit1 and crit3 in use a new row
                // gets crit2, and the next new row gets crit4.
                int k = 1;
                while (used.Contains("crit" + k)) k++;
                id = "crit" + k;
                used.Add(id);
            }
            // Only a ticked cell counts as maximize; an unticked or empty cell gives false.
            list.Add(new CriterionDefinition(id, name, weight, row.Cells["Maximize"].Value is true, options));
        }
        return list;
    }

    /// <summary>A copy of the settings passed in, with every field on the tabs as edited.</summary>
    public ModelSettings ToSettings()
    {
        // The old display settings supply the label text and start row, which no tab shows.
        var d = _current.Display;
        // After a confirmed OK the grid has already passed TryReadCriteria, so the empty fallback
        // applies only if this is called without that check.
        var criteria = TryReadCriteria() ?? [];
        var oldMcda = _current.Mcda;
        return new ModelSettings
        {
            ModelName = _txtName.Text.Trim(),
            ModelNameCell = _current.ModelNameCell,
            Maximize = _cboOptimum.SelectedIndex == 0,
            CalculationMethod = (CalculationMethod)_cboCalcMethod.SelectedIndex,
            ChanceProbabilities = (ChanceProbabilityMode)_cboChanceProb.SelectedIndex,
            ProbabilityTolerance = (double)_nudTolerance.Value / 100.0,
            Display = new DisplaySettings
            {
                DecimalPlaces = (int)_nudDecimals.Value,
                ShowExpectedValues = _chkShowEV.Checked,
                ShowOptimalLabels = _chkShowOptimal.Checked,
                ShowRollbackValues = _chkShowRollback.Checked,
                CalculatedValueFormat = _txtValueFmt.Text,
                CalculatedProbabilityFormat = _txtProbFmt.Text,
                InputValueFormat = _txtInputValueFmt.Text,
                InputProbabilityFormat = _txtInputProbFmt.Text,
                CalculatedValuesLabel = d.CalculatedValuesLabel,
                TreeStartRow = d.TreeStartRow,
            },
            UtilityConfig = _chkUtility.Checked
                ? new UtilityFunctionConfig
                {
                    FunctionType = UtilityTypes[_cboUtilityType.SelectedIndex],
                    RiskTolerance = (double)_nudRiskTolerance.Value,
                    ShowCertaintyEquivalent = _chkShowCE.Checked,
                }
                : null,
            // A model that never had MCDA settings gets none unless criteria were added.
            Mcda = oldMcda == null && criteria.Count == 0
                ? null
                : new McdaSettings
                {
                    FinancialWeight = (double)_nudFinWeight.Value,
                    AggregationMethod = (McdaAggregationMethod)_cboAggregation.SelectedIndex,
                    WaspasLambda = oldMcda?.WaspasLambda ?? 0.5,
                    WeightedGeometricStrictZero = oldMcda?.WeightedGeometricStrictZero ?? false,
                    WeightSource = _weightSource,
                    AhpMatrix = _ahpMatrix,
                    Criteria = criteria,
                    FinancialMinScale = oldMcda?.FinancialMinScale,
                    FinancialMaxScale = oldMcda?.FinancialMaxScale,
                },
            Simulation = _current.Simulation,
        };
    }

    /// <summary>
    /// Shows the settings of a tree, opening on the given tab (0 General, 1 Display, 2 MCDA,
    /// 3 Utility). Returns the edited settings, or null when the user cancels.
    /// </summary>
    public static ModelSettings? ShowSettings(ModelSettings current, int initialTab = 0)
    {
        // The dialog is created, shown and read inside the delegate; its result is what
        // DpiHelper.RunInSystemAwareDpiContext returns.
        return DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var dlg = new ModelSettingsDialog(current, initialTab);
            dlg.ShowDialog();
            // ToSettings runs before the using block disposes the dialog, while its controls can
            // still be read.
            return dlg.Confirmed ? dlg.ToSettings() : null;
        });
    }

    // ─── Helpers ───

    private static TabPage AddTab(TabControl tabs, string key)
    {
        var page = new TabPage(Strings.Get(key)) { Padding = new Padding(Pad) };
        tabs.TabPages.Add(page);
        return page;
    }

    /// <summary>
    /// The 3-pixel offset lines the label's text up with the input beside it.
    /// </summary>
    private static void AddLabel(Control parent, string text, int y) =>
        parent.Controls.Add(new Label { Text = text, Location = new Point(Pad, y + 3), AutoSize = true });

    private static ComboBox AddCombo(Control parent, int y, int w, params string[] items)
    {
        // DropDownList allows only listed items, so the selected index can always be cast to the
        // matching enum or name.
        var combo = new ComboBox { Location = new Point(FieldX, y), Width = w - FieldX + Pad, DropDownStyle = ComboBoxStyle.DropDownList };
        combo.Items.AddRange(items);
        parent.Controls.Add(combo);
        return combo;
    }

    private static CheckBox AddCheck(Control parent, string text, int y, bool value)
    {
        var check = new CheckBox { Text = text, Location = new Point(Pad, y), AutoSize = true, Checked = value };
        parent.Controls.Add(check);
        return check;
    }

    private static NumericUpDown AddNumber(Control parent, int y, decimal min, decimal max, int decimals, double value)
    {
        var nud = new NumericUpDown { Location = new Point(FieldX, y), Width = 90, Minimum = min, Maximum = max, DecimalPlaces = decimals };
        // Step size: 0 decimals gives 1, 2 gives 0.01, and 3 also gives 0.01 because the exponent
        // is capped at 2.
        nud.Increment = decimals == 0 ? 1 : 1m / (decimal)Math.Pow(10, Math.Min(decimals, 2));
        // Set after Minimum and Maximum so the clamp uses the spinner's final range.
        nud.Value = Clamp(nud, value);
        parent.Controls.Add(nud);
        return nud;
    }

    private static TextBox AddText(Control parent, string key, ref int y, int w, string value)
    {
        AddLabel(parent, Strings.Get(key), y);
        // The box shares the label's row; y moves on only after both are placed.
        var box = new TextBox { Location = new Point(FieldX, y), Width = w - FieldX + Pad, Text = value };
        parent.Controls.Add(box);
        y += RowHeight;
        return box;
    }

    /// <summary>A stored value outside the spinner's range is pulled to its nearest end.</summary>
    private static decimal Clamp(NumericUpDown nud, double value) =>
        Math.Max(nud.Minimum, Math.Min(nud.Maximum, (decimal)value));
}
