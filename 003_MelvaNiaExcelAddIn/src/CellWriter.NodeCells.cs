/*
 * Styles the worksheet cells for one node of a tree layout and registers a named range for each
 * cell. A terminal node gets two cells in one column: a probability cell on top and a value cell
 * one row below. Both are cleared, styled and given calculated number formats. Any other node gets
 * a name cell showing node.Name and a cleared value cell, each at positions taken from the layout.
 * Any exception is swallowed.
 */
using System;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

internal sealed partial class CellWriter
{
    public void WriteNodeCells(dynamic worksheet, string nodeId, NodeDefinition node, NodeLayout layout)
    {
        try
        {
            if (node is TerminalNodeDefinition)
            {
                var dataTextColor = ExcelHelper.ColorToRgb(DataTextColor);

                var probAddress = ExcelHelper.CellAddress(layout.CellRow, layout.CellColumn);
                var valueAddress = ExcelHelper.CellAddress(layout.CellRow + 1, layout.CellColumn);
                // The range spans both cells, e.g. CellRow 5 gives rows 5 and 6 of CellColumn, so
                // font and alignment are set once for the pair.
                var valueRange = worksheet.Range[$"{probAddress}:{valueAddress}"];

                valueRange.Value2 = "";
                dynamic valueFont = valueRange.Font;
                valueFont.Size = 8;
                valueFont.Name = "Arial";
                valueFont.Bold = false;
                valueFont.Color = dataTextColor;
                // -4108 is Excel's center value for HorizontalAlignment.
                valueRange.HorizontalAlignment = -4108;

                var probCell = worksheet.Range[probAddress];
                probCell.NumberFormat = CalculatedProbFmt;

                var valueCell = worksheet.Range[valueAddress];
                valueCell.NumberFormat = CalculatedValueFmt;

                // Names are the prefix plus nodeId, so the value cell is reachable under the same
                // ValuePrefix name whichever branch wrote it.
                TryAddNamedRange(worksheet, NodeProbPrefix + nodeId, probAddress);
                TryAddNamedRange(worksheet, ValuePrefix + nodeId, valueAddress);
                // Returning here keeps the name and value formatting below from also being applied
                // to terminal nodes.
                return;
            }

            var nodeNameTextColor = ExcelHelper.ColorToRgb(NodeNameTextColor(layout.NodeType));
            var dataTextColorF = ExcelHelper.ColorToRgb(DataTextColor);

            var nameAddress = ExcelHelper.CellAddress(layout.NameCellRow, layout.NameCellColumn);
            var valueAddressF = ExcelHelper.CellAddress(layout.ValueCellRow, layout.ValueCellColumn);
            // Shared font settings cover the whole rectangle between the name and value cells,
            // including any cells between them.
            var labelRange = worksheet.Range[$"{nameAddress}:{valueAddressF}"];

            dynamic labelFont = labelRange.Font;
            labelFont.Size = 8;
            labelFont.Name = "Arial";
            labelRange.HorizontalAlignment = -4108;

            var nameCell = worksheet.Range[nameAddress];
            nameCell.Value2 = node.Name;
            dynamic nameFont = nameCell.Font;
            nameFont.Bold = false;
            nameFont.Color = nodeNameTextColor;
            nameCell.IndentLevel = 2;

            TryAddNamedRange(worksheet, NamePrefix + nodeId, nameAddress);

            var valueCellF = worksheet.Range[valueAddressF];
            valueCellF.Value2 = "";
            dynamic valueFontF = valueCellF.Font;
            valueFontF.Bold = false;
            valueFontF.Color = dataTextColorF;
            valueCellF.NumberFormat = CalculatedValueFmt;

            TryAddNamedRange(worksheet, ValuePrefix + nodeId, valueAddressF);
        }
        catch
        {
            // Single-cell write failure should not abort the entire rebuild
        }
    }
}
