using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.Ui;
using MelvaNia.ExcelAddIn.Resources;
using MelvaNia.ExcelAddIn.Licensing;
using ExcelDnaUtil = ExcelDna.Integration.ExcelDnaUtil;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Worksheet click handlers for MelvaNia tree node shapes.
/// <para>
/// The clicked shape name (<c>MC_{nodeId}</c>) is resolved to a node of the
/// active model and the node action popup is shown. The chosen action is
/// confirmed where needed, snapshotted for undo, executed, and the tree is
/// re-rendered. Clicks on other shapes are ignored.
/// </para>
/// </summary>
public static class NodeClickCommand
{
    /// <summary>
    /// These fields are static, so the clipboard lives for the whole Excel session and can be
    /// pasted into whichever model is active later.
    /// </summary>
    private static readonly NodeOperationService _operations = new();
    private static DecisionTreeModel? _clipboard;
    private static Dictionary<string, string>? _clipboardFormulas;
    /// <summary>
    /// This is filled by PasteBranch and consumed once by RestorePendingPasteFormulas after the
    /// next re-render.
    /// </summary>
    private static Dictionary<string, string>? _pendingPasteFormulas;

    [ExcelCommand(Name = "MC_OnNodeClick")]
    public static void OnNodeClick()
    {
        try
        {
            // Application.Caller names the clicked shape.
            dynamic application = ExcelDnaUtil.Application;
            object callerObject = application.Caller;
            // Caller may come back as a non-string object, so its string form is used.
            var caller = callerObject as string ?? callerObject?.ToString();
            if (string.IsNullOrEmpty(caller))
            {
                Diagnostics.Log("NodeClickCommand: Application.Caller returned empty.");
                return;
            }

            Diagnostics.Log($"NodeClickCommand: Shape left-clicked: {caller}");

            // Only handle MelvaNia shapes (MC_{nodeId}).
            if (!caller.StartsWith("MC_", StringComparison.OrdinalIgnoreCase))
            {
                Diagnostics.Log(
                    $"NodeClickCommand: Shape '{caller}' is not a MelvaNia shape.");
                return;
            }

            // The shape registry's mapping is preferred. Without a registry entry, the ID is the
            // text after "MC_", so "MC_N3" gives "N3".
            var nodeId = TreeInteractionManager.Instance.ShapeRegistry?.GetNodeId(caller)
                         ?? caller["MC_".Length..];

            var model = TreeInteractionManager.Instance.ActiveModel;
            if (model == null)
            {
                Diagnostics.Log("NodeClickCommand: No active model.");
                return;
            }

            if (!model.Nodes.TryGetValue(nodeId, out var nodeDef))
            {
                Diagnostics.Log($"NodeClickCommand: Node '{nodeId}' not found in model.");
                return;
            }

            HandleRightClickAction(nodeId);
        }
        catch (Exception ex)
        {
            Diagnostics.LogException(ex, "NodeClickCommand.OnNodeClick");
            try { MessageBox.Show($"Error: {ex.Message}", Strings.Get("Msg.Title.Default"), MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
        }
    }

    [ExcelCommand(Name = "MC_OnNodeRightClick")]
    public static void OnNodeRightClick()
    {
        try
        {
            dynamic application = ExcelDnaUtil.Application;

            // The right-clicked shape is the current selection.
            var sel = application.Selection;
            string? shapeName;
            try
            {
                // If the selection has no string Name, the cast throws and the click is ignored.
                shapeName = (string)sel.Name;
            }
            catch
            {
                Diagnostics.Log("NodeClickCommand.OnNodeRightClick: Selection is not a shape.");
                return;
            }

            Diagnostics.Log($"NodeClickCommand.OnNodeRightClick: Shape '{shapeName}'.");
            if (!shapeName.StartsWith("MC_", StringComparison.OrdinalIgnoreCase))
            {
                Diagnostics.Log(
                    $"NodeClickCommand.OnNodeRightClick: Shape '{shapeName}' is not a MelvaNia shape.");
                return;
            }

            var nodeId = TreeInteractionManager.Instance.ShapeRegistry?.GetNodeId(shapeName)
                         ?? shapeName["MC_".Length..];

            // Left and right clicks lead to the same popup. The right-click path does not check
            // the model itself; HandleRightClickAction does.
            HandleRightClickAction(nodeId);
        }
        catch (Exception ex)
        {
            Diagnostics.LogException(ex, "NodeClickCommand.OnNodeRightClick");
        }
    }

    public static void HandleRightClickAction(string nodeId)
    {
        try
        {
            var manager = TreeInteractionManager.Instance;
            var model = manager.ActiveModel;
            if (model == null)
            {
                Diagnostics.Log("NodeClickCommand.HandleRightClickAction: No active model.");
                return;
            }

            if (!model.Nodes.TryGetValue(nodeId, out var nodeDef))
            {
                Diagnostics.Log($"NodeClickCommand.HandleRightClickAction: Node '{nodeId}' not found.");
                return;
            }

            // Determine node type and collapse state for the popup.
            var nodeType = GetNodeType(nodeDef);
            // A node without metadata counts as expanded.
            var isCollapsed = model.NodeMetadata.TryGetValue(nodeId, out var meta) && meta.IsCollapsed;
            var childCount = GetChildCount(nodeDef);
            var isLeaf = childCount == 0;
            var isRoot = nodeId == model.RootId;
            var hasClipboard = _clipboard != null;

            NodeAction? action;
            try
            {
                dynamic excelApp = ExcelDnaUtil.Application;
                // Parenting the popup to the Excel window is best effort. If Hwnd can't be read,
                // the popup is shown without a parent.
                NodeActionPopup.ParentHwnd = (nint)(int)excelApp.Hwnd;
            }
            catch
            {
            }

            // Null means the popup was dismissed without choosing an action.
            action = NodeActionPopup.ShowAt(nodeId, nodeType, isCollapsed, isLeaf, isRoot, hasClipboard);
            if (action == null)
            {
                Diagnostics.Log("NodeClickCommand.HandleRightClickAction: No action selected.");
                return;
            }

            Diagnostics.Log($"NodeClickCommand.HandleRightClickAction: Action={action.Value} for node '{nodeId}'.");

            // Confirm destructive actions
            if (!ConfirmAction(action.Value, nodeId, nodeDef))
            {
                Diagnostics.Log($"NodeClickCommand.HandleRightClickAction: Action {action.Value} cancelled.");
                return;
            }

            // Save state for undo before the action.
            // Skip for Edit and Copy — Edit takes its own snapshot once the
            // dialog commits, and Copy doesn't change the model.
            if (action.Value != NodeAction.EditProperties && action.Value != NodeAction.CopyBranch)
                manager.UndoManager.SaveState(model.ToJson());

            // Execute the action
            var success = ExecuteAction(model, nodeId, action.Value);

            // Re-render after every successful action except Copy, which
            // leaves the model unchanged.
            if (success == true && action.Value != NodeAction.CopyBranch)
            {
                manager.ReRenderActiveTree();
                // This has to run after the re-render, because the range names of the pasted nodes
                // only exist once the renderer has drawn them.
                RestorePendingPasteFormulas();
            }
        }
        catch (Exception ex)
        {
            Diagnostics.LogException(ex, "NodeClickCommand.HandleRightClickAction");
            try { MessageBox.Show($"Error: {ex.Message}", Strings.Get("Msg.Title.Default"), MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
        }
    }

    /// <summary>
    /// Returns false if the action was refused (trial caps, nothing inserted,
    /// append cancelled) or is unknown; true otherwise.
    /// </summary>
    private static bool ExecuteAction(DecisionTreeModel model, string nodeId, NodeAction action)
    {
        switch (action)
        {
            case NodeAction.AddDecisionBranch:
                // Adding a child adds exactly one node, so the cap check asks for room for one
                // more.
                if (!TrialSizeCaps.CanGrowTreeBy(model.Nodes.Count, 1)) return false;
                _operations.AddChildNode(model, nodeId, NodeType.Decision);
                break;

            case NodeAction.AddChanceBranch:
                if (!TrialSizeCaps.CanGrowTreeBy(model.Nodes.Count, 1)) return false;
                _operations.AddChildNode(model, nodeId, NodeType.Chance);
                break;

            case NodeAction.AddTerminalBranch:
                if (!TrialSizeCaps.CanGrowTreeBy(model.Nodes.Count, 1)) return false;
                _operations.AddChildNode(model, nodeId, NodeType.Terminal);
                break;

            case NodeAction.CopyBranch:
                CopyBranch(model, nodeId);
                break;

            case NodeAction.PasteBranch:
                PasteBranch(model, nodeId);
                break;

            case NodeAction.AppendSubtree:
                // The append reports its own outcome, including a trial-cap rollback, so its
                // result is returned directly.
                return AppendSubtreeToNode(model, nodeId);

            case NodeAction.InsertDecisionBefore:
                if (!TrialSizeCaps.CanGrowTreeBy(model.Nodes.Count, 1)) return false;
                // A null result means nothing was inserted, so there is no re-render.
                return _operations.InsertNodeBefore(model, nodeId, NodeType.Decision) != null;

            case NodeAction.InsertChanceBefore:
                if (!TrialSizeCaps.CanGrowTreeBy(model.Nodes.Count, 1)) return false;
                return _operations.InsertNodeBefore(model, nodeId, NodeType.Chance) != null;

            case NodeAction.ChangeToDecision:
                _operations.ChangeNodeType(model, nodeId, NodeType.Decision);
                break;

            case NodeAction.ChangeToChance:
                _operations.ChangeNodeType(model, nodeId, NodeType.Chance);
                break;

            case NodeAction.ChangeToTerminal:
                _operations.ChangeNodeType(model, nodeId, NodeType.Terminal);
                break;

            case NodeAction.CollapseExpand:
                _operations.ToggleCollapse(model, nodeId);
                break;

            case NodeAction.Delete:
                _operations.DeleteNode(model, nodeId);
                break;

            case NodeAction.EditProperties:
                EditNodeProperties(model, nodeId);
                break;

            default:
                Diagnostics.Log($"NodeClickCommand: Unknown action {action}.");
                return false;
        }

        return true;
    }

    private static bool ConfirmAction(NodeAction action, string nodeId, NodeDefinition nodeDef)
    {
        var message = action switch
        {
            NodeAction.ChangeToDecision =>
                $"Change '{nodeDef.Name}' to a Decision node?\n\nThis will alter the tree structure.",
            NodeAction.ChangeToChance =>
                $"Change '{nodeDef.Name}' to a Chance node?\n\nThis will alter the tree structure.",
            NodeAction.ChangeToTerminal =>
                $"Change '{nodeDef.Name}' to a Terminal node?\n\nThis will remove all child branches.",
            NodeAction.Delete =>
                $"Delete '{nodeDef.Name}' and its entire subtree?\n\nThis action cannot be undone.",
            NodeAction.PasteBranch when nodeDef is not TerminalNodeDefinition =>
                $"Paste branch onto '{nodeDef.Name}'?\n\nThis will replace its entire existing subtree.",
            _ => null
        };

        // Actions with no message, such as adding or copying, or pasting onto a Terminal node,
        // proceed without asking.
        if (message == null)
            return true; // no confirmation needed

        // Only Delete gets the warning icon; the other confirmations are questions.
        var icon = action == NodeAction.Delete ? MessageBoxIcon.Warning : MessageBoxIcon.Question;
        var result = MessageBox.Show(message, Strings.Get("Msg.Title.Confirm"), MessageBoxButtons.OKCancel, icon);
        return result == DialogResult.OK;
    }

    private static void CopyBranch(DecisionTreeModel model, string nodeId)
    {
        try
        {
            // idMap maps the original node IDs to their "Cp_" clipboard IDs. The formula snapshot
            // uses it to key formulas by clipboard name.
            _clipboard = new SubtreeCopier().CopySubtree(model, nodeId, "Cp_", out var idMap);
            // The snapshot is taken straight after the copy, while the sheet still shows the
            // source subtree's cells.
            _clipboardFormulas = SnapshotSubtreeFormulas(model, idMap);
            Diagnostics.Log($"NodeClickCommand: Copied subtree from '{nodeId}' — " +
                           $"{_clipboard.Nodes.Count} nodes, {_clipboardFormulas.Count} formula(s).");
            try { ((dynamic)ExcelDnaUtil.Application).StatusBar = Strings.Format("Status.BranchCopiedFormat", _clipboard.Nodes.Count); } catch { }
        }
        catch (Exception ex)
        {
            Diagnostics.LogException(ex, "NodeClickCommand.CopyBranch");
            MessageBox.Show(Strings.Format("Msg.CopyBranchFailed", ex.Message), Strings.Get("Msg.Title.Default"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static void PasteBranch(DecisionTreeModel model, string targetNodeId)
    {
        // With an empty clipboard the paste does nothing, but ExecuteAction still reports success.
        if (_clipboard == null)
        {
            Diagnostics.Log("NodeClickCommand.PasteBranch: No clipboard data.");
            return;
        }

        // Reject paste if it would push the tree past the trial caps.
        if (!TrialSizeCaps.CanGrowTreeBy(model.Nodes.Count, _clipboard.Nodes.Count))
            return;

        try
        {
            // Use a distinct prefix for pasted nodes to avoid ID collisions
            // with the nodes already in the tree
            var copier = new SubtreeCopier();
            // The tick remainder lies between 0 and 99999, so two pastes can produce the same
            // prefix. The loop below checks the result against the existing IDs.
            var pastePrefix = $"P{DateTime.Now.Ticks % 100000}_";
            // clipToPasteMap maps the clipboard's "Cp_" IDs to the paste IDs. RemapFormulas uses
            // it to rename the captured formula keys.
            var copiedModel = copier.CopySubtree(_clipboard, _clipboard.RootId, pastePrefix, out var clipToPasteMap);

            // Check if any new ID collides with an existing node; if so, retry with a new prefix
            foreach (var id in copiedModel.Nodes.Keys)
            {
                if (model.Nodes.ContainsKey(id))
                {
                    // The retry widens the remainder range to 0..999999 and copies the clipboard
                    // again under the new prefix.
                    pastePrefix = $"P{DateTime.Now.Ticks % 1000000}_";
                    copiedModel = copier.CopySubtree(_clipboard, _clipboard.RootId, pastePrefix, out clipToPasteMap);
                    break;
                }
            }

            // Formulas are only queued after the paste succeeds, so a failed paste leaves no
            // pending formulas behind.
            copier.PasteSubtree(model, targetNodeId, copiedModel);

            // Cache formula remap for post-render restoration
            if (_clipboardFormulas is { Count: > 0 })
            {
                var pasteFormulas = RemapFormulas(_clipboardFormulas, clipToPasteMap);
                if (pasteFormulas.Count > 0)
                {
                    _pendingPasteFormulas = pasteFormulas;
                    Diagnostics.Log($"NodeClickCommand: Queued {pasteFormulas.Count} formula(s) for post-render restoration.");
                }
            }

            Diagnostics.Log($"NodeClickCommand: Pasted subtree ({copiedModel.Nodes.Count} nodes) " +
                           $"onto '{targetNodeId}'.");
            try { ((dynamic)ExcelDnaUtil.Application).StatusBar = Strings.Format("Status.BranchPastedFormat", copiedModel.Nodes.Count); } catch { }
        }
        catch (Exception ex)
        {
            Diagnostics.LogException(ex, "NodeClickCommand.PasteBranch");
            MessageBox.Show(Strings.Format("Msg.PasteBranchFailed", ex.Message), Strings.Get("Msg.Title.Default"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static bool AppendSubtreeToNode(DecisionTreeModel model, string nodeId)
    {
        // Only Terminal nodes can be extended.
        var terminals = model.Nodes.Values
            .OfType<TerminalNodeDefinition>()
            .OrderBy(t => t.Name)
            .ToList();
        // Without any Terminal node there is nothing to extend, so the dialog is not shown.
        if (terminals.Count == 0) return false;

        // Map of terminal nodes to the cells that currently hold their values,
        // passed to the dialog for picking terminals.
        var map = AppendTreeCommand.BuildTerminalCellAddressMap(TreeInteractionManager.Instance.ActiveLayouts);
        var result = AppendTreeDialog.ShowAppendDialog(model, terminals, nodeId, map);
        // A null result means the dialog was cancelled; false suppresses the re-render.
        if (result == null) return false;

        try
        {
            // Snapshot BEFORE mutation so a trial-cap violation can roll
            // back to the pre-edit state via JSON round-trip.
            var snapshotBeforeAppend = model.ToJson();

            // The append mutates the live model in place, which is why the snapshot above has to
            // come first.
            new TreeAppender().AppendSymmetric(model, result.TerminalNodeId, result.Spec);

            var manager = TreeInteractionManager.Instance;
            if (!TrialSizeCaps.ValidateModel(model))
            {
                Diagnostics.Log("NodeClickCommand.AppendSubtreeToNode: trial cap exceeded — rolling back.");
                // On a cap violation the mutated model is discarded and replaced by one rebuilt
                // from the snapshot taken before the append.
                var restored = DecisionTreeModel.FromJson(snapshotBeforeAppend)!;
                manager.SetActiveModel(restored, skipUndo: true);
                manager.ReRenderActiveTree();
                return false;
            }

            manager.SetActiveModel(model, skipUndo: true);
            Diagnostics.Log($"NodeClickCommand: Appended {result.Spec.NodeType} ({result.Spec.BranchCount} branches) " +
                           $"to '{result.TerminalNodeId}'.");
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(Strings.Format("Msg.AppendSubtreeFailed", ex.Message), Strings.Get("Msg.Title.AppendTree"));
            return false;
        }
    }

    /// <summary>
    /// This exposes the editor flow to tests without going through the popup.
    /// </summary>
    internal static void TestEditNode(DecisionTreeModel model, string nodeId)
        => EditNodeProperties(model, nodeId);

    private static void EditNodeProperties(DecisionTreeModel model, string nodeId)
    {
        // If the node has disappeared, the edit is not attempted and the caller still reports
        // success.
        if (!model.Nodes.TryGetValue(nodeId, out var existingNode)) return;

        var result = NodeEditorDialog.ShowEditor(
            model,
            nodeId,
            parentHandle: null,
            selectionMonitorStarter: TreeRibbon.StartSelectionMonitor,
            excelFormulaEvaluator: EvaluateExcelFormula,
            activateWorkbook: TreeRibbon.CreateActivateWorkbookCallback());

        if (result == null)
        {
            Diagnostics.Log($"NodeClickCommand: Node '{nodeId}' edit cancelled.");
            return;
        }

        if (result.DeleteRequested)
        {
            // User clicked Delete in the Edit dialog. The tree's
            // root is never deleted.
            if (!string.Equals(nodeId, model.RootId, StringComparison.Ordinal))
            {
                // The snapshot is taken here because HandleRightClickAction does not snapshot Edit
                // actions.
                TreeInteractionManager.Instance.UndoManager.SaveState(model.ToJson());
                _operations.DeleteNode(model, nodeId);
                Diagnostics.Log($"NodeClickCommand: Node '{nodeId}' deleted via editor (AB#2671).");
            }
            return;
        }

        if (result.UpdatedNode == null)
        {
            Diagnostics.Log($"NodeClickCommand: Node '{nodeId}' edit cancelled (no update).");
            return;
        }

        // Edit commits. Snapshot the model first so undo can revert the whole
        // edit; the snapshot must happen before model.Nodes[nodeId] is replaced.
        TreeInteractionManager.Instance.UndoManager.SaveState(model.ToJson());
        var updatedNode = result.UpdatedNode;

        // Branches removed in the editor take their subtrees with them.
        var oldChildIds = GetChildIdsFromNode(existingNode);
        var newChildIds = GetChildIdsFromNode(updatedNode);
        // Only branches whose child ID vanished are removed; kept branches keep their subtrees.
        var removedChildIds = oldChildIds.Except(newChildIds).ToList();
        foreach (var removedId in removedChildIds)
        {
            DeleteSubtree(model, removedId);
            Diagnostics.Log($"NodeClickCommand: Deleted orphaned subtree for removed branch '{removedId}'.");
        }

        // Branches added in the editor get placeholder child nodes with
        // stable IDs.
        var addedChildIds = newChildIds.Except(oldChildIds).ToList();
        if (addedChildIds.Count > 0)
        {
            updatedNode = CreateChildNodesAndRewriteIds(model, updatedNode, addedChildIds);
        }

        // Replace node in model (with any newly-created children rewritten
        // into the final node definition above).
        model.Nodes[nodeId] = updatedNode;

        // Persist the formulas set in the Edit dialog in the model.
        if (result.EditedFormulas is { Count: > 0 } formulas)
        {
            foreach (var (formulaKey, formulaText) in result.EditedFormulas)
            {
                // An existing formula under the same key is overwritten.
                model.UserFormulas[formulaKey] = formulaText;
                Diagnostics.Log($"NodeClickCommand: Stored formula '{formulaText}' for key '{formulaKey}'.");
            }
        }

        // Formulas cleared in the dialog are dropped from the model.
        if (result.RemovedFormulaKeys is { Count: > 0 } removedKeys)
        {
            foreach (var key in removedKeys)
            {
                model.UserFormulas.Remove(key);
                Diagnostics.Log($"NodeClickCommand: Removed formula for key '{key}'.");
            }
        }

        // No re-render here: HandleRightClickAction re-renders once after
        // ExecuteAction returns.
        Diagnostics.Log($"NodeClickCommand: Node '{nodeId}' properties updated. " +
                       $"Added {addedChildIds.Count} branches, removed {removedChildIds.Count}.");
    }

    /// <summary>
    /// For each newly-added child binding on a Decision/Chance node, create
    /// a Terminal node ("End", value 0) with a stable ID, and rewrite the
    /// parent node to reference that stable ID instead of the editor's ID.
    /// Returns a parent-node copy with the rewritten bindings; the caller
    /// stores it in model.Nodes.
    /// </summary>
    private static NodeDefinition CreateChildNodesAndRewriteIds(
        DecisionTreeModel model,
        NodeDefinition parentNode,
        List<string> newChildIds)
    {
        var idMapping = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var newId in newChildIds)
        {
            // Each child is added to the model before the next ID is generated, so the IDs never
            // repeat. With N1 and N2 taken, two new branches get N3 and N4.
            var stableId = GenerateNodeId(model);
            idMapping[newId] = stableId;
            var child = new TerminalNodeDefinition(stableId, "End", 0.0);
            model.AddOrUpdate(child);
            Diagnostics.Log($"NodeClickCommand: Created child terminal node '{stableId}' for new branch.");
        }

        // The records are copied with 'with'; the caller's node instance is not changed. Bindings
        // the editor did not add keep their existing child IDs.
        return parentNode switch
        {
            DecisionNodeDefinition d => d with
            {
                Options = d.Options
                    .Select(o => idMapping.TryGetValue(o.ChildId, out var newId)
                        ? new DecisionOptionDefinition(o.Name, newId, o.Value)
                        : o)
                    .ToList()
            },
            ChanceNodeDefinition c => c with
            {
                Branches = c.Branches
                    .Select(b => idMapping.TryGetValue(b.ChildId, out var newId)
                        ? new ChanceBranchDefinition(b.Name, b.Probability, newId, b.Value)
                        : b)
                    .ToList()
            },
            _ => parentNode
        };
    }

    /// <summary>Collects direct child IDs from any node type.</summary>
    private static HashSet<string> GetChildIdsFromNode(NodeDefinition node) => node switch
    {
        DecisionNodeDefinition d => new HashSet<string>(d.Options.Select(o => o.ChildId)),
        ChanceNodeDefinition c => new HashSet<string>(c.Branches.Select(b => b.ChildId)),
        _ => new HashSet<string>(),
    };

    /// <summary>
    /// Recursively removes a node and all its descendants from the model, including
    /// their NodeMetadata entries.
    /// </summary>
    private static void DeleteSubtree(DecisionTreeModel model, string nodeId)
    {
        if (!model.Nodes.TryGetValue(nodeId, out var node)) return;

        // The child IDs are read before the node is removed, because the node can no longer be
        // found afterwards.
        var childIds = GetChildIdsFromNode(node);
        model.Remove(nodeId);
        model.NodeMetadata.Remove(nodeId);
        foreach (var childId in childIds)
            DeleteSubtree(model, childId);
    }

    /// <summary>
    /// Generates a node ID unique within the model: the first "N{number}",
    /// counting from 1, that is not yet taken.
    /// </summary>
    private static string GenerateNodeId(DecisionTreeModel model)
    {
        // IDs are probed from 1 upwards, so gaps left by deleted nodes are reused first.
        int n = 1;
        while (model.Nodes.ContainsKey($"N{n}"))
            n++;
        return $"N{n}";
    }

    private static NodeType GetNodeType(NodeDefinition node)
    {
        return node switch
        {
            TerminalNodeDefinition => NodeType.Terminal,
            ChanceNodeDefinition => NodeType.Chance,
            DecisionNodeDefinition => NodeType.Decision,
            _ => NodeType.Terminal
        };
    }

    private static int GetChildCount(NodeDefinition node)
    {
        return node switch
        {
            DecisionNodeDefinition d => d.Options.Count,
            ChanceNodeDefinition c => c.Branches.Count,
            _ => 0
        };
    }

    /// <summary>
    /// Evaluates a formula against Excel's Application object. Used by the
    /// Node Editor to compute a live preview value. Returns null if the
    /// result can't be read as a number or evaluation fails.
    /// </summary>
    private static double? EvaluateExcelFormula(string formula)
    {
        try
        {
            dynamic app = ExcelDnaUtil.Application;
            object evaluated = app.Evaluate(formula);

            // Evaluate normally returns a double for numbers; an int is an Excel error code
            // (#DIV/0! and so on), not a number. The decimal case covers another boxed numeric type.
            if (evaluated is double d) return d;
            if (evaluated is int) return null;
            if (evaluated is decimal m) return (double)m;

            // Non-numeric return — e.g. boolean, text or an error value.
            // Try to parse; if that fails too, return null.
            return double.TryParse(evaluated?.ToString(), out var parsed) ? parsed : null;
        }
        catch
        {
            return null;
        }
    }

    // =====================================================================
    // Formula capture / restore (preserve formulas on
    // Copy Branch / Paste Branch).
    // =====================================================================

    /// <summary>
    /// Range-name prefixes that carry per-node formulas.
    /// </summary>
    private static readonly string[] FormulaRangePrefixes = { "MC_BV_", "MC_BP_", "MC_V_" };

    /// <summary>
    /// Scans the active sheet's names for MelvaNia range names belonging to the
    /// copied subtree and captures their live formulas keyed by the clipboard
    /// local name (e.g. "MC_BV_Cp_1_Cp_2"). Called immediately after CopySubtree.
    /// </summary>
    private static Dictionary<string, string> SnapshotSubtreeFormulas(
        DecisionTreeModel model, Dictionary<string, string> idMap)
    {
        // Excel treats range names case-insensitively, so the keys are compared the same way.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            dynamic app = ExcelDnaUtil.Application;
            dynamic activeSheet = app.ActiveSheet;
            dynamic names = activeSheet.Names;
            var subtreeIds = new HashSet<string>(idMap.Keys, StringComparer.Ordinal);

            // COM collections are enumerated through the non-generic interface, since the names
            // object is dynamic.
            foreach (dynamic n in (System.Collections.IEnumerable)names)
            {
                try
                {
                    string fullName = n.Name;
                    // Strip worksheet qualifier: "Sheet1!MC_BV_..." → "MC_BV_..."
                    string localName = fullName.Contains('!')
                        ? fullName.Substring(fullName.IndexOf('!') + 1) : fullName;
                    // Names without the "MC_" prefix are not node ranges and are ignored.
                    if (!localName.StartsWith("MC_", StringComparison.OrdinalIgnoreCase)) continue;

                    dynamic refRange = n.RefersToRange;
                    // Cells holding constants are skipped; only formulas are carried over.
                    if (!(bool)refRange.HasFormula) continue;
                    string formula = (string)refRange.Formula;
                    // Skip formulas that reference the node functions — they'll be recreated
                    // by the renderer when the clipboard nodes are pasted.
                    if (formula.Contains("MC_NodeValue", StringComparison.OrdinalIgnoreCase)
                        || formula.Contains("MC_NodeProbability", StringComparison.OrdinalIgnoreCase)
                        || formula.Contains("MC_NodeDecision", StringComparison.OrdinalIgnoreCase)) continue;

                    string? newLocal = TryRemapRangeName(localName, subtreeIds, idMap);
                    if (newLocal != null)
                        result[newLocal] = formula;
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            Diagnostics.LogException(ex, "NodeClickCommand.SnapshotSubtreeFormulas");
        }
        return result;
    }

    /// <summary>
    /// Compound names (MC_BV_, MC_BP_, MC_BD_ followed by {oldId}_{oldChildId})
    /// and bare names (MC_V_, MC_N_, MC_NP_ followed by {oldId}) are mapped to
    /// the new clipboard-local name using the id remap. Returns null for names
    /// whose IDs are not in the subtree.
    /// </summary>
    private static string? TryRemapRangeName(
        string localName, HashSet<string> subtreeIds, Dictionary<string, string> idMap)
    {
        foreach (var prefix in new[] { "MC_BV_", "MC_BP_", "MC_BD_" })
        {
            if (!localName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            string rest = localName.Substring(prefix.Length);
            // rest is "{oldId}_{oldChildId}"
            foreach (var oldId in subtreeIds)
            {
                // IDs may themselves contain underscores, so the name is not split on '_'. Each
                // subtree ID is tried as the leading part instead, and the remainder must also be
                // a subtree ID.
                if (!rest.StartsWith(oldId + "_", StringComparison.Ordinal)) continue;
                string childStr = rest.Substring(oldId.Length + 1);
                if (!subtreeIds.Contains(childStr)) continue;
                return prefix + idMap[oldId] + "_" + idMap[childStr];
            }
            // Once a compound prefix matches, the name is settled here and the bare prefixes are
            // not tried.
            return null;
        }

        foreach (var prefix in new[] { "MC_V_", "MC_N_", "MC_NP_" })
        {
            if (!localName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            string rest = localName.Substring(prefix.Length);
            // Bare names are kept only when the whole remainder is a subtree ID. For example, with
            // "N3" mapped to "Cp_1", "MC_V_N3" becomes "MC_V_Cp_1".
            if (subtreeIds.Contains(rest) && idMap.TryGetValue(rest, out var newId))
                return prefix + newId;
            return null;
        }
        return null;
    }

    /// <summary>
    /// Remaps clipboard formula keys (old clipboard IDs) to paste IDs using the
    /// clipToPaste map from SubtreeCopier. Only entries whose names changed
    /// are included.
    /// </summary>
    private static Dictionary<string, string> RemapFormulas(
        Dictionary<string, string> clipboardFormulas, Dictionary<string, string> clipToPasteMap)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (clipName, formula) in clipboardFormulas)
        {
            string pasteName = clipName;
            // Longer clipboard IDs are replaced first so that a short ID which is a prefix of a
            // longer one cannot rewrite part of it. With "Cp_1" and "Cp_10" in the map, replacing
            // "Cp_1" first would turn "MC_V_Cp_10" into the new ID of Cp_1 followed by a stray
            // "0".
            foreach (var (oldClipId, newPasteId) in clipToPasteMap
                .OrderByDescending(kv => kv.Key.Length))
                pasteName = pasteName.Replace(oldClipId, newPasteId);
            // A name that no ID replacement touched would point at the copied source cells, so it
            // is left out rather than overwriting them.
            if (pasteName != clipName)
                result[pasteName] = formula;
        }
        return result;
    }

    /// <summary>
    /// Applies _pendingPasteFormulas after the tree has been re-rendered,
    /// writing each formula into the range its name refers to on the
    /// active sheet.
    /// </summary>
    private static void RestorePendingPasteFormulas()
    {
        if (_pendingPasteFormulas is not { Count: > 0 }) return;
        // The pending set is cleared before any write. A failure part way through then cannot be
        // replayed by a later re-render.
        var formulas = _pendingPasteFormulas;
        _pendingPasteFormulas = null;
        try
        {
            dynamic app = ExcelDnaUtil.Application;
            dynamic activeSheet = app.ActiveSheet;
            int restored = 0;
            foreach (var (name, formula) in formulas)
            {
                try
                {
                    // Each name is looked up on the active sheet after the re-render. A name that
                    // does not exist there throws and is skipped, and it does not count as
                    // restored.
                    dynamic range = activeSheet.Names.Item(name).RefersToRange;
                    range.Formula = formula;
                    restored++;
                }
                catch { }
            }
            Diagnostics.Log($"NodeClickCommand: Restored {restored}/{formulas.Count} paste formula(s).");
        }
        catch (Exception ex)
        {
            Diagnostics.LogException(ex, "NodeClickCommand.RestorePendingPasteFormulas");
        }
    }
}
