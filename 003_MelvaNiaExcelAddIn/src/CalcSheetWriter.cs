/*
 * Keeps one row per tree sheet on a very hidden calc worksheet. Each column, listed in a
 * CalcInputMap, holds one of four things: a fixed terminal value, a formula override, a MATCH
 * formula that turns a criterion dropdown label into a zero-based option index, or a live
 * reference to a named cell on the tree sheet. WriteInputTable builds the whole row and points a
 * workbook name at it. UpdateTerminalValue and UpdateCriteriaScore overwrite one cell, and
 * RemoveCalcRange deletes the name and blanks the row. All four derive row and name from the tree
 * sheet name, and most failures are logged or swallowed, not thrown.
 */
namespace MelvaNia.ExcelAddIn;

using System.Linq;
using ExcelDna.Integration;
using MelvaNia.Core;

/// <summary>
/// Writes calc inputs to a hidden _MC_Calc worksheet and creates named ranges.
/// All COM operations are late-bound via dynamic to avoid XL_INTEROP dependency.
/// </summary>
internal static class CalcSheetWriter
{
    /// <summary>
    /// This name also forms the prefix of every range name from GetCalcRangeName and the sheet part
    /// of the RefersTo formula.
    /// </summary>
    private const string CalcSheetName = "_MC_Calc";

    /// <summary>
    /// Gets the range name for a tree sheet's calc row: "MC_Tree" -> "_MC_Calc", "MC_Tree_3" -> "_MC_Calc_3".
    /// </summary>
    public static string GetCalcRangeName(string treeSheetName)
    {
        // Example: "MC_Tree_3" leaves suffix "_3", giving "_MC_Calc_3", while "Budget" gets
        // "_Budget", giving "_MC_Calc_Budget"; the prefix test ignores case.
        var suffix = treeSheetName.StartsWith("MC_Tree", StringComparison.OrdinalIgnoreCase)
            ? treeSheetName["MC_Tree".Length..]
            : "_" + treeSheetName;
        return $"{CalcSheetName}{suffix}";
    }

    /// <summary>
    /// Example: "MC_Tree_3" maps to row 3, while "MC_Tree", a non-numeric or non-positive suffix,
    /// or any other name maps to row 1, so all such sheets use row 1.
    /// </summary>
    private static int GetRowForTree(string treeSheetName)
    {
        if (treeSheetName.StartsWith("MC_Tree_", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(treeSheetName["MC_Tree_".Length..], out int idx)
            && idx > 0)
        {
            return idx;
        }

        return 1;
    }

    /// <summary>
    /// Writes the calc input table for a tree sheet. Creates _MC_Calc sheet if needed.
    /// </summary>
    public static void WriteInputTable(object workbook, string treeSheetName, DecisionTreeModel model, CalcInputMap map)
    {
        // An empty map returns before the calc sheet or any name is created.
        if (map.ColumnCount == 0) return;

        try
        {
            dynamic wb = workbook;
            dynamic calcSheet = GetOrCreateCalcSheet(wb);
            int row = GetRowForTree(treeSheetName);
            string rangeName = GetCalcRangeName(treeSheetName);

            // Clear old formulas
            try
            {
                // Clears ten columns beyond the map's width so cells from an earlier, wider map
                // are blanked; if clearing throws, writing still goes ahead.
                dynamic clearRange = calcSheet.Range[
                    ExcelHelper.CellAddress(row, 1) + ":" + ExcelHelper.CellAddress(row, map.ColumnCount + 10)];
                clearRange.ClearContents();
            }
            catch { }

            // Map index col is written to sheet column col + 1, the same offset the two update
            // methods add to KeyToIndex.
            for (int col = 0; col < map.ColumnCount; col++)
            {
                string rangeKey = map.IndexToNamedRange[col];
                string cellAddr = ExcelHelper.CellAddress(row, col + 1);

                try
                {
                    dynamic cell = calcSheet.Range[cellAddr];
                    // For "MC_V_" keys a non-blank formula override wins; otherwise the terminal
                    // node's value is written.
                    if (rangeKey.StartsWith("MC_V_", StringComparison.Ordinal))
                    {
                        // Check for formula override (e.g., "=E12+F12")
                        if (model.CalcOverrides.TryGetValue(rangeKey, out string? overrideFormula)
                            && !string.IsNullOrWhiteSpace(overrideFormula))
                        {
                            cell.Formula = overrideFormula;
                        }
                        else
                        {
                            // Hardcoded value
                            string nodeId = rangeKey["MC_V_".Length..];
                            // Stays 0 when the node id is unknown or the node is not a terminal.
                            double value = 0;
                            if (model.Nodes.TryGetValue(nodeId, out var node) && node is TerminalNodeDefinition terminal)
                            {
                                value = terminal.Value;
                            }

                            cell.Value2 = value;
                        }
                    }
                    else if (rangeKey.StartsWith("MC_CS_", StringComparison.Ordinal))
                    {
                        // MC_CS_{terminalId}_{criterionId} → find matching option in data validation
                        bool usedNamedList = false;
                        var mcda = model.Settings.Mcda;
                        if (mcda != null)
                        {
                            // The suffix is matched against each criterion id in turn and the
                            // first id it ends with is used, e.g. "t1_cost" matches criterion
                            // "cost"; if one id ends another, criteria order decides.
                            string suffix = rangeKey["MC_CS_".Length..];
                            CriterionDefinition? matchedCriterion = null;
                            foreach (var criterion in mcda.Criteria)
                            {
                                if (suffix.EndsWith($"_{criterion.Id}", StringComparison.Ordinal))
                                {
                                    matchedCriterion = criterion;
                                    break;
                                }
                            }

                            if (matchedCriterion != null && matchedCriterion.Options.Count > 0)
                            {
                                var items = matchedCriterion.Options
                                    .Select(opt => $"\"{matchedCriterion.Name}: {opt}\"")
                                    .ToArray();
                                // Example: criterion "Risk" with options Low and High gives
                                // {"Risk: Low","Risk: High"}; the formula MATCHes the tree sheet's
                                // cell against it and subtracts 1, so "Risk: High" yields 1 and a
                                // blank or unmatched cell yields 0 through IFERROR.
                                string validationList = "{" + string.Join(",", items) + "}";
                                string matchFormula = $"=IFERROR(MATCH('{treeSheetName}'!{rangeKey},{validationList},0)-1,0)";
                                cell.Formula = matchFormula;
                                usedNamedList = true;
                            }
                        }

                        // With no MCDA settings, no matching criterion or no options, the cell
                        // holds the constant 0.
                        if (!usedNamedList)
                        {
                            cell.Value2 = 0;
                        }
                    }
                    else
                    {
                        // Cross-sheet live reference: ='MC_Tree'!MC_TV_terminal1
                        cell.Formula = $"='{treeSheetName}'!{rangeKey}";
                    }
                }
                catch (Exception ex)
                {
                    // A failed cell is logged and the loop moves on to the next column.
                    Diagnostics.Log($"CalcSheetWriter: Failed to write at {cellAddr}: {ex.Message}");
                }
            }

            // Create named range for the calc row
            string firstCell = ExcelHelper.CellAddress(row, 1);
            // The name covers only the mapped columns, not the ten extra cleared ones.
            string lastCell = ExcelHelper.CellAddress(row, map.ColumnCount);
            string rangeFormula = $"='{CalcSheetName}'!{firstCell}:{lastCell}";

            try
            {
                // An existing name is repointed first; if lookup or assignment throws, the catch
                // adds the name instead.
                dynamic names = wb.Names;
                // Try to update existing name
                names.Item(rangeName).RefersTo = rangeFormula;
            }
            catch
            {
                try
                {
                    // Create new name
                    dynamic names = wb.Names;
                    names.Add(Name: rangeName, RefersTo: rangeFormula);
                }
                catch (Exception ex)
                {
                    Diagnostics.Log($"CalcSheetWriter: Failed to create named range '{rangeName}': {ex.Message}");
                }
            }

            // Logged even when some cells failed to write.
            Diagnostics.Log($"CalcSheetWriter: Wrote {map.ColumnCount} input cells for '{treeSheetName}' (range='{rangeName}').");
        }
        catch (Exception ex)
        {
            Diagnostics.LogException(ex, "CalcSheetWriter.WriteInputTable");
        }
    }

    /// <summary>
    /// Updates a single terminal value cell in the calc sheet without full re-write.
    /// </summary>
    public static void UpdateTerminalValue(object workbook, string treeSheetName, string nodeId, double value, CalcInputMap map)
    {
        try
        {
            string key = "TV_" + nodeId;
            // Keys absent from the map return without touching the workbook.
            if (!map.KeyToIndex.TryGetValue(key, out int colIndex)) return;

            dynamic wb = workbook;
            // Looks the sheet up without creating it; if it is missing the indexer throws and the
            // failure is logged.
            dynamic calcSheet = wb.Worksheets[CalcSheetName];
            int row = GetRowForTree(treeSheetName);
            string cellAddr = ExcelHelper.CellAddress(row, colIndex + 1);
            // Writes a constant, replacing whatever formula WriteInputTable put in this cell until
            // the next full write.
            calcSheet.Range[cellAddr].Value2 = value;
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"CalcSheetWriter: UpdateTerminalValue failed for '{nodeId}': {ex.Message}");
        }
    }

    /// <summary>
    /// Updates a single criteria selection cell in the calc sheet.
    /// </summary>
    public static void UpdateCriteriaScore(object workbook, string treeSheetName, string terminalId, string criterionId, int optionIndex, CalcInputMap map)
    {
        try
        {
            string key = $"CS_{terminalId}_{criterionId}";
            if (!map.KeyToIndex.TryGetValue(key, out int colIndex)) return;

            dynamic wb = workbook;
            dynamic calcSheet = wb.Worksheets[CalcSheetName];
            int row = GetRowForTree(treeSheetName);
            string cellAddr = ExcelHelper.CellAddress(row, colIndex + 1);
            // Stored as a double, the same numeric form the MATCH formula yields, and replaces
            // that formula in this cell.
            calcSheet.Range[cellAddr].Value2 = (double)optionIndex;
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"CalcSheetWriter: UpdateCriteriaScore failed for '{terminalId}/{criterionId}': {ex.Message}");
        }
    }

    /// <summary>
    /// Removes the named range and clears the row for the given tree sheet.
    /// </summary>
    public static void RemoveCalcRange(object workbook, string treeSheetName)
    {
        try
        {
            string rangeName = GetCalcRangeName(treeSheetName);
            dynamic wb = workbook;

            // Delete the named range
            try
            {
                // A missing name throws here; ignoring it lets the row still be cleared.
                wb.Names.Item(rangeName).Delete();
            }
            catch { }

            // Clear the row contents
            dynamic calcSheet = wb.Worksheets[CalcSheetName];
            int row = GetRowForTree(treeSheetName);
            string startAddr = ExcelHelper.CellAddress(row, 1);
            // Clears the entire sheet row, not only the mapped columns.
            dynamic rowRange = calcSheet.Range[startAddr].EntireRow;
            rowRange.ClearContents();
        }
        catch { }
    }

    /// <summary>
    /// Any exception from the indexer is taken to mean the sheet does not exist yet.
    /// </summary>
    private static dynamic GetOrCreateCalcSheet(object workbook)
    {
        dynamic wb = workbook;

        try
        {
            dynamic sheet = wb.Worksheets[CalcSheetName];
            return sheet;
        }
        catch
        {
            // Sheet doesn't exist — remember active sheet and create it
            dynamic? previousActive = null;
            try
            {
                // Captured before Add, because adding a worksheet makes the new sheet active.
                previousActive = wb.ActiveSheet;
            }
            catch { }

            dynamic newSheet = wb.Worksheets.Add();
            newSheet.Name = CalcSheetName;
            // Value 2 hides the sheet so it cannot be shown again from Excel's Unhide dialog.
            newSheet.Visible = 2; // xlSheetVeryHidden

            // Restore previous active sheet
            if (previousActive != null)
            {
                // Reactivating the earlier sheet is best effort; a failure leaves the new sheet
                // active.
                try { previousActive.Activate(); } catch { }
            }

            Diagnostics.Log("CalcSheetWriter: Created _MC_Calc sheet.");
            return newSheet;
        }
    }
}
