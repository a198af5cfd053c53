/*
 * Builds a modal Windows Forms dialog that collects robustness report options and hands them back
 * as a RobustnessReportOptions record, or null when the user does not confirm. The static Show
 * method creates the dialog inside a system-aware DPI context, shows it modally and reads the
 * result afterwards. The constructor lays out controls from top to bottom by passing a running y
 * coordinate through the helper methods, then sizes the window from the final y. Clicking OK
 * validates the iteration count, fills Result and sets the accepted flag that Show checks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MelvaNia.Core;
using MelvaNia.Ui.Resources;
using ComboBox = System.Windows.Forms.ComboBox;

namespace MelvaNia.Ui;

/// <summary>
/// Input dialog for the "Robustness" report: asks which sections to include, whether
/// to run the probabilistic threat simulation (and how many iterations), and whether
/// to place the report in a new workbook.
/// </summary>
public sealed class RobustnessInputDialog : DialogBase
{
    private readonly CheckBox _chkVerdict;
    private readonly CheckBox _chkVulnerability;
    private readonly CheckBox _chkJointBoundary;
    private readonly CheckBox _chkThreats;
    private readonly CheckBox _chkProbabilistic;
    private readonly TextBox _txtIterations;
    private readonly CheckBox _chkNewWorkbook;
    private readonly Button _okButton;
    private readonly Button _cancelButton;

    private readonly DecisionTreeModel _model;
    /// <summary>
    /// Only OnOkClick sets this, after Result is built, so closing through Cancel, Escape or the
    /// window frame makes Show return null.
    /// </summary>
    private bool _accepted;

    private const int FormW = 600;
    private const int LabelX = 24;
    private const int ComboX = 180;
    private const int RightMargin = 24;
    private const int BtnW = 80;
    private const int BtnH = 28;
    private const int BtnGap = 6;
    private const int ChkX = 24;

    public RobustnessReportOptions? Result { get; private set; }

    private RobustnessInputDialog(DecisionTreeModel model, bool defaultNewWorkbook)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));

        Text = Strings.Get("Dialog.Robustness.Title");
        ShowIcon = false;
        Font = new Font("Segoe UI", 9F);
        BackColor = Color.FromArgb(248, 248, 250);
        HelpPage = "analysis/robustness.html";
        SuspendLayout();

        // The height is a placeholder; the constructor replaces it once the final y is known.
        ClientSize = new Size(FormW, 100); // height fixed after layout

        // With these constants, cW is 600 - 24 - 24 = 552, and the combo width is 552 - (180 - 24)
        // = 396, so the combo ends at x 576, on the right margin.
        const int cW = FormW - LabelX - RightMargin;
        int y = 16;

        // --- Model (root of the tree; single entry) ---
        AddFieldLabel(Strings.Get("Label.Model"), y);
        var cbRoot = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(ComboX, y),
            Width = cW - (ComboX - LabelX),
            AccessibleName = "Model",
        };
        // If the root id is missing from Nodes, the literal fallback name is shown instead. The
        // combo has one fixed entry, and nothing reads its selection back.
        var rootName = _model.Nodes.TryGetValue(_model.RootId, out var rn) ? rn.Name : "Decision Tree";
        cbRoot.Items.Add(rootName);
        cbRoot.SelectedIndex = 0;
        Controls.Add(cbRoot);
        y += 30;

        Controls.Add(new Label
        {
            Text = Strings.Get("Dialog.Robustness.Description"),
            Location = new Point(LabelX, y),
            AutoSize = true,
            ForeColor = Color.FromArgb(100, 100, 110),
        });
        y += 38;

        // --- Report Sections ---
        y += 2;
        AddSectionHeader(Strings.Get("Label.ReportSections"), y);
        y = y + 26;

        // Each AddCheckBox call moves y down 24 pixels, so these five rows advance y by 120. Only
        // the probabilistic option starts unchecked.
        _chkVerdict = AddCheckBox(Strings.Get("Dialog.Robustness.Verdict"), true, ref y);
        _chkVulnerability = AddCheckBox(Strings.Get("Dialog.Robustness.Vulnerability"), true, ref y);
        _chkJointBoundary = AddCheckBox(Strings.Get("Dialog.Robustness.JointBoundary"), true, ref y);
        _chkThreats = AddCheckBox(Strings.Get("Dialog.Robustness.Threats"), true, ref y);
        _chkProbabilistic = AddCheckBox(Strings.Get("Dialog.Robustness.Probabilistic"), false, ref y);
        y += 14;

        // --- Simulation Settings ---
        AddSectionHeader(Strings.Get("Dialog.Robustness.SimulationSettings"), y);
        y = y + 26;

        AddFieldLabel(Strings.Get("Dialog.Robustness.Iterations"), y, x: 30);
        // The box starts disabled to match the unchecked probabilistic option, and the handler
        // below keeps the two in step.
        _txtIterations = new TextBox
        {
            Text = "10000",
            Location = new Point(ComboX, y),
            Width = 80,
            Enabled = false,
        };
        Controls.Add(_txtIterations);

        _chkProbabilistic.CheckedChanged += (_, _) => _txtIterations.Enabled = _chkProbabilistic.Checked;
        y += 14;

        // --- Report Options ---
        y += 20;
        AddSectionHeader(Strings.Get("Label.Options"), y);
        y = y + 26;
        _chkNewWorkbook = AddCheckBox(Strings.Get("Label.PlaceReportInNewWorkbook"), defaultNewWorkbook, ref y);
        y += 10;

        y += 14;

        // --- Buttons ---
        _cancelButton = new Button
        {
            Text = Strings.Get("Button.Cancel"),
            Size = new Size(BtnW, BtnH),
            FlatStyle = FlatStyle.System,
            DialogResult = DialogResult.Cancel,
        };
        // Cancel's left edge is 600 - 80 - 10 = 510. OK is then placed at 510 - 80 - 6 = 424, to
        // its left.
        _cancelButton.Location = new Point(FormW - BtnW - 10, y);
        Controls.Add(_cancelButton);

        _okButton = new Button
        {
            Text = Strings.Get("Button.OK"),
            Size = new Size(BtnW, BtnH),
            FlatStyle = FlatStyle.System,
            DialogResult = DialogResult.OK,
        };
        _okButton.Location = new Point(_cancelButton.Left - BtnW - BtnGap, y);
        // The handler runs before the form closes on the button's OK result, which lets OnOkClick
        // stop the close.
        _okButton.Click += OnOkClick;
        Controls.Add(_okButton);

        // Pressing Enter goes through OK, including its validation, and Escape acts as Cancel.
        AcceptButton = _okButton;
        CancelButton = _cancelButton;

        // The final height is the last row's y plus the button height and 12 pixels of padding.
        ClientSize = new Size(FormW, y + BtnH + 12);
        ResumeLayout();
    }

    private void AddFieldLabel(string text, int y, int x = LabelX)
    {
        Controls.Add(new Label
        {
            Text = text,
            Location = new Point(x, y + 3),
            AutoSize = true,
        });
    }

    private void AddSectionHeader(string text, int y)
    {
        Controls.Add(new Label
        {
            Text = text,
            Location = new Point(LabelX, y),
            AutoSize = true,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            ForeColor = Color.FromArgb(50, 50, 60),
        });
    }

    /// <summary>
    /// The caller's y is advanced by reference, so consecutive calls stack the checkboxes without
    /// the caller tracking offsets.
    /// </summary>
    private CheckBox AddCheckBox(string text, bool isChecked, ref int y)
    {
        var chk = new CheckBox
        {
            Text = text,
            Location = new Point(ChkX, y),
            AutoSize = true,
            Checked = isChecked,
        };
        Controls.Add(chk);
        y = y + 24;
        return chk;
    }

    private void OnOkClick(object? sender, EventArgs e)
    {
        // The default matters only when the probabilistic option is unchecked. Because of
        // short-circuiting, the text is parsed only when that option is checked.
        var iterations = 10000;
        if (_chkProbabilistic.Checked &&
            !int.TryParse(_txtIterations.Text, out iterations))
        {
            MessageBox.Show(this,
                Strings.Get("Dialog.Robustness.InvalidIterations"),
                Strings.Get("Dialog.Robustness.Title"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            // Resetting DialogResult cancels the close the OK button would cause, so after the
            // warning the user can fix the text. For example, "abc" shows the warning and keeps
            // the dialog open.
            DialogResult = DialogResult.None;
            return;
        }

        Result = new RobustnessReportOptions(
            _chkVerdict.Checked,
            _chkVulnerability.Checked,
            _chkJointBoundary.Checked,
            _chkThreats.Checked,
            _chkProbabilistic.Checked,
            _chkProbabilistic.Checked ? iterations : 0,
            _chkNewWorkbook.Checked);
        _accepted = true;
    }

    public static RobustnessReportOptions? Show(
        DecisionTreeModel model,
        bool defaultNewWorkbook = true)
    {
        return DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            // The using statement disposes the dialog after ShowDialog returns. The lambda reads
            // Result before that happens, and the record itself holds no control references.
            using var dlg = new RobustnessInputDialog(model, defaultNewWorkbook);
            dlg.ShowDialog();
            // Checking _accepted rather than the DialogResult ties the return value to a
            // successful pass through OnOkClick.
            return dlg._accepted ? dlg.Result : null;
        });
    }
}
