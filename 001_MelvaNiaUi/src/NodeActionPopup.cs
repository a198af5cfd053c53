using MelvaNia.Core;
using MelvaNia.Ui.Resources;

namespace MelvaNia.Ui;

/// <summary>
/// The small menu shown at the mouse when a tree node is clicked. Each button is one
/// <see cref="NodeAction"/>; actions that do not apply to the node are disabled.
/// </summary>
public sealed class NodeActionPopup : Form
{
    /// <summary>Window that owns the popup (Excel's main window); zero for none.</summary>
    public static nint ParentHwnd { get; set; }

    public NodeAction? SelectedAction { get; private set; }

    public NodeActionPopup(string nodeId, NodeType nodeType, bool isCollapsed, bool isLeaf, bool isRoot, bool hasClipboard)
    {
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        MaximizeBox = false;
        MinimizeBox = false;
        KeyPreview = true;
        Font = new Font("Segoe UI", 9f);
        Text = nodeId;
        AccessibleName = "Node Actions";

        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(4),
        };
        void Add(NodeAction action, string key, bool enabled)
        {
            var button = new Button
            {
                Text = Strings.Get(key), Tag = action, Enabled = enabled,
                Size = new Size(200, 26), FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0),
            };
            button.FlatAppearance.BorderSize = 0;
            button.Click += (_, _) => { SelectedAction = action; DialogResult = DialogResult.OK; };
            panel.Controls.Add(button);
        }

        Add(NodeAction.AddDecisionBranch, "Popup.AddDecision", true);
        Add(NodeAction.AddChanceBranch, "Popup.AddChance", true);
        Add(NodeAction.AddTerminalBranch, "Popup.AddTerminal", true);
        // Only a terminal node can take an appended subtree, and the root has nothing to insert
        // before it.
        Add(NodeAction.AppendSubtree, "Popup.AppendSubtree", nodeType == NodeType.Terminal);
        Add(NodeAction.InsertDecisionBefore, "Popup.InsertDecision", !isRoot);
        Add(NodeAction.InsertChanceBefore, "Popup.InsertChance", !isRoot);
        Add(NodeAction.CopyBranch, "Popup.CopyBranch", true);
        Add(NodeAction.PasteBranch, "Popup.PasteBranch", hasClipboard);
        Add(NodeAction.ChangeToDecision, "Popup.ChangeToDecision", nodeType != NodeType.Decision);
        Add(NodeAction.ChangeToChance, "Popup.ChangeToChance", nodeType != NodeType.Chance);
        Add(NodeAction.ChangeToTerminal, "Popup.ChangeToTerminal", nodeType != NodeType.Terminal && !isRoot);
        Add(NodeAction.CollapseExpand, isCollapsed ? "Popup.Expand" : "Popup.Collapse", !isLeaf);
        Add(NodeAction.Delete, "Popup.Delete", !isRoot);
        Add(NodeAction.EditProperties, "Popup.Edit", true);
        Controls.Add(panel);
        ClientSize = panel.PreferredSize;

        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        DpiHelper.ScaleForDpi(this);
        // Opens at the mouse, kept inside the screen's working area.
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        Location = new Point(
            Math.Max(wa.Left, Math.Min(Cursor.Position.X, wa.Right - Width)),
            Math.Max(wa.Top, Math.Min(Cursor.Position.Y, wa.Bottom - Height)));
    }

    /// <summary>Shows the popup for a node and returns the chosen action, or null when dismissed.</summary>
    public static NodeAction? ShowAt(string nodeId, NodeType nodeType, bool isCollapsed, bool isLeaf, bool isRoot, bool hasClipboard)
    {
        return DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var popup = new NodeActionPopup(nodeId, nodeType, isCollapsed, isLeaf, isRoot, hasClipboard);
            var owner = ParentHwnd != 0 ? new DpiHelper.WindowHandle(ParentHwnd) : null;
            return popup.ShowDialog(owner) == DialogResult.OK ? popup.SelectedAction : null;
        });
    }
}
