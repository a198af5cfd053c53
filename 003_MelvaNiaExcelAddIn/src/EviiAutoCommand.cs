/*
 * Reads a JSON test description, finds the named chance node in the compiled active tree, and
 * builds a states-by-signals likelihood matrix into a TestSpecification. It then computes EVII and
 * renders the MC_EVII sheet, logging the outcome. The static Excel command wraps the instance
 * method so any exception is logged rather than raised in Excel. Each input problem is logged and
 * ends the run before anything is rendered.
 */
using System.Linq;
using System.Text.Json;
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn
{
    /// <summary>
    /// Headless EVII entry point for programmatic verification. Resolves the
    /// chance node by NAME against the compiled active model, builds a
    /// <see cref="TestSpecification"/> from a JSON test input, and writes the
    /// <c>MC_EVII</c> sheet as the ribbon command does, without showing a
    /// notification.
    /// </summary>
    public sealed class EviiAutoCommand
    {
        [ExcelCommand(
            Name = "MC_EVII_Auto",
            Description = "MelvaNia: Compute EVII for the active tree from a JSON test spec and write the MC_EVII sheet.")]
        public static void RunEviiAuto(string specJson)
        {
            // Exceptions from JsonDocument.Parse, from JSON accessors on wrong value kinds, or
            // from Validate all end up in this log line.
            try { new EviiAutoCommand().ExecuteHeadless(specJson); }
            catch (System.Exception ex) { Diagnostics.Log("EviiAutoCommand (auto): " + ex.Message); }
        }

        private void ExecuteHeadless(string specJson)
        {
            if (string.IsNullOrWhiteSpace(specJson)) { Diagnostics.Log("EviiAutoCommand: empty test specification."); return; }

            var tree = TreeInteractionManager.Instance.ActiveModel;
            if (tree == null) { Diagnostics.Log("EviiAutoCommand: no active model."); return; }
            // EVII is skipped for MCDA models, so those runs only log and return.
            if (tree.Settings.CalculationMethod == CalculationMethod.Mcda)
            {
                Diagnostics.Log("EviiAutoCommand: EVII is not defined for MCDA models.");
                return;
            }

            // The using declaration disposes the parsed document when the method returns, after
            // all elements have been read.
            using var doc = JsonDocument.Parse(specJson);
            var root = doc.RootElement;

            if (!root.TryGetProperty("chanceNode", out var cn) || string.IsNullOrWhiteSpace(cn.GetString()))
            {
                Diagnostics.Log("EviiAutoCommand: 'chanceNode' is required."); return;
            }
            string chanceName = cn.GetString()!;
            // A missing or non-numeric testCost becomes 0, so the net value then equals EVII.
            double testCost = root.TryGetProperty("testCost", out var tc) && tc.ValueKind == JsonValueKind.Number
                ? tc.GetDouble() : 0.0;
            // A testName that is present but JSON null also falls back to "Test".
            string testName = root.TryGetProperty("testName", out var tn) ? (tn.GetString() ?? "Test") : "Test";

            var compiled = tree.Compile();
            var node = FindChanceNodeByName(compiled, chanceName);
            if (node == null)
            {
                Diagnostics.Log($"EviiAutoCommand: no chance node '{chanceName}' found in the tree."); return;
            }
            // The lookup ignores case, so the tree's exact name replaces the user's spelling for
            // all later calls.
            chanceName = node.Name;
            // Likelihood rows are matched to states by position in branch order.
            string[] states = node.Branches.Select(b => b.Name).ToArray();
            int n = states.Length;

            if (!root.TryGetProperty("likelihoods", out var lk) || lk.ValueKind != JsonValueKind.Array)
            {
                Diagnostics.Log("EviiAutoCommand: 'likelihoods' (2D array) is required."); return;
            }
            var rows = lk.EnumerateArray().ToArray();
            if (rows.Length != n)
            {
                Diagnostics.Log($"EviiAutoCommand: 'likelihoods' must have {n} rows (one per state of " +
                                $"'{chanceName}'), got {rows.Length}."); return;
            }
            // The first row fixes the signal count that every other row must match. For example, a
            // node with 2 states and a test with 3 signals needs [[a,b,c],[d,e,f]].
            int nSignals = rows[0].GetArrayLength();
            if (nSignals == 0) { Diagnostics.Log("EviiAutoCommand: each likelihood row needs at least one signal."); return; }

            double[,] like = new double[n, nSignals];
            for (int i = 0; i < n; i++)
            {
                var cols = rows[i].EnumerateArray().ToArray();
                if (cols.Length != nSignals)
                {
                    Diagnostics.Log("EviiAutoCommand: likelihood matrix is ragged (rows differ in length)."); return;
                }
                // GetDouble throws on any non-numeric entry, which aborts the run through the
                // wrapper.
                for (int j = 0; j < nSignals; j++) like[i, j] = cols[j].GetDouble();
            }

            string[] signals;
            // Supplied names are used only when their count equals nSignals; otherwise all names
            // are generated. A null entry at index 0 becomes "Signal1".
            if (root.TryGetProperty("signals", out var sg) && sg.ValueKind == JsonValueKind.Array &&
                sg.GetArrayLength() == nSignals)
            {
                signals = sg.EnumerateArray().Select((e, i) => e.GetString() ?? $"Signal{i + 1}").ToArray();
            }
            else
            {
                signals = Enumerable.Range(1, nSignals).Select(i => $"Signal{i}").ToArray();
            }

            var spec = new TestSpecification(testName, states, signals, like, testCost);
            // Validation runs before any scaling or computation, so an invalid spec renders
            // nothing.
            spec.Validate();

            // Match the report's money formatting.
            SensitivityCommand.SetModelValueScale(
                compiled.ExpectedValue, tree.Settings.Display?.CalculatedValueFormat);

            var eviiResult = new ValueOfInformation().ComputeEVII(compiled, spec, chanceName);
            // The results go into the current workbook rather than a new one.
            EVIICommand.RenderResults(eviiResult, spec, chanceName,
                tree.Settings.ModelName ?? "Model", newWorkbook: false);

            Diagnostics.Log($"EviiAutoCommand (auto): EVII={eviiResult.EVII}, " +
                            $"TestCost={eviiResult.TestCost}, Net={eviiResult.NetValue}.");
        }

        /// <summary>
        /// Depth-first search through branch and option children, returning the first match in tree
        /// order. Any other node type is treated as a leaf.
        /// </summary>
        private static ChanceNode? FindChanceNodeByName(TreeNode? node, string name)
        {
            if (node is ChanceNode c && string.Equals(c.Name, name, System.StringComparison.OrdinalIgnoreCase)) return c;
            switch (node)
            {
                case ChanceNode ch:
                    foreach (var b in ch.Branches) { var f = FindChanceNodeByName(b.Child, name); if (f != null) return f; }
                    break;
                case DecisionNode dn:
                    foreach (var o in dn.Options) { var f = FindChanceNodeByName(o.Child, name); if (f != null) return f; }
                    break;
            }
            return null;
        }
    }
}
