/*
 * Edits one sensitivity input in a modal form. The caller's existing SensitivityInput seeds a
 * read-only cell field, an editable label, a base value, a variation method, a min/max pair and a
 * step count. Picking a different method rewrites the min/max captions and replaces both bounds
 * with suggestions derived from the base value. GetBaseValue reads that base either as the live
 * value passed in or as a number typed into the base combo. On OK, OnOK validates the fields in
 * turn and, only if every check passes, builds a new SensitivityInput and sets Confirmed, which
 * EditInput turns into the returned result or null.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using MelvaNia.Core;
using MelvaNia.Ui.Resources;

namespace MelvaNia.Ui;

/// <summary>
/// Modal dialog for editing a single sensitivity input definition with a detailed
/// variation model.
/// </summary>
public sealed class SensitivityInputDefinitionDialog : DialogBase
{
    /// <summary>
    /// Controls read again after construction: OnOK, GetBaseValue and OnMethodChanged take their
    /// values straight from these rather than from separate model state.
    /// </summary>
    private readonly TextBox _cellTextBox;
    private readonly ComboBox _labelCombo;
    private readonly ComboBox _baseValueCombo;
    private readonly Label _currentValueLabel;
    private readonly ComboBox _methodCombo;
    private readonly Label _minLabel;
    private readonly Label _maxLabel;
    private readonly TextBox _minTextBox;
    private readonly TextBox _maxTextBox;
    private readonly TextBox _stepsTextBox;
    private readonly Button _okButton;
    private readonly Button _cancelButton;

    /// <summary>
    /// Copied from the constructor's arguments; _nodeId, _parameterName and _cellAddress are passed
    /// unchanged into the SensitivityInput that OnOK builds.
    /// </summary>
    private readonly string _variableName;
    private readonly string _nodeId;
    /// <summary>
    /// The live value passed by the caller; GetBaseValue falls back to it whenever the base combo
    /// does not hold a parseable custom number.
    /// </summary>
    private readonly double _currentValue;
    private readonly string _parameterName;
    private readonly string? _cellAddress;
    /// <summary>
    /// Label treated as the default: for an input without a cell address, OnOK stores a null label
    /// when the typed label equals this value.
    /// </summary>
    private readonly string _defaultLabel;

    /// <summary>
    /// Set to true only at the end of OnOK after every check passes; ResultInput is assigned in the
    /// same step, so it is meaningful only when Confirmed is true.
    /// </summary>
    public bool Confirmed { get; private set; }
    public SensitivityInput ResultInput { get; private set; } = null!;

    /// <summary>
    /// Shows the dialog modally and returns the edited input, or null if cancelled.
    /// <paramref name="currentValue"/> is the live parameter/cell value used for display.
    /// The Base Value combobox lets the user enter a different value, which becomes
    /// the BaseValue for the sensitivity input (stored separately from the current parameter value).
    /// </summary>
    public static SensitivityInput? EditInput(
        SensitivityInput existingInput,
        string variableName,
        double currentValue,
        IWin32Window? owner = null,
        string[]? labelSuggestions = null)
    {
        // The dialog is built, shown and read inside the callback passed to
        // DpiHelper.RunInSystemAwareDpiContext, and its result is what that call returns.
        return DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            var dialog = new SensitivityInputDefinitionDialog(existingInput, variableName, currentValue, labelSuggestions);
            dialog.ShowDialog(owner);
            // A cancelled or closed dialog leaves Confirmed false, so null is returned rather than
            // the unassigned ResultInput.
            return dialog.Confirmed ? dialog.ResultInput : null;
        });
    }

    /// <summary>
    /// Builds every control by hand with absolute coordinates; a running y offset stacks the three
    /// group boxes and the buttons, while each group keeps its own inner offset that advances 26
    /// pixels per row.
    /// </summary>
    public SensitivityInputDefinitionDialog(SensitivityInput existingInput, string variableName, double currentValue, string[]? labelSuggestions = null)
    {
        _variableName = variableName;
        _nodeId = existingInput.NodeId;
        _currentValue = currentValue;
        _parameterName = existingInput.ParameterName;
        _cellAddress = existingInput.CellAddress;
        HelpPage = "analysis/sensitivity-analysis.html";

        // Smart default: first suggestion for data-table context, or variable name for parameters
        _defaultLabel = (labelSuggestions != null && labelSuggestions.Length > 0)
            ? labelSuggestions[0]
            : variableName;

        Text = Strings.Get("Dialog.SensInputDef.Title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;

        var dialogFont = new Font("Segoe UI", 8.25f);
        Font = dialogFont;

        const int pad = 14;
        int dialogWidth = 400;
        // With pad 14 and width 400, formW is 414; the buttons are placed from its right edge and
        // the client width becomes 428.
        int formW = pad + dialogWidth;

        int y = 12;

        var inputGroup = new GroupBox() { Text = Strings.Get("Dialog.SensInputDef.InputGroup"), Location = new Point(pad, y), Size = new Size(dialogWidth, 100), Font = dialogFont };
        int ix = 12;
        int inputCtrlX = 120;
        int inputCtrlW = dialogWidth - inputCtrlX - pad;
        int iy = 20;

        // Cell address (read-only)
        inputGroup.Controls.Add(new Label() { Text = Strings.Get("Dialog.SensInputDef.Cell"), Location = new Point(ix, iy + 3), AutoSize = true, Font = dialogFont });
        // Parameters without a cell address show the variable name here instead.
        _cellTextBox = new TextBox() { Location = new Point(inputCtrlX, iy), Width = inputCtrlW, Text = _cellAddress ?? variableName, ReadOnly = true, Font = dialogFont };
        inputGroup.Controls.Add(_cellTextBox);
        iy += 26;

        // Label combo (editable — supports arbitrary text + dropdown suggestions)
        inputGroup.Controls.Add(new Label() { Text = Strings.Get("Dialog.SensInputDef.Label"), Location = new Point(ix, iy + 3), AutoSize = true, Font = dialogFont });
        _labelCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Location = new Point(inputCtrlX, iy), Width = inputCtrlW, Font = dialogFont };
        // With no suggestions the variable name is offered as the only dropdown item, which is
        // also _defaultLabel in that case.
        if (labelSuggestions != null)
        {
            foreach (var suggestion in labelSuggestions)
            {
                _labelCombo.Items.Add(suggestion);
            }
        }
        else
        {
            _labelCombo.Items.Add(variableName);
        }
        // An existing label wins over the default; the combo accepts free text, not only its
        // items.
        _labelCombo.Text = existingInput.Label ?? _defaultLabel;
        inputGroup.Controls.Add(_labelCombo);
        iy += 26;

        // Base Value combo (editable combobox with Current Cell Value / custom entry)
        inputGroup.Controls.Add(new Label() { Text = Strings.Get("Dialog.SensInputDef.BaseValue"), Location = new Point(ix, iy + 3), AutoSize = true, Font = dialogFont });
        // inputCtrlW is 400 - 120 - 14 = 266, so the base combo is 176 wide and the value label
        // sits to its right at x = 302.
        int baseCtrlW = inputCtrlW - 90;
        _baseValueCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Location = new Point(inputCtrlX, iy), Width = baseCtrlW, Font = dialogFont };
        _baseValueCombo.Items.Add(Strings.Get("Dialog.SensInputDef.CurrentCellValue"));
        // A null BaseValue means the input follows the live value, shown by selecting the Current
        // Cell Value item; a stored value is shown as G6 text, e.g. 1234.5678 becomes 1234.57.
        if (existingInput.BaseValue == null)
        {
            _baseValueCombo.SelectedIndex = 0;
        }
        else
        {
            _baseValueCombo.Text = existingInput.BaseValue.Value.ToString("G6", CultureInfo.InvariantCulture);
        }
        // Each edit of the base text refreshes the label beside it with the value GetBaseValue
        // resolves.
        _baseValueCombo.TextChanged += (_, _) => UpdateCurrentValueLabel();
        inputGroup.Controls.Add(_baseValueCombo);

        _currentValueLabel = new Label
        {
            Text = $"= {currentValue:G6}",
            Location = new Point(inputCtrlX + baseCtrlW + 6, iy + 3),
            AutoSize = true,
            Font = dialogFont,
            ForeColor = Color.FromArgb(100, 100, 110)
        };
        inputGroup.Controls.Add(_currentValueLabel);

        Controls.Add(inputGroup);
        y += inputGroup.Height + 6;

        // ── Variation group ────────────────────────────────────────────────────

        var varGroup = new GroupBox() { Text = Strings.Get("Dialog.SensInputDef.VariationGroup"), Location = new Point(pad, y), Size = new Size(dialogWidth, 130), Font = dialogFont };
        int varX = 12;
        int varCtrlX = 120;
        int varCtrlW = dialogWidth - varCtrlX - pad;
        int vy = 20;

        // Method
        varGroup.Controls.Add(new Label() { Text = Strings.Get("Dialog.SensInputDef.Method"), Location = new Point(varX, vy + 3), AutoSize = true, Font = dialogFont });
        _methodCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(varCtrlX, vy), Width = varCtrlW, Font = dialogFont };
        _methodCombo.Items.Add("± Percent Change from Base Value");
        _methodCombo.Items.Add("± Actual Change from Base Value");
        _methodCombo.Items.Add("Actual Min and Max");
        // Item order must match GetSelectedMethod's index mapping; any method other than the two
        // change methods lands on index 2.
        _methodCombo.SelectedIndex = existingInput.Method switch
        {
            VariationMethod.PercentChange => 0,
            VariationMethod.ActualChange => 1,
            _ => 2,
        };
        // The handler is attached after the initial selection is set, so opening the dialog keeps
        // the stored min and max instead of replacing them with suggestions.
        _methodCombo.SelectedIndexChanged += (_, _) => OnMethodChanged();
        varGroup.Controls.Add(_methodCombo);
        vy += 26;

        // Min
        _minLabel = new Label() { Text = GetMinLabelText(existingInput.Method), Location = new Point(varX, vy + 3), AutoSize = true, Font = dialogFont };
        // Percent bounds get a trailing % sign from FormatPercent; TryParseValue strips it again
        // in OnOK.
        _minTextBox = new TextBox { Location = new Point(varCtrlX, vy), Width = 80, Text = FormatPercent(existingInput.Method, existingInput.MinValue), Font = dialogFont };
        varGroup.Controls.Add(_minLabel);
        varGroup.Controls.Add(_minTextBox);
        vy += 26;

        // Max
        _maxLabel = new Label() { Text = GetMaxLabelText(existingInput.Method), Location = new Point(varX, vy + 3), AutoSize = true, Font = dialogFont };
        _maxTextBox = new TextBox { Location = new Point(varCtrlX, vy), Width = 80, Text = FormatPercent(existingInput.Method, existingInput.MaxValue), Font = dialogFont };
        varGroup.Controls.Add(_maxLabel);
        varGroup.Controls.Add(_maxTextBox);
        vy += 26;

        // Steps
        varGroup.Controls.Add(new Label() { Text = Strings.Get("Dialog.SensInputDef.Steps"), Location = new Point(varX, vy + 3), AutoSize = true, Font = dialogFont });
        _stepsTextBox = new TextBox { Location = new Point(varCtrlX, vy), Width = 50, Text = existingInput.Steps.ToString(), Font = dialogFont };
        varGroup.Controls.Add(_stepsTextBox);

        Controls.Add(varGroup);
        y += varGroup.Height + 6;

        // ── Options group ──────────────────────────────────────────────────────

        var optGroup = new GroupBox() { Text = Strings.Get("Dialog.SensInputDef.OptionsGroup"), Location = new Point(pad, y), Size = new Size(dialogWidth, 42), Font = dialogFont };
        var normCheck = new CheckBox
        {
            Text = Strings.Get("Dialog.SensInputDef.Normalization"),
            Checked = false,
            Location = new Point(14, 18),
            AutoSize = true,
            Font = dialogFont,
            Enabled = false
        };
        optGroup.Controls.Add(normCheck);
        Controls.Add(optGroup);
        // y is 308 here: 12, plus 106 for the input group, 136 for the variation group and 54 for
        // the options group.
        y += optGroup.Height + 12;

        // Buttons
        _okButton = new Button { Text = Strings.Get("Button.OK"), Width = 75, Height = 26, DialogResult = DialogResult.OK, Font = dialogFont };
        _okButton.Location = new Point(formW - 80 - 80, y);
        _okButton.Click += OnOK;

        _cancelButton = new Button { Text = Strings.Get("Button.Cancel"), Width = 75, Height = 26, DialogResult = DialogResult.Cancel, Font = dialogFont };
        _cancelButton.Location = new Point(formW - 80, y);

        AcceptButton = _okButton;
        CancelButton = _cancelButton;
        Controls.Add(_okButton);
        Controls.Add(_cancelButton);

        // Height is y plus button height plus margin, 308 + 26 + 12 = 346; width is 414 + 14 =
        // 428.
        ClientSize = new Size(formW + pad, y + _okButton.Height + 12);
    }

    // ── Event handlers ──────────────────────────────────────────────────

    private void UpdateCurrentValueLabel()
    {
        // Shows the resolved base, so unparseable text displays the live value rather than an
        // error.
        var baseVal = GetBaseValue();
        _currentValueLabel.Text = $"= {baseVal:G6}";
    }

    /// <summary>
    /// Runs when the user picks a different method; both bounds are overwritten, so values typed
    /// for the previous method are lost.
    /// </summary>
    private void OnMethodChanged()
    {
        var method = GetSelectedMethod();

        _minLabel.Text = GetMinLabelText(method);
        _maxLabel.Text = GetMaxLabelText(method);

        var baseVal = GetBaseValue();

        switch (method)
        {
            case VariationMethod.PercentChange:
                // Percent defaults do not depend on the base value.
                _minTextBox.Text = "-25%";
                _maxTextBox.Text = "25%";
                break;
            case VariationMethod.ActualChange:
            {
                // A quarter of the base's magnitude becomes a symmetric delta: base 40 gives -10
                // and 10, base -8 gives -2 and 2; a base within 1e-12 of zero falls back to a
                // delta of 1.
                double suggested = Math.Abs(baseVal) * 0.25;
                if (suggested < 1e-12) suggested = 1.0;
                _minTextBox.Text = (-suggested).ToString("G6", CultureInfo.InvariantCulture);
                _maxTextBox.Text = suggested.ToString("G6", CultureInfo.InvariantCulture);
                break;
            }
            case VariationMethod.ActualMinMax:
            {
                double suggested = Math.Abs(baseVal) * 0.25;
                if (suggested < 1e-12) suggested = 1.0;
                // Absolute bounds centred on the base with the same delta: base 40 gives 30 and
                // 50, base 0 gives -1 and 1.
                _minTextBox.Text = (baseVal - suggested).ToString("G6", CultureInfo.InvariantCulture);
                _maxTextBox.Text = (baseVal + suggested).ToString("G6", CultureInfo.InvariantCulture);
                break;
            }
        }
    }

    /// <summary>
    /// Inverse of the mapping used when the combo was filled; an index of -1 also falls through to
    /// ActualMinMax.
    /// </summary>
    private VariationMethod GetSelectedMethod() => _methodCombo.SelectedIndex switch
    {
        0 => VariationMethod.PercentChange,
        1 => VariationMethod.ActualChange,
        _ => VariationMethod.ActualMinMax,
    };

    /// <summary>
    /// Resolution order: the current-value item or its caption means the live value; otherwise
    /// invariant-culture parsing, so 1,234.5 reads as 1234.5; unparseable text quietly yields the
    /// live value.
    /// </summary>
    private double GetBaseValue()
    {
        string text = _baseValueCombo.Text.Trim();
        if (text == Strings.Get("Dialog.SensInputDef.CurrentCellValue") || _baseValueCombo.SelectedIndex == 0)
        {
            return _currentValue;
        }
        if (double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }
        return _currentValue;
    }

    /// <summary>
    /// Decides whether OnOK stores a null BaseValue, so the saved input follows the live value
    /// instead of a fixed number.
    /// </summary>
    private bool IsUsingCurrentValue() => _baseValueCombo.Text.Trim() == "Current Cell Value" || _baseValueCombo.SelectedIndex == 0;

    private static string GetMinLabelText(VariationMethod method) => method switch
    {
        VariationMethod.PercentChange => "Min Change (%)",
        VariationMethod.ActualChange => "Min Change",
        _ => "Minimum",
    };

    private static string GetMaxLabelText(VariationMethod method) => method switch
    {
        VariationMethod.PercentChange => "Max Change (%)",
        VariationMethod.ActualChange => "Max Change",
        _ => "Maximum",
    };

    /// <summary>
    /// Adds a % suffix only for PercentChange: 25 becomes "25%", while an actual change of 25 stays
    /// "25".
    /// </summary>
    private static string FormatPercent(VariationMethod method, double value)
    {
        if (method == VariationMethod.PercentChange)
        {
            return value.ToString("G6", CultureInfo.InvariantCulture) + "%";
        }
        return value.ToString("G6", CultureInfo.InvariantCulture);
    }

    private static bool TryParseValue(string text, out double result)
    {
        // Surrounding spaces and a trailing % are stripped first, so " 25 % " parses as 25; the
        // number is kept as typed, so 25% is 25, not 0.25.
        text = text.Trim().TrimEnd('%').Trim();
        return double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, each showing a warning and
    /// setting DialogResult to None so the form stays open; nothing is assigned until all pass.
    /// </summary>
    private void OnOK(object? sender, EventArgs e)
    {
        var method = GetSelectedMethod();

        // Validate Min
        if (!TryParseValue(_minTextBox.Text, out var min))
        {
            MessageBox.Show(Strings.Get("Dialog.SensInputDef.InvalidMin"), Strings.Get("Label.ValidationError"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.None;
            return;
        }

        // Validate Max
        if (!TryParseValue(_maxTextBox.Text, out var max))
        {
            MessageBox.Show(Strings.Get("Dialog.SensInputDef.InvalidMax"), Strings.Get("Label.ValidationError"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.None;
            return;
        }

        // Validate Steps
        if (!int.TryParse(_stepsTextBox.Text, out var steps) || steps < 2)
        {
            MessageBox.Show(Strings.Get("Dialog.SensInputDef.InvalidSteps"), Strings.Get("Label.ValidationError"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.None;
            return;
        }

        var baseVal = GetBaseValue();

        // Additional validation: percent change with zero base
        if (method == VariationMethod.PercentChange && Math.Abs(baseVal) < 1e-12)
        {
            MessageBox.Show(Strings.Get("Dialog.SensInputDef.ZeroBasePercent"), Strings.Get("Label.ValidationError"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.None;
            return;
        }

        // Base Value: if not current value, user entered a custom value
        if (!IsUsingCurrentValue() && !double.TryParse(_baseValueCombo.Text.Trim(), NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out _))
        {
            MessageBox.Show(Strings.Get("Dialog.SensInputDef.InvalidBase"), Strings.Get("Label.ValidationError"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.None;
            return;
        }

        var typedLabel = _labelCombo.Text.Trim();
        // A non-empty cell address marks a data-table cell; those keep whatever label was typed.
        bool isData_TableCell = !string.IsNullOrEmpty(_cellAddress);
        string? customLabel;

        if (string.IsNullOrEmpty(typedLabel))
        {
            customLabel = null; // clear label
        }
        else if (isData_TableCell)
        {
            customLabel = typedLabel; // always stored for data table cells
        }
        else
        {
            // For parameters, a label equal to the default is stored as null: with no suggestions
            // and variable name Rate, typing Rate stores null while Rate 2 is kept.
            customLabel = typedLabel == _defaultLabel ? null : typedLabel; // clear if reverted to default
        }

        // Reuses the base resolved above, which here is known to be a parsed custom number
        // whenever the current value is not in use.
        double? baseValueForStore = IsUsingCurrentValue() ? (double?)null : baseVal;

        // Min and max are stored as entered, so their meaning follows the method: percents, deltas
        // from the base, or absolute bounds.
        ResultInput = new SensitivityInput(
            _nodeId, _parameterName,
            min, max,
            steps,
            method,
            customLabel,
            baseValueForStore,
            _cellAddress);
        Confirmed = true;
    }
}
