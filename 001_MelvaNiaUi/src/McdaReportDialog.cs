/*
 * Builds a modal form that asks the user to pick a decision node of a decision tree model and
 * which report sections to include, and hands those choices back as McdaReportOptions or null. The
 * static Show method creates the dialog, runs it modally and then reads _accepted. The constructor
 * lays out the controls top to bottom with a running y offset and then fills the node list from
 * the model. The OK handler checks that a node is selected, builds Result and sets _accepted. The
 * node combo and _decisionNodes are filled in the same loop, so their indices line up.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MelvaNia.Core;
using MelvaNia.Ui.Resources;

namespace MelvaNia.Ui;

/// <summary>Dialog that collects the options for an MCDA report.</summary>
public sealed class McdaReportDialog : DialogBase
{
    /// <summary>
    /// Assigned only in OnOkClick, so it is null until a valid OK click despite its non-null type;
    /// Show reads it only when _accepted is true.
    /// </summary>
    public McdaReportOptions Result { get; private set; } = null!;

    private readonly ComboBox _nodeCombo;
    private readonly CheckBox _chkScorecard;
    private readonly CheckBox _chkTradeOff;
    private readonly CheckBox _chkWeightSensitivity;
    private readonly CheckBox _chkNewWorkbook;
    private readonly Button _okButton;
    private readonly Button _cancelButton;
    /// <summary>
    /// Stays false on Cancel, on closing the window or when OK fails validation, and in those cases
    /// Show returns null.
    /// </summary>
    private bool _accepted;

    private readonly DecisionTreeModel _model;
    /// <summary>
    /// Entry i here matches item i in _nodeCombo, so the combo's SelectedIndex maps back to a node
    /// id even when two nodes share a name.
    /// </summary>
    private readonly List<(string Id, string Name)> _decisionNodes = new();

    private McdaReportDialog(DecisionTreeModel model, bool defaultNewWorkbook)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));

        Text = Strings.Get("Dialog.Mcda.Title");
        ShowIcon = false;
        Font = new Font("Segoe UI", 9f);
        BackColor = Color.FromArgb(248, 248, 250);
        HelpPage = "analysis/mcda.html";
        SuspendLayout();
        // Temporary height, replaced once the final y is known after every row has been placed.
        ClientSize = new Size(480, 100);

        int controlW = 276;
        // Running top offset: combo rows add 30 and checkbox rows add 24, with larger gaps before
        // and after each section heading.
        int y = 16;

        Controls.Add(new Label { Text = Strings.Get("Label.Model"), Location = new Point(24, y + 3), AutoSize = true });
        var modelCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(180, y), Width = controlW, AccessibleName = "Model" };
        // Uses the root node's name, or the fixed text if RootId is not found in Nodes; this combo
        // holds only that one entry.
        string modelName = _model.Nodes.TryGetValue(_model.RootId, out var rootNode) ? rootNode.Name : "Decision Tree";
        modelCombo.Items.Add(modelName);
        modelCombo.SelectedIndex = 0;
        Controls.Add(modelCombo);
        y += 30;

        Controls.Add(new Label { Text = Strings.Get("Dialog.Mcda.DecisionNode"), Location = new Point(24, y + 3), AutoSize = true });
        _nodeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(180, y), Width = controlW };
        Controls.Add(_nodeCombo);
        y += 30;

        Controls.Add(new Label
        {
            Text = Strings.Get("Dialog.Mcda.Description"),
            Location = new Point(24, y), AutoSize = true, ForeColor = Color.FromArgb(100, 100, 110),
        });
        y += 38;

        // Section: Report Sections
        AddSectionLabel(Strings.Get("Label.ReportSections"), 24, y);
        y += 26;

        Controls.Add(new Label
        {
            Text = Strings.Get("Dialog.Mcda.ExecSummary"),
            Location = new Point(24, y), AutoSize = true, ForeColor = Color.FromArgb(80, 80, 90),
        });
        y += 24;

        _chkScorecard = new CheckBox { Text = Strings.Get("Dialog.Mcda.Scorecard"), Location = new Point(24, y), AutoSize = true, Checked = true };
        Controls.Add(_chkScorecard); y += 24;

        _chkTradeOff = new CheckBox { Text = Strings.Get("Dialog.Mcda.TradeOff"), Location = new Point(24, y), AutoSize = true, Checked = true };
        Controls.Add(_chkTradeOff); y += 24;

        _chkWeightSensitivity = new CheckBox { Text = Strings.Get("Dialog.Mcda.WeightSensitivity"), Location = new Point(24, y), AutoSize = true, Checked = true };
        Controls.Add(_chkWeightSensitivity); y += 34;

        // Section: Options
        AddSectionLabel(Strings.Get("Label.Options"), 24, y);
        y += 26;

        _chkNewWorkbook = new CheckBox
        {
            Text = Strings.Get("Label.PlaceReportInNewWorkbook"),
            Location = new Point(24, y), AutoSize = true, Checked = defaultNewWorkbook,
            AccessibleName = "Place Report in New Workbook",
        };
        Controls.Add(_chkNewWorkbook);
        y += 36;

        _cancelButton = new Button
        {
            Text = Strings.Get("Button.Cancel"), DialogResult = DialogResult.Cancel, Size = new Size(80, 28), FlatStyle = FlatStyle.Flat,
        };
        _cancelButton.Location = new Point(390, y);
        Controls.Add(_cancelButton);

        _okButton = new Button
        {
            Text = Strings.Get("Button.OK"), DialogResult = DialogResult.OK, Size = new Size(80, 28), FlatStyle = FlatStyle.Flat,
        };
        // Places OK to the left of Cancel: 390 - 80 - 6 = 304, which leaves a 6-pixel gap between
        // the buttons.
        _okButton.Location = new Point(_cancelButton.Left - 80 - 6, y);
        _okButton.Click += OnOkClick;
        Controls.Add(_okButton);

        AcceptButton = _okButton;
        CancelButton = _cancelButton;

        // Bottom of the buttons (y + 28) plus a 12-pixel margin.
        ClientSize = new Size(480, y + 28 + 12);
        ResumeLayout();

        // Populate decision nodes after layout
        PopulateDecisionNodes();
        // With no decision nodes, nothing is selected, so OK shows the warning instead of closing.
        if (_decisionNodes.Count > 0)
            _nodeCombo.SelectedIndex = 0;
    }

    private void AddSectionLabel(string text, int x, int y)
    {
        Controls.Add(new Label
        {
            Text = text,
            Location = new Point(x, y),
            AutoSize = true,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = Color.FromArgb(50, 50, 60),
        });
    }

    private void PopulateDecisionNodes()
    {
        foreach (var (nodeId, node) in _model.Nodes)
        {
            // Only DecisionNodeDefinition entries are listed, in the order Nodes enumerates them.
            if (node is DecisionNodeDefinition d)
            {
                _decisionNodes.Add((nodeId, d.Name));
                _nodeCombo.Items.Add(d.Name);
            }
        }
    }

    private void OnOkClick(object? _, EventArgs e)
    {
        if (_nodeCombo.SelectedIndex < 0)
        {
            MessageBox.Show(this, Strings.Get("Dialog.Mcda.SelectNode"), Strings.Get("Dialog.Mcda.Title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The OK button's DialogResult would close the form, so resetting it to None here
            // keeps the dialog open for a valid choice.
            DialogResult = DialogResult.None;
            return;
        }

        // Despite its name, this holds the node id taken from the parallel list, not the display
        // name.
        var selectedName = _decisionNodes[_nodeCombo.SelectedIndex].Id;
        Result = new McdaReportOptions(
            DecisionNodeId: selectedName,
            IncludeScorecard: _chkScorecard.Checked,
            IncludeTradeOffTable: _chkTradeOff.Checked,
            IncludeWeightSensitivity: _chkWeightSensitivity.Checked,
            NewWorkbook: _chkNewWorkbook.Checked
        );
        _accepted = true;
    }

    public static McdaReportOptions? Show(DecisionTreeModel model, bool defaultNewWorkbook = true)
    {
        // The dialog is built, shown and disposed inside the delegate given to
        // DpiHelper.RunInSystemAwareDpiContext, and that delegate yields either the options or
        // null.
        return DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var dlg = new McdaReportDialog(model, defaultNewWorkbook);
            dlg.ShowDialog();
            return dlg._accepted ? dlg.Result : null;
        });
    }
}
