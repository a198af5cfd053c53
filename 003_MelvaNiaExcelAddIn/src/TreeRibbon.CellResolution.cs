/*
 * Maps a worksheet cell to the tree-model parameter bound to it by scanning the active workbook's
 * defined names whose short name starts with MC_ and whose reference equals the sheet-qualified
 * cell. The prefix picks the result: MC_V_ and MC_N_ return the rest of the name as the node key,
 * while MC_BP_ and MC_BV_ split the rest into parent and child parts and look up the branch or
 * option name in the active model held by TreeInteractionManager. A small disposable handle stops
 * and disposes a timer at most once.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn
{
    public sealed partial class TreeRibbon : ExcelRibbon
    {
        private readonly SheetProtectionManager _protectionManager =
            new SheetProtectionManager();

        private static readonly IntPtr DPI_AWARENESS_CONTEXT_SYSTEM_AWARE = new IntPtr(-2);

        /// <summary>
        /// Resolves a cell address to the tree parameter it is bound to.
        /// Checks MC_ named cells for matching addresses.
        /// </summary>
        internal static (string NodeKey, string ParamType)? ResolveCellToTreeParam(string cellAddress)
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                if (app == null) return null;

                dynamic wb = app.ActiveWorkbook;
                if (wb == null) return null;
                dynamic ws = app.ActiveSheet;

                string sheetName = (string)(ws?.Name ?? "");

                // Qualify the cell address with sheet name to avoid ambiguity
                // when cells with the same address exist on different sheets.
                string clean = cellAddress.Replace("$", "");
                // For "$B$4" on sheet Inputs this gives "Inputs!B4"; an input of "'My Sheet'!$B$4"
                // becomes "My Sheet!B4", the same form the name references are reduced to below.
                string qualifiedCell = clean.Contains("!") ? StripSheetQuotes(clean) : sheetName + "!" + clean;

                // Check MC_ named cells for a match
                dynamic names = wb.Names;
                foreach (dynamic name in names)
                {
                    // A failure on one name, such as a reference that cannot be read, only skips
                    // that name and the scan goes on.
                    try
                    {
                        string nameStr = ((string)name.Name);
                        // A sheet-scoped name arrives as "Sheet!MC_...", so its scope prefix is
                        // cut off before the prefix test; workbook-level names have no '!'.
                        string shortName = nameStr.Contains("!")
                            ? nameStr.Substring(nameStr.IndexOf('!') + 1)
                            : nameStr;
                        if (!shortName.StartsWith("MC_", StringComparison.OrdinalIgnoreCase))
                            continue;

                        // If name.RefersTo is a literal value (not =SheetName!$Addr),
                        // RefersToRange throws "cannot be set up on a reference that is not a range".
                        string refStr = name.RefersTo?.ToString() ?? "";
                        string refClean = refStr.Replace("$", "");
                        // "=Inputs!$B$4" ends up as "Inputs!B4" after the dollar signs and the
                        // leading '=' are removed.
                        if (refClean.StartsWith("=")) refClean = refClean.Substring(1);
                        // A quoted sheet name, as in "'My Sheet'!B4", is compared without its quotes.
                        refClean = StripSheetQuotes(refClean);
                        if (!string.Equals(refClean, qualifiedCell, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Value parameters
                        if (shortName.StartsWith("MC_V_", StringComparison.OrdinalIgnoreCase))
                            return (shortName.Substring(5), "value");
                        // If the branch cannot be resolved, no later prefix matches either, so the
                        // scan moves on to the next name.
                        if (shortName.StartsWith("MC_BP_", StringComparison.OrdinalIgnoreCase))
                        {
                            // MC_BP_{parentEssential}_{childEssential}
                            var bp = SplitAndResolveBranch(shortName.Substring(6), "probability");
                            if (bp != null) return bp;
                        }
                        if (shortName.StartsWith("MC_BV_", StringComparison.OrdinalIgnoreCase))
                        {
                            var bv = SplitAndResolveBranch(shortName.Substring(6), "value");
                            if (bv != null) return bv;
                        }
                        if (shortName.StartsWith("MC_N_", StringComparison.OrdinalIgnoreCase))
                            return (shortName.Substring(5), "name");
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Any failure outside the per-name block, such as no reachable Excel application,
                // is logged and the method returns null.
                Diagnostics.Log($"ResolveCellToTreeParam('{cellAddress}') failed: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Unquotes a leading quoted sheet name and turns doubled quotes back into single ones:
        /// "'My Sheet'!B4" has "'!" at 9, giving "My Sheet" plus "!B4". Addresses that do not start
        /// with a quote pass through unchanged.
        /// </summary>
        private static string StripSheetQuotes(string address)
        {
            int bang = address.LastIndexOf("'!", StringComparison.Ordinal);
            if (!address.StartsWith("'") || bang < 1) return address;
            return address.Substring(1, bang - 1).Replace("''", "'") + address.Substring(bang + 1);
        }

        /// <summary>
        /// Finds the parent node in the active model, then matches childId exactly against a chance
        /// node's branches or a decision node's options. A missing model, an unknown parent,
        /// another node type, no match or any exception all give null.
        /// </summary>
        private static string? GetBranchNameByChildId(string parentId, string childId)
        {
            try
            {
                var activeModel = TreeInteractionManager.Instance.ActiveModel;
                if (activeModel == null) return null;

                NodeDefinition? parent;
                if (!activeModel.Nodes.TryGetValue(parentId, out parent)) return null;

                if (parent is ChanceNodeDefinition chanceNode)
                    return chanceNode.Branches.FirstOrDefault(b => b.ChildId == childId)?.Name;

                if (parent is DecisionNodeDefinition decNode)
                    return decNode.Options.FirstOrDefault(o => o.ChildId == childId)?.Name;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Splits rest ({parentEssential}_{childEssential}) and resolves childEssential to a branch name.
        /// Tries each underscore as the split point, shortest-parentEssential first (leftmost split).
        /// </summary>
        private static (string NodeKey, string ParamType)? SplitAndResolveBranch(
            string rest, string paramType)
        {
            // The bounds keep both parts non-empty. For "A_B_C" it tries parent "A" with child
            // "B_C", then parent "A_B" with child "C"; the first split whose child resolves wins
            // and yields ParamType such as "probability:High".
            for (int i = 1; i < rest.Length - 1; i++)
            {
                if (rest[i] != '_') continue;
                string parentEssential = rest.Substring(0, i);
                string childEssential  = rest.Substring(i + 1);
                string? branchName = GetBranchNameByChildId(parentEssential, childEssential);
                if (branchName != null)
                    return (parentEssential, paramType + ":" + branchName);
            }
            return null;
        }

        private sealed class SelectionMonitorHandle : IDisposable
        {
            private Timer? _timer;

            public SelectionMonitorHandle(Timer timer)
            {
                _timer = timer;
            }

            public void Dispose()
            {
                var timer = _timer;
                // The field is cleared before the timer is stopped, so a second Dispose call finds
                // null and does nothing.
                _timer = null;
                if (timer != null)
                {
                    timer.Stop();
                    timer.Dispose();
                }
            }
        }
    }
}
