using System;

namespace MelvaNia.ExcelAddIn
{
    /// <summary>
    /// Converts a PrecisionTree Model Sheet (PTModelSheet by Palisade) to a MelvaNia .mc file.
    ///
    /// The workbook has two sheets:
    ///   Model Sheet (calc, hidden) — contains all node formulas in a regular column/row grid
    ///   Main Sheet (visible)       — user-visible format cells whose formulas are
    ///                                ="CalcSheetName"!rc  references pointing back to the calc cells
    ///
    /// Node addresses on the calc sheet follow the rule:
    ///   Depth-d node,   sibling index s  →  formula at row (10+s), col (d+1)
    ///   Balance-d node, sibling index s  →  formula at row (10+s), col (d+2)
    ///
    /// This rule was derived by comparing node internal IDs against calc sheet rows.
    /// </summary>
    internal sealed partial class PrecisionTreeConverter
    {
        // -----------------------------------------------------------------
        // Anchor-reference helpers (used when direct reading fails, e.g. after PT save)
        // -----------------------------------------------------------------

        /// <summary>
        /// Parses a formula like ="DecisionTreeCalcSheet"!E13 or ='Calc Sheet 1'!A5
        /// and returns (sheet name without quotes/leading =, row number).
        /// Returns (null, 0) if the format is not recognised.
        /// </summary>
        private static (string? calcSheetName, int row) ParseAnchorFormula(string? formula)
        {
            if (string.IsNullOrWhiteSpace(formula)) return (null, 0);
            // Only leading '=' characters are removed; whitespace before them would stay.
            string f = formula.TrimStart('=');                        // strip leading =

            int bangIdx = f.IndexOf('!');
            if (bangIdx < 0) return (null, 0);

            // Trim removes every leading and trailing apostrophe, so 'Calc Sheet 1' becomes Calc
            // Sheet 1. A name that contains a doubled apostrophe keeps the inner pair.
            string sheetPart = f.Substring(0, bangIdx).Trim('\'');    // strip quotes
            string cellPart  = f.Substring(bangIdx + 1);

            // Extract the trailing run of digits from the cell reference as the row number
            int    row = 0;
            string digs = "";
            // Scanning right to left collects only the last digit run: "E13" gives 13, and "$B$7"
            // gives 7. A cell part with no digits leaves the row at 0 with the sheet name still
            // returned.
            for (int i = cellPart.Length - 1; i >= 0; i--)
            {
                if (char.IsDigit(cellPart[i])) digs = cellPart[i] + digs;
                else if (digs.Length > 0) break;
            }
            // If the digits overflow int, TryParse fails and sets row to 0.
            int.TryParse(digs, out row);

            return (sheetPart, row);
        }

        private static bool IsNumericString(string? s) =>
            !string.IsNullOrWhiteSpace(s) &&
            double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _);

        /// <summary>
        /// Reads a formula via the Main Sheet reference approach.
        /// The calc cell holds a reference "=Sheet!Cell"; the cell address after the '!'
        /// is looked up on the Main Sheet and that cell's formula is returned.
        /// Returns the resolved formula or null on failure.
        /// </summary>
        private static string? ReadFormulaViaReference(object calcSheet, object mainSheet,
            int calcRow, int calcCol)
        {
            try
            {
                dynamic calcCell = ((dynamic)calcSheet).Cells[calcRow, calcCol];
                bool calcHasFormula = false;
                // HasFormula may throw, or return a non-bool for a multi-cell or merged range.
                // Either case counts as no formula.
                try { calcHasFormula = (bool)calcCell.HasFormula; } catch { }
                if (!calcHasFormula) return null;

                string calcFormula = (string)calcCell.Formula;
                int bangIdx = calcFormula.IndexOf('!');
                if (bangIdx < 0) return null;

                // Everything after the first '!' is used as the address, so any trailing
                // expression or a second reference goes to Range as-is. An invalid address throws
                // and ends in null.
                string refCell = calcFormula.Substring(bangIdx + 1);
                try
                {
                    // Only the address part of the reference is used; it is always looked up on
                    // mainSheet, whatever sheet the formula named.
                    dynamic mainRef = ((dynamic)mainSheet).Range[refCell];
                    bool mainHasFormula = false;
                    try { mainHasFormula = (bool)mainRef.HasFormula; } catch { }
                    if (!mainHasFormula) return null;

                    string resolved = (string)mainRef.Formula;
                    // Only a formula string beginning with '=' is accepted; anything else falls
                    // through to null.
                    if (!string.IsNullOrWhiteSpace(resolved) && resolved.StartsWith("="))
                        return resolved;
                }
                catch { }
            }
            catch { }
            return null;
        }

        // -----------------------------------------------------------------
        // Model Name lookup
        // -----------------------------------------------------------------

        /// <summary>
        /// Scans the first column of the calc sheet at rows 11 .. 10 + nodeCount and
        /// returns the sheet name referenced by the first cell there that holds a formula.
        /// </summary>
        private static string? FindModelSheetName(object calcSheet, int nodeCount)
        {
            // Rows are 11 through 10 + nodeCount, matching the calc-sheet rule of row 10 + sibling
            // index. A nodeCount of zero or less returns null without reading any cell.
            for (int s = 1; s <= nodeCount; s++)
            {
                int modelNameRow = 10 + s;
                try
                {
                    dynamic cell = ((dynamic)calcSheet).Cells[modelNameRow, 1];
                    bool hasF = false;
                    try { hasF = (bool)cell.HasFormula; } catch { }
                    if (hasF)
                    {
                        // The row from the parse is ignored. Any cell whose formula has a '!'
                        // yields its sheet part, even if that part is empty.
                        var (sheet, _) = ParseAnchorFormula((string)cell.Formula);
                        if (sheet != null) return sheet;
                    }
                }
                catch { }
            }
            return null;
        }

        // -----------------------------------------------------------------
        // Helpers
        // -----------------------------------------------------------------

        /// <summary>
        /// PrecisionTree sets node-results cell formats to the literal string "Automatic" instead
        /// of a real Excel number-format code. Passing this through to MelvaNia's
        /// ApplyDisplayFormat corrupts the same-row formula-result cells via
        /// Range.set_NumberFormat(InteropServices.Missing.Value). We treat the sentinel as "unset"
        /// so the caller's default formats apply.
        /// </summary>
        private static string? SanitizeFormatString(string? format)
        {
            if (string.IsNullOrWhiteSpace(format)) return null;
            // The comparison ignores case and does not trim, so " Automatic" with surrounding
            // spaces passes through unchanged.
            if (format.Equals("Automatic",  StringComparison.OrdinalIgnoreCase) ||
                format.Equals("<NF>",       StringComparison.OrdinalIgnoreCase))
            {
                Diagnostics.Log($"PrecisionTreeConverter: Ignoring PrecisionTree format sentinel '{format}', using MelvaNia default.");
                return null;
            }
            // Every other non-blank format is returned verbatim without validation.
            return format;
        }

        // -----------------------------------------------------------------
        // FindCalcSheet — finds the hidden PTModelSheet in an open workbook
        // -----------------------------------------------------------------

        /// <summary>
        /// Iterate worksheets and return the first one whose Name starts with
        /// <paramref name="prefix"/> (case-insensitive).  PrecisionTree creates
        /// "DecisionTreeCalcSheet" (2017/2018) or "Calc Sheet 1" (2019+).
        /// Returns null if none found.
        /// </summary>
        private static dynamic? FindCalcSheet(dynamic workbook, string prefix)
        {
            try
            {
                int count = (int)workbook.Worksheets.Count;
                // Excel collections are 1-based. Iteration follows sheet order, so the first
                // prefix match wins when more than one sheet matches.
                for (int i = 1; i <= count; i++)
                {
                    dynamic ws = workbook.Worksheets[i];
                    string name = (string)ws.Name;
                    if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return ws;
                }
            }
            catch (Exception ex)
            {
                // Any COM failure is logged and reported as not found rather than propagated.
                Diagnostics.Log($"PrecisionTreeConverter.FindCalcSheet: {ex.Message}");
            }
            return null;
        }
    }
}
