using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

public sealed class BuildControlPanelCommand
{
    /// <summary>
    /// Agent driver: lift a tree's raw inputs into a linked control panel at the top of its sheet.
    /// <paramref name="sheetName"/> picks the target sheet (defaults to the active tree sheet).
    /// Headless — no modal dialog.
    /// </summary>
    [ExcelCommand(Name = "MC_BuildControlPanel_Auto", Description = "MelvaNia: Lift a tree's inputs into a linked control panel at the top of its sheet.")]
    public static void RunBuildControlPanelAuto(string sheetName)
    {
        // Failures are logged instead of rethrown so an automated caller never receives an Excel
        // error dialog.
        try { new BuildControlPanelCommand().ExecuteHeadless(sheetName); }
        catch (Exception ex) { Diagnostics.Log($"BuildControlPanelCommand (auto): {ex.Message}"); }
    }

    private void ExecuteHeadless(string? sheetName)
    {
        var manager = TreeInteractionManager.Instance;
        var sheet = !string.IsNullOrWhiteSpace(sheetName) ? sheetName! : manager.ActiveSheetName;
        if (string.IsNullOrWhiteSpace(sheet)) { Diagnostics.Log("BuildControlPanelCommand: no target tree sheet (open/render a tree first)."); return; }
        var json = TreeJsonStore.TryLoadForSheet(sheet);
        // The workbook's stored JSON takes priority; the in-memory active model is used only when
        // nothing is stored for this sheet.
        var model = !string.IsNullOrWhiteSpace(json) ? DecisionTreeModel.FromJson(json) : manager.ActiveModel;
        if (model is null) { Diagnostics.Log($"BuildControlPanelCommand: no model for sheet '{sheet}'."); return; }

        var inputs = CollectInputs(model);
        // Returning here leaves the sheet unchanged, so no empty panel rows are inserted.
        if (inputs.Count == 0) { Diagnostics.Log("BuildControlPanelCommand: tree has no probability/value inputs to lift."); return; }

        var app = ExcelDnaUtil.Application;
        // ScreenUpdating and EnableEvents are application-level flags, so they are set through the
        // application object.
        dynamic xlApp = app!;
        dynamic wb = xlApp.ActiveWorkbook!;
        dynamic ws;
        try
        {
            ws = wb.Worksheets[sheet];
            ws.Activate();
        }
        catch (Exception ex) { Diagnostics.Log($"BuildControlPanelCommand: sheet '{sheet}' not found — {ex.Message}."); return; }

        // With three inputs this is 2 + 3 + 1 = 6 rows: title in row 1, header in row 2, fields in
        // rows 3–5, and row 6 left blank above the shifted tree.
        var totalRows = 2 + inputs.Count + 1; // title + header + fields, leaving one blank row below

        try { xlApp.ScreenUpdating = false; } catch { /* non-interactive callers can't toggle; harmless */ }
        // Defaults to true so the finally block turns events back on even when the current setting
        // could not be read.
        var prevEvents = true;
        // Events stay off while cells are written so sheet-change handlers do not react to each
        // half-built row.
        try { prevEvents = (bool)xlApp.EnableEvents; xlApp.EnableEvents = false; } catch { }
        try
        {
            // 1. Insert the panel rows above the tree.
            dynamic rows = ((dynamic)ws).Rows;
            // Inserting whole rows at the top shifts the existing tree and its named ranges down,
            // so the names still resolve to the shadow cells after the insert.
            dynamic insert = rows[$"1:{totalRows}"];
            insert.Insert();

            // 2. Title
            dynamic titleCell = ((dynamic)ws).Range[$"B{1}"];
            titleCell.Value2 = "Control Panel — Inputs";
            titleCell.Font.Bold = true;
            titleCell.Font.Size = 12;

            var hRow = 2;
            dynamic hCell = ((dynamic)ws).Range[$"B{hRow}"];
            hCell.Value2 = "Input";
            hCell.Font.Bold = true;
            dynamic hVal = ((dynamic)ws).Range[$"C{hRow}"];
            hVal.Value2 = "Value";
            hVal.Font.Bold = true;

            // 3. Input rows + named-range links.
            var link = 0;
            var first = hRow + 1;
            for (var i = 0; i < inputs.Count; i++)
            {
                var row = first + i;
                var pi = inputs[i];

                dynamic lab = ((dynamic)ws).Range[$"B{row}"];
                lab.Value2 = pi.Label;

                dynamic val = ((dynamic)ws).Range[$"C{row}"];
                val.Value2 = pi.Value;
                val.NumberFormat = pi.IsProbability ? "0.0000" : "#,##0.00";

                // Terminal payoffs are linked only through CalcOverrides, never by rewriting a
                // shadow cell, so they count as linked even if no named range exists for them.
                if (pi.IsTerminal)
                {
                    // Terminal payoffs feed the calc sheet, so point the calc override at the panel cell.
                    model.CalcOverrides[pi.NamedRange] = $"='{sheet}'!$C${row}";
                    link++;
                }
                else
                {
                    // 4. Rewrite the original shadow cell behind the name so it references the panel cell;
                    // the tree's formulas that use the name then follow the panel value. The rewritten
                    // cell holds "=$C$row" so it reads as the panel value until the tree is re-rendered.
                    var formula = $"=$C${row}";
                    try
                    {
                        // The name is looked up on the sheet's Names collection; if the tree was
                        // never rendered this throws, and the input keeps its label and value but
                        // stays unlinked.
                        dynamic nm = ((dynamic)ws).Names.Item(pi.NamedRange);
                        dynamic r = nm.RefersToRange;
                        r.Formula = formula;
                        // A stored formula override would otherwise shadow the panel link, so point it
                        // at the panel cell too.
                        model.UserFormulas[pi.NamedRange] = formula;
                        link++;
                    }
                    catch { Diagnostics.Log($"BuildControlPanelCommand: named range '{pi.NamedRange}' not found — is the tree rendered? Skipping link."); }
                }
            }

            // 5. Persist the panel geometry on the model, then reseed the sidecar (no engine recompute).
            var display = model.Settings.Display;
            // The tree moved down by exactly the inserted row count, so the stored start row must
            // move by the same amount or the next render lands on top of the panel.
            if (display is not null) display.TreeStartRow += totalRows;
            // Saved before the calc-sheet rewrite so the overrides and new start row are stored
            // even if that rewrite fails.
            TreeJsonStore.SaveToActiveWorkbook(sheet, model.ToJson());

            // 5.5. Rewrite the calc-sheet input table so it picks up the panel cells.
            if (model.CalcOverrides.Count > 0)
            {
                try
                {
                    var calcMap = CalcInputMap.Build(model);
                    CalcSheetWriter.WriteInputTable(wb, sheet, model, calcMap);
                }
                catch (Exception ex) { Diagnostics.Log($"BuildControlPanelCommand: calc-sheet rewrite skipped — {ex.Message}."); }
            }

            // 6. Drop the rollback snapshot — the model was just rewritten.
            manager.InvalidateRollbackCache();

            // 7. Make the new panel visible.
            try { ((dynamic)((dynamic)ws).Columns["B"]).AutoFit(); } catch { /* cosmetic */ }
            try { ((dynamic)((dynamic)ws).Columns["C"]).AutoFit(); } catch { /* cosmetic */ }

            Diagnostics.Log($"BuildControlPanelCommand: linked {link}/{inputs.Count} inputs into a control panel on '{sheet}'.");
        }
        finally
        {
            // 8. Always restore Excel's state (the app-level events/screen flags this toggled).
            try { xlApp.EnableEvents = prevEvents; } catch { /* best effort */ }
            try { xlApp.ScreenUpdating = true; } catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Enumerates the tree's raw inputs — probability + branch-value per Chance branch, value per Decision
    /// option, payoff per Terminal — keyed by the shadow-cell names built from the node ids
    /// (<c>MC_BP_{node}_{branch}</c>, <c>MC_BV_{node}_{option}</c>, <c>MC_V_{node}</c>). Deterministic order
    /// (Nodes by key, Branches/Options as authored).
    /// </summary>
    private static List<PanelInput> CollectInputs(DecisionTreeModel model)
    {
        var list = new List<PanelInput>();
        // Ordinal key order keeps the panel rows in the same order on every run, independent of
        // dictionary order and culture.
        foreach (var key in model.Nodes.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            switch (model.Nodes[key])
            {
                case ChanceNodeDefinition chance:
                    foreach (var branch in chance.Branches)
                    {
                        // Probabilities are flagged so they get four decimals; the other inputs
                        // get a grouped two-decimal format.
                        list.Add(new PanelInput($"MC_BP_{key}_{branch.ChildId}", $"{chance.Name}: P({branch.Name})", branch.Probability, true));
                        list.Add(new PanelInput($"MC_BV_{key}_{branch.ChildId}", $"{chance.Name}: {branch.Name} — value", branch.Value, false));
                    }
                    break;
                case DecisionNodeDefinition decision:
                    foreach (var option in decision.Options)
                        list.Add(new PanelInput($"MC_BV_{key}_{option.ChildId}", $"{decision.Name}: {option.Name} — value", option.Value, false));
                    break;
                case TerminalNodeDefinition terminal:
                    list.Add(new PanelInput($"MC_V_{key}", $"{terminal.Name} — payoff", terminal.Value, false, IsTerminal: true));
                    break;
            }
        }
        return list;
    }

    /// <summary>
    /// IsTerminal defaults to false, so only terminal payoffs opt into the calc-override link path.
    /// </summary>
    private sealed record PanelInput(string NamedRange, string Label, double Value, bool IsProbability, bool IsTerminal = false);
}
