using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn
{
    /// <summary>
    /// Orchestrates: layout → bulk cell write → shape creation → lines → Excel COM.
    /// </summary>
    internal sealed class TreeShapeRenderer
    {
        private readonly TreeLayoutEngine _layoutEngine = new TreeLayoutEngine();
        private readonly BranchLineRenderer _lineRenderer = new BranchLineRenderer();
        private readonly TreeColorScheme _colorScheme = CreateColorScheme();
        private readonly ShapeRegistry _shapeRegistry = new ShapeRegistry();
        private readonly CellWriter _cellWriter = new CellWriter();

        private const double ShapeWidth = 13.5;
        private const double ShapeHeight = 12.75;

        public TreeLayoutEngine LayoutEngine => _layoutEngine;
        public ShapeRegistry ShapeRegistry => _shapeRegistry;

        /// <summary>
        /// When true, the next RenderTree call skips TryReanchorTreeStartRow because
        /// the caller has already adjusted TreeStartRow itself.
        /// </summary>
        internal static bool SkipReanchorOnce { get; set; }

        /// <summary>
        /// Full render: clean up old shapes, draw new shapes, lines, bulk cell write.
        /// Must be called on the COM thread.
        /// If persistedFormulas is provided and modelFormulasAuthoritative is false, the
        /// snapshotted user formulas are merged into it. The persisted dict (or the snapshot
        /// when no dict is given) is restored at the end.
        /// </summary>
        public Dictionary<string, NodeLayout> RenderTree(
            DecisionTreeModel model,
            dynamic worksheet,
            RollbackResult? rollbackResult = null,
            Dictionary<string, string>? persistedFormulas = null,
            bool modelFormulasAuthoritative = false)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            // Snapshot user formulas before rewriting
            var userFormulas = _cellWriter.SnapshotUserFormulas(worksheet);

            // Merge snapshotted formulas into the persisted dict
            if (persistedFormulas != null && !modelFormulasAuthoritative)
            {
                // The merge runs before ClearAll, so formulas the user typed since the last save
                // survive the rewrite; snapshot entries overwrite persisted ones with the same
                // key.
                foreach (dynamic kvp in userFormulas)
                {
                    persistedFormulas[kvp.Key] = kvp.Value;
                }
            }

            // Unprotect sheet if needed so we can create shapes and write cells
            SheetProtectionManager.Unprotect(worksheet);

            // Detect tree row shift: if user inserted/deleted rows ABOVE the tree,
            // the tree (cells AND shapes) has physically moved on the sheet. Our model's
            // TreeStartRow is stale. Re-anchor by scanning shapes for our MC_ prefix and
            // finding the topmost one. This runs BEFORE we delete old shapes.
            if (SkipReanchorOnce)
            {
                // Caller already did the adjustment — don't let re-anchoring undo it
                SkipReanchorOnce = false;
            }
            else
            {
                // Must run before ShapeRegistry.ClearAll, because the MC_ shapes it scans are the
                // only record of where the tree now sits after rows were inserted or deleted above
                // it.
                TryReanchorTreeStartRow(worksheet, model);
            }
            
            // Clean up old shapes
            _shapeRegistry.ClearAll(worksheet);
            _cellWriter.ClearAll(worksheet);
            
            // Sync TreeStartRow from the persisted design settings
            _cellWriter.SetDisplaySettings(model.Settings.Display);
            // Read after re-anchoring, so a detected shift is already in the settings and the
            // layout starts at the moved row.
            _layoutEngine.StartRow = model.Settings.Display.TreeStartRow;
            
            // Compute layout (MCDA uses its own rows per node, otherwise 2)
            if (model.Settings.CalculationMethod == CalculationMethod.Mcda && model.Settings.Mcda != null)
            {
                // RowsPerNode must be set before ComputeLayout, since row positions of every node
                // depend on it.
                _layoutEngine.RowsPerNode = model.Settings.Mcda.RowsPerNode;
            }
            else
            {
                _layoutEngine.RowsPerNode = 2;
            }
            var layouts = _layoutEngine.ComputeLayout(model);
            
            // Set column widths so shapes don't overlap
            _layoutEngine.SetColumnWidths(worksheet, layouts, model);
            
            // Disable screen updating so shapes + cells appear atomically (no flicker).
            try { worksheet.Application.ScreenUpdating = false; } catch { }

            // Apply rollback results to layout if present
            if (rollbackResult != null)
            {
                // Must run before shapes and lines are drawn, because both read IsOptimalPath and
                // ExpectedValue from these layouts.
                ApplyRollbackResults(model.RootId, rollbackResult, layouts, model);
            }
            
            // Render entry line to root
            if (layouts.TryGetValue(model.RootId, out var rootLayout))
            {
                string modelName = model.Settings.ModelName;
                if (!string.IsNullOrWhiteSpace(model.Settings.ModelNameCell))
                {
                    try
                    {
                        object? val = worksheet.Evaluate(model.Settings.ModelNameCell.TrimStart('='));
                        string? text = ExcelHelper.ScalarTextFromEvaluate(val) ?? "";
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            modelName = text;
                            // Writing back keeps the loaded model in step with the linked cell, so
                            // later saves carry the evaluated name.
                            model.Settings.ModelName = text;
                        }
                    }
                    catch { /* keep loaded ModelName */ }
                }

                // "Untitled" counts as no name; the root node's name is used instead, and null is
                // passed through if the root is not in Nodes.
                if (string.IsNullOrWhiteSpace(modelName) || modelName == "Untitled")
                {
                    // rootNode may be absent here; the null result is passed to DrawEntryLine as
                    // the label.
                    modelName = model.Nodes.TryGetValue(model.RootId, out var rootNode) ? rootNode.Name : null;
                }
                _lineRenderer.DrawEntryLine(worksheet, rootLayout, _colorScheme, modelName);
            }
                
            // Draw branch lines
            foreach (var (nodeId, nodeDef) in model.Nodes)
            {
                if (!layouts.TryGetValue(nodeId, out var parentLayout)) continue;
                switch (nodeDef)
                {
                    case ChanceNodeDefinition chance:
                        foreach (var branch in chance.Branches)
                        {
                            if (layouts.TryGetValue(branch.ChildId, out var childLayout))
                            {
                                // Highlight optimal path lines
                                bool isOptimalLine = rollbackResult != null
                                    && parentLayout.IsOptimalPath;
                                _lineRenderer.DrawBranch(worksheet, parentLayout, childLayout,
                                    branch.Name, isOptimalLine, _colorScheme, _shapeRegistry);
                            }
                        }
                        break;
                    case DecisionNodeDefinition decision:
                        foreach (var option in decision.Options)
                        {
                            if (layouts.TryGetValue(option.ChildId, out var childLayout))
                            {
                                // Only the chosen option of an optimal decision node is
                                // highlighted, since ApplyRollbackResults marks just that child
                                // optimal.
                                bool isOptimalLine = rollbackResult != null
                                    && parentLayout.IsOptimalPath
                                    && layouts.TryGetValue(option.ChildId, out var childModuleEx)
                                    && childModuleEx!.IsOptimalPath;
                                _lineRenderer.DrawBranch(worksheet, parentLayout, childLayout,
                                    option.Name, isOptimalLine, _colorScheme, _shapeRegistry);
                            }
                        }
                        break;
                }
            }
            
            // Draw node shapes
            foreach (var (nodeId, layout) in layouts)
            {
                if (model.Nodes.TryGetValue(nodeId, out var nodeDef))
                {
                    // Fading and highlighting apply only after a solve; without rollback results
                    // every node keeps its plain colours.
                    bool showPolicy = rollbackResult != null;
                    RenderNodeShape(worksheet, nodeId, nodeDef, layout, showPolicy);
                }
            }

            // Write all node value cells
            foreach (var (nodeId, layout) in layouts)
            {
                if (model.Nodes.TryGetValue(nodeId, out var nodeDef))
                {
                    _cellWriter.WriteNodeCells(worksheet, nodeId, nodeDef, layout);
                }
            }
            
            // Write criteria scores if MCDA and criteria are defined
            if (model.Settings.CalculationMethod == CalculationMethod.Mcda
                && model.Settings.Mcda != null)
            {
                foreach (var (nodeId, layout) in layouts)
                {
                    if (model.Nodes.TryGetValue(nodeId, out var nodeDef)
                        && nodeDef is TerminalNodeDefinition terminalNode)
                    {
                        _cellWriter.WriteCriteriaCells(worksheet, nodeId, terminalNode, layout, model.Settings.Mcda);
                    }
                }
            }

            // Resolve the output sheet name and its calc range name
            string outputSheetName;
            try
            {
                // If the sheet name cannot be read, the fixed name keeps the calc range name
                // derivable rather than aborting the render.
                outputSheetName = worksheet.Name;
            }
            catch { outputSheetName = "MC_TreeView"; }

            string calcRangeName = CalcSheetWriter.GetCalcRangeName(outputSheetName);

            // Write branch probability/value cells to chance nodes + adjacent cells to decision nodes
            {
                // Discover the "SimulationSettings" global output cell in the sheet
                _cellWriter.DiscoverSimulationSettingsRef(worksheet);
                
                foreach (var (nodeId, nodeDef) in model.Nodes)
                {
                    if (!layouts.TryGetValue(nodeId, out var nodeLayout)) continue;
                    
                    if (nodeDef is ChanceNodeDefinition chance)
                    {
                        foreach (var branch in chance.Branches)
                        {
                            if (layouts.TryGetValue(branch.ChildId, out var branchChildLayout))
                            {
                                _cellWriter.WriteBranchCells(worksheet, nodeLayout, branchChildLayout,
                                    probability: branch.Probability,
                                    branchCost: branch.Value,
                                    calcRangeName: calcRangeName);
                            }
                        }
                    }
                    else if (nodeDef is DecisionNodeDefinition decision)
                    {
                        foreach (var option in decision.Options)
                        {
                            if (layouts.TryGetValue(option.ChildId, out var optionChildLayout))
                            {
                                _cellWriter.WriteBranchCells(worksheet, nodeLayout, optionChildLayout,
                                    probability: null, isDecisionBranch: true,
                                    branchCost: option.Value,
                                    calcRangeName: calcRangeName);
                            }
                        }
                    }
                }
            }

            // Write input assumptions before the EV formulas and the user's formulas
            var inputMap = CalcInputMap.Build(model);
            try
            {
                var parent = (dynamic)worksheet.Parent;
                // Inputs go in before the EV formulas so those formulas reference cells that
                // already exist; a failure is logged and the render continues.
                CalcSheetWriter.WriteInputTable(parent, outputSheetName, model, inputMap);
                TreeInteractionManager.Instance.SetCalcInputMap(outputSheetName, inputMap);
            }
            catch (Exception exWi)
            {
                Diagnostics.LogException(exWi, "TreeShapeRenderer: CalcSheetWriter.WriteInputTable");
            }

            // EV formulas for tree nodes
            _cellWriter.WriteEvFormulas(worksheet, model, layouts, calcRangeName);

            // User's saved formulas last, so references to tree cells resolve
            dynamic? snapshotSource = persistedFormulas ?? userFormulas;
            // Restored last so that user formulas pointing at tree cells find them filled; the
            // persisted dict wins over the snapshot when both exist.
            _cellWriter.RestoreUserFormulas(worksheet, snapshotSource);
            
            // Re-enable screen updating now that all shapes and cells are drawn
            try { worksheet.Application.ScreenUpdating = true; } catch { }
            // Both calls are wrapped because there may be no active window or application, and
            // failing to toggle display should not fail the render.
            try { worksheet.Application.ActiveWindow.DisplayGridlines = false; } catch { }
            
            return layouts;
        }
        
        private void RenderNodeShape(dynamic worksheet, string nodeId, NodeDefinition nodeDef, NodeLayout layout, bool showPolicy = false)
        {
            try
            {
                string addr = ExcelHelper.CellAddress(layout.CellRow, layout.CellColumn);
                dynamic cell = worksheet.Range[addr];
                // The shape sits just inside the cell's left edge and is centred vertically on the
                // cell's bottom border, where the branch line runs.
                double left = (double)cell.Left + 0.75;
                double top = (double)cell.Top + (double)cell.Height;

                int shapeType;
                System.Drawing.Color fillColor, strokeColor;
                switch (layout.NodeType)
                {
                    case NodeType.Decision: shapeType = 13; fillColor = _colorScheme.DecisionNodeFill; strokeColor = _colorScheme.DecisionNodeStroke; break;
                    // The numbers are shape type codes passed to Shapes.AddShape; each node type
                    // gets its own outline.
                    case NodeType.Chance: shapeType = 9; fillColor = _colorScheme.ChanceNodeFill; strokeColor = _colorScheme.ChanceNodeStroke; break;
                    case NodeType.Terminal: shapeType = 7; fillColor = _colorScheme.TerminalNodeFill; strokeColor = _colorScheme.TerminalNodeStroke; break;
                    default: shapeType = 1; fillColor = System.Drawing.Color.LightGray; strokeColor = System.Drawing.Color.Black; break;
                }

                // Fade non-optimal path nodes when post-solve overlay is active
                if (showPolicy && !layout.IsOptimalPath)
                {
                    // 0.4 moves each channel 40% of the way to white, e.g. R=100 becomes 100 +
                    // (155 × 0.4) = 162.
                    fillColor = FadeColor(fillColor, 0.4);
                    strokeColor = _colorScheme.NonOptimalPathColor;
                }
                else if (showPolicy && layout.IsOptimalPath)
                {
                    // Optimal decision nodes keep their own stroke colour; only chance and
                    // terminal nodes take the optimal-path colour.
                    if (layout.NodeType == NodeType.Chance || layout.NodeType == NodeType.Terminal)
                    {
                        strokeColor = _colorScheme.OptimalPathColor;
                    }
                }

                // Width and height are swapped for terminals because the shape is then rotated by
                // 270°, so its drawn footprint matches the other nodes.
                double shapeW = (layout.NodeType == NodeType.Terminal) ? ShapeHeight : ShapeWidth;
                double shapeH = (layout.NodeType == NodeType.Terminal) ? ShapeWidth : ShapeHeight;
                double shapeTop = top - shapeH / 2.0;

                dynamic shape = worksheet.Shapes.AddShape(shapeType, (float)left, (float)shapeTop, (float)shapeW, (float)shapeH);
                // The registry name is used, so TryReanchorTreeStartRow and ClearAll can find this
                // shape again on the next render.
                string safeName = _shapeRegistry.CreateSafeName(nodeId);
                shape.Name = safeName;
                shape.Fill.ForeColor.RGB = BranchLineRenderer.ColorToRgb(fillColor);
                shape.Line.ForeColor.RGB = BranchLineRenderer.ColorToRgb(strokeColor);
                shape.Line.Weight = _colorScheme.NodeStrokeWidth;
                if (layout.NodeType == NodeType.Terminal)
                    shape.Rotation = 270f;
                shape.TextFrame2.TextRange.Text = "";
                shape.Placement = 2;  // Move but don't size with cells
                // OnAction links clicks to the MC_OnNodeClick macro; Locked applies once the sheet
                // is protected again.
                shape.Locked = true;
                shape.OnAction = "MC_OnNodeClick";
                
                // Registration happens only after every property is set; if any COM call above
                // throws, the shape is left unregistered and the failure is swallowed.
                _shapeRegistry.Register(nodeId, safeName);
            }
            catch { /* shape creation failure is non-fatal */ }
        }

        /// <summary>
        /// Apply optimal-path highlighting to layout nodes after post-solve re-render.
        /// Walks the tree from root, marks nodes on the optimal path.
        /// </summary>
        private void ApplyRollbackResults(string nodeId, RollbackResult result, Dictionary<string, NodeLayout> layouts, DecisionTreeModel model, bool parentIsOptimal = true)
        {
            if (!layouts.TryGetValue(nodeId, out var layout)) return;

            layout.ExpectedValue = result.ExpectedValue;
            // A node is optimal only if its own result says so and every ancestor was optimal, so
            // a locally best subtree under a rejected option stays faded.
            layout.IsOptimalPath = result.IsOptimalPath && parentIsOptimal;

            // Recurse into children
            if (result.Children != null)
            {
                foreach (var (branchName, childResult) in result.Children)
                {
                    // Results are keyed by branch name, so a renamed branch or a duplicate name
                    // resolves to the first match or to nothing, and that subtree keeps its
                    // default flags.
                    string? childNodeId = FindChildNodeId(nodeId, branchName, model);
                    if (childNodeId != null)
                        ApplyRollbackResults(childNodeId, childResult, layouts, model, layout.IsOptimalPath);
                }
            }
        }

        private static System.Drawing.Color FadeColor(System.Drawing.Color c, double factor)
        {
            // Channels never exceed 255 for factors in 0..1; the Min calls guard larger factors.
            int r = c.R + (int)((255 - c.R) * factor);
            int g = c.G + (int)((255 - c.G) * factor);
            int b = c.B + (int)((255 - c.B) * factor);
            return System.Drawing.Color.FromArgb(Math.Min(r, 255), Math.Min(g, 255), Math.Min(b, 255));
        }

        private static string? FindChildNodeId(string parentId, string branchName, DecisionTreeModel model)
        {
            if (!model.Nodes.TryGetValue(parentId, out var parent)) return null;

            switch (parent)
            {
                case DecisionNodeDefinition decision:
                    return decision.Options.FirstOrDefault(o => o.Name == branchName)?.ChildId;
                case ChanceNodeDefinition chance:
                    return chance.Branches.FirstOrDefault(b => b.Name == branchName)?.ChildId;
                default:
                    return null;
            }
        }
        
        private static TreeColorScheme CreateColorScheme()
        {
            // Runs once per renderer instance; colour changes in settings apply only to renderers
            // created afterwards.
            var settings = AppSettingsStore.Current;
            var scheme = new TreeColorScheme();
            
            try
            {
                scheme.ApplyFromSettings(settings);
                Diagnostics.Log($"TreeShapeRenderer: ColorScheme created — Decision={settings.DecisionNodeColor}, Chance={settings.ChanceNodeColor}");
            }
            catch (Exception ex)
            {
                // On failure the scheme keeps the values a new TreeColorScheme starts with.
                Diagnostics.Log($"TreeShapeRenderer: ColorScheme fallback to defaults — {ex.Message}");
            }
            
            return scheme;
        }

        /// <summary>
        /// When rows are inserted/deleted above the tree, the tree physically moves on
        /// the sheet by the same delta, but our model's TreeStartRow stays at the old
        /// absolute value. Fix: scan all Shapes on the sheet, find any with a name
        /// starting "MC_" (our prefix), and take the topmost TopLeftCell row.
        /// Then update model so this and subsequent renders use the correct anchor.
        /// This runs BEFORE cells/shapes are cleared for redraw.
        /// </summary>
        private static void TryReanchorTreeStartRow(dynamic worksheet, DecisionTreeModel model)
        {
            try
            {
                int? detectedStartRow = null;
                
                // Iterate all shapes on the worksheet; skip any without an MC_ name.
                foreach (dynamic shape in worksheet.Shapes)
                {
                    try
                    {
                        string name = (string)shape.Name;
                        // Matched case-insensitively, and any shape, not only tree nodes, with
                        // this prefix counts, since the topmost one sets the anchor.
                        if (!name.StartsWith("MC_", StringComparison.OrdinalIgnoreCase)) continue;

                        // TopLeftCell.Row is the 1-based worksheet row the shape's top-left is in
                        int row = (int)shape.TopLeftCell.Row;
                        // Taking the minimum row finds the top of the tree; shapes whose row
                        // cannot be read are skipped instead of ending the scan.
                        if (row >= 1)
                        {
                            if (detectedStartRow == null || row < detectedStartRow.Value)
                                detectedStartRow = row;
                        }
                    }
                    catch { /* individual shape read failure — skip */ }
                }

                if (detectedStartRow == null) return; // no MC shapes found — nothing to re-anchor
                int oldStartRow = model.Settings.Display.TreeStartRow;
                // An unchanged row leaves settings untouched, so the log is written only for a
                // real shift.
                if (detectedStartRow.Value == oldStartRow) return; // no shift

                Diagnostics.Log($"TreeShapeRenderer: Tree shifted from row {oldStartRow} to row {detectedStartRow.Value} " +
                                $"(rows inserted/deleted above). Updating TreeStartRow to render in place.");
                model.Settings.Display.TreeStartRow = detectedStartRow.Value;
            }
            catch (Exception ex)
            {
                Diagnostics.Log($"TreeShapeRenderer.TryReanchorTreeStartRow: {ex.Message}");
            }
        }
    }
}
