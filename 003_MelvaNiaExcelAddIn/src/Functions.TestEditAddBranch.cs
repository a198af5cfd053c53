/*
 * Excel command that adds one branch to a node of the active tree, for testing. It reads a node id
 * from A100 and a branch name from B100, then looks the node up in the active model. It saves an
 * undo snapshot and appends a decision option or chance branch that points to a placeholder child
 * id. The placeholder is then swapped for a new terminal node with a generated id, the node is
 * stored back and the tree is re-rendered. Every outcome, success or error, is written to C100.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

public static partial class Functions
{
    [ExcelCommand(Name = "MC_TestEditAddBranch", Description = "MelvaNia: Simulate adding a branch via edit dialog (for testing).")]
    public static void MC_TestEditAddBranch()
    {
        try
        {
            dynamic app = ExcelDnaUtil.Application;

            // Read coordinates for edit position: A100 = nodeId, B100 = container name
            string nodeId;
            dynamic v1 = app.Range("A100").Value2;
            // An empty A100 becomes an empty string, so the IsNullOrEmpty check below rejects it.
            if (v1 == null) v1 = "";
            nodeId = (string)(v1.ToString());

            string containerName;
            dynamic v2 = app.Range("B100").Value2;
            // An empty B100 falls back to the branch name "NewBranch".
            if (v2 == null) v2 = "NewBranch";
            containerName = (string)(v2.ToString());

            if (string.IsNullOrEmpty(nodeId))
            {
                app.Range("C100").Value2 = "ERROR: No nodeId";
                return;
            }

            var mgr = TreeInteractionManager.Instance;
            var model = mgr.ActiveModel;
            if (model is null)
            {
                app.Range("C100").Value2 = "ERROR: No active model";
                return;
            }

            if (!model.Nodes.TryGetValue(nodeId, out var node))
            {
                app.Range("C100").Value2 = $"ERROR: Node '{nodeId}' not found";
                return;
            }

            // Save undo
            mgr.UndoManager.SaveState(model.ToJson());

            // Simulate adding a new branch with a NEW terminal child
            string newChildName = "New_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Each case of the switch either assigns this or returns, so it is always set after
            // the switch.
            NodeDefinition newNode;

            switch (node)
            {
                case DecisionNodeDefinition d:
                    var opts = d.Options.ToList();
                    opts.Add(new DecisionOptionDefinition(containerName, newChildName));
                    // The with expression builds a copy, so node keeps its old children for the
                    // comparison below.
                    newNode = d with { Options = opts };
                    break;
                case ChanceNodeDefinition c:
                    var branches = c.Branches.ToList();
                    // The new chance branch gets a fixed probability of 0.1.
                    branches.Add(new ChanceBranchDefinition(containerName, 0.1, newChildName));
                    newNode = c with { Branches = branches };
                    break;
                default:
                    app.Range("C100").Value2 = "ERROR: Node is not Decision/Chance";
                    return;
            }

            // Find NEW terminal nodes (children in newNode but not in original node)
            var oldChildren = node switch
            {
                DecisionNodeDefinition d => d.Options.Select(o => o.ChildId),
                ChanceNodeDefinition c => c.Branches.Select(b => b.ChildId),
                _ => Enumerable.Empty<string>()
            };
            var oldChildSet = new HashSet<string>(oldChildren);
            var newChildren = new HashSet<string>(newNode switch
            {
                DecisionNodeDefinition d => d.Options.Select(o => o.ChildId),
                ChanceNodeDefinition c => c.Branches.Select(b => b.ChildId),
                _ => Enumerable.Empty<string>()
            });
            // The set difference yields the placeholder "New_…" id, unless that id was already a
            // child of the node.
            var addedTerminals = newChildren.Except(oldChildSet).ToList();

            // Create terminal nodes with auto-generated IDs (N20, N21, ...)
            var idMapping = new Dictionary<string, string>(); // temp ID → real ID
            foreach (var tempId in addedTerminals)
            {
                // The search starts again at 1 for each id and takes the lowest free N-number;
                // with N1 to N3 taken, it picks N4.
                int nextId = 1;
                while (model.Nodes.ContainsKey($"N{nextId}")) nextId++;
                string realId = $"N{nextId}";
                idMapping[tempId] = realId;
                // Each new terminal is named "End" and has a value of 0.
                model.AddOrUpdate(new TerminalNodeDefinition(realId, "End", 0));
            }

            // Update the parent node's child references to use real IDs
            newNode = newNode switch
            {
                DecisionNodeDefinition d => d with {
                    Options = d.Options.Select(o => idMapping.TryGetValue(o.ChildId, out var realId)
                        ? new DecisionOptionDefinition(o.Name, realId, o.Value) : o).ToList() },
                ChanceNodeDefinition c => c with {
                    Branches = c.Branches.Select(b => idMapping.TryGetValue(b.ChildId, out var realId)
                        ? new ChanceBranchDefinition(b.Name, b.Probability, realId, b.Value) : b).ToList() },
                _ => newNode
            };

            // This writes straight to Nodes under the original key and replaces the old node
            // definition.
            model.Nodes[nodeId] = newNode;
            mgr.ReRenderActiveTree();

            // C100 then reads, for example, "OK:N4", or "OK:none" when no terminal was created.
            string termInfo = idMapping.Count > 0
                ? string.Join(",", idMapping.Values)
                : "none";

            app.Range("C100").Value2 = $"OK:{termInfo}";
        }
        catch (Exception ex)
        {
            // Any failure while reporting the error is swallowed, so the command never throws back
            // into Excel.
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                app.Range("C100").Value2 = "ERROR: " + ex.Message;
            }
            catch { }
        }
    }

}
