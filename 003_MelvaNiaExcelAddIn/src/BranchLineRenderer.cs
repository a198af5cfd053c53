using System.Drawing;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Draws the tree's lines as Excel shapes: the entry line into the root under the clickable tree
/// name, and for each branch a short fan from the parent node to the child's row, then a straight
/// run along that row to the child node, under the clickable branch name. Lines run along the
/// bottom border of a node's first row, where the node shapes are centred. Every shape name starts
/// with MC_, so ShapeRegistry.ClearAll removes them on the next render.
/// </summary>
internal sealed class BranchLineRenderer
{
    /// <summary>Node shapes sit this far inside their cell and are this wide (TreeShapeRenderer).</summary>
    private const double NodeInset = 0.75;
    private const double NodeWidth = 13.5;

    /// <summary>Where the fan ends and the branch label starts, from the parent column's left edge (TreeLayoutEngine sizes columns for it).</summary>
    private const double LabelOffset = 22.55;

    private const double LabelCharWidth = 6.5;

    public void DrawEntryLine(dynamic worksheet, NodeLayout root, TreeColorScheme scheme, string? treeName)
    {
        try
        {
            dynamic rootCell = worksheet.Range[ExcelHelper.CellAddress(root.CellRow, root.CellColumn)];
            double top = rootCell.Top, height = rootCell.Height;
            double x1 = (double)rootCell.Left + NodeInset;
            // The line starts at the left edge of the gutter column before the root.
            double x0 = root.CellColumn > 1
                ? (double)worksheet.Range[ExcelHelper.CellAddress(root.CellRow, root.CellColumn - 1)].Left
                : 0;

            AddLine(worksheet, "MC_EntryLine", x0, top + height, x1, top + height,
                root.IsOptimalPath ? scheme.OptimalBranchLine : scheme.NonOptimalBranchLine,
                root.IsOptimalPath ? scheme.OptimalBranchWeight : scheme.NonOptimalBranchWeight);

            if (!string.IsNullOrWhiteSpace(treeName))
            {
                dynamic label = AddLabel(worksheet, "MC_TreeName", treeName!, x0, top, x1 - x0, height, "MC_OnTreeNameClick");
                label.TextFrame2.TextRange.Font.Bold = -1; // msoTrue
            }
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"BranchLineRenderer.DrawEntryLine: {ex.Message}");
        }
    }

    public void DrawBranch(dynamic worksheet, NodeLayout parent, NodeLayout child, string branchName,
        bool isOptimal, TreeColorScheme scheme, ShapeRegistry registry)
    {
        try
        {
            dynamic parentCell = worksheet.Range[ExcelHelper.CellAddress(parent.CellRow, parent.CellColumn)];
            dynamic childCell = worksheet.Range[ExcelHelper.CellAddress(child.CellRow, child.CellColumn)];
            double parentLeft = parentCell.Left;
            double parentY = (double)parentCell.Top + (double)parentCell.Height;
            double childTop = childCell.Top, childHeight = childCell.Height;
            double childY = childTop + childHeight;
            double fanEnd = parentLeft + LabelOffset;
            double childX = (double)childCell.Left + NodeInset;

            var color = isOptimal ? scheme.OptimalBranchLine : scheme.NonOptimalBranchLine;
            float weight = isOptimal ? scheme.OptimalBranchWeight : scheme.NonOptimalBranchWeight;
            string key = parent.NodeId + "_" + child.NodeId;

            AddLine(worksheet, registry.CreateSafeName("BF_" + key), parentLeft + NodeInset + NodeWidth, parentY, fanEnd, childY, color, weight);
            AddLine(worksheet, registry.CreateSafeName("BL_" + key), fanEnd, childY, childX, childY, color, weight);

            // The label covers only its text, so the probability cell right of it stays clickable.
            // BranchLabelClickCommand finds the branch through the "BN_" registry entry.
            string labelName = registry.CreateSafeName("BN_" + key);
            double width = Math.Min(childX - fanEnd, branchName.Length * LabelCharWidth + 12);
            AddLabel(worksheet, labelName, branchName, fanEnd, childTop, width, childHeight, "MC_OnBranchLabelClick");
            registry.Register("BN_" + key, labelName);
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"BranchLineRenderer.DrawBranch {parent.NodeId}->{child.NodeId}: {ex.Message}");
        }
    }

    public static int ColorToRgb(Color color) => ExcelHelper.ColorToRgb(color);

    private static void AddLine(dynamic worksheet, string name, double x0, double y0, double x1, double y1, Color color, float weight)
    {
        dynamic line = worksheet.Shapes.AddLine((float)x0, (float)y0, (float)x1, (float)y1);
        line.Name = name;
        line.Line.ForeColor.RGB = ColorToRgb(color);
        line.Line.Weight = weight;
        line.Placement = 2; // Move but don't size with cells
        line.Locked = true;
    }

    private static dynamic AddLabel(dynamic worksheet, string name, string text, double left, double top, double width, double height, string onAction)
    {
        dynamic box = worksheet.Shapes.AddTextbox(1, (float)left, (float)top, (float)width, (float)height); // msoTextOrientationHorizontal
        box.Name = name;
        box.Fill.Visible = 0; // msoFalse: transparent, borderless
        box.Line.Visible = 0;
        dynamic range = box.TextFrame2.TextRange;
        range.Text = text;
        range.Font.Size = 8;
        range.Font.Fill.ForeColor.RGB = ColorToRgb(TreeColorScheme.ValueTextColor);
        box.Placement = 2;
        box.Locked = true;
        box.OnAction = onAction;
        return box;
    }
}
