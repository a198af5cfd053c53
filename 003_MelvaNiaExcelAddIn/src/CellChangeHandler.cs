/*
 * Reacts to edits on worksheets that show a decision tree by working out, from the workbook names
 * on the changed cell, which model field that cell stands for, then writing the new value into the
 * model. OnSheetChange sends the MCDA score sheet to its own handler. For tree sheets,
 * ResolveNamedRange finds a name beginning "MC_", ParseRangeName splits it into a field type and
 * IDs with help from SplitParentChild, and one Update method patches the model. Each Update method
 * reports whether anything changed. Only then is the pre-edit JSON pushed to the undo manager, the
 * new model saved to the workbook, the rollback cache cleared and listeners notified.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn
{
    /// <summary>
    /// Handles Excel Worksheet_Change events for editable tree cells.
    /// Resolves which field was edited by checking named ranges at the changed address,
    /// then patches the internal model accordingly.
    /// </summary>
    internal sealed class CellChangeHandler
    {
        /// <summary>
        /// When true, change events are suppressed.
        /// </summary>
        public bool SuppressEvents { get; set; }

        /// <summary>
        /// Handles a worksheet change event.
        /// </summary>
        /// <param name="sheet">dynamic Excel._Worksheet as object</param>
        /// <param name="target">dynamic Excel.Range as object</param>
        public void OnSheetChange(object sheet, object target)
        {
            // When suppressed, the handler returns before any COM call, so cell writes made while
            // the flag is set never reach the model.
            if (SuppressEvents) return;

            // Any exception in the handler is logged by the outer catch rather than thrown back
            // into Excel's event.
            try
            {
                // The sheet and range arrive as plain objects and are reached through dynamic COM
                // late binding.
                string sheetName = (string)((dynamic)sheet).Name;

                // Handle MCDA score sheet changes
                if (sheetName == "MC_MCDA_Scores")
                {
                    // The score sheet is handled in bulk rather than per named cell, so none of
                    // the named-range logic below runs for it.
                    HandleMcdaScoreSheetChange(sheet);
                    return;
                }

                // Sheets without a registered tree are ignored.
                if (!TreeInteractionManager.Instance.HasTreeForSheet(sheetName)) return;

                TreeInteractionManager mgr = TreeInteractionManager.Instance;
                // Falls back to the active model when no model is registered under this sheet
                // name.
                DecisionTreeModel? model = mgr.GetModelForSheet(sheetName) ?? mgr.ActiveModel;
                if (model == null) return;

                // Address comes in Excel's absolute form, such as "$C$5", which ResolveNamedRange
                // matches against the end of each name's RefersTo.
                string changedAddress = (string)((dynamic)target).Address;

                // Resolve named range at this address
                (string? rangeName, CellFieldType fieldType, string primaryId, string? secondaryId)? match =
                    ResolveNamedRange(sheet, changedAddress);

                // Cells with no matching MC_ name are not part of the tree layout and are left
                // alone.
                if (match == null) return;
                var (_, fieldType, primaryId, secondaryId) = match.Value;

                // Value2 gives the raw value: a double for numbers, a string, a bool, or an int
                // code for error values.
                object cellValue = ((dynamic)target).Value2;
                // Taken before any mutation, so the undo state saved later holds the model as it
                // was before this edit.
                string? json = model.ToJson();

                // If this is a terminal cost (MC_BV_) or branch probability (MC_BP_) and UserFormulas
                // contains the matching MC_F_ formula, skip the model update — Excel's computation is the source.
                if ((fieldType == CellFieldType.BranchValue || fieldType == CellFieldType.BranchProbability)
                    && secondaryId != null)
                {
                    // Example: editing the cell named MC_BV_A_B builds the key "MC_BV_A_B". If a
                    // formula is stored under that key, the typed value is kept out of the model.
                    string formulaKeyForGuard = (fieldType == CellFieldType.BranchValue ? "MC_BV_" : "MC_BP_")
                        + primaryId + "_" + secondaryId;
                    if (model.UserFormulas.ContainsKey(formulaKeyForGuard))
                    {
                        Diagnostics.Log($"CellChangeHandler: Skipping model update for UserFormulas cell '{formulaKeyForGuard}'.");
                        return;
                    }
                }

                // Track whether the edit actually modified the model (no-change guard).
                // This prevents phantom dirty flags from cell edits that produce identical values
                // (e.g. a round-trip read writes back the same value, or a cell gets empty-cleared).
                bool modelChanged = false;

                // Numeric fields are applied only when TryGetCellDouble succeeds, so text or error
                // values leave the model untouched. Branch and score fields also need a
                // secondaryId from the name.
                switch (fieldType)
                {
                    case CellFieldType.NodeName:
                        // A null cell becomes an empty name.
                        modelChanged = UpdateNodeName(model, primaryId, cellValue?.ToString() ?? "");
                        break;

                    case CellFieldType.NodeValue:
                        if (TryGetCellDouble(cellValue, out double tvVal))
                            modelChanged = UpdateTerminalValue(model, primaryId, tvVal);
                        break;

                    case CellFieldType.BranchProbability:
                        if (secondaryId != null && TryGetCellDouble(cellValue, out double bpVal))
                            modelChanged = UpdateBranchProbability(model, primaryId, secondaryId, bpVal);
                        break;

                    case CellFieldType.BranchName:
                        if (secondaryId != null)
                            modelChanged = UpdateBranchName(model, primaryId, secondaryId, cellValue?.ToString() ?? "");
                        break;

                    case CellFieldType.BranchValue:
                        if (secondaryId != null && TryGetCellDouble(cellValue, out double brVal))
                            modelChanged = UpdateBranchCost(model, primaryId, secondaryId, brVal);
                        break;

                    case CellFieldType.CriteriaScore:
                        if (secondaryId != null)
                            modelChanged = UpdateCriteriaSelection(model, primaryId, secondaryId, cellValue?.ToString() ?? "");
                        break;
                }

                // The undo snapshot comes from the JSON taken before the switch, while the saved
                // JSON is taken now, so undo and storage hold the before and after states.
                if (modelChanged)
                {
                    mgr.UndoManager.SaveState(json);
                    TreeJsonStore.SaveToActiveWorkbook(sheetName, model.ToJson());
                    mgr.InvalidateRollbackCache();

                    // For terminal value changes, update the _MC_Calc formula
                    // so CostSum/ProbProduct recalculate correctly in Excel.
                    if (fieldType == CellFieldType.NodeValue)
                    {
                        try
                        {
                            // The calc sheet is refreshed only when a calc input map exists for
                            // the sheet and the node is a terminal. terminal.Value is the
                            // path-adjusted value that UpdateTerminalValue stored.
                            CalcInputMap? inputMap = mgr.GetCalcInputMap(sheetName);
                            if (inputMap != null && model.Nodes.TryGetValue(primaryId, out NodeDefinition? node)
                                && node is TerminalNodeDefinition terminal)
                            {
                                dynamic sheetCalc = ((dynamic)sheet).Parent;
                                CalcSheetWriter.UpdateTerminalValue(sheetCalc, sheetName, primaryId,
                                    terminal.Value, inputMap);
                            }
                        }
                        catch (Exception calcEx)
                        {
                            // A failure here is only logged, because the model change and the save
                            // above have already happened.
                            Diagnostics.Log($"CellChangeHandler: Failed to update _MC_Calc terminal value: {calcEx.Message}");
                        }
                    }

                    // Notify the task pane.
                    try { TreeInteractionManager.Instance.OnModelChanged?.Invoke(); } catch { }

                    // Reached only on a real change. The listener call just above swallows its own
                    // exceptions, so this log line still runs.
                    Diagnostics.Log($"CellChangeHandler: Model updated via cell edit. Field={fieldType}, Node={primaryId}");
                }
            }
            catch (Exception ex)
            {
                Diagnostics.LogException(ex, "CellChangeHandler.OnSheetChange");
            }
        }

        // ── Named-range resolution ────────────────────────────────────────────

        private static (string? rangeName, CellFieldType fieldType, string primaryId, string? secondaryId)?
            ResolveNamedRange(object sheet, string address)
        {
            // Scans the sheet's Names collection and returns the first name that meets three
            // tests: its bare part begins "MC_" in any case, its RefersTo ends with the address,
            // and ParseRangeName accepts it. Otherwise it returns null.
            try
            {
                dynamic names = ((dynamic)sheet).Names;
                foreach (var nameObj in names)
                {
                    try
                    {
                        string n = (string)((dynamic)nameObj).Name;
                        // Sheet-scoped names come back as "Sheet!Name", and only the part after
                        // the first '!' is kept, so "Tree!MC_N_n1" becomes "MC_N_n1".
                        string bare = n.Contains("!") ? n.Substring(n.IndexOf('!') + 1) : n;

                        if (!bare.StartsWith("MC_", StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Check if RefersTo ends with this address
                        string refersTo = (string)((dynamic)nameObj).RefersTo;
                        // Only the end of RefersTo is compared, so a sheet prefix such as "=Tree!"
                        // does not need to match.
                        if (!refersTo.EndsWith(address, StringComparison.OrdinalIgnoreCase))
                            continue;

                        var parsed = ParseRangeName(bare);
                        if (parsed != null)
                            return (bare, parsed.Value.fieldType, parsed.Value.primaryId, parsed.Value.secondaryId);
                    }
                    catch { /* skip individual name errors */ }
                }
            }
            catch { /* no names collection or sheet locked */ }
            // Reached when no name matched or the Names collection could not be read. A failure on
            // one name only skips that name.
            return null;
        }

        /// <summary>
        /// Parses a named range into field type and IDs.
        /// </summary>
        private static (CellFieldType fieldType, string primaryId, string? secondaryId)? ParseRangeName(string name)
        {
            // N_<NodeId>
            if (name.StartsWith("MC_N_", StringComparison.Ordinal))
            {
                // Prefixes are tested ordinally here, unlike the case-insensitive "MC_" test in
                // ResolveNamedRange. Everything after the prefix is the node ID, so "MC_N_n1"
                // yields (NodeName, "n1", null).
                string nodeId = name.Substring("MC_N_".Length);
                return (CellFieldType.NodeName, nodeId, null);
            }

            // V_<NodeId>
            if (name.StartsWith("MC_V_", StringComparison.Ordinal))
            {
                string nodeId = name.Substring("MC_V_".Length);
                return (CellFieldType.NodeValue, nodeId, null);
            }

            // BP_<ParentId>_<ChildId>
            if (name.StartsWith("MC_BP_", StringComparison.Ordinal))
            {
                var (parentId, childId) = SplitParentChild(name.Substring("MC_BP_".Length));
                // If the two-part split fails, control falls through the remaining prefix checks
                // and ends at null.
                if (parentId != null && childId != null)
                    return (CellFieldType.BranchProbability, parentId, childId);
            }

            // BV_<ParentId>_<ChildId>
            if (name.StartsWith("MC_BV_", StringComparison.Ordinal))
            {
                var (parentId, childId) = SplitParentChild(name.Substring("MC_BV_".Length));
                if (parentId != null && childId != null)
                    return (CellFieldType.BranchValue, parentId, childId);
            }

            // CS_<TerminalId>_<CriterionId>
            if (name.StartsWith("MC_CS_", StringComparison.Ordinal))
            {
                var (terminalId, criterionId) = SplitParentChild(name.Substring("MC_CS_".Length));
                if (terminalId != null && criterionId != null)
                    return (CellFieldType.CriteriaScore, terminalId, criterionId);
            }

            // A name with an unknown prefix, such as "MC_X_1", yields null, so its cell is
            // ignored.
            return null;
        }

        /// <summary>
        /// Splits a combined "Parent_Child" string. Prefers the rightmost underscore whose prefix
        /// is a known node ID, then a known criterion ID suffix, and finally the first underscore.
        /// </summary>
        private static (string? parentId, string? childId) SplitParentChild(string combined)
        {
            // We need to find the split point between parentId and childId.
            // We'll try each possible position from right to left and check if the tree
            // has a node with that parent ID.
            var tree = TreeInteractionManager.Instance.ActiveModel;

            // Node and criterion IDs are looked up in the active model. Without one, only the
            // first-underscore split at the end is used.
            if (tree != null)
            {
                // Try all split points, rightmost first
                for (int i = combined.Length - 2; i >= 1; i--)
                {
                    // The scan runs from Length-2 down to 1, so an underscore in the first or last
                    // position is never a split point. Example: for "A_1_B" with node "A_1" in the
                    // model, the underscore at index 3 gives ("A_1","B") before the one at index 1
                    // is tried.
                    if (combined[i] == '_')
                    {
                        string parentCandidate = combined.Substring(0, i);
                        string childCandidate = combined.Substring(i + 1);
                        if (childCandidate.Length > 0 && tree.Nodes.ContainsKey(parentCandidate))
                            return (parentCandidate, childCandidate);
                    }
                }

                // Also check criteria IDs for CS_ splits
                var mcda = tree.Settings.Mcda;
                // Reached when no prefix matched a node ID. A criterion ID is then matched as a
                // suffix, so "T1_cost" with criterion "cost" and node "T1" gives ("T1","cost").
                if (mcda != null)
                {
                    foreach (var crit in mcda.Criteria)
                    {
                        if (combined.EndsWith("_" + crit.Id, StringComparison.Ordinal))
                        {
                            string parentCandidate = combined.Substring(0, combined.Length - crit.Id.Length - 1);
                            if (tree.Nodes.ContainsKey(parentCandidate))
                                return (parentCandidate, crit.Id);
                        }
                    }
                }
            }

            // Fallback: split at first underscore
            int lastUnderscore = combined.IndexOf('_');
            // This split uses the first underscore, so "X_Y_Z" gives ("X","Y_Z"). A string with no
            // underscore, or with one only at either end, gives (null, null).
            if (lastUnderscore > 0 && lastUnderscore < combined.Length - 1)
                return (combined.Substring(0, lastUnderscore), combined.Substring(lastUnderscore + 1));

            return (null, null);
        }

        // ── Model update methods ──────────────────────────────────────────────

        private static bool UpdateNodeName(DecisionTreeModel model, string nodeId, string newName)
        {
            // Every update method returns false for an unknown ID, a wrong node kind or an
            // unchanged value, which tells OnSheetChange to skip undo, save and notify.
            if (!model.Nodes.TryGetValue(nodeId, out NodeDefinition? node)) return false;
            if (node.Name == newName) return false;

            // Nodes are records, so `with` builds a renamed copy and AddOrUpdate puts it back
            // under the same ID. A node of any other kind maps to null and reports no change.
            NodeDefinition updated = node switch
            {
                TerminalNodeDefinition t => t with { Name = newName },
                ChanceNodeDefinition c => c with { Name = newName },
                DecisionNodeDefinition d => d with { Name = newName },
                _ => null!
            };

            if (updated != null)
            {
                model.AddOrUpdate(updated);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The cell shows the path total, not the terminal's own value. With 40 accumulated along
        /// the path and 150 typed, the terminal stores 110.
        /// </summary>
        private static bool UpdateTerminalValue(DecisionTreeModel model, string nodeId, double newValue)
        {
            if (!model.Nodes.TryGetValue(nodeId, out NodeDefinition? node)) return false;
            if (node is not TerminalNodeDefinition terminal) return false;

            // compute accumulated cost along the path from root to this terminal
            double accumulated = model.GetAccumulatedValue(nodeId);

            // newValue from Excel is the total (path + terminal); subtract accumulated
            double terminalValue = newValue - accumulated;

            // Differences under 1e-12 count as equal, so rewriting the same number does not mark
            // the model changed.
            if (Math.Abs(terminal.Value - terminalValue) < 1e-12) return false;
            model.AddOrUpdate(terminal with { Value = terminalValue });
            return true;
        }

        /// <summary>
        /// Only chance nodes carry probabilities. The branch is found by child ID, and the list is
        /// rebuilt with a new branch record, so the node is replaced whole through AddOrUpdate.
        /// </summary>
        private static bool UpdateBranchProbability(DecisionTreeModel model, string parentId, string childId, double newProb)
        {
            if (!model.Nodes.TryGetValue(parentId, out NodeDefinition? node)) return false;
            if (node is not ChanceNodeDefinition chance) return false;

            var branches = chance.Branches.ToList();
            int idx = branches.FindIndex(b => b.ChildId == childId);
            if (idx < 0) return false;

            var existing = branches[idx];
            if (Math.Abs(existing.Probability - newProb) < 1e-12) return false;
            branches[idx] = new ChanceBranchDefinition(existing.Name, newProb, existing.ChildId, existing.Value);
            model.AddOrUpdate(chance with { Branches = branches });
            return true;
        }

        /// <summary>
        /// Renames the branch or option that leads to childId, on either a chance node or a
        /// decision node. Other node kinds report no change.
        /// </summary>
        private static bool UpdateBranchName(DecisionTreeModel model, string parentId, string childId, string newName)
        {
            if (!model.Nodes.TryGetValue(parentId, out NodeDefinition? node)) return false;

            if (node is ChanceNodeDefinition chance)
            {
                var branches = chance.Branches.ToList();
                int idx = branches.FindIndex(b => b.ChildId == childId);
                if (idx < 0) return false;
                var existing = branches[idx];
                if (existing.Name == newName) return false;
                branches[idx] = new ChanceBranchDefinition(newName, existing.Probability, existing.ChildId, existing.Value);
                model.AddOrUpdate(chance with { Branches = branches });
                return true;
            }

            if (node is DecisionNodeDefinition decision)
            {
                var options = decision.Options.ToList();
                int idx = options.FindIndex(o => o.ChildId == childId);
                if (idx < 0) return false;
                var existing = options[idx];
                if (existing.Name == newName) return false;
                options[idx] = new DecisionOptionDefinition(newName, existing.ChildId, existing.Value);
                model.AddOrUpdate(decision with { Options = options });
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the cost on the branch or option that leads to childId and keeps its name,
        /// probability and child. Unlike UpdateTerminalValue, the typed value is stored as it is,
        /// with no path adjustment.
        /// </summary>
        private static bool UpdateBranchCost(DecisionTreeModel model, string parentId, string childId, double newCost)
        {
            if (!model.Nodes.TryGetValue(parentId, out NodeDefinition? node)) return false;

            if (node is ChanceNodeDefinition chance)
            {
                var branches = chance.Branches.ToList();
                int idx = branches.FindIndex(b => b.ChildId == childId);
                if (idx < 0) return false;
                var existing = branches[idx];
                if (Math.Abs(existing.Value - newCost) < 1e-12) return false;
                branches[idx] = new ChanceBranchDefinition(existing.Name, existing.Probability, existing.ChildId, newCost);
                model.AddOrUpdate(chance with { Branches = branches });
                return true;
            }

            if (node is DecisionNodeDefinition decision)
            {
                var options = decision.Options.ToList();
                int idx = options.FindIndex(o => o.ChildId == childId);
                if (idx < 0) return false;
                var existing = options[idx];
                if (Math.Abs(existing.Value - newCost) < 1e-12) return false;
                options[idx] = new DecisionOptionDefinition(existing.Name, existing.ChildId, newCost);
                model.AddOrUpdate(decision with { Options = options });
                return true;
            }

            return false;
        }

        /// <summary>
        /// Records the selected option for one criterion on a terminal. Existing selections are
        /// copied into a new dictionary, so the previous CriteriaScoreSet is not modified.
        /// </summary>
        private static bool UpdateCriteriaSelection(DecisionTreeModel model, string terminalId, string criterionId, string cellValue)
        {
            if (!model.Nodes.TryGetValue(terminalId, out NodeDefinition? node)) return false;
            if (node is not TerminalNodeDefinition terminal) return false;

            // Strip legend prefix "id: " if present
            string selectionId = cellValue;
            // The text after the first colon is kept and trimmed, so "m: Medium" becomes "Medium".
            // A value with no colon is used whole.
            int colonIdx = cellValue.IndexOf(':');
            if (colonIdx >= 0)
                selectionId = cellValue.Substring(colonIdx + 1).Trim();

            var existing = terminal.CriteriaScores?.Selections
                ?? new Dictionary<string, string>(StringComparer.Ordinal);

            var updated = existing.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            updated[criterionId] = selectionId;

            model.AddOrUpdate(terminal with
            {
                CriteriaScores = new CriteriaScoreSet(updated)
            });
            // This method makes no equality check, so any edit on an existing terminal reports a
            // change and records an undo state, even when the selection is the same.
            return true;
        }

        // ── MCDA score sheet changes ──────────────────────────────────────────

        private void HandleMcdaScoreSheetChange(object sheet)
        {
            // McdaScoreSheetWriter reads the whole score sheet back into the active model and
            // reports whether anything changed.
            try
            {
                TreeInteractionManager mgr = TreeInteractionManager.Instance;
                DecisionTreeModel? model = mgr.ActiveModel;
                if (model == null) return;

                // As in OnSheetChange, the JSON is captured before the update, so undo restores
                // the pre-edit scores.
                string json = model.ToJson();
                dynamic sheetCalc = ((dynamic)sheet).Parent;

                bool changed = McdaScoreSheetWriter.UpdateModelFromSheet(sheetCalc, model);
                if (changed)
                {
                    mgr.UndoManager.SaveState(json);
                    // Saved under the active sheet name, or under "MC_TreeView" when none is set.
                    TreeJsonStore.SaveToActiveWorkbook(mgr.ActiveSheetName ?? "MC_TreeView", model.ToJson());
                    mgr.InvalidateRollbackCache();
                    try { mgr.OnModelChanged?.Invoke(); } catch { }
                    Diagnostics.Log("CellChangeHandler: MCDA scores updated from sheet edit.");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a bad score sheet does not surface in
                // Excel's change event.
                Diagnostics.LogException(ex, "CellChangeHandler.HandleMcdaScoreSheetChange");
            }
        }

        // ── Utility ───────────────────────────────────────────────────────────

        private static bool TryGetCellDouble(object? cellValue, out double result)
        {
            // Doubles pass through, bools become 1 or 0, and int values (error codes) fail.
            // Anything else is parsed as invariant-culture text, so "2.5" yields 2.5 while "2,5"
            // fails. A null cell converts to an empty string and fails.
            switch (cellValue)
            {
                case double d:
                    result = d;
                    return true;
                // Value2 reports cell error values (#N/A, #DIV/0! and so on) as int codes, not numbers.
                case int _:
                    result = 0d;
                    return false;
                case bool b:
                    result = b ? 1d : 0d;
                    return true;
                default:
                    return double.TryParse(
                        Convert.ToString(cellValue, CultureInfo.InvariantCulture),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out result);
            }
        }
    }
}
