/*
 * Lets the user pick a terminal node and describe a decision or chance subtree (type, 2 to 10
 * branches, optional branch names) to put in its place. The OK handler packs these choices into an
 * AppendTreeDialogResult, and ShowAppendDialog runs the dialog in system-aware DPI mode and
 * returns that result, or null when cancelled.
 */
using MelvaNia.Core;
using MelvaNia.Ui.Resources;

namespace MelvaNia.Ui;

/// <summary>
/// Picks a terminal node and the symmetric decision or chance subtree that replaces it
/// (<see cref="TreeAppender.AppendSymmetric"/>).
/// </summary>
public sealed class AppendTreeDialog : DialogBase
{
    /// <summary>
    /// Kept in the same order as the combo items, so the combo's selected index i names
    /// terminals[i].
    /// </summary>
    private readonly IReadOnlyList<TerminalNodeDefinition> _terminals;
    private readonly ComboBox _terminalCombo;
    private readonly RadioButton _rbDecision;
    private readonly NumericUpDown _branchCount;
    private readonly TextBox _branchNames;

    public AppendTreeDialogResult? Result { get; private set; }

    /// <summary>
    /// terminalCellMap, when given, maps node ids to the cell that shows them (e.g. "U18"), so
    /// each terminal is listed with its cell; terminalNodeId preselects a terminal.
    /// </summary>
    public AppendTreeDialog(
        IReadOnlyList<TerminalNodeDefinition> terminals,
        string? terminalNodeId,
        IReadOnlyDictionary<string, string>? terminalCellMap)
    {
        _terminals = terminals;
        Text = Strings.Get("Dialog.AppendTree.Title");
        HelpPage = "tree/append-tree.html";
        ShowIcon = false;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(420, 330);
        SuspendLayout();

        const int fieldX = 150;
        int y = 16;
        Controls.Add(new Label { Text = Strings.Get("Dialog.AppendTree.Terminal"), Location = new Point(16, y + 3), AutoSize = true });
        _terminalCombo = new ComboBox { Location = new Point(fieldX, y), Width = 254, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Terminal Node" };
        foreach (var t in terminals)
        {
            // When the map is missing or has no entry for the id, cell stays null and only the
            // name is listed; otherwise the item reads like "Pay (U18)".
            string? cell = null;
            terminalCellMap?.TryGetValue(t.Id, out cell);
            _terminalCombo.Items.Add(cell != null ? $"{t.Name} ({cell})" : t.Name);
        }
        // The loop keeps the last match if ids repeat. With no match or a null id the first
        // terminal is chosen, and an empty list leaves the index at -1, which OnOk refuses.
        int preselect = -1;
        for (int i = 0; i < terminals.Count; i++)
            if (terminals[i].Id == terminalNodeId) preselect = i;
        _terminalCombo.SelectedIndex = preselect >= 0 ? preselect : (terminals.Count > 0 ? 0 : -1);
        Controls.Add(_terminalCombo);
        y += 36;

        Controls.Add(new Label { Text = Strings.Get("Dialog.AppendTree.NodeType"), Location = new Point(16, y + 3), AutoSize = true });
        // Decision starts checked. Both buttons share the form as their container, so checking one
        // clears the other, and OnOk only reads _rbDecision: unchecked means Chance.
        _rbDecision = new RadioButton { Text = Strings.Get("Dialog.Find.Decision"), Location = new Point(fieldX, y), AutoSize = true, Checked = true };
        var rbChance = new RadioButton { Text = Strings.Get("Dialog.Find.Chance"), Location = new Point(fieldX + 110, y), AutoSize = true };
        Controls.AddRange([_rbDecision, rbChance]);
        y += 32;

        Controls.Add(new Label { Text = Strings.Get("Dialog.AppendTree.Branches"), Location = new Point(16, y + 3), AutoSize = true });
        // The engine accepts 2 to 10 branches.
        _branchCount = new NumericUpDown { Location = new Point(fieldX, y), Width = 60, Minimum = 2, Maximum = 10, Value = 2, AccessibleName = "Branches" };
        Controls.Add(_branchCount);
        y += 36;

        Controls.Add(new Label { Text = Strings.Get("Dialog.AppendTree.BranchNames"), Location = new Point(16, y), AutoSize = true });
        y += 22;
        _branchNames = new TextBox { Location = new Point(16, y), Size = new Size(388, 120), Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, AccessibleName = "Branch Names" };
        Controls.Add(_branchNames);
        y += 132;

        var cancelButton = new Button { Text = Strings.Get("Button.Cancel"), DialogResult = DialogResult.Cancel, Size = new Size(80, 28), Location = new Point(324, y) };
        // No DialogResult is set here, so clicking OK or pressing Enter goes through OnOk, which
        // closes the dialog only when a terminal is selected.
        var okButton = new Button { Text = Strings.Get("Button.OK"), Size = new Size(80, 28), Location = new Point(238, y) };
        okButton.Click += OnOk;
        Controls.AddRange([okButton, cancelButton]);
        AcceptButton = okButton;
        CancelButton = cancelButton;
        // Overrides the earlier 420×330 size so the form ends just below the buttons at the final
        // y.
        ClientSize = new Size(420, y + 28 + 12);
        ResumeLayout();
    }

    private void OnOk(object? sender, EventArgs e)
    {
        // With no terminal to choose, OK does nothing and the dialog stays open.
        if (_terminalCombo.SelectedIndex < 0) return;
        // Blank lines are skipped; names beyond the branch count are ignored by the engine, and
        // missing ones get its default "Option n" / "Branch n".
        var names = _branchNames.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        // Names are passed as null when none were typed; for example, the lines "Yes", "" and " No
        // " give ["Yes", "No"].
        var spec = new AppendSubtreeSpec(
            _rbDecision.Checked ? AppendNodeType.Decision : AppendNodeType.Chance,
            (int)_branchCount.Value,
            names.Length > 0 ? names : null);
        // The id comes from _terminals, not from the combo text, so the cell suffix added to the
        // display never reaches the result.
        Result = new AppendTreeDialogResult(_terminals[_terminalCombo.SelectedIndex].Id, spec);
        DialogResult = DialogResult.OK;
    }

    /// <summary>Returns the chosen terminal and subtree, or null when the user cancels.</summary>
    public static AppendTreeDialogResult? ShowAppendDialog(
        DecisionTreeModel model,
        IReadOnlyList<TerminalNodeDefinition> terminals,
        string? terminalNodeId = null,
        IReadOnlyDictionary<string, string>? terminalCellMap = null)
    {
        return DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var dlg = new AppendTreeDialog(terminals, terminalNodeId, terminalCellMap);
            // Only OK yields a result; Cancel or closing the window returns null.
            return dlg.ShowDialog() == DialogResult.OK ? dlg.Result : null;
        });
    }
}
