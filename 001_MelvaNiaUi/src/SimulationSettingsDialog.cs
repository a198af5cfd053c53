/*
 * A modal settings form for a Monte Carlo run. The constructor builds two tabs at fixed pixel
 * positions, fills the controls from an optional SimulationSettings, and wires check boxes and
 * radios so dependent inputs are enabled or forced to match. Nothing is copied out of the controls
 * until OK is clicked: OnOK writes every control into the read-only public properties and sets
 * Confirmed, so after a cancel the properties still hold their initializer values. ShowSettings
 * builds and shows the form inside a DPI-context call and returns the dialog only when it was
 * confirmed. UpdateDecisionRadios keeps the decision-mode group consistent with the calculation
 * mode whenever either calculation radio changes.
 */
using MelvaNia.Core;
using MelvaNia.Ui.Resources;

namespace MelvaNia.Ui;

public sealed class SimulationSettingsDialog : DialogBase
{
    /// <summary>
    /// Set only by OnOK; the Cancel button closes the form through its DialogResult without running
    /// OnOK, so false means cancelled or closed.
    /// </summary>
    public bool Confirmed { get; private set; }

    /// <summary>
    /// These values are copied from the controls in OnOK; before that they hold the initializers,
    /// which match the control defaults (10000 iterations, 1.0 %, 0.95).
    /// </summary>
    public int Iterations { get; private set; } = 10000;
    /// <summary>
    /// Null means no fixed seed; OnOK leaves it null unless the use-seed box is checked.
    /// </summary>
    public int? Seed { get; private set; }
    public bool ConvergenceEnabled { get; private set; }
    public double ConvergencePercent { get; private set; } = 1.0;
    public double ConfidenceLevel { get; private set; } = 0.95;
    public SimulationCalculationMode CalculationMode { get; private set; }
    public SimulationDecisionMode DecisionMode { get; private set; }

    private readonly NumericUpDown _iterationsUpDown;
    private readonly NumericUpDown _seedUpDown;
    private readonly CheckBox _useSeedCheck;
    private readonly CheckBox _convergenceCheck;
    private readonly NumericUpDown _convergenceUpDown;
    private readonly ComboBox _confidenceCombo;
    private readonly RadioButton _calcExpectedValues;
    private readonly RadioButton _calcSampledPath;
    private readonly RadioButton _decisionFollowCurrent;
    private readonly RadioButton _decisionAdaptiveEV;
    private readonly RadioButton _decisionPerfectInfo;

    /// <summary>
    /// Returns the dialog itself rather than a settings object, so callers read the chosen values
    /// from its properties; null means the user did not click OK.
    /// </summary>
    public static SimulationSettingsDialog? ShowSettings(IWin32Window? owner = null, SimulationSettings? current = null)
    {
        // Construction, ShowDialog and the Confirmed check all run inside the lambda, and the
        // lambda's value becomes this method's result.
        return DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            var dlg = new SimulationSettingsDialog(current);
            dlg.ShowDialog(owner);
            return dlg.Confirmed ? dlg : null;
        });
    }

    /// <summary>
    /// With current null every control keeps its built-in default: 10000 iterations, seed 42 but
    /// unused, convergence off at 1.0, 95 % confidence, expected values and follow-current checked.
    /// </summary>
    public SimulationSettingsDialog(SimulationSettings? current = null)
    {
        Text = Strings.Get("Dialog.Simulation.Title");
        HelpPage = "simulation/simulation-settings.html";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        Font = new Font("Segoe UI", 9f);
        // Paired with ResumeLayout at the end of the constructor, so the many Controls.Add calls
        // below run with layout suspended.
        SuspendLayout();

        // Tab control wrapping General and Simulation tabs.
        var dpiMargin = 12;
        // The button row and ClientSize are computed from tabX, tabY, tabW and tabH, so changing
        // any of these moves the whole form's layout.
        var tabX = dpiMargin;
        var tabY = dpiMargin;
        var tabW = 480;
        var tabH = 380;

        var tabControl = new TabControl
        {
            Location = new Point(tabX, tabY),
            Size = new Size(tabW, tabH),
            Font = new Font("Segoe UI", 9f)
        };

        // ===== General tab =====
        var generalPage = new TabPage(Strings.Get("Dialog.Simulation.TabGeneral"))
        {
            Padding = new Padding(10),
        };
        // gy is a running y cursor: each row adds its own height, so inserting a row means adding
        // its increment and every later row shifts down.
        var gy = 12;
        var gMargin = 12;
        // Despite its name, gLabelW is used as the x position of the value controls, not as a
        // width.
        var gLabelW = 230;
        var gValueW = 200;
        var grayColor = Color.FromArgb(130, 130, 140);
        var smallFont = new Font("Segoe UI", 7.5f);

        // Iterations
        generalPage.Controls.Add(new Label { Text = Strings.Get("Dialog.Simulation.Iterations"), Location = new Point(gMargin, gy + 3), AutoSize = true });
        // The 100 to 1,000,000 range bounds Iterations, and keeps the (int) cast in OnOK within
        // int range.
        _iterationsUpDown = new NumericUpDown
        {
            Location = new Point(gLabelW, gy), Width = gValueW,
            Minimum = 100, Maximum = 1000000, Increment = 1000, Value = 10000,
            ThousandsSeparator = true
        };
        generalPage.Controls.Add(_iterationsUpDown);
        gy += 28;

        generalPage.Controls.Add(new Label { Text = Strings.Get("Dialog.Simulation.IterationsHint"), Location = new Point(gMargin, gy), AutoSize = true, ForeColor = grayColor, Font = smallFont });
        gy += 24;

        // Random seed
        _useSeedCheck = new CheckBox { Text = Strings.Get("Dialog.Simulation.UseSeed"), Location = new Point(gMargin, gy), AutoSize = true };
        generalPage.Controls.Add(_useSeedCheck);
        gy += 24;

        // Starts disabled and is only toggled by the check box below; 42 is reported only when the
        // box is checked.
        _seedUpDown = new NumericUpDown
        {
            Location = new Point(gLabelW, gy), Width = gValueW,
            Minimum = 0, Maximum = int.MaxValue, Value = 42,
            Enabled = false
        };
        generalPage.Controls.Add(_seedUpDown);

        // Enabled only mirrors the check box; OnOK reads the check box itself, not Enabled, to
        // decide whether Seed is null.
        _useSeedCheck.CheckedChanged += (_, _) => _seedUpDown.Enabled = _useSeedCheck.Checked;
        gy += 32;

        // Separator
        generalPage.Controls.Add(new Label { BorderStyle = BorderStyle.Fixed3D, Location = new Point(gMargin, gy), Size = new Size(tabW - 50, 2) });
        gy += 10;

        // Convergence
        _convergenceCheck = new CheckBox { Text = Strings.Get("Dialog.Simulation.Convergence"), Location = new Point(gMargin, gy), AutoSize = true };
        generalPage.Controls.Add(_convergenceCheck);
        gy += 26;

        generalPage.Controls.Add(new Label { Text = Strings.Get("Dialog.Simulation.ConvergenceHint"), Location = new Point(gMargin + 20, gy + 2), AutoSize = true, ForeColor = Color.FromArgb(80, 80, 80) });

        // Allows 0.1 to 10 percent with one decimal place; stepping up from 1.0 by the 0.5
        // increment gives 1.5, 2.0 and so on.
        _convergenceUpDown = new NumericUpDown
        {
            Location = new Point(gLabelW, gy), Width = 60,
            Minimum = 0.1m, Maximum = 10, Increment = 0.5m, Value = 1.0m,
            DecimalPlaces = 1,
            Enabled = false
        };
        generalPage.Controls.Add(_convergenceUpDown);
        generalPage.Controls.Add(new Label { Text = "% of σ", Location = new Point(gLabelW + 64, gy + 2), AutoSize = true, ForeColor = Color.FromArgb(80, 80, 80) });

        // ConvergencePercent is copied in OnOK even when this box is unchecked; ConvergenceEnabled
        // tells the consumer whether to use it.
        _convergenceCheck.CheckedChanged += (_, _) => _convergenceUpDown.Enabled = _convergenceCheck.Checked;
        gy += 26;

        var gConvDesc = new Label
        {
            Text = Strings.Get("Dialog.Simulation.ConvergenceDesc"),
            Location = new Point(gMargin + 20, gy),
            AutoSize = true,
            ForeColor = grayColor,
            Font = smallFont,
        };
        generalPage.Controls.Add(gConvDesc);
        gy += 24;

        // Confidence level
        generalPage.Controls.Add(new Label { Text = Strings.Get("Dialog.Simulation.Confidence"), Location = new Point(gMargin, gy + 3), AutoSize = true });
        _confidenceCombo = new ComboBox
        {
            Location = new Point(gLabelW, gy), Width = 100,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // Item order matters: OnOK maps index 0, 1, 2 to 0.90, 0.95, 0.99, so reordering or adding
        // items requires updating that switch.
        _confidenceCombo.Items.AddRange(["90%", "95%", "99%"]);
        _confidenceCombo.SelectedIndex = 1; // 95% default
        generalPage.Controls.Add(_confidenceCombo);

        tabControl.TabPages.Add(generalPage);

        // ===== Simulation tab =====
        var simPage = new TabPage(Strings.Get("Dialog.Simulation.TabSimulation"))
        {
            Padding = new Padding(10),
        };

        // The Simulation tab restarts its own y cursor at 12 but reuses the General tab's gMargin
        // for x positions.
        var sy = 12;
        var sectionFont = new Font("Segoe UI", 9f, FontStyle.Bold);
        var gray = Color.FromArgb(130, 130, 140);
        var small = new Font("Segoe UI", 7.5f);

        // Calculation Mode section
        var calcHeader = new Label
        {
            Text = Strings.Get("Dialog.Simulation.CalcSection"),
            Location = new Point(gMargin, sy),
            AutoSize = true,
            Font = sectionFont,
            ForeColor = Color.FromArgb(40, 40, 50),
        };
        simPage.Controls.Add(calcHeader);
        sy += 28;

        // Both calculation radios sit directly on simPage, so they are mutually exclusive with
        // each other and not with the decision radios in the panel below.
        _calcExpectedValues = new RadioButton
        {
            Text = Strings.Get("Dialog.Simulation.CalcEV"),
            Location = new Point(gMargin + 16, sy),
            AutoSize = true,
            Checked = true,
        };
        simPage.Controls.Add(_calcExpectedValues);
        sy += 26;
        var calcEvDesc = new Label
        {
            Text = "Tree reports rollback EV each iteration. Useful when ModelRisk distributions\nfeed into tree inputs externally.",
            Location = new Point(gMargin + 34, sy),
            AutoSize = true,
            ForeColor = gray,
            Font = small,
        };
        simPage.Controls.Add(calcEvDesc);
        sy += 32;

        _calcSampledPath = new RadioButton
        {
            Text = Strings.Get("Dialog.Simulation.CalcSampled"),
            Location = new Point(gMargin + 16, sy),
            AutoSize = true,
        };
        simPage.Controls.Add(_calcSampledPath);
        sy += 26;
        var calcSampDesc = new Label
        {
            Text = "Tree randomly walks one path per iteration (chance nodes sampled,\ndecisions per strategy below). Required for tree-level Monte Carlo.",
            Location = new Point(gMargin + 34, sy),
            AutoSize = true,
            ForeColor = gray,
            Font = small,
        };
        simPage.Controls.Add(calcSampDesc);
        sy += 40;

        // Separator
        simPage.Controls.Add(new Label { BorderStyle = BorderStyle.Fixed3D, Location = new Point(gMargin, sy), Size = new Size(tabW - 50, 2) });
        sy += 12;

        // Decision Mode section
        var decHeader = new Label
        {
            Text = Strings.Get("Dialog.Simulation.DecisionSection"),
            Location = new Point(gMargin, sy),
            AutoSize = true,
            Font = sectionFont,
            ForeColor = Color.FromArgb(40, 40, 50),
        };
        simPage.Controls.Add(decHeader);
        sy += 28;

        // Decision radios live in their own container so they form a group separate from the
        // calculation mode radios.
        var decTop = sy;
        // Each radio inside the panel is placed at sy - decTop, converting the page cursor to
        // panel-local y: 0, 26 and 52, which fits the 26 * 3 = 78 panel height.
        var decisionPanel = new Panel
        {
            Location = new Point(0, decTop),
            Size = new Size(tabW - 20, 26 * 3),
        };
        simPage.Controls.Add(decisionPanel);

        _decisionFollowCurrent = new RadioButton
        {
            Text = Strings.Get("Dialog.Simulation.DecisionFollow"),
            Location = new Point(gMargin + 16, sy - decTop),
            AutoSize = true,
            Checked = true,
        };
        decisionPanel.Controls.Add(_decisionFollowCurrent);
        sy += 26;

        _decisionAdaptiveEV = new RadioButton
        {
            Text = Strings.Get("Dialog.Simulation.DecisionAdaptive"),
            Location = new Point(gMargin + 16, sy - decTop),
            AutoSize = true,
        };
        decisionPanel.Controls.Add(_decisionAdaptiveEV);
        sy += 26;

        _decisionPerfectInfo = new RadioButton
        {
            Text = Strings.Get("Dialog.Simulation.DecisionPerfect"),
            Location = new Point(gMargin + 16, sy - decTop),
            AutoSize = true,
        };
        decisionPanel.Controls.Add(_decisionPerfectInfo);
        sy += 26;
        // Added to simPage rather than the panel; after three 26 px steps sy equals decTop + 78,
        // so the text sits just below the panel's bottom edge.
        var decPerfectDesc = new Label
        {
            Text = "Perfect Information: at each decision, the clairvoyant choice is made\nknowing all chance outcomes. Used to compute EVPI.",
            Location = new Point(gMargin + 34, sy),
            AutoSize = true,
            ForeColor = gray,
            Font = small,
        };
        simPage.Controls.Add(decPerfectDesc);

        // Update Decision radios when Calc Mode changes.
        _calcExpectedValues.CheckedChanged += (_, _) => UpdateDecisionRadios();
        _calcSampledPath.CheckedChanged += (_, _) => UpdateDecisionRadios();
        // The first call disables Perfect Information, because expected values starts out checked.
        UpdateDecisionRadios();

        tabControl.TabPages.Add(simPage);

        // OK / Cancel buttons.
        var buttonWidth = 120;
        var buttonHeight = 30;
        // Worked out: 12 + 380 + 8 = 400, so the buttons sit 8 px below the tab control.
        var buttonsY = tabY + tabH + 8;

        // OK's x is 480 + 12 - 240 - 10 = 242, so it spans 242 to 362; Cancel starts at 480 + 12 -
        // 80 = 412, leaving a 50 px gap.
        var okButton = new Button
        {
            Text = Strings.Get("Button.OK"),
            Width = buttonWidth,
            Height = buttonHeight,
            Location = new Point(tabW + tabX - buttonWidth * 2 - 10, buttonsY),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        okButton.Click += OnOK;
        // Enter runs OnOK; the Cancel button has no Click handler and closes the form only through
        // its DialogResult.
        AcceptButton = okButton;

        var cancelButton = new Button
        {
            Text = Strings.Get("Button.Cancel"),
            Width = 80,
            Height = buttonHeight,
            Location = new Point(tabW + tabX - 80, buttonsY),
            DialogResult = DialogResult.Cancel
        };
        CancelButton = cancelButton;

        Controls.AddRange([tabControl, okButton, cancelButton]);
        // Worked out: width 480 + 24 = 504 and height 400 + 30 + 12 = 442.
        ClientSize = new Size(tabW + tabX * 2, buttonsY + buttonHeight + tabX);

        // Pre-populate from current settings.
        if (current != null)
        {
            // Checking a radio unchecks its siblings in the same container and raises the change
            // handlers; a value not listed in a switch leaves that group at its default.
            switch (current.CalculationMode)
            {
                case SimulationCalculationMode.ExpectedValues: _calcExpectedValues.Checked = true; break;
                case SimulationCalculationMode.SampledPath: _calcSampledPath.Checked = true; break;
            }
            // This switch runs after the calculation handlers have already fired, so a restored
            // PerfectInformation combined with ExpectedValues is still checked at this point.
            switch (current.DecisionMode)
            {
                case SimulationDecisionMode.FollowCurrentOptimal: _decisionFollowCurrent.Checked = true; break;
                case SimulationDecisionMode.AdaptiveExpectedValue: _decisionAdaptiveEV.Checked = true; break;
                case SimulationDecisionMode.PerfectInformation: _decisionPerfectInfo.Checked = true; break;
            }
            // This second call corrects that combination by moving the selection to Adaptive.
            UpdateDecisionRadios();
        }

        ResumeLayout();
    }

    private void OnOK(object? sender, EventArgs e)
    {
        Iterations = (int)_iterationsUpDown.Value;
        Seed = _useSeedCheck.Checked ? (int)_seedUpDown.Value : null;
        ConvergenceEnabled = _convergenceCheck.Checked;
        ConvergencePercent = (double)_convergenceUpDown.Value;
        // Any other index, including -1, falls back to 0.95.
        ConfidenceLevel = _confidenceCombo.SelectedIndex switch { 0 => 0.90, 1 => 0.95, 2 => 0.99, _ => 0.95 };
        CalculationMode = _calcSampledPath.Checked
            ? SimulationCalculationMode.SampledPath
            : SimulationCalculationMode.ExpectedValues;
        // Perfect Information is checked first, then Adaptive; if neither is checked, the result
        // is FollowCurrentOptimal.
        DecisionMode = _decisionPerfectInfo.Checked
            ? SimulationDecisionMode.PerfectInformation
            : _decisionAdaptiveEV.Checked
                ? SimulationDecisionMode.AdaptiveExpectedValue
                : SimulationDecisionMode.FollowCurrentOptimal;
        Confirmed = true;
        // Setting DialogResult on a modal form closes it, after which ShowSettings reads
        // Confirmed.
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Called by both calculation radio handlers, once during construction and again after the
    /// controls are pre-populated.
    /// </summary>
    private void UpdateDecisionRadios()
    {
        // Perfect Info is meaningful only in sampled mode — disable + force-switch in EV mode.
        _decisionFollowCurrent.Enabled = true;
        _decisionAdaptiveEV.Enabled = true;
        _decisionPerfectInfo.Enabled = _calcSampledPath.Checked;
        // Perfect Information can be checked in expected-values mode when it was checked before
        // the switch or restored from settings; a disabled radio can still be checked.
        if (_calcExpectedValues.Checked && _decisionPerfectInfo.Checked)
        {
            // Force-switch to Adaptive when the user clicks back to EV mode while Perfect Info is on.
            _decisionAdaptiveEV.Checked = true;
        }
    }
}
