/*
 * Searches the model's nodes by name pattern and optional node type with TreeFinder, lists the
 * matches with their name, type and id, and returns the id of the row the user picks. A search
 * runs when the dialog opens, on the Find button, on Enter in the name box and on every type
 * change. Each search refills the list and selects the first hit, so Go To is ready at once;
 * ShowFinder returns the id or null.
 */
using MelvaNia.Core;
using MelvaNia.Ui.Resources;

namespace MelvaNia.Ui;

/// <summary>
/// Finds tree nodes by name and type through <see cref="TreeFinder"/> and returns the id of the
/// node the user picks.
/// </summary>
public sealed class FindDialog : DialogBase
{
    private readonly DecisionTreeModel _model;
    private readonly TextBox _patternBox;
    private readonly ComboBox _typeCombo;
    private readonly ListView _results;
    private readonly Button _okButton;

    /// <summary>
    /// Set only by the Go To handler, from the selected row's Tag.
    /// </summary>
    public string? SelectedNodeId { get; private set; }

    public FindDialog(DecisionTreeModel model)
    {
        _model = model;
        Text = Strings.Get("Dialog.Find.Title");
        HelpPage = "tree/find.html";
        ShowIcon = false;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(440, 360);
        SuspendLayout();

        Controls.Add(new Label { Text = Strings.Get("Dialog.Find.Name"), Location = new Point(12, 15), AutoSize = true });
        _patternBox = new TextBox { Location = new Point(110, 12), Width = 230, AccessibleName = "Name" };
        Controls.Add(_patternBox);
        var findButton = new Button { Text = Strings.Get("Dialog.Find.FindButton"), Location = new Point(348, 11), Size = new Size(80, 26) };
        findButton.Click += (_, _) => RunSearch();
        Controls.Add(findButton);

        Controls.Add(new Label { Text = Strings.Get("Dialog.Find.NodeType"), Location = new Point(12, 47), AutoSize = true });
        _typeCombo = new ComboBox { Location = new Point(110, 44), Width = 230, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Node Type" };
        // Index 0 is every type; indexes 1 to 3 follow the NodeType values.
        _typeCombo.Items.AddRange([
            Strings.Get("Dialog.Find.AllTypes"), Strings.Get("Dialog.Find.Decision"),
            Strings.Get("Dialog.Find.Chance"), Strings.Get("Dialog.Find.Terminal")]);
        _typeCombo.SelectedIndex = 0;
        _typeCombo.SelectedIndexChanged += (_, _) => RunSearch();
        Controls.Add(_typeCombo);

        _results = new ListView
        {
            Location = new Point(12, 78), Size = new Size(416, 230),
            View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
        };
        _results.Columns.Add(Strings.Get("Dialog.Find.ColName"), 220);
        _results.Columns.Add(Strings.Get("Dialog.Find.ColType"), 100);
        _results.Columns.Add("Id", 80);
        // The null-forgiving mark is needed because _okButton is assigned further down; these
        // handlers only run after the constructor has finished.
        _results.SelectedIndexChanged += (_, _) => _okButton!.Enabled = _results.SelectedItems.Count > 0;
        // A double-click goes through the Go To handler, so it picks the node the same way the
        // button does.
        _results.DoubleClick += (_, _) => { if (_results.SelectedItems.Count > 0) _okButton!.PerformClick(); };
        Controls.Add(_results);

        var cancelButton = new Button { Text = Strings.Get("Button.Cancel"), DialogResult = DialogResult.Cancel, Size = new Size(80, 28), Location = new Point(348, 320) };
        // Starts disabled and carries no DialogResult; the click handler sets both SelectedNodeId
        // and the result.
        _okButton = new Button { Text = Strings.Get("Dialog.Find.GoTo"), Size = new Size(80, 28), Location = new Point(262, 320), Enabled = false };
        _okButton.Click += (_, _) =>
        {
            // The Tag holds the node id that RunSearch stored with each row.
            SelectedNodeId = (string)_results.SelectedItems[0].Tag;
            DialogResult = DialogResult.OK;
        };
        Controls.AddRange([_okButton, cancelButton]);
        CancelButton = cancelButton;
        // Enter in the name box searches; the list's own Enter picks through the Go To button.
        _patternBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; RunSearch(); } };

        ResumeLayout();
        RunSearch();
    }

    private void RunSearch()
    {
        // Subtracting one maps a combo index to a NodeType value; for example, Chance at index 2
        // becomes (NodeType)1.
        NodeType? type = _typeCombo.SelectedIndex > 0 ? (NodeType)(_typeCombo.SelectedIndex - 1) : null;
        var ids = new TreeFinder().FindNodes(_model, _patternBox.Text.Trim(), type);
        _results.BeginUpdate();
        _results.Items.Clear();
        foreach (var id in ids)
        {
            var node = _model.Nodes[id];
            // Reuses the combo's own texts for the Type column; any node that is neither decision
            // nor chance is shown as Terminal.
            string typeText = _typeCombo.Items[node switch
            {
                DecisionNodeDefinition => 1,
                ChanceNodeDefinition => 2,
                _ => 3,
            }].ToString();
            _results.Items.Add(new ListViewItem([node.Name, typeText, id]) { Tag = id });
        }
        _results.EndUpdate();
        // Selecting the first hit raises SelectedIndexChanged; the next line also covers an empty
        // list, where OK must stay disabled.
        if (_results.Items.Count > 0) _results.Items[0].Selected = true;
        _okButton.Enabled = _results.SelectedItems.Count > 0;
    }

    /// <summary>Returns the id of the chosen node, or null when the user cancels.</summary>
    public static string? ShowFinder(DecisionTreeModel model, IWin32Window? owner = null)
    {
        return DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var dlg = new FindDialog(model);
            return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.SelectedNodeId : null;
        });
    }
}
