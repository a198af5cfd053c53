/*
 * Collects the settings for a risk profile report in a modal form and returns them as an immutable
 * RiskProfileDialogResult. The settings are the starting node, the path mode, which of three
 * outputs to produce and where to place the report. The constructor stacks the controls with a
 * running y offset and lists every non-terminal node of the model. OnOk rejects a state with no
 * output selected; otherwise it copies the control values into the dialog's properties and sets
 * Accepted. ShowRiskProfileDialog turns those properties into a result, or returns null when the
 * dialog closed any other way.
 */
using System.ComponentModel;
using MelvaNia.Core;

namespace MelvaNia.Ui;

/// <summary>
/// Immutable record of the accepted choices; a null StartingNodeId means the whole model, matching
/// the first entry of the node list.
/// </summary>
public sealed class RiskProfileDialogResult
{
    public string? StartingNodeId { get; }
    public RiskProfilePathMode PathMode { get; }
    public bool IncludeProbabilityChart { get; }
    public bool IncludeCumulativeChart { get; }
    public bool IncludeStatisticalSummary { get; }
    public bool PlaceReportInNewWorkbook { get; }

    public RiskProfileDialogResult(
        string? startingNodeId,
        RiskProfilePathMode pathMode,
        bool includeProbabilityChart,
        bool includeCumulativeChart,
        bool includeStatisticalSummary,
        bool placeReportInNewWorkbook)
    {
        StartingNodeId = startingNodeId;
        PathMode = pathMode;
        IncludeProbabilityChart = includeProbabilityChart;
        IncludeCumulativeChart = includeCumulativeChart;
        IncludeStatisticalSummary = includeStatisticalSummary;
        PlaceReportInNewWorkbook = placeReportInNewWorkbook;
    }
}

public sealed class RiskProfileDialog : Form
{
    /// <summary>
    /// Index 0 is the whole-model entry; the others follow the enumeration order of model.Nodes
    /// rather than tree order.
    /// </summary>
    private readonly ComboBox _nodeCombo;
    private readonly ComboBox _pathCombo;
    private readonly CheckBox _chkProbabilityChart;
    private readonly CheckBox _chkCumulativeChart;
    private readonly CheckBox _chkStatisticalSummary;
    private readonly CheckBox _chkNewWorkbook;
    private readonly Label _statusLabel;

    /// <summary>
    /// Accepted and the selection properties below change only in OnOk after validation; until then
    /// the output flags keep their true defaults and the path mode keeps its enum default.
    /// </summary>
    public bool Accepted { get; private set; }
    public string? SelectedNodeId { get; private set; }
    public RiskProfilePathMode SelectedPathMode { get; private set; }
    public bool IncludeProbabilityChart { get; private set; } = true;
    public bool IncludeCumulativeChart { get; private set; } = true;
    public bool IncludeStatisticalSummary { get; private set; } = true;
    public bool PlaceReportInNewWorkbook { get; private set; } = true;

    /// <summary>
    /// The defaultNewWorkbook parameter sets only the initial state of the placement check box; the
    /// matching property takes the box's state when OK is accepted.
    /// </summary>
    public RiskProfileDialog(DecisionTreeModel model, bool defaultNewWorkbook = true)
    {
        // Automatic scaling is off; the fixed pixel layout is handed to DpiHelper.ScaleForDpi in
        // OnLoad instead.
        AutoScaleMode = AutoScaleMode.None;
        Text = Resources.Strings.Get("Dialog.RiskProfile.Title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.Manual;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;

        HelpButton = true;
        HelpButtonClicked += (_, args) =>
        {
            // Cancelling the event skips WinForms' context-help cursor mode so the help page opens
            // directly.
            args.Cancel = true;
            MelvaNia.Ui.Common.HelpLauncher.Open("analysis/risk-profile.html");
        };

        MelvaNia.Ui.Common.HelpLinkHelper.AttachTo(this, "analysis/risk-profile.html");

        HandleCreated += (_, _) =>
        {
            DpiHelper.SetExcelAsOwner(this);
        };

        // KeyPreview lets F1 reach the form whichever control has focus; Handled keeps the key
        // from that control.
        KeyPreview = true;
        KeyDown += (_, args) =>
        {
            if (args.KeyCode == Keys.F1)
            {
                args.Handled = true;
                MelvaNia.Ui.Common.HelpLauncher.Open("analysis/risk-profile.html");
            }
        };

        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(480, 200);
        BackColor = Color.FromArgb(248, 248, 250);

        var labelX = 24;
        var comboX = 180;
        // Combo width is 480 - 180 - 24 = 276 px, and y is the top of the next row.
        var comboW = ClientSize.Width - comboX - 24;
        var y = 16;

        // --- Model ---
        AddLabel(Resources.Strings.Get("Label.Model"), labelX, y + 3);
        var modelCombo = new ComboBox
        {
            Location = new Point(comboX, y),
            Width = comboW,
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "Model"
        };
        // The model combo is display-only and shows the root node's name, or the fixed text
        // Decision Tree when RootId is not a key in Nodes.
        string modelName = model.Nodes.TryGetValue(model.RootId, out var rootNode) ? rootNode.Name : "Decision Tree";
        modelCombo.Items.Add(modelName);
        modelCombo.SelectedIndex = 0;
        Controls.Add(modelCombo);
        y += 32;

        // --- Starting Node ---
        AddLabel(Resources.Strings.Get("Label.StartingNode"), labelX, y + 3);
        _nodeCombo = new ComboBox
        {
            Location = new Point(comboX, y),
            Width = comboW,
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "Starting Node"
        };
        _nodeCombo.Items.Add(new NodeItem(null, Resources.Strings.Get("Label.EntireModel")));
        // Every non-terminal node is listed whether or not it can be reached from the root, tagged
        // by kind: a decision node named Launch appears as Launch (Decision), and a non-terminal
        // node of any other type is tagged Node.
        foreach (var kv in model.Nodes)
        {
            if (kv.Value is TerminalNodeDefinition) continue;
            var nodeType = kv.Value is DecisionNodeDefinition ? "Decision" :
                           kv.Value is ChanceNodeDefinition ? "Chance" : "Node";
            _nodeCombo.Items.Add(new NodeItem(kv.Key, $"{kv.Value.Name} ({nodeType})"));
        }
        _nodeCombo.SelectedIndex = 0;
        Controls.Add(_nodeCombo);
        y += 32;

        // --- Paths ---
        AddLabel(Resources.Strings.Get("Dialog.RiskProfile.Paths"), labelX, y + 3);
        _pathCombo = new ComboBox
        {
            Location = new Point(comboX, y),
            Width = comboW,
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "Path Mode"
        };
        // The item order is significant: OnOk maps index 1 to AllBranches and any other index to
        // OptimalPath.
        _pathCombo.Items.Add(Resources.Strings.Get("Dialog.RiskProfile.OptimalPath"));
        _pathCombo.Items.Add(Resources.Strings.Get("Dialog.RiskProfile.AllBranches"));
        // The optimal-path mode, at index 0, is preselected.
        _pathCombo.SelectedIndex = 0;
        Controls.Add(_pathCombo);
        y += 32;

        // --- Description ---
        var descLabel = new Label
        {
            Text = Resources.Strings.Get("Dialog.RiskProfile.Description"),
            Location = new Point(labelX, y),
            Size = new Size(ClientSize.Width - 48, 36),
            ForeColor = Color.FromArgb(100, 100, 110)
        };
        Controls.Add(descLabel);
        // The description has a fixed 432 x 36 px box (480 - 48 wide), so long text wraps inside
        // it, and y skips 56 px to leave a gap beneath it.
        y += 56;

        // --- Include Results ---
        AddSectionLabel(Resources.Strings.Get("Label.IncludeResults"), labelX, y);
        y += 30;

        _chkProbabilityChart = new CheckBox
        {
            Text = Resources.Strings.Get("Dialog.RiskProfile.ProbabilityChart"),
            Checked = true,
            Location = new Point(labelX, y),
            AutoSize = true,
            AccessibleName = "Include Probability Chart"
        };
        Controls.Add(_chkProbabilityChart);
        y += 24;

        _chkCumulativeChart = new CheckBox
        {
            Text = Resources.Strings.Get("Dialog.RiskProfile.CumulativeChart"),
            Checked = true,
            Location = new Point(labelX, y),
            AutoSize = true,
            AccessibleName = "Include Cumulative Chart"
        };
        Controls.Add(_chkCumulativeChart);
        y += 28;

        _chkStatisticalSummary = new CheckBox
        {
            Text = Resources.Strings.Get("Dialog.RiskProfile.StatisticalSummary"),
            Checked = true,
            Location = new Point(labelX, y),
            AutoSize = true,
            AccessibleName = "Include Statistical Summary"
        };
        Controls.Add(_chkStatisticalSummary);
        y += 42;

        // --- Options ---
        AddSectionLabel(Resources.Strings.Get("Label.Options"), labelX, y);
        y += 30;

        // Starts from the caller's default instead of always being ticked.
        _chkNewWorkbook = new CheckBox
        {
            Text = Resources.Strings.Get("Label.PlaceReportInNewWorkbook"),
            Checked = defaultNewWorkbook,
            Location = new Point(labelX, y),
            AutoSize = true,
            AccessibleName = "Place Report in New Workbook"
        };
        Controls.Add(_chkNewWorkbook);
        // With the current rows y ends at 364: 16 plus 32 three times, then 56, 30, 24, 28, 42, 30
        // and 42.
        y += 42;

        // --- Status label (left side) and buttons (right side) ---
        _statusLabel = new Label
        {
            Location = new Point(labelX, y + 6),
            Size = new Size(220, 20),
            ForeColor = Color.FromArgb(100, 100, 110),
            Text = ""
        };
        // The status label stays empty until OnOk fills it with the validation message.
        Controls.Add(_statusLabel);

        var btnCancel = new Button
        {
            Text = Resources.Strings.Get("Button.Cancel"),
            DialogResult = DialogResult.Cancel,
            Size = new Size(80, 28),
            FlatStyle = FlatStyle.Flat
        };
        // Cancel is right-aligned at x 390 (480 - 80 - 10), and OK sits 6 px to its left at 304,
        // both at y 364.
        btnCancel.Location = new Point(ClientSize.Width - btnCancel.Width - 10, y);

        var ok = new Button
        {
            Text = Resources.Strings.Get("Button.OK"),
            Size = new Size(80, 28),
            FlatStyle = FlatStyle.Flat
        };
        ok.Location = new Point(btnCancel.Left - ok.Width - 6, y);
        // OK has no DialogResult, so only OnOk closes the form, and only after validation passes.
        ok.Click += OnOk;

        Controls.Add(ok);
        Controls.Add(btnCancel);

        AcceptButton = ok;
        CancelButton = btnCancel;

        // Height becomes 364 + 28 + 12 = 404, replacing the 200 set at the top, and the width
        // stays 480.
        ClientSize = new Size(ClientSize.Width, y + 28 + 12);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Scaling runs after layout is complete and before first display, and centring then uses
        // the scaled size.
        DpiHelper.ScaleForDpi(this);
        DpiHelper.CenterOnScreen(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Centres again once the form is on screen, using the size it has when shown.
        DpiHelper.CenterOnScreen(this);
    }

    private void OnOk(object? sender, EventArgs e)
    {
        // All three outputs unchecked is the only rejected state: the message appears, the form
        // stays open, and Accepted and the properties are left as they were.
        if (!_chkProbabilityChart.Checked && !_chkCumulativeChart.Checked && !_chkStatisticalSummary.Checked)
        {
            _statusLabel.Text = Resources.Strings.Get("Label.SelectAtLeastOneOutput");
            return;
        }
        // Copies the control values into the properties so the result reads plain values; the
        // whole-model entry yields a null SelectedNodeId.
        SelectedNodeId = (_nodeCombo.SelectedItem as NodeItem)?.NodeId;
        SelectedPathMode = _pathCombo.SelectedIndex == 1
            ? RiskProfilePathMode.AllBranches
            : RiskProfilePathMode.OptimalPath;
        IncludeProbabilityChart = _chkProbabilityChart.Checked;
        IncludeCumulativeChart = _chkCumulativeChart.Checked;
        IncludeStatisticalSummary = _chkStatisticalSummary.Checked;
        PlaceReportInNewWorkbook = _chkNewWorkbook.Checked;
        Accepted = true;
        Close();
    }

    public static RiskProfileDialogResult? ShowRiskProfileDialog(DecisionTreeModel model, bool defaultNewWorkbook = true)
    {
        // ShowDialog's return value is ignored, so Cancel, Escape and the close box all leave
        // Accepted false and produce null. The result is built from the properties set in OnOk
        // before the using declaration disposes the form at the end of the lambda, whose value
        // RunInSystemAwareDpiContext returns.
        return DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var dlg = new RiskProfileDialog(model, defaultNewWorkbook);
            dlg.ShowDialog();
            if (!dlg.Accepted) return null;
            return new RiskProfileDialogResult(
                dlg.SelectedNodeId,
                dlg.SelectedPathMode,
                dlg.IncludeProbabilityChart,
                dlg.IncludeCumulativeChart,
                dlg.IncludeStatisticalSummary,
                dlg.PlaceReportInNewWorkbook);
        });
    }

    private void AddLabel(string text, int x, int y)
    {
        var label = new Label { Text = text, Location = new Point(x, y), AutoSize = true };
        Controls.Add(label);
    }

    private void AddSectionLabel(string text, int x, int y)
    {
        // Section headings use a larger bold font and a darker colour than row labels, and each
        // call creates its own Font instance.
        var label = new Label
        {
            Text = text,
            Location = new Point(x, y),
            AutoSize = true,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = Color.FromArgb(50, 50, 60)
        };
        Controls.Add(label);
    }

    /// <summary>
    /// The combo box shows items through ToString, so users see _display while OnOk reads NodeId;
    /// the whole-model entry carries a null id.
    /// </summary>
    private sealed class NodeItem
    {
        private readonly string _display;

        public string? NodeId { get; }

        public NodeItem(string? nodeId, string display)
        {
            NodeId = nodeId;
            _display = display;
        }

        public override string ToString() => _display;
    }
}
