/*
 * Edits one decision-tree node, then hands back the changed node together with the formula changes
 * it needs. The constructor shows a value box for a terminal node or a branch grid for a decision
 * or chance node. Each grid row's Tag holds the child id. Each field shows the formula that
 * UserFormulas holds for its key, or the plain number when there is none. While the pick box is
 * ticked, a selection monitor writes sheet references into the field being edited, and ShowPreview
 * shows what a formula evaluates to. OnOk reads every field into the updated node plus formulas to
 * store and formula keys to drop, sets Result and closes. ShowEditor shows the form modeless and
 * returns only after it closes.
 */
using System.Globalization;
using MelvaNia.Core;
using MelvaNia.Ui.Resources;

namespace MelvaNia.Ui;

/// <summary>
/// Edits one node: its name and, for a terminal, its value; for a decision or chance node, its
/// branches (name, probability for chance, value), which can be added and removed. A value or
/// probability may be a number or an Excel formula starting with "=", which is kept as the cell's
/// formula and evaluated for the model's number.
/// </summary>
public sealed class NodeEditorDialog : DialogBase
{
    private readonly DecisionTreeModel _model;
    private readonly string _nodeId;
    private readonly NodeDefinition _node;
    /// <summary>
    /// May be null: formulas then keep the node's current number and no preview is shown.
    /// </summary>
    private readonly Func<string, double?>? _evaluate;
    private readonly TextBox _nameBox;
    private readonly TextBox? _valueBox;
    private readonly DataGridView? _grid;
    private readonly Label _statusLabel;
    /// <summary>
    /// The running selection monitor, if any; disposed when the pick box is cleared or the form
    /// closes.
    /// </summary>
    private IDisposable? _monitor;

    public NodeEditorResult? Result { get; private set; }

    public NodeEditorDialog(
        DecisionTreeModel model,
        string nodeId,
        Func<Action<string>, IDisposable>? selectionMonitorStarter,
        Func<string, double?>? excelFormulaEvaluator,
        Action? activateWorkbook)
    {
        _model = model;
        _nodeId = nodeId;
        _node = model.Nodes[nodeId];
        _evaluate = excelFormulaEvaluator;
        bool isChance = _node is ChanceNodeDefinition;

        // Any node that is neither a decision nor a chance node gets the terminal title.
        Text = Strings.Get(_node switch
        {
            DecisionNodeDefinition => "Dialog.NodeEditor.TitleDecision",
            ChanceNodeDefinition => "Dialog.NodeEditor.TitleChance",
            _ => "Dialog.NodeEditor.TitleTerminal",
        });
        HelpPage = "tree/edit-node.html";
        ShowIcon = false;
        Font = new Font("Segoe UI", 9f);
        SuspendLayout();

        int y = 16;
        Controls.Add(new Label { Text = Strings.Get("Dialog.NodeEditor.Name"), Location = new Point(16, y + 3), AutoSize = true });
        _nameBox = new TextBox { Location = new Point(120, y), Width = 344, Text = _node.Name, AccessibleName = "Name" };
        Controls.Add(_nameBox);
        y += 34;

        if (_node is TerminalNodeDefinition terminal)
        {
            Controls.Add(new Label { Text = Strings.Get("Dialog.NodeEditor.Value"), Location = new Point(16, y + 3), AutoSize = true });
            _valueBox = new TextBox { Location = new Point(120, y), Width = 200, Text = CellText(ValueKey(), terminal.Value), AccessibleName = "Value" };
            // Previews a formula when focus leaves the box.
            _valueBox.Leave += (_, _) => ShowPreview(_valueBox.Text);
            Controls.Add(_valueBox);
            y += 34;
        }
        else
        {
            // Adding and deleting rows directly is turned off, so rows change only through the Add
            // and Remove buttons.
            _grid = new DataGridView
            {
                Location = new Point(16, y), Size = new Size(448, 200),
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersWidth = 24,
                SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false,
                BackgroundColor = Color.White, AccessibleName = "Branches",
            };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = Strings.Get("Dialog.NodeEditor.ColBranch"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.NotSortable });
            // Columns are Name, Probability, Value for a chance node and Name, Value for a
            // decision node, so any column index above 0 is a number field.
            if (isChance)
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Probability", HeaderText = Strings.Get("Dialog.NodeEditor.ColProbability"), Width = 110, SortMode = DataGridViewColumnSortMode.NotSortable });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Value", HeaderText = Strings.Get("Dialog.NodeEditor.ColValue"), Width = 110, SortMode = DataGridViewColumnSortMode.NotSortable });
            if (_node is ChanceNodeDefinition chance)
                foreach (var b in chance.Branches)
                    AddRow(b.ChildId, b.Name, CellText(BranchKey("MC_BP_", b.ChildId), b.Probability), CellText(BranchKey("MC_BV_", b.ChildId), b.Value));
            else if (_node is DecisionNodeDefinition decision)
                foreach (var o in decision.Options)
                    AddRow(o.ChildId, o.Name, null, CellText(BranchKey("MC_BV_", o.ChildId), o.Value));
            _grid.CellEndEdit += (_, e) =>
            {
                // The Name column (index 0) is never previewed.
                if (e.ColumnIndex > 0) ShowPreview(Convert.ToString(_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value));
            };
            Controls.Add(_grid);
            y += 206;

            var addButton = new Button { Text = Strings.Get("Button.Add"), Location = new Point(16, y), Size = new Size(80, 26) };
            // A new branch gets a placeholder child id; the caller creates its terminal node.
            addButton.Click += (_, _) => AddRow(null,
                Strings.Format(isChance ? "Dialog.NodeEditor.NewBranch" : "Dialog.NodeEditor.NewOption", _grid.Rows.Count + 1),
                isChance ? "0" : null, "0");
            var removeButton = new Button { Text = Strings.Get("Dialog.NodeEditor.Remove"), Location = new Point(102, y), Size = new Size(80, 26) };
            // A removed row's child id no longer appears in OnOk, so its stored formulas are
            // dropped there.
            removeButton.Click += (_, _) => { if (_grid.CurrentRow != null) _grid.Rows.Remove(_grid.CurrentRow); };
            Controls.AddRange([addButton, removeButton]);
            y += 34;
        }

        if (selectionMonitorStarter != null)
        {
            // While ticked, selecting a cell in the workbook puts a reference to it into the value
            // (or probability) being edited.
            var pickCheck = new CheckBox { Text = Strings.Get("Dialog.NodeEditor.PickFromSheet"), Location = new Point(16, y), AutoSize = true };
            pickCheck.CheckedChanged += (_, _) =>
            {
                // The old monitor is always disposed first, so at most one runs at a time.
                _monitor?.Dispose();
                _monitor = null;
                if (!pickCheck.Checked) return;
                // A failure to activate the workbook is ignored and picking still starts.
                try { activateWorkbook?.Invoke(); } catch { }
                // The starter receives OnSheetSelection as the callback for each selected address.
                _monitor = selectionMonitorStarter(OnSheetSelection);
            };
            Controls.Add(pickCheck);
            y += 28;
        }

        _statusLabel = new Label { Location = new Point(16, y), Size = new Size(448, 20), ForeColor = Color.FromArgb(100, 100, 110) };
        Controls.Add(_statusLabel);
        y += 28;

        // The root node gets no Delete button.
        if (nodeId != model.RootId)
        {
            // Left of OK: the bottom-left corner holds DialogBase's Help link.
            var deleteButton = new Button { Text = Strings.Get("Button.Delete"), Location = new Point(212, y), Size = new Size(80, 28) };
            // A delete result carries no updated node or formula changes.
            deleteButton.Click += (_, _) => { Result = new NodeEditorResult { DeleteRequested = true }; Close(); };
            Controls.Add(deleteButton);
        }
        // The dialog runs modeless (so the workbook stays usable for picking cells), where a
        // button's DialogResult does not close the form: both buttons close it themselves.
        var cancelButton = new Button { Text = Strings.Get("Button.Cancel"), Size = new Size(80, 28), Location = new Point(384, y) };
        cancelButton.Click += (_, _) => Close();
        var okButton = new Button { Text = Strings.Get("Button.OK"), Size = new Size(80, 28), Location = new Point(298, y) };
        okButton.Click += (_, _) => OnOk();
        Controls.AddRange([okButton, cancelButton]);
        AcceptButton = okButton;
        CancelButton = cancelButton;
        // The form ends 12 pixels below the bottom row of buttons.
        ClientSize = new Size(480, y + 28 + 12);
        ResumeLayout();
    }

    /// <summary>
    /// For node "n1" the key is "MC_V_n1"; BranchKey("MC_BV_", "c2") gives "MC_BV_n1_c2".
    /// </summary>
    private string ValueKey() => "MC_V_" + _nodeId;

    private string BranchKey(string prefix, string childId) => prefix + _nodeId + "_" + childId;

    /// <summary>The cell's formula when the model keeps one, else the number.</summary>
    private string CellText(string key, double value) =>
        _model.UserFormulas.TryGetValue(key, out var formula) ? formula : value.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// Only reached when the node has a grid; a null probability adds a two-cell row for a decision
    /// node.
    /// </summary>
    private void AddRow(string? childId, string name, string? probability, string value)
    {
        int r = probability != null ? _grid!.Rows.Add(name, probability, value) : _grid!.Rows.Add(name, value);
        _grid.Rows[r].Tag = childId;
    }

    /// <summary>
    /// A picked address such as B2 becomes "=B2". It goes into the value box, or into the current
    /// grid cell unless that cell is in the Name column; the preview runs in every case.
    /// </summary>
    private void OnSheetSelection(string address)
    {
        string reference = "=" + address;
        if (_valueBox != null)
            _valueBox.Text = reference;
        else if (_grid?.CurrentCell is { ColumnIndex: > 0 } cell)
            cell.Value = reference;
        ShowPreview(reference);
    }

    private void ShowPreview(string? text)
    {
        // Text that does not start with "=" (after leading spaces) is not previewed, and without
        // an evaluator nothing is.
        if (text == null || !text.TrimStart().StartsWith("=") || _evaluate == null) return;
        var value = _evaluate(text.Trim());
        // G6 keeps six significant digits: 1234567.8 shows as 1.23457E+06.
        _statusLabel.Text = value.HasValue
            ? Strings.Format("Dialog.NodeEditor.FormulaValue", value.Value.ToString("G6", CultureInfo.CurrentCulture))
            : Strings.Get("Dialog.NodeEditor.FormulaNotNumber");
    }

    /// <summary>
    /// Reads and checks every field; on the first error the form stays open with a message and no
    /// result is set.
    /// </summary>
    private void OnOk()
    {
        _grid?.EndEdit();
        var edited = new Dictionary<string, string>(StringComparer.Ordinal);
        var removed = new List<string>();

        // Reads a number or a formula. A formula is kept under its cell's key (new branches have
        // no cell yet, so theirs is only evaluated); a number replaces any formula the cell had.
        bool Read(string? text, string? key, double current, out double value)
        {
            // Empty or missing text becomes "", which fails to parse as a number.
            text = text?.Trim() ?? "";
            value = current;
            if (text.StartsWith("="))
            {
                // An unavailable evaluator or a formula that gives no number leaves the node's
                // current value.
                value = _evaluate?.Invoke(text) ?? current;
                // Recorded only when the field has a cell key and the text is new or differs from
                // the stored formula.
                if (key != null && (!_model.UserFormulas.TryGetValue(key, out var old) || old != text))
                    edited[key] = text;
                // A formula is always accepted, even one that does not evaluate to a number.
                return true;
            }
            // A plain number replaces the cell's stored formula, so that formula's key is queued
            // for removal.
            if (key != null && _model.UserFormulas.ContainsKey(key)) removed.Add(key);
            // On a failed parse the caller stops at once, so the queued removal is never used.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        string name = _nameBox.Text.Trim();
        // A blank name stops the save before any value is read.
        if (name.Length == 0) { _statusLabel.Text = Strings.Get("Dialog.NodeEditor.NameRequired"); return; }

        NodeDefinition updated;
        switch (_node)
        {
            case TerminalNodeDefinition t:
                if (!Read(_valueBox!.Text, ValueKey(), t.Value, out var v)) { _statusLabel.Text = Strings.Get("Dialog.NodeEditor.InvalidNumber"); return; }
                updated = t with { Name = name, Value = v };
                break;
            default:
                // Old values by child id; decision options have no probability, so 0 is used for
                // them.
                var oldBranches = _node is ChanceNodeDefinition c0
                    ? c0.Branches.ToDictionary(b => b.ChildId, b => (b.Probability, b.Value))
                    : ((DecisionNodeDefinition)_node).Options.ToDictionary(o => o.ChildId, o => (Probability: 0.0, o.Value));
                var options = new List<DecisionOptionDefinition>();
                var branches = new List<ChanceBranchDefinition>();
                foreach (DataGridViewRow row in _grid!.Rows)
                {
                    var childId = row.Tag as string;
                    // A new row (null id) looks up "" and finds nothing, leaving old at 0
                    // probability and 0 value.
                    oldBranches.TryGetValue(childId ?? "", out var old);
                    string rowName = Convert.ToString(row.Cells["Name"].Value)?.Trim() ?? "";
                    double p = 0, value = 0;
                    // Short-circuits: an empty name skips both reads, and the probability is read
                    // only for a chance node, so a decision row keeps p = 0.
                    bool ok = rowName.Length > 0
                        && Read(Convert.ToString(row.Cells["Value"].Value), childId == null ? null : BranchKey("MC_BV_", childId), old.Value, out value)
                        && (_node is not ChanceNodeDefinition
                            || Read(Convert.ToString(row.Cells["Probability"].Value), childId == null ? null : BranchKey("MC_BP_", childId), old.Probability, out p));
                    if (!ok) { _statusLabel.Text = Strings.Format("Dialog.NodeEditor.InvalidRow", row.Index + 1); return; }
                    // A new branch gets "new_" plus 32 hex digits, an id that cannot clash with
                    // existing ones.
                    childId ??= "new_" + Guid.NewGuid().ToString("N");
                    // Both lists are filled for every row; only the one matching the node type is
                    // used below.
                    options.Add(new DecisionOptionDefinition(rowName, childId, value));
                    branches.Add(new ChanceBranchDefinition(rowName, p, childId, value));
                }
                // Formulas of removed branches go with them.
                var kept = new HashSet<string>(options.Select(o => o.ChildId), StringComparer.Ordinal);
                foreach (var gone in oldBranches.Keys.Where(id => !kept.Contains(id)))
                    removed.AddRange(new[] { BranchKey("MC_BV_", gone), BranchKey("MC_BP_", gone) }.Where(_model.UserFormulas.ContainsKey));
                // The with expression keeps every other property of the original node.
                updated = _node is ChanceNodeDefinition c
                    ? c with { Name = name, Branches = branches }
                    : ((DecisionNodeDefinition)_node) with { Name = name, Options = options };
                break;
        }

        Result = new NodeEditorResult { UpdatedNode = updated, EditedFormulas = edited, RemovedFormulaKeys = removed };
        Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stops the selection monitor however the form closes, so no picks arrive afterward.
        _monitor?.Dispose();
        _monitor = null;
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Edits the node and returns the result, or null when the user cancels. The call returns
    /// only once the dialog has closed, though the dialog itself is modeless so that cells can be
    /// picked in the workbook while it is open.
    /// </summary>
    public static NodeEditorResult? ShowEditor(
        DecisionTreeModel model,
        string nodeId,
        IWin32Window? parentHandle = null,
        Func<Action<string>, IDisposable>? selectionMonitorStarter = null,
        Func<string, double?>? excelFormulaEvaluator = null,
        Action? activateWorkbook = null)
    {
        return DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var dlg = new NodeEditorDialog(model, nodeId, selectionMonitorStarter, excelFormulaEvaluator, activateWorkbook);
            // Control.FromHandle finds only windows of this process, so an outside parent handle
            // leaves the dialog without an owner.
            if (parentHandle != null) dlg.Owner = Control.FromHandle(parentHandle.Handle) as Form;
            bool closed = false;
            dlg.FormClosed += (_, _) => closed = true;
            dlg.Show();
            // Pumps messages every 10 ms until FormClosed fires, so the caller waits while both
            // the dialog and the workbook stay responsive.
            while (!closed)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // Null unless OK passed validation or Delete was clicked; Cancel or closing the window
            // sets no result.
            return dlg.Result;
        });
    }
}
