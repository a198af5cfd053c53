/*
 * Builds a modal dialog that gathers the options for a decision brief report and hands them back
 * to the caller. The constructor lays out the controls from top to bottom using a running y
 * offset, then sizes the window to fit the last button row. The static Show method builds and runs
 * the dialog. The OK click handler copies all five checkboxes into a DecisionBriefOptions and
 * raises an accepted flag. Show returns that snapshot only when the flag is set, and null
 * otherwise.
 */
using MelvaNia.Ui.Resources;
using MelvaNia.Core;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelvaNia.Ui;

public sealed class DecisionBriefDialog : DialogBase
{
    private readonly CheckBox _chkKeyDrivers;
    private readonly CheckBox _chkRiskSnapshot;
    private readonly CheckBox _chkThreats;
    private readonly CheckBox _chkStrategyTable;
    private readonly CheckBox _chkNewWorkbook;
    private readonly Button _okButton;
    private readonly Button _cancelButton;
    /// <summary>
    /// Set only by OnOkClick. Show reads this flag rather than the value ShowDialog returns, so
    /// Cancel, Escape or closing the window all yield null.
    /// </summary>
    private bool _accepted;

    /// <summary>
    /// Holds a placeholder until OK is clicked. Show reads it only when _accepted is true.
    /// </summary>
    public DecisionBriefOptions Result { get; private set; } = null!;

    private DecisionBriefDialog(DecisionTreeModel model, bool defaultNewWorkbook)
    {
        Text = Strings.Get("Dialog.DecisionBrief.Title");
        ShowIcon = false;
        Font = new Font("Segoe UI", 9f);
        BackColor = Color.FromArgb(248, 248, 250);
        HelpPage = "analysis/decision-brief.html";

        SuspendLayout();
        // Provisional size only; the height is recomputed at the end, once y marks the bottom of
        // the content.
        ClientSize = new Size(480, 100);

        // Running top offset. Each block adds its own height plus a gap before the next control is
        // placed.
        int y = 16;
        int labelW = 276;

        Controls.Add(new Label { Text = Strings.Get("Label.Model"), Location = new Point(24, y + 3), AutoSize = true });
        var cboModel = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(180, y),
            Width = labelW,
            AccessibleName = "Model"
        };
        // Uses the root node's name when RootId is found in Nodes, else a fixed fallback. The
        // combo holds this single preselected entry, and its selection is never read.
        string modelName = model.Nodes.TryGetValue(model.RootId, out var rootNode) ? rootNode.Name : "Decision Tree";
        cboModel.Items.Add(modelName);
        cboModel.SelectedIndex = 0;
        Controls.Add(cboModel);
        y += 30;

        // Info label
        Controls.Add(new Label
        {
            Text = Strings.Get("Dialog.DecisionBrief.Description"),
            Location = new Point(24, y),
            AutoSize = true,
            ForeColor = Color.FromArgb(100, 100, 110)
        });
        y += 52;

        AddSectionLabel(Strings.Get("Label.ReportSections"), 24, y);
        y += 26;

        // Info label for recommendation
        Controls.Add(new Label
        {
            Text = Strings.Get("Dialog.DecisionBrief.Recommendation"),
            Location = new Point(24, y),
            AutoSize = true,
            ForeColor = Color.FromArgb(80, 80, 90)
        });
        y += 24;

        // The first three sections start checked; the strategy table starts unchecked.
        _chkKeyDrivers = new CheckBox { Text = Strings.Get("Dialog.DecisionBrief.KeyDrivers"), Location = new Point(24, y), AutoSize = true, Checked = true };
        Controls.Add(_chkKeyDrivers);
        y += 24;
        _chkRiskSnapshot = new CheckBox { Text = Strings.Get("Dialog.DecisionBrief.RiskSnapshot"), Location = new Point(24, y), AutoSize = true, Checked = true };
        Controls.Add(_chkRiskSnapshot);
        y += 24;
        _chkThreats = new CheckBox { Text = Strings.Get("Dialog.DecisionBrief.Threats"), Location = new Point(24, y), AutoSize = true, Checked = true };
        Controls.Add(_chkThreats);
        y += 24;
        _chkStrategyTable = new CheckBox { Text = Strings.Get("Dialog.DecisionBrief.StrategyTable"), Location = new Point(24, y), AutoSize = true, Checked = false };
        Controls.Add(_chkStrategyTable);
        y += 34;

        AddSectionLabel(Strings.Get("Label.Options"), 24, y);
        y += 26;

        // The initial state comes from the caller, which is true when Show is called without the
        // argument.
        _chkNewWorkbook = new CheckBox
        {
            Text = Strings.Get("Label.PlaceReportInNewWorkbook"),
            Location = new Point(24, y),
            AutoSize = true,
            Checked = defaultNewWorkbook,
            AccessibleName = "Place Report in New Workbook"
        };
        Controls.Add(_chkNewWorkbook);
        y += 34;

        // Info panel about what will be created
        var infoPanel = new Panel
        {
            Location = new Point(24, y),
            Size = new Size(432, 42),
            BackColor = Color.FromArgb(240, 240, 236)
        };
        infoPanel.Controls.Add(new Label
        {
            Text = Strings.Get("Dialog.DecisionBrief.InfoNote"),
            Location = new Point(8, 6),
            AutoSize = true,
            ForeColor = Color.FromArgb(90, 90, 85),
            Font = new Font("Segoe UI", 8.5f)
        });
        Controls.Add(infoPanel);
        y += 52;

        _cancelButton = new Button { Text = Strings.Get("Button.Cancel"), Size = new Size(80, 28), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel };
        _cancelButton.Location = new Point(390, y);
        Controls.Add(_cancelButton);

        _okButton = new Button { Text = Strings.Get("Button.OK"), Size = new Size(80, 28), FlatStyle = FlatStyle.System, DialogResult = DialogResult.OK };
        // OK sits left of Cancel, separated by its own 80-pixel width plus a 6-pixel gap. Cancel
        // spans x 390 to 470, so OK spans 304 to 384.
        _okButton.Location = new Point(_cancelButton.Left - 80 - 6, y);
        _okButton.Click += OnOkClick;
        Controls.Add(_okButton);

        AcceptButton = _okButton;
        CancelButton = _cancelButton;

        // Height is the button row's y plus the 28-pixel button height plus a 12-pixel margin.
        // Tracing the offsets gives buttons at y 366, so the client height is 406.
        ClientSize = new Size(480, y + 28 + 12);
        ResumeLayout();
    }

    private void AddSectionLabel(string text, int x, int y)
    {
        Controls.Add(new Label
        {
            Text = text,
            Location = new Point(x, y),
            AutoSize = true,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = Color.FromArgb(50, 50, 60)
        });
    }

    /// <summary>
    /// Runs on a click and on Enter through AcceptButton. The button's DialogResult closes the form
    /// after this handler has stored Result.
    /// </summary>
    private void OnOkClick(object? sender, EventArgs e)
    {
        Result = new DecisionBriefOptions
        {
            IncludeKeyDrivers = _chkKeyDrivers.Checked,
            IncludeRiskSnapshot = _chkRiskSnapshot.Checked,
            IncludeThreats = _chkThreats.Checked,
            IncludeStrategyTable = _chkStrategyTable.Checked,
            NewWorkbook = _chkNewWorkbook.Checked,
        };
        _accepted = true;
    }

    /// <summary>
    /// Shows the Decision Brief dialog. Returns the options if accepted, null if cancelled.
    /// </summary>
    public static DecisionBriefOptions? Show(DecisionTreeModel model, bool defaultNewWorkbook = true)
    {
        // Both construction and the modal loop run inside this lambda, so the whole dialog lives
        // in the system-aware DPI context. The lambda's return value becomes Show's result.
        return DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using (var dlg = new DecisionBriefDialog(model, defaultNewWorkbook))
            {
                dlg.ShowDialog();
                // The flag, not the ShowDialog return value, decides between the options and null.
                return dlg._accepted ? dlg.Result : null;
            }
        });
    }
}
