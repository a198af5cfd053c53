/*
 * Turns the active tree into an MCDA model from a JSON spec, in one pass over the shared
 * TreeInteractionManager state. It reads the settings and criteria, may replace the direct weights
 * with AHP-derived ones, switches the model's calculation method, writes per-terminal scores, then
 * saves and re-renders. The order matters: the AHP matrix size depends on how many criteria
 * survived validation. Every early return before the settings are assigned leaves the model
 * untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ExcelDna.Integration;
using MelvaNia.Core;

#nullable enable

namespace MelvaNia.ExcelAddIn
{
    /// <summary>
    /// Headless tool: turns the ACTIVE rendered tree into an MCDA model
    /// from a JSON spec — financial weight, criteria with options and weights
    /// (optionally derived from an AHP pairwise matrix), aggregation method,
    /// and per-terminal criterion scores. Saves the model and re-renders the tree.
    ///
    /// Fail-safe: unparseable spec / no active tree → log and return, never throw
    /// into Excel. A weight sum drifting from 1.0 is logged, not rejected.
    /// </summary>
    public sealed class ApplyMcdaCommand
    {
        /// <summary>
        /// Entry point that Excel calls: it catches every exception, including malformed JSON from
        /// the parser, and logs it instead of letting it reach Excel.
        /// </summary>
        [ExcelCommand(Name = "MC_ApplyMcda_Auto",
            Description = "MelvaNia: Turn the active tree into an MCDA model from a JSON spec (headless).")]
        public static void RunApplyMcdaAuto(string specJson)
        {
            try
            {
                new ApplyMcdaCommand().ExecuteHeadless(specJson);
            }
            catch (Exception ex)
            {
                Diagnostics.Log($"ApplyMcdaCommand (auto): {ex.Message}");
            }
        }

        /// <summary>
        /// Changes the active model in place, so from the settings assignment onward any exception
        /// leaves the model partly changed and unsaved.
        /// </summary>
        private void ExecuteHeadless(string? specJson)
        {
            if (string.IsNullOrWhiteSpace(specJson))
            {
                Diagnostics.Log("ApplyMcdaCommand: empty spec.");
                return;
            }

            var manager = TreeInteractionManager.Instance;
            var model = manager.ActiveModel;
            var sheetName = manager.ActiveSheetName;
            // Both are needed because the save and the render address the tree by sheet name.
            if (model == null || string.IsNullOrWhiteSpace(sheetName))
            {
                Diagnostics.Log("ApplyMcdaCommand: no active rendered tree.");
                return;
            }

            // JsonDocument.Parse throws on malformed JSON before anything is changed; the using
            // keeps the document alive while its JsonElements are read below.
            using var doc = JsonDocument.Parse(specJson!);
            var root = doc.RootElement;

            // --- MCDA settings ---
            var mcda = new McdaSettings();
            // Values that are missing or not numbers leave whatever McdaSettings starts with.
            if (root.TryGetProperty("financialWeight", out var fw) && fw.ValueKind == JsonValueKind.Number)
                mcda.FinancialWeight = fw.GetDouble();
            // Unrecognised strings fall through to WeightedSum in ParseAggregation.
            if (root.TryGetProperty("aggregation", out var agg) && agg.ValueKind == JsonValueKind.String)
                mcda.AggregationMethod = ParseAggregation(agg.GetString());
            if (root.TryGetProperty("waspasLambda", out var wl) && wl.ValueKind == JsonValueKind.Number)
                mcda.WaspasLambda = wl.GetDouble();

            // --- Criteria ---
            var criteria = new List<CriterionDefinition>();
            if (root.TryGetProperty("criteria", out var crits) && crits.ValueKind == JsonValueKind.Array)
            {
                foreach (var c in crits.EnumerateArray())
                {
                    string id = c.TryGetProperty("id", out var e0) ? (e0.GetString() ?? "") : "";
                    // A missing name falls back to the id.
                    string name = c.TryGetProperty("name", out var e1) ? (e1.GetString() ?? id) : id;
                    double weight = c.TryGetProperty("weight", out var e2) && e2.ValueKind == JsonValueKind.Number
                        ? e2.GetDouble() : 0.0;
                    // Only a literal JSON false turns maximizing off; for example "maximize": 0 or
                    // "no" still gives true.
                    bool maximize = !c.TryGetProperty("maximize", out var e3) || e3.ValueKind != JsonValueKind.False;
                    var options = new List<string>();
                    // Empty option strings are dropped here; duplicate options are kept.
                    if (c.TryGetProperty("options", out var optsEl) && optsEl.ValueKind == JsonValueKind.Array)
                        options.AddRange(optsEl.EnumerateArray()
                            .Select(o => o.GetString() ?? "")
                            .Where(s => s.Length > 0));

                    // The option count is taken after filtering, so ["low", ""] counts as one
                    // option and the criterion is skipped.
                    if (string.IsNullOrWhiteSpace(id) || options.Count < 2)
                    {
                        Diagnostics.Log($"ApplyMcdaCommand: criterion '{id}' needs an id and >=2 options — skipping.");
                        continue;
                    }
                    criteria.Add(new CriterionDefinition(id, name, weight, maximize, options));
                }
            }
            // Returning here happens before model.Settings is touched, so a spec with no usable
            // criteria changes nothing.
            if (criteria.Count == 0)
            {
                Diagnostics.Log("ApplyMcdaCommand: no valid criteria in spec.");
                return;
            }

            // --- Weights: optional AHP pairwise matrix overrides direct weights ---
            // Rows/cols order = financial first, then criteria in the criteria
            // array order. Matrix is n×n, n = criteria.Count + 1.
            // Parse/dimension mismatch → log + direct weights.
            if (TryParseAhpMatrix(root, criteria.Count + 1, out var ahpMatrix))
            {
                // Index 0 is the financial weight and index i+1 belongs to criteria[i]; criteria
                // skipped above are not in this list, so the matrix rows must follow the surviving
                // criteria only.
                var derived = AhpCalculator.ComputeWeights(ahpMatrix);
                mcda.FinancialWeight = derived[0];
                for (int i = 0; i < criteria.Count; i++)
                    criteria[i] = criteria[i] with { Weight = derived[i + 1] };
                mcda.WeightSource = WeightSource.Ahp;
                mcda.AhpMatrix = ahpMatrix;
                // A consistency ratio above 0.10 is only reported; the derived weights are still
                // applied.
                double cr = AhpCalculator.ConsistencyRatio(ahpMatrix);
                Diagnostics.Log($"ApplyMcdaCommand: AHP weights derived (CR={cr:F3}" +
                    (cr > 0.10 ? "; INCONSISTENT — CR>0.10, consider revising judgments)" : ")") +
                    $" — financial={derived[0]:F3}, criteria=[{string.Join(", ", derived.Skip(1).Select(x => x.ToString("F3")))}].");
            }
            else
            {
                mcda.WeightSource = WeightSource.Direct;
            }

            mcda.Criteria = criteria;

            // Warn (not fail) if weights visibly don't sum to 1.
            double weightSum = mcda.FinancialWeight + criteria.Sum(c => c.Weight);
            // For example, financial 0.5 with criteria 0.3 and 0.15 sums to 0.95, which is off by
            // more than 0.001, so it is logged and still used.
            if (Math.Abs(weightSum - 1.0) > 0.001)
                Diagnostics.Log($"ApplyMcdaCommand: weights sum to {weightSum:F3}, not 1.0 — applied as given.");

            // Overwrites any previous calculation method and MCDA settings on the model.
            model.Settings.CalculationMethod = CalculationMethod.Mcda;
            model.Settings.Mcda = mcda;

            // --- Per-terminal criterion scores ---
            int scored = 0;
            if (root.TryGetProperty("terminalScores", out var scores) && scores.ValueKind == JsonValueKind.Object)
            {
                foreach (var t in scores.EnumerateObject())
                {
                    // Keys are looked up as node ids; ids that are unknown or belong to
                    // non-terminal nodes are skipped.
                    if (!model.Nodes.TryGetValue(t.Name, out var node) || node is not TerminalNodeDefinition terminal)
                    {
                        Diagnostics.Log($"ApplyMcdaCommand: no terminal '{t.Name}' — skipping its scores.");
                        continue;
                    }
                    if (t.Value.ValueKind != JsonValueKind.Object)
                    {
                        Diagnostics.Log($"ApplyMcdaCommand: scores for '{t.Name}' are not an object — skipping its scores.");
                        continue;
                    }
                    // Criterion ids and option values are not checked against the criteria list
                    // here; when a key repeats, the last value wins.
                    var byCriterion = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var kv in t.Value.EnumerateObject())
                    {
                        // Non-string values (e.g. numbers) and empty strings are dropped.
                        string? opt = kv.Value.ValueKind == JsonValueKind.String ? kv.Value.GetString() : null;
                        if (!string.IsNullOrEmpty(opt))
                            byCriterion[kv.Name] = opt!;
                    }
                    // The whole score set is replaced, so a listed terminal loses any earlier
                    // scores, while terminals not listed keep theirs. A terminal whose values were
                    // all dropped still counts as scored.
                    model.AddOrUpdate(terminal with { CriteriaScores = new CriteriaScoreSet(byCriterion) });
                    scored++;
                }
            }

            // The tree is saved before the render because MC_RenderStoredTree renders from the
            // stored tree for this sheet; the rollback cache is cleared in between.
            TreeJsonStore.SaveToActiveWorkbook(sheetName, model.ToJson());
            manager.InvalidateRollbackCache();
            Functions.MC_RenderStoredTree(sheetName);
            Diagnostics.Log($"ApplyMcdaCommand: MCDA applied on '{sheetName}' — {criteria.Count} criteria, {scored} terminals scored, aggregation {mcda.AggregationMethod}.");
        }

        /// <summary>
        /// Reads an optional AHP pairwise matrix from the spec:
        /// "weightSource": "ahp" + "ahpMatrix": n×n (financial first, then
        /// criteria order). Returns false when absent or unusable — the caller
        /// keeps direct weights in that case.
        /// </summary>
        private static bool TryParseAhpMatrix(JsonElement root, int expectedN, out double[,] matrix)
        {
            // Out parameters must be set on every path, so the false returns below hand back this
            // empty matrix.
            matrix = new double[0, 0];

            string source = root.TryGetProperty("weightSource", out var ws) && ws.ValueKind == JsonValueKind.String
                ? (ws.GetString() ?? "") : "";
            // Underscores, spaces and case are ignored, so "AHP" and "a_h_p" both request AHP.
            if (source.Replace("_", "").Replace(" ", "").ToLowerInvariant() != "ahp")
                return false; // direct weights, no AHP requested

            if (!root.TryGetProperty("ahpMatrix", out var m) || m.ValueKind != JsonValueKind.Array)
            {
                Diagnostics.Log("ApplyMcdaCommand: weightSource=ahp but no ahpMatrix array — using direct weights.");
                return false;
            }

            var rows = m.EnumerateArray().ToList();
            // The row count must be the number of criteria plus one for financial; for three valid
            // criteria that is a 4×4 matrix.
            if (rows.Count != expectedN)
            {
                Diagnostics.Log($"ApplyMcdaCommand: ahpMatrix has {rows.Count} rows, expected {expectedN} " +
                    $"(financial + {expectedN - 1} criteria) — using direct weights.");
                return false;
            }

            var parsed = new double[expectedN, expectedN];
            for (int i = 0; i < expectedN; i++)
            {
                if (rows[i].ValueKind != JsonValueKind.Array)
                {
                    Diagnostics.Log($"ApplyMcdaCommand: ahpMatrix row {i} is not an array — using direct weights.");
                    return false;
                }
                var cols = rows[i].EnumerateArray().ToList();
                if (cols.Count != expectedN)
                {
                    Diagnostics.Log($"ApplyMcdaCommand: ahpMatrix row {i} has {cols.Count} columns, " +
                        $"expected {expectedN} — using direct weights.");
                    return false;
                }
                for (int j = 0; j < expectedN; j++)
                {
                    // Zero or negative entries are rejected because pairwise ratios must be
                    // positive; one bad cell discards the whole matrix, and reciprocity is not
                    // checked.
                    if (cols[j].ValueKind != JsonValueKind.Number || cols[j].GetDouble() <= 0)
                    {
                        Diagnostics.Log($"ApplyMcdaCommand: ahpMatrix[{i},{j}] is not a positive number — using direct weights.");
                        return false;
                    }
                    parsed[i, j] = cols[j].GetDouble();
                }
            }

            matrix = parsed;
            return true;
        }

        /// <summary>
        /// This normalises the same way as weightSource, so "Weighted_Geometric" and "WPM" both map
        /// to WeightedGeometric; null or unknown text gives WeightedSum.
        /// </summary>
        private static McdaAggregationMethod ParseAggregation(string? s) =>
            (s ?? "").Replace("_", "").Replace(" ", "").ToLowerInvariant() switch
            {
                "weightedgeometric" or "geometric" or "wgm" or "wpm" => McdaAggregationMethod.WeightedGeometric,
                "waspas" => McdaAggregationMethod.Waspas,
                _ => McdaAggregationMethod.WeightedSum,
            };
    }
}
