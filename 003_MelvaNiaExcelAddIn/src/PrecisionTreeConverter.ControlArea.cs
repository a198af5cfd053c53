#if WINDOWS
using Microsoft.Win32;
using MelvaNia.Addin;
#endif

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Converts PrecisionTree decision-tree models into MelvaNia format.
/// </summary>
internal sealed partial class PrecisionTreeConverter
{
    /// <summary>
    /// Locates the first PrecisionTree control area and scans it for formula
    /// references and parameter content using direct COM cell reads.
    /// Returns null when no anchor cell reference is found or the main sheet
    /// cannot be opened.
    /// </summary>
    private ControlAreaData? ExtractControlArea(
        dynamic workbook, dynamic calcSheet, int nodeCount,
        Dictionary<int, PtRawNode> rawNodes)
    {
        // ── Find the main sheet and anchor row ───────────────────────────
        // Main sheet = sheet referenced by the anchor formula in column 1 of each node row.
        string? mainSheetName = null;
        int anchorRow = int.MaxValue;

        for (int nodeId = 1; nodeId <= nodeCount; nodeId++)
        {
            int sheetRow = 10 + nodeId;
            try
            {
                dynamic cell = calcSheet.Cells[sheetRow, 1];
                bool hasFormula = false;
                try { hasFormula = (bool)cell.HasFormula; } catch { }
                if (hasFormula)
                {
                    string formula = (string)cell.Formula;
                    var (sheetRef, row) = ParseAnchorFormula(formula);
                    if (sheetRef != null)
                    {
                        if (mainSheetName == null) mainSheetName = sheetRef;
                        if (row > 0 && row < anchorRow) anchorRow = row;
                    }
                }
            }
            catch { }
        }

        if (mainSheetName == null)
        {
            Diagnostics.Log("PrecisionTreeConverter: No anchor cell references found — no control area to extract.");
            return null;
        }

        dynamic? mainSheet;
        try   { mainSheet = workbook.Worksheets[mainSheetName]; }
        catch { Diagnostics.Log($"PrecisionTreeConverter: Could not find main sheet '{mainSheetName}'."); return null; }

        // Scan start: three rows above the anchor row.
        int scanStart = anchorRow < int.MaxValue && anchorRow > 3
            ? anchorRow - 3 : 0;

        if (scanStart == 0)
        {
            // Derive from the last non-blank row within the first 30 rows (columns A–J),
            // stopping after three consecutive blank rows.
            int lastDataRow = 0;
            for (int r = 1; r <= 30; r++)
            {
                bool blank = true;
                for (int c = 1; c <= 10; c++)
                {
                    string txt = ReadCellText(mainSheet!, r, c);
                    if (!string.IsNullOrWhiteSpace(txt)) { blank = false; break; }
                }
                if (blank) { if (++lastDataRow >= 3) break; continue; }
                lastDataRow = 0;
                scanStart = r;
            }
        }

        // ── Cell range scan ───────────────────────────────────────────────
        var cells = new List<ControlAreaCell>();

        if (scanStart > 0)
        {
            for (int row = 1; row <= scanStart; row++)
            {
                for (int col = 1; col <= 26; col++)
                {
                    try
                    {
                        dynamic cellObj = mainSheet!.Cells[row, col];
                        object val = cellObj.Value2;
                        if (val == null) continue;

                        string? formula = null;
                        try { if ((bool)cellObj.HasFormula) formula = (string)cellObj.Formula; } catch { }
                        cells.Add(new ControlAreaCell(row, col, val, formula));
                    }
                    catch { /* individual cell read failure – skip */ }
                }
            }
        }

        // ── Defined-name references ───────────────────────────────────────
        var namedRefs = new List<SourceNamedRange>();

        // Workbook-level defined names
        try
        {
            dynamic wbNames = workbook.Names;
            foreach (var obj in (System.Collections.IEnumerable)wbNames)
            {
                try
                {
                    dynamic n = obj;
                    string name = (string)n.Name;
                    string refersTo = (string)n.RefersTo;

                    if (name.StartsWith("MC_", StringComparison.OrdinalIgnoreCase)) continue;
                    if (name.StartsWith("_", StringComparison.Ordinal)) continue;
                    if (!refersTo.Contains(mainSheetName, StringComparison.OrdinalIgnoreCase)) continue;

                    namedRefs.Add(new SourceNamedRange(name, refersTo));
                    Diagnostics.Log($"PrecisionTreeConverter: Found named range '{name}' → '{refersTo}'");
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"PrecisionTreeConverter: Error reading workbook names — {ex.Message}");
        }

        // ── Per-node formula extraction ───────────────────────────────────
        // Read value/probability formulas (columns 10/11) for each node row,
        // falling back to the non-numeric text in columns 4/5.
        var branchFormulas = new List<BranchFormula>();
        for (int nodeId = 1; nodeId <= nodeCount; nodeId++)
        {
            if (!rawNodes.TryGetValue(nodeId, out var raw)) continue;

            int sheetRow = 10 + nodeId;

            string? valFormula  = ReadFormulaViaReference(calcSheet, mainSheet!, sheetRow, 10);
            string? probFormula = ReadFormulaViaReference(calcSheet, mainSheet!, sheetRow, 11);

            if (valFormula == null)
            {
                string valueText = ReadCellText(calcSheet, sheetRow, 4);
                if (!string.IsNullOrWhiteSpace(valueText) && !IsNumericString(valueText))
                    valFormula = valueText.StartsWith("=") ? valueText : "=" + valueText;
            }

            if (probFormula == null)
            {
                string probabilityText = ReadCellText(calcSheet, sheetRow, 5);
                if (!string.IsNullOrWhiteSpace(probabilityText) && !IsNumericString(probabilityText))
                    probFormula = probabilityText.StartsWith("=") ? probabilityText : "=" + probabilityText;
            }

            if (valFormula != null || probFormula != null)
            {
                branchFormulas.Add(new BranchFormula(nodeId, raw.ParentId, valFormula, probFormula));
                Diagnostics.Log($"PrecisionTreeConverter: Node {nodeId} (parent={raw.ParentId}) — " +
                                $"valFormula='{valFormula}', probFormula='{probFormula}'");
            }
        }

        if (cells.Count == 0 && namedRefs.Count == 0 && branchFormulas.Count == 0)
        {
            // Still return the anchor sheet name even without extracted content.
            if (mainSheetName != null)
                return new ControlAreaData(cells, namedRefs, branchFormulas, 0, mainSheetName);

            Diagnostics.Log("PrecisionTreeConverter: No control area content found.");
            return null;
        }

        return new ControlAreaData(cells, namedRefs, branchFormulas, scanStart, mainSheetName);
    }
}
