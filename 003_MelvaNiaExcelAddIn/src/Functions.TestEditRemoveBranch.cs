/*
 * Excel command that reads a node id from A100 and a child id from B100, and drops the matching
 * options or branches from that node in the active tree model. It then deletes the subtrees that
 * are no longer linked, stores the rebuilt node, re-renders the tree and writes the outcome to
 * C100. Checks run in order: input, active model, node lookup, node type, at least one remaining
 * option or branch. Each failed check writes an ERROR text to C100 and returns.
 */
using System;
using ExcelDna.Integration;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Forms;
using MelvaNia.Core;
using System.Linq;
using MelvaNia.Ui;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq.Expressions;

namespace MelvaNia.ExcelAddIn
{
    public static partial class Functions
    {
        // --- TEST FUNCTIONS ---

        [ExcelCommand(Name = "MC_TestEditRemoveBranch", Description = "MelvaNia: Simulate removing a branch via edit dialog (for testing).")]
        public static void MC_TestEditRemoveBranch()
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                
                // Read parameters from A100 and B100
                string nodeId = (string)(app.Range("A100").Value2?.ToString() ?? "");
                // A blank cell gives a null Value2, which the ?? turns into an empty string, so it
                // is caught by the missing-parameter check.
                string childToRemove = (string)(app.Range("B100").Value2?.ToString() ?? "");
                
                if (string.IsNullOrEmpty(nodeId) || string.IsNullOrEmpty(childToRemove))
                {
                    app.Range("C100").Value2 = "ERROR: nodeId or childId missing";
                    return;
                }

                // Get the model
                var manager = TreeInteractionManager.Instance;
                var model = manager.ActiveModel;
                if (model == null)
                {
                    app.Range("C100").Value2 = "ERROR: No active model";
                    return;
                }

                if (!model.Nodes.TryGetValue(nodeId, out var node))
                {
                    app.Range("C100").Value2 = $"ERROR: Node '{nodeId}' not found";
                    return;
                }

                // Save state before changes
                manager.UndoManager.SaveState(model.ToJson());

                // Remove the branch from the node
                NodeDefinition updatedNode;
                if (node is DecisionNodeDefinition dn)
                {
                    // All options pointing at the child are removed, not just the first. If none
                    // match, the list is unchanged and the result reports removed=0.
                    var filtered = dn.Options.Where(o => o.ChildId != childToRemove).ToList();
                    if (filtered.Count == 0)
                    {
                        app.Range("C100").Value2 = "ERROR: Cannot remove last option";
                        return;
                    }
                    // The with expression builds a new record. The old node stays in model.Nodes
                    // until the assignment below replaces it.
                    updatedNode = dn with { Options = filtered };
                }
                else if (node is ChanceNodeDefinition cn)
                {
                    var filtered = cn.Branches.Where(b => b.ChildId != childToRemove).ToList();
                    if (filtered.Count == 0)
                    {
                        app.Range("C100").Value2 = "ERROR: Cannot remove last branch";
                        return;
                    }
                    updatedNode = cn with { Branches = filtered };
                }
                else
                {
                    app.Range("C100").Value2 = "ERROR: Node is not Decision/Chance";
                    return;
                }

                // 1. Compare children before/after
                // 2. Recursively delete removed children
                var oldChildIds = new HashSet<string>(
                    node is DecisionNodeDefinition dn2 ? dn2.Options.Select(o => o.ChildId) :
                    node is ChanceNodeDefinition cn2 ? cn2.Branches.Select(b => b.ChildId) :
                    Enumerable.Empty<string>());

                // Both sets are built from child ids, so duplicate links to the same child
                // collapse into one entry.
                var newChildIds = new HashSet<string>(
                    updatedNode is DecisionNodeDefinition ud ? ud.Options.Select(o => o.ChildId) :
                    updatedNode is ChanceNodeDefinition uc ? uc.Branches.Select(b => b.ChildId) :
                    Enumerable.Empty<string>());

                // For old children {a,b,c} with b removed, the new set is {a,c} and Except yields
                // [b]. Since only childToRemove is filtered out, this list holds at most one id.
                var removedChildren = oldChildIds.Except(newChildIds).ToList();

                // Recursively delete removed children
                foreach (var removedChildId in removedChildren)
                {
                    // Subtrees are deleted before the rebuilt node is stored, so the re-render
                    // below sees the model with both changes applied.
                    DeleteSubtreeRecursive(model, removedChildId);
                }

                // Save updated node
                model.Nodes[nodeId] = updatedNode;
                
                // Re-render
                manager.ReRenderActiveTree(false);

                var nodeCount = model.Nodes.Count;
                // The node count is read after the deletions, so it reflects the pruned model.
                app.Range("C100").Value2 = $"OK:removed={removedChildren.Count},nodes={nodeCount}";
            }
            catch (Exception ex)
            {
                // The nested try keeps a failure while writing the error message from escaping the
                // command.
                try { dynamic app = ExcelDnaUtil.Application; app.Range("C100").Value2 = $"ERROR: {ex.Message}"; } catch { }
            }
        }
    }
}
