/*
 * Shows a fixed-layout modal form for choosing a starting node and which policy outputs to
 * produce, and hands those choices back through ShowPolicySuggestionDialog. The constructor stacks
 * the controls top to bottom using a running y offset. It fills the node list by walking the model
 * from its root. OnOk sets Accepted only when at least one output box is checked. The static entry
 * point builds a PolicySuggestionDialogResult from the live control state when Accepted is true
 * and returns null otherwise, while OnLoad and OnShown apply DpiHelper scaling and centring after
 * the pixel layout is complete.
 */
using System.ComponentModel;
using MelvaNia.Core;

namespace MelvaNia.Ui;

/// <summary>
/// Dialog for configuring a suggested decision policy report: starting node, output types,
/// and workbook placement.
/// </summary>
public sealed class PolicySuggestionDialog : Form
{
    /// <summary>
    /// Holds only the name passed in, at index 0; nothing reads its selection, so it serves as
    /// context for the user.
    /// </summary>
    private readonly ComboBox _modelCombo;
    /// <summary>
    /// Index 0 is always the whole-model entry with a null id; the remaining entries are
    /// non-terminal nodes in depth-first order from the root, so SelectedNodeId is null unless the
    /// user picks a specific node.
    /// </summary>
    private readonly ComboBox _nodeCombo;

    private readonly CheckBox _chkDecisionTable;
    private readonly CheckBox _chkOptimalTree;
    private readonly CheckBox _chkNewWorkbook;

    /// <summary>
    /// Empty until OK is pressed with both output boxes cleared; nothing resets the message while
    /// the dialog stays open.
    /// </summary>
    private readonly Label _statusLabel;

    /// <summary>
    /// Set only by OnOk after validation; closing through Cancel, Escape or the title-bar box
    /// leaves it false, which ShowPolicySuggestionDialog turns into a null result.
    /// </summary>
    public bool Accepted { get; private set; }

    public PolicySuggestionDialog(DecisionTreeModel model, string modelName)
    {
        // Automatic scaling is off because every position below is a fixed pixel value that OnLoad
        // passes to DpiHelper.ScaleForDpi in one step.
        AutoScaleMode = AutoScaleMode.None;
        Text = Resources.Strings.Get("Dialog.PolicySuggestion.Title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.Manual;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;

        HelpButton = true;
        HelpButtonClicked += (_, args) =>
        {
            // Cancelling the event stops WinForms from entering its context-help cursor mode, so
            // the help button opens the help page directly.
            args.Cancel = true;
            MelvaNia.Ui.Common.HelpLauncher.Open("analysis/policy-suggestion.html");
        };

        MelvaNia.Ui.Common.HelpLinkHelper.AttachTo(this, "analysis/policy-suggestion.html");

        HandleCreated += (_, _) =>
        {
            DpiHelper.SetExcelAsOwner(this);
        };

        // KeyPreview lets the form see F1 before whichever control has focus, so help opens from
        // anywhere in the dialog; Handled keeps the key from reaching that control.
        KeyPreview = true;
        KeyDown += (_, args) =>
        {
            if (args.KeyCode == Keys.F1)
            {
                args.Handled = true;
                MelvaNia.Ui.Common.HelpLauncher.Open("analysis/policy-suggestion.html");
            }
        };

        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(480, 400);
        BackColor = Color.FromArgb(248, 248, 250);

        // Combo boxes share one left edge and end 24 px from the right: 480 - 180 - 24 gives 276
        // px. The variable y is the top of the next row, and each block advances it by its own
        // height.
        var comboX = 180;
        var comboW = ClientSize.Width - comboX - 24;
        var y = 16;

        // --- Model ---
        AddLabel(Resources.Strings.Get("Label.Model"), 24, y + 3);
        _modelCombo = new ComboBox
        {
            Location = new Point(comboX, y),
            Width = comboW,
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "Model"
        };
        _modelCombo.Items.Add(modelName);
        _modelCombo.SelectedIndex = 0;
        Controls.Add(_modelCombo);
        y += 32;

        // --- Starting Node ---
        AddLabel(Resources.Strings.Get("Label.StartingNode"), 24, y + 3);
        _nodeCombo = new ComboBox
        {
            Location = new Point(comboX, y),
            Width = comboW,
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "Starting Node"
        };
        // This entry stands for the whole model, and its null id is what SelectedNodeId returns
        // while it stays selected.
        _nodeCombo.Items.Add(new NodeItem(null, Resources.Strings.Get("Label.EntireModel")));
        // Ordinal comparison matches node ids exactly, and the one set is shared across the
        // recursion so each id is listed once even when several branches lead to it.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        CollectNonTerminalNodes(model, model.RootId, visited);
        _nodeCombo.SelectedIndex = 0;
        Controls.Add(_nodeCombo);
        y += 32;

        // --- Description ---
        var desc = new Label
        {
            Text = Resources.Strings.Get("Dialog.PolicySuggestion.Description"),
            Location = new Point(24, y),
            AutoSize = true,
            ForeColor = Color.FromArgb(100, 100, 110)
        };
        Controls.Add(desc);
        y += 36;

        // --- Include Results ---
        AddSectionLabel(Resources.Strings.Get("Label.IncludeResults"), 24, y);
        y += 26;

        _chkDecisionTable = new CheckBox
        {
            Text = Resources.Strings.Get("Dialog.PolicySuggestion.DecisionTable"),
            Checked = true,
            Location = new Point(24, y),
            AutoSize = true,
            AccessibleName = "Include Decision Table"
        };
        Controls.Add(_chkDecisionTable);
        y += 24;

        _chkOptimalTree = new CheckBox
        {
            Text = Resources.Strings.Get("Dialog.PolicySuggestion.OptimalTree"),
            Checked = true,
            Location = new Point(24, y),
            AutoSize = true,
            AccessibleName = "Include Optimal Decision Tree"
        };
        Controls.Add(_chkOptimalTree);
        y += 20;

        // --- Options ---
        AddSectionLabel(Resources.Strings.Get("Label.Options"), 24, y);
        y += 26;

        _chkNewWorkbook = new CheckBox
        {
            Text = Resources.Strings.Get("Label.PlaceReportInNewWorkbook"),
            Checked = true,
            Location = new Point(24, y),
            AutoSize = true,
            AccessibleName = "Place Report in New Workbook"
        };
        Controls.Add(_chkNewWorkbook);
        y += 30;

        // --- Status label ---
        _statusLabel = new Label
        {
            Location = new Point(24, y),
            Size = new Size(220, 20),
            ForeColor = Color.FromArgb(100, 100, 110),
            Text = ""
        };
        Controls.Add(_statusLabel);

        var btnCancel = new Button
        {
            Text = Resources.Strings.Get("Button.Cancel"),
            DialogResult = DialogResult.Cancel,
            Size = new Size(80, 28),
            FlatStyle = FlatStyle.Flat
        };
        // Buttons are right-aligned on the last y row: Cancel sits at 480 - 80 - 10 = 390 and OK
        // sits 6 px to its left at 304.
        btnCancel.Location = new Point(ClientSize.Width - btnCancel.Width - 10, y);

        var ok = new Button
        {
            Text = Resources.Strings.Get("Button.OK"),
            Size = new Size(80, 28),
            FlatStyle = FlatStyle.Flat
        };
        ok.Location = new Point(btnCancel.Left - ok.Width - 6, y);
        // OK has no DialogResult, so clicking it does not close the form by itself; OnOk decides
        // whether to close.
        ok.Click += OnOk;

        Controls.Add(ok);
        Controls.Add(btnCancel);

        AcceptButton = ok;
        CancelButton = btnCancel;

        // Height is recomputed from the last row plus the 28 px button and a 12 px margin,
        // replacing the 400 set earlier; with the current rows y ends at 242, so the client area
        // becomes 480 x 282.
        ClientSize = new Size(ClientSize.Width, y + 28 + 12);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Scaling runs after the layout is complete and before the form is first displayed, and
        // centring then uses the scaled size.
        DpiHelper.ScaleForDpi(this);
        DpiHelper.CenterOnScreen(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Centres again once the form is on screen, so the final position uses the size the form
        // has when shown.
        DpiHelper.CenterOnScreen(this);
    }

    private void OnOk(object? sender, EventArgs e)
    {
        // Rejects the state where neither output is selected: the dialog stays open with a message
        // and Accepted stays false.
        if (!_chkDecisionTable.Checked && !_chkOptimalTree.Checked)
        {
            _statusLabel.Text = Resources.Strings.Get("Label.SelectAtLeastOneOutput");
            return;
        }

        Accepted = true;
        Close();
    }

    // --- Public accessors ---

    public string? SelectedNodeId => (_nodeCombo.SelectedItem as NodeItem)?.NodeId;
    /// <summary>
    /// These read the controls live, so they must be read before the form is disposed, as
    /// ShowPolicySuggestionDialog does inside its using scope.
    /// </summary>
    public bool IncludeDecisionTable => _chkDecisionTable.Checked;
    public bool IncludeOptimalTree => _chkOptimalTree.Checked;
    public bool PlaceInNewWorkbook => _chkNewWorkbook.Checked;

    /// <summary>
    /// Shows the dialog and returns the selected node id, output flags, and workbook
    /// placement, or null if cancelled.
    /// </summary>
    public static PolicySuggestionDialogResult? ShowPolicySuggestionDialog(DecisionTreeModel model, string modelName)
    {
        // Construction, display and read-back all run inside the lambda given to
        // RunInSystemAwareDpiContext, whose value is returned. ShowDialog's own result is ignored,
        // so Accepted alone decides between null and a result. The result is built before the
        // using declaration disposes the form at the end of the lambda.
        return DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var dlg = new PolicySuggestionDialog(model, modelName);
            dlg.ShowDialog();
            if (!dlg.Accepted) return null;
            return new PolicySuggestionDialogResult(
                dlg.SelectedNodeId,
                dlg.IncludeDecisionTable,
                dlg.IncludeOptimalTree,
                dlg.PlaceInNewWorkbook);
        });
    }

    // --- Node collection ---

    private void CollectNonTerminalNodes(DecisionTreeModel model, string nodeId, HashSet<string> visited)
    {
        // Marking the id before anything else stops revisits and cycles; an id that is missing
        // from Nodes is still marked visited and adds no entry.
        if (!visited.Add(nodeId)) return;
        if (!model.Nodes.TryGetValue(nodeId, out var node)) return;

        if (node is not TerminalNodeDefinition)
        {
            // A non-empty shape name from metadata is appended in parentheses, so a node named
            // Launch with shape Box1 shows as Launch (Box1); without metadata it shows as Launch.
            var shape = "";
            if (model.NodeMetadata.TryGetValue(nodeId, out var meta) && !string.IsNullOrEmpty(meta.ShapeName))
                shape = $" ({meta.ShapeName})";
            _nodeCombo.Items.Add(new NodeItem(nodeId, $"{node.Name}{shape}"));
        }

        // Only decision options and chance branches are followed, each in its stored order, which
        // gives a preorder depth-first list; any other node type ends the walk on that path.
        switch (node)
        {
            case DecisionNodeDefinition d:
                foreach (var option in d.Options)
                    CollectNonTerminalNodes(model, option.ChildId, visited);
                break;
            case ChanceNodeDefinition c:
                foreach (var branch in c.Branches)
                    CollectNonTerminalNodes(model, branch.ChildId, visited);
                break;
        }
    }

    /// <summary>
    /// Pairs a node id with its display text: the combo box shows items through ToString, so
    /// _display is what the user sees while NodeId is what the dialog returns.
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

    // --- UI helpers ---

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
}
