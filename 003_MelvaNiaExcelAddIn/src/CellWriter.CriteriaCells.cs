/*
 * For one terminal node, writes one cell per MCDA criterion in a column below the node's layout
 * position, showing "criterion name: option" with the stored selection. Each cell gets small navy
 * centered text and a list-validation dropdown whose entries use the same "name: option" form, so
 * any pick keeps the label. Each cell is registered as a named range. Failures are logged per
 * criterion so the remaining criteria are still written.
 */
using System;
using System.Linq;
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

internal sealed partial class CellWriter
{
    public void WriteCriteriaCells(object worksheet, string terminalId, TerminalNodeDefinition terminal, NodeLayout layout, McdaSettings mcda)
    {
        var criteria = mcda.Criteria;
        var selections = terminal.CriteriaScores?.Selections;

        for (var i = 0; i < criteria.Count; i++)
        {
            var criterion = criteria[i];
            // Criteria stack downward starting two rows below the node's cell row; with CellRow 5,
            // criterion 0 lands on row 7 and criterion 1 on row 8.
            var row = layout.CellRow + 2 + i;
            var col = layout.CellColumn;

            var address = ExcelHelper.CellAddress(row, col);

            try
            {
                dynamic ws = worksheet;
                var cell = ws.Range[address];

                string selectedValue = null;
                if (selections != null)
                {
                    // A criterion missing from the selections map leaves selectedValue null, so it
                    // falls through to the default below.
                    selections.TryGetValue(criterion.Id, out selectedValue);
                }
                if (selectedValue == null)
                {
                    // With no stored selection the first option is shown; a criterion with no
                    // options shows "Name: ".
                    selectedValue = criterion.Options.Count > 0 ? criterion.Options[0] : "";
                }

                cell.Value2 = criterion.Name + ": " + selectedValue;
                cell.Font.Size = 7;
                cell.Font.Name = "Arial";
                cell.Font.Color = ExcelHelper.ColorToRgb(System.Drawing.Color.FromArgb(0, 0, 128));
                cell.HorizontalAlignment = -4108; // xlCenter

                var optionStrings = criterion.Options
                    .Select(opt => criterion.Name + ": " + opt)
                    .ToArray();
                var csv = string.Join(",", optionStrings);

                // Any existing validation is removed first so Add starts from a clean cell; the
                // error when none exists is ignored.
                try { cell.Validation.Delete(); } catch { }

                try
                {
                    // Options go inline only when the joined list fits in 255 characters and no
                    // entry contains a comma, since commas separate the list items.
                    if (csv.Length <= 255 && !optionStrings.Any(s => s.Contains(',')))
                    {
                        cell.Validation.Add(
                            Type: 3,           // xlValidateList
                            AlertStyle: 1,     // xlValidAlertStop
                            Formula1: csv);
                    }
                    else
                    {
                        // Long or comma-containing lists are written into rows 1 to n of column
                        // 100 + i, so criterion 2 uses column 102.
                        var helperColumn = 100 + i;
                        for (var idx = 0; idx < optionStrings.Length; idx++)
                        {
                            var helperCell = ExcelHelper.CellAddress(idx + 1, helperColumn);
                            ws.Range[helperCell].Value2 = optionStrings[idx];
                        }

                        try
                        {
                            ws.Columns[helperColumn].Hidden = true;
                        }
                        catch { }

                        var startCell = ExcelHelper.CellAddress(1, helperColumn);
                        var endRow = ExcelHelper.CellAddress(optionStrings.Length, helperColumn);
                        var rangeRef = "=" + startCell + ":" + endRow;

                        cell.Validation.Add(
                            Type: 3,
                            AlertStyle: 1,
                            Formula1: rangeRef);
                    }

                    cell.Validation.InCellDropdown = true;
                    cell.Validation.ShowError = true;
                    cell.Validation.ErrorTitle = "Invalid Selection";
                    cell.Validation.ErrorMessage = "Please select a valid option for " + criterion.Name + ".";
                }
                catch (Exception ex)
                {
                    // A validation failure still leaves the cell text written and the named range
                    // added below.
                    Diagnostics.Log("CellWriter.WriteCriteriaCells: Validation for '" + criterion.Name + "' failed: " + ex.Message);
                }

                // The name joins the prefix, the terminal id and the criterion id, so each
                // terminal-criterion pair gets its own name.
                var namedRangeName = CriteriaScorePrefix + terminalId + "_" + criterion.Id;
                TryAddNamedRange(ws, namedRangeName, address);
            }
            catch (Exception ex)
            {
                Diagnostics.Log("CellWriter.WriteCriteriaCells: Cell write failed for criterion '" + criterion.Name + "': " + ex.Message);
            }
        }
    }
}
