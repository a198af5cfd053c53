using System;
using System.Collections.Generic;
using System.Linq;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Engine responsible for arranging decision trees in the spreadsheet grid.
/// Places the root node on the left and subsequent depth levels strictly downstream to the right.
/// Prevents overlapping and places each parent node between its first and remaining children.
/// Columns start at C, rows start at row 2, with each level occupying 1 column
/// and each node occupying 2 rows (name row above, value row below).
/// </summary>
internal sealed class TreeLayoutEngine
{
    /// <summary>
    /// Number of columns per tree depth level (fixed at 1).
    /// </summary>
    public int ColumnsPerLevel { get; set; } = 1;

    /// <summary>
    /// Number of rows per node (2: one name row, one value row).
    /// </summary>
    public int RowsPerNode { get; set; } = 2;

    /// <summary>
    /// Starting column index (C = 3) where the tree begins.
    /// </summary>
    public int StartColumn { get; set; } = 3;

    /// <summary>
    /// Starting row index (row 2) where the tree begins.
    /// </summary>
    public int StartRow { get; set; } = 2;

    /// <summary>
    /// Minimum column width for non-terminal (decision/chance) nodes.
    /// </summary>
    public double MinColumnWidth { get; set; } = 23.67;

    /// <summary>
    /// Minimum column width for depth levels holding only terminal nodes.
    /// </summary>
    public double TerminalColumnWidth { get; set; } = 16.13;

    // Average Segoe UI / Calibri character widths inside Excel cells at 11pt body size
    private const double LatinCharWidthPt = 6.5;
    private const double WideCharWidthPt = 10.0;

    /// <summary>
    /// Computes cell-based layout positions for all nodes in the decision tree model.
    /// </summary>
    /// <param name="model">The decision tree model to layout.</param>
    /// <returns>Dictionary mapping node IDs to their computed layout coordinates.</returns>
    public Dictionary<string, NodeLayout> ComputeLayout(DecisionTreeModel model)
    {
        if (model == null)
            throw new ArgumentNullException(nameof(model));

        var layouts = new Dictionary<string, NodeLayout>(StringComparer.Ordinal);
        // Single-element array so every recursive call shares and advances one counter; each call
        // takes the next free vertical slot, so no two nodes ever share a slot.
        var nextVerticalSlot = new[] { 0 };

        LayoutNode(model, model.RootId, 0, nextVerticalSlot, layouts);

        return layouts;
    }

    private void LayoutNode(
        DecisionTreeModel model,
        string nodeId,
        int depth,
        int[] nextVerticalSlot,
        Dictionary<string, NodeLayout> layouts)
    {
        // Child IDs with no matching node definition are skipped and consume no slot.
        if (!model.Nodes.TryGetValue(nodeId, out var nodeDef))
            return;

        // A node already in the dictionary is never placed again, so a node reachable twice keeps
        // its first position and a cycle ends instead of recursing forever.
        if (layouts.ContainsKey(nodeId))
            return; // Prevent layout loops (e.g. self-reference)

        var isCollapsed = model.NodeMetadata.TryGetValue(nodeId, out var meta) && meta.IsCollapsed;

        var nodeType = nodeDef switch
        {
            TerminalNodeDefinition => NodeType.Terminal,
            ChanceNodeDefinition => NodeType.Chance,
            DecisionNodeDefinition => NodeType.Decision,
            _ => NodeType.Terminal
        };

        var childIds = GetChildIds(nodeDef);

        // Leaves and collapsed nodes each take exactly one slot; children of a collapsed node are
        // not visited, so they get no layout at all.
        if (childIds.Count == 0 || isCollapsed)
        {
            // Row is StartRow + slot * RowsPerNode, so slot 3 with defaults lands at row 2 + 3*2 =
            // 8, name in row 8 and value in row 9.
            var verticalCenter = nextVerticalSlot[0]++;

            layouts[nodeId] = new NodeLayout
            {
                NodeId = nodeId,
                DepthLevel = depth,
                VerticalCenter = verticalCenter,
                IsCollapsed = isCollapsed,
                NodeType = nodeType,
                // Cell layout: each node occupies 2 rows (name above + value below)
                CellRow = StartRow + verticalCenter * RowsPerNode,
                CellColumn = StartColumn + depth * ColumnsPerLevel
            };
        }
        else
        {
            // The first child is laid out before the parent takes its slot, so the parent sits
            // directly below the first child's subtree and above the remaining children. Example:
            // a parent with three leaf children gives child 0 slot 0, the parent slot 1, and
            // children 1 and 2 slots 2 and 3. A provisional entry marks the parent as in progress
            // so a first-child path leading back to it stops at the check above.
            layouts[nodeId] = new NodeLayout { NodeId = nodeId };
            LayoutNode(model, childIds[0], depth + 1, nextVerticalSlot, layouts);

            var verticalCenter = nextVerticalSlot[0]++;

            layouts[nodeId] = new NodeLayout
            {
                NodeId = nodeId,
                DepthLevel = depth,
                VerticalCenter = verticalCenter,
                IsCollapsed = false,
                NodeType = nodeType,
                CellRow = StartRow + verticalCenter * RowsPerNode,
                CellColumn = StartColumn + depth * ColumnsPerLevel
            };

            for (var i = 1; i < childIds.Count; i++)
            {
                LayoutNode(model, childIds[i], depth + 1, nextVerticalSlot, layouts);
            }
        }
    }

    /// <summary>
    /// Sets column widths and row heights for the layout area in the worksheet.
    /// Column A is set to a fixed margin width when the tree starts after column B,
    /// and the column to the left of the tree gets a fixed gutter width.
    /// Each depth level gets one column width large enough for its labels and values.
    /// Each row is set to a uniform height of 15pt.
    /// </summary>
    public void SetColumnWidths(
        dynamic worksheet,
        Dictionary<string, NodeLayout> layouts,
        DecisionTreeModel model)
    {
        // Any COM or runtime failure here, including one from the gutter column, stops all later
        // sizing steps silently without raising an error to the caller.
        try
        {
            // Set the first column to a margin width
            const double StartColMarginWidth = 8.0;
            // The width is applied to Columns[1], which is the sheet's first column in Excel's
            // 1-based indexing; the summary above calls it column A.
            if (StartColumn > 2)
            {
                try
                {
                    dynamic colB = worksheet.Columns[1];
                    colB.ColumnWidth = StartColMarginWidth;
                }
                catch { }
            }

            // Set the gutter column (to the left of StartColumn) to a fixed width
            const double GutterColumnWidth = 17.0;
            // With StartColumn at 3 this is column B, directly left of the root column.
            if (StartColumn > 1)
            {
                dynamic gutterCol = worksheet.Columns[StartColumn - 1];
                gutterCol.ColumnWidth = GutterColumnWidth;
            }

            // Calculate total rows needed
            var maxVerticalSlot = 0;
            foreach (var layout in layouts.Values)
            {
                // Recovers the slot from the row rather than from VerticalCenter; with the
                // defaults a node in row 8 gives (8 - 2) / 2 = 3.
                var slot = (layout.CellRow - StartRow) / RowsPerNode;
                if (slot > maxVerticalSlot)
                    maxVerticalSlot = slot;
            }

            // Covers every used slot plus two extra rows; with the highest slot at 3 this gives 2
            // + 4*2 + 2 = 12, so rows 2 through 12 get the uniform height.
            var totalRows = StartRow + (maxVerticalSlot + 1) * RowsPerNode + 2;

            // Set uniform row heights
            const double UniformRowHeight = 15.0;
            try
            {
                dynamic allRows = worksheet.Rows[$"{StartRow}:{totalRows}"];
                allRows.RowHeight = UniformRowHeight;
            }
            catch { }

            // Determine max depth
            var maxDepth = 0;
            foreach (var layout in layouts.Values)
            {
                if (layout.DepthLevel > maxDepth)
                    maxDepth = layout.DepthLevel;
            }

            // Determine which depth levels have non-terminal nodes
            var hasNonTerminalAtDepth = new bool[maxDepth + 1];
            foreach (var kvp in layouts)
            {
                var nodeId = kvp.Key;
                var layout = kvp.Value;
                if (model.Nodes.TryGetValue(nodeId, out var nodeDef))
                {
                    if (nodeDef is not TerminalNodeDefinition)
                        hasNonTerminalAtDepth[layout.DepthLevel] = true;
                }
            }

            // Collect text lengths per depth to find the maximum width needed
            var maxTextLenAtDepth = new double[maxDepth + 1];
            for (var d = 0; d <= maxDepth; d++)
            {
                // Seeds each depth with its floor width, so the text checks below can only raise
                // it.
                maxTextLenAtDepth[d] = hasNonTerminalAtDepth[d] ? MinColumnWidth : TerminalColumnWidth;
            }

            foreach (var kvp in layouts)
            {
                var nodeId = kvp.Key;
                var layout = kvp.Value;
                if (model.Nodes.TryGetValue(nodeId, out var nodeDef))
                {
                    // Converts the estimated point width to character units, then adds 20% and 4
                    // characters as padding. Example: a 10-letter Latin name is 65pt, 65 / 5.78 ≈
                    // 11.25, and 11.25 * 1.2 + 4 ≈ 17.5.
                    var nameWidth = (EstimateTextWidthChars(nodeDef.Name) * 1.2) + 4;
                    if (nameWidth > maxTextLenAtDepth[layout.DepthLevel])
                        maxTextLenAtDepth[layout.DepthLevel] = nameWidth;

                    if (nodeDef is ChanceNodeDefinition chance)
                    {
                        foreach (var branch in chance.Branches)
                        {
                            if (!string.IsNullOrEmpty(branch.Name))
                            {
                                // Branch labels are measured in points with fixed margins of
                                // 22.55pt and 12pt, then divided by 5.78 to get a column width.
                                // Example: a 10-letter Latin label gives (22.55 + 65 + 12) / 5.78
                                // ≈ 17.2.
                                var overhangW = (22.55 + EstimateTextWidthPt(branch.Name) + 12.0) / 5.78;
                                if (overhangW > maxTextLenAtDepth[layout.DepthLevel])
                                    maxTextLenAtDepth[layout.DepthLevel] = overhangW;
                            }
                            // A zero value adds nothing here, so zero-valued branches do not widen
                            // the column.
                            if (branch.Value != 0)
                            {
                                var valText = branch.Value.ToString("#,##0.00");
                                // The value width uses the formatted string length plus 5;
                                // 1234567.5 becomes "1,234,567.50", which is 12 characters and
                                // gives 17.
                                var valWidth = (double)valText.Length + 5;
                                if (valWidth > maxTextLenAtDepth[layout.DepthLevel])
                                    maxTextLenAtDepth[layout.DepthLevel] = valWidth;
                            }
                        }
                    }
                    else if (nodeDef is DecisionNodeDefinition decision)
                    {
                        foreach (var option in decision.Options)
                        {
                            if (!string.IsNullOrEmpty(option.Name))
                            {
                                var labelWidth = (22.55 + EstimateTextWidthPt(option.Name) + 12.0) / 5.78;
                                if (labelWidth > maxTextLenAtDepth[layout.DepthLevel])
                                    maxTextLenAtDepth[layout.DepthLevel] = labelWidth;
                            }
                            if (option.Value != 0)
                            {
                                var valText = option.Value.ToString("#,##0.00");
                                var valWidth = (double)valText.Length + 5;
                                if (valWidth > maxTextLenAtDepth[layout.DepthLevel])
                                    maxTextLenAtDepth[layout.DepthLevel] = valWidth;
                            }
                        }
                    }
                }
            }

            // Set uniform column widths per depth level
            for (var depth = 0; depth <= maxDepth; depth++)
            {
                var colIndex = StartColumn + depth * ColumnsPerLevel;

                // A failure on one column only skips that column; the remaining depth levels are
                // still sized.
                try
                {
                    var baseMin = hasNonTerminalAtDepth[depth] ? MinColumnWidth : TerminalColumnWidth;
                    var targetWidth = maxTextLenAtDepth[depth];

                    if (targetWidth < baseMin)
                        targetWidth = baseMin;
                    // Very long labels are capped at 45 characters wide and will overflow or be
                    // clipped in the cell.
                    if (targetWidth > 45.0)
                        targetWidth = 45.0;

                    dynamic col = worksheet.Columns[colIndex];
                    col.ColumnWidth = targetWidth;
                }
                catch { }
            }
        }
        catch { }
    }

    private static List<string> GetChildIds(NodeDefinition nodeDef)
    {
        // Child order follows the order of Branches or Options, and that order sets the vertical
        // order in the layout.
        return nodeDef switch
        {
            ChanceNodeDefinition chance => chance.Branches.Select(b => b.ChildId).ToList(),
            DecisionNodeDefinition decision => decision.Options.Select(o => o.ChildId).ToList(),
            _ => new List<string>()
        };
    }

    private static double EstimateTextWidthPt(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return 0.0;

        double width = 0.0;
        foreach (var c in text)
        {
            // Any character outside the listed CJK, kana, Hangul and full-width ranges is counted
            // at the Latin width, including other scripts and emoji surrogate halves.
            width += IsWideChar(c) ? WideCharWidthPt : LatinCharWidthPt;
        }
        return width;
    }

    private static double EstimateTextWidthChars(string? text)
    {
        // 5.78 is the same point-to-character divisor used for the label widths above, so name and
        // label estimates share one scale.
        return EstimateTextWidthPt(text) / 5.78;
    }

    private static bool IsWideChar(char c)
    {
        // The ranges cover CJK ideographs and radicals, CJK punctuation, kana, compatibility
        // ideographs, Hangul syllables and full-width forms.
        if ((c >= '\u2e80' && c <= '\u9fff') || (c >= '\uf900' && c <= '\ufaff') ||
            (c >= '\u3040' && c <= '\u30ff') || (c >= '\uff00' && c <= '\uffef') ||
            (c >= '\uac00' && c <= '\ud7af') || (c >= '\u3000' && c <= '\u303f'))
        {
            return true;
        }
        return false;
    }
}

/// <summary>
/// Layout information for a single node in the cell grid.
/// Each node occupies 2 rows (name row above + value row below)
/// within a single column at its depth level.
/// </summary>
internal sealed class NodeLayout
{
    /// <summary>
    /// ID of the associated node.
    /// </summary>
    public string NodeId { get; init; } = "";

    /// <summary>
    /// Depth level in the tree (0 = root/leftmost column).
    /// </summary>
    public int DepthLevel { get; init; }

    /// <summary>
    /// Vertical center index (0-based) used for slot assignment algorithm.
    /// </summary>
    public double VerticalCenter { get; init; }

    /// <summary>
    /// Whether the node is rendered in its collapsed state.
    /// </summary>
    public bool IsCollapsed { get; init; }

    /// <summary>
    /// Type of the node.
    /// </summary>
    public NodeType NodeType { get; init; }

    /// <summary>
    /// Expected monetary value for decision options or chance branches.
    /// </summary>
    public double? ExpectedValue { get; set; }

    /// <summary>
    /// Whether this node lies on the optimal value path.
    /// </summary>
    public bool IsOptimalPath { get; set; }

    /// <summary>
    /// Grid row for the name cell (above the value cell).
    /// Each node occupies 2 rows starting here.
    /// </summary>
    public int CellRow { get; init; }

    /// <summary>
    /// Grid column for this node (same as value cell and name cell).
    /// </summary>
    public int CellColumn { get; init; }

    /// <summary>
    /// The row where the node's name (label) is written — the top row.
    /// </summary>
    public int NameCellRow => CellRow;

    /// <summary>
    /// The column where the node's name is written (same column as the node).
    /// </summary>
    public int NameCellColumn => CellColumn;

    /// <summary>
    /// The row where the node's value (probability/payoff) is written — one row below the name row.
    /// </summary>
    public int ValueCellRow => CellRow + 1;

    /// <summary>
    /// The column where the node's value is written (same column as the node).
    /// </summary>
    public int ValueCellColumn => CellColumn;
}
