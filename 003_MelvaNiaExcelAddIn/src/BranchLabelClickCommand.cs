/*
 * Handles a click on a branch label shape in Excel. It takes the clicked shape's name from
 * Application.Caller and maps it to a parent node and a child node in the active tree model. It
 * then asks the user for a new branch name, pre-filled with the current one, and writes the rename
 * back into the model. An undo snapshot is saved from the model before the node is replaced, and
 * the tree is redrawn afterwards. Each failure along the way logs a message and returns without
 * changing the model.
 */
using System;
using System.Linq;
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

public static class BranchLabelClickCommand
{
    /// <summary>
    /// Clicking a branch label shows a rename InputBox 
    /// and updates the model.
    /// </summary>
    [ExcelCommand(Name = "MC_OnBranchLabelClick")]
    public static void OnBranchLabelClick()
    {
        try
        {
            // 1. Read which shape was clicked
            dynamic app = ExcelDnaUtil.Application;
            // If Caller does not hold a string, the dynamic conversion throws and the outer catch
            // logs it.
            string shapeName = app.Caller;
            if (string.IsNullOrEmpty(shapeName))
            {
                Diagnostics.Log("BranchLabelClickCommand: "
                    + "Application.Caller returned empty.");
                return;
            }
            Diagnostics.Log($"BranchLabelClickCommand: "
                + $"Label clicked: {shapeName}");

            var mgr = TreeInteractionManager.Instance;
            var model = mgr.ActiveModel;
            if (model == null)
            {
                Diagnostics.Log("BranchLabelClickCommand: "
                    + "No active model.");
                return;
            }

            // 2. Decompose shape name to find parent+child
            string? payload = null;
            // The registry lookup comes first: a registered id must begin with "BN_", matched
            // case-sensitively. Only when it doesn't is the shape name itself tried with the
            // "MC_BN_" prefix, matched ignoring case. Either way, the payload is the rest of the
            // name, expected to be the parent id and the child id joined by an underscore.
            string? registryId = mgr.ShapeRegistry?.GetNodeId(shapeName);
            if (registryId != null 
                && registryId.StartsWith("BN_", StringComparison.Ordinal))
            {
                payload = registryId.Substring(3);
            }
            else if (shapeName.StartsWith("MC_BN_", StringComparison.OrdinalIgnoreCase))
            {
                payload = shapeName.Substring("MC_BN_".Length);
            }
            if (payload == null)
            {
                Diagnostics.Log("BranchLabelClickCommand: "
                    + $"Cannot parse '{shapeName}'.");
                return;
            }

            string? parentId = null;
            string? childId = null;
            // Each node id is tried as the parent prefix. For payload "D1_C7" with nodes D1 and
            // C7, the parent D1 leaves the candidate "C7", which is an exact node id, so the pair
            // is found at once.
            foreach (string pId in model.Nodes.Keys)
            {
                if (payload.StartsWith(pId + "_", StringComparison.Ordinal))
                {
                    string candidateCid = payload.Substring(pId.Length + 1);
                    if (model.Nodes.ContainsKey(candidateCid)) 
                    { 
                        parentId = pId; 
                        childId = candidateCid; 
                        break; 
                    }
                    // With no exact match, the candidate is taken as the start of the child id. A
                    // node id beginning with it, other than the parent, is accepted only if the
                    // parent has a branch or option pointing to it, so "D1_C" can resolve to C7
                    // under D1.
                    foreach (string cid in model.Nodes.Keys)
                    {
                        if (cid.StartsWith(candidateCid, StringComparison.Ordinal) && cid != pId)
                        {
                            var p = model.Nodes[pId];
                            bool exists = (p is ChanceNodeDefinition cp && cp.Branches.Any(b => b.ChildId == cid))
                                || (p is DecisionNodeDefinition dp && dp.Options.Any(o => o.ChildId == cid));
                            if (exists)
                            {
                                parentId = pId;
                                childId = cid;
                                break;
                            }
                        }
                    }
                    // A parent prefix that yields no child does not end the search. The next node
                    // id is tried, which matters when ids themselves contain underscores.
                    if (parentId != null) break;
                }
            }
            if (parentId == null || childId == null)
            {
                Diagnostics.Log("BranchLabelClickCommand: "
                    + $"Could not resolve parent/child from '{payload}'.");
                return;
            }

            // 3. Get current label text
            string currentText = "";
            if (model.Nodes.TryGetValue(parentId, out var parentNode))
            {
                // A node of any other kind, or a child the parent no longer links to, leaves the
                // prompt empty.
                currentText = parentNode switch
                {
                    ChanceNodeDefinition cp =>
                        cp.Branches
                            .FirstOrDefault(b => b.ChildId == childId)
                            ?.Name ?? "",
                    DecisionNodeDefinition dp =>
                        dp.Options
                            .FirstOrDefault(o => o.ChildId == childId)
                            ?.Name ?? "",
                    _ => ""
                };
            }

            // 4. Show InputBox with current text pre-filled
            var result = app.InputBox(
                Prompt: "Edit branch name:",
                Title: "MelvaNia",
                Default: currentText,
                Type: 2); // 2 = String

            // result is `false` if user clicked Cancel
            if (result is bool b && !b || result is bool)
            {
                // Any boolean result, true or false, ends the command here. Only a non-boolean
                // result is taken as the new name.
                Diagnostics.Log("BranchLabelClickCommand: User cancelled.");
                return;
            }

            string newText = result.ToString()!;
            // An unchanged name returns before SaveState, so no snapshot is taken when nothing
            // would change.
            if (newText == currentText)
            {
                Diagnostics.Log("BranchLabelClickCommand: Text unchanged.");
                return;
            }

            Diagnostics.Log($"BranchLabelClickCommand: "
                + $"Renaming branch '{currentText}' → '{newText}'");

            // 5. Update model and push to undo stack
            mgr.UndoManager.SaveState(
                model.ToJson());

            // Only the entry whose ChildId matches is copied with the new name, and list order is
            // kept. A new definition with the same Id and Name is then passed to AddOrUpdate,
            // while the snapshot saved above still holds the old names.
            if (model.Nodes.TryGetValue(parentId, out var node))
            {
                if (node is ChanceNodeDefinition cp)
                {
                    var updatedBranches = cp.Branches
                        .Select(b => b.ChildId == childId
                            ? b with { Name = newText }
                            : b)
                        .ToList();
                    model.AddOrUpdate(
                        new ChanceNodeDefinition(
                            cp.Id, cp.Name, updatedBranches));
                }
                else if (node is DecisionNodeDefinition dp)
                {
                    var updatedOptions = dp.Options
                        .Select(o => o.ChildId == childId
                            ? o with { Name = newText }
                            : o)
                        .ToList();
                    model.AddOrUpdate(
                        new DecisionNodeDefinition(
                            dp.Id, dp.Name, updatedOptions));
                }
            }

            // 6. Invalidate cache and re-render
            mgr.InvalidateRollbackCache();
            // Redrawing comes after the model update, so the label is drawn from the renamed
            // entry.
            mgr.ReRenderActiveTree();

            Diagnostics.Log("BranchLabelClickCommand: "
                + "Branch renamed successfully.");
        }
        catch (Exception ex)
        {
            // Any exception is logged and not rethrown, so this command passes no error back to
            // Excel.
            Diagnostics.LogException(ex,
                "BranchLabelClickCommand.OnBranchLabelClick");
        }
    }
}
