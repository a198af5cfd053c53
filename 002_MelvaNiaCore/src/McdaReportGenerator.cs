/*
 * Builds a four-part MCDA report for one decision node. Each option of the node is traced through
 * chance and nested decision nodes to its terminals. The per-terminal breakdowns from a single
 * CompileWithMcda call are then averaged by path probability into parallel per-option lists. Those
 * lists become option-by-column matrices, with column order set by BuildColumns. The same matrices
 * feed the recommendation summary, the comparison table, DominanceChecker and TradeOffAnalyzer for
 * the trade-off section, and WeightSensitivityAnalyzer for the weight sweep. Row i of every list
 * and matrix belongs to the node's option i.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelvaNia.Core;

/// <summary>
/// Orchestrator that builds a full McDA decision report from a model and a weight mode.
/// Section A: Recommendation summary + why not.
/// Section B: Criteria comparison table.
/// Section C: Trade-offs + efficient frontier (dominance check).
/// </summary>
public static class McdaReportGenerator
{
    /// <summary>
    /// Generates a complete McDA report for a given decision node.
    /// </summary>
    /// <param name="model">Validated decision tree model with MCDA enabled.</param>
    /// <param name="decisionNodeId">ID of the decision node to evaluate.</param>
    /// <param name="mode">Weight mode: Deterministic or Simulation-Derived.</param>
    /// <param name="weightSensitivitySteps">Number of sweep steps per criterion (default 20).</param>
    public static McdaReport Generate(
        DecisionTreeModel model,
        string decisionNodeId,
        McdaReportMode mode = McdaReportMode.Deterministic,
        int weightSensitivitySteps = 20)
    {
        // Validation runs before any compilation: a null model, blank id, unknown id, non-decision
        // node or missing MCDA settings each throw.
        if (model == null) throw new ArgumentNullException(nameof(model));
        if (string.IsNullOrWhiteSpace(decisionNodeId))
            throw new ArgumentException("Decision node ID is required.", nameof(decisionNodeId));

        // --- Locate the decision node ---
        if (!model.Nodes.TryGetValue(decisionNodeId, out var nodeDef))
            throw new KeyNotFoundException($"Node '{decisionNodeId}' not found in model.");
        if (nodeDef is not DecisionNodeDefinition decisionNode)
            throw new ArgumentException($"Node '{decisionNodeId}' is not a decision node.", nameof(decisionNodeId));

        var mcda = model.Settings.Mcda
            ?? throw new InvalidOperationException("MCDA settings are not configured on this model.");

        // --- Compile model with MCDA ---
        var (outcomes, breakdowns) = model.CompileWithMcda();

        // These lists stay parallel: entry i of each belongs to decisionNode.Options[i], which is
        // why the dead-end branch below still adds an empty entry to every list.
        var optionNames = new List<string>();
        var composites = new List<double>();
        var criterionScores = new List<Dictionary<string, double>>();
        var criterionNormalized = new List<Dictionary<string, double>>();
        var criterionWeighted = new List<Dictionary<string, double>>();
        var selectedOptionsPerOption = new List<Dictionary<string, string>>();

        foreach (var opt in decisionNode.Options)
        {
            optionNames.Add(opt.Name);

            // Collect all reachable terminals with cumulative path probability
            var reachable = new List<(string TerminalId, double PathProb)>();
            // The walk starts at probability 1.0 from the option's child, so each collected
            // probability is the chance of reaching that terminal once this option is picked.
            CollectReachableTerminals(model, opt.ChildId, 1.0, reachable);

            // Compute total reachable probability (should be ~1.0 for well-formed trees)
            double totalReachableProb = 0;
            foreach (var (_, pathProb) in reachable)
                totalReachableProb += pathProb;

            // An option whose child is unknown or of another node kind, or whose branch
            // probabilities multiply to zero, yields no usable terminals. It gets composite 0 and
            // empty maps, so later lookups read 0 and empty labels for it.
            if (totalReachableProb < 1e-15 || reachable.Count == 0)
            {
                // Dead-end option (e.g. dummy with no children). Zero everything.
                composites.Add(0);
                criterionScores.Add(new Dictionary<string, double>(StringComparer.Ordinal));
                criterionNormalized.Add(new Dictionary<string, double>(StringComparer.Ordinal));
                criterionWeighted.Add(new Dictionary<string, double>(StringComparer.Ordinal));
                selectedOptionsPerOption.Add(new Dictionary<string, string>(StringComparer.Ordinal));
                continue;
            }

            // Probability-weighted aggregation across reachable terminals
            double aggregatedComposite = 0;
            var aggRaw = new Dictionary<string, double>(StringComparer.Ordinal);
            var aggNorm = new Dictionary<string, double>(StringComparer.Ordinal);
            var aggWeighted = new Dictionary<string, double>(StringComparer.Ordinal);
            var aggSelections = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);

            foreach (var (termId, pathProb) in reachable)
            {
                // A terminal with no compiled breakdown contributes nothing, and the other
                // terminals' weights are not rescaled for its absence.
                if (!breakdowns.TryGetValue(termId, out var bd))
                    continue;

                // Dividing by the total makes the weights sum to 1 even when branch probabilities
                // do not. Paths 0.2 and 0.6 become 0.25 and 0.75, so composites 40 and 80
                // aggregate to 0.25*40 + 0.75*80 = 70.
                double effectiveWeight = pathProb / totalReachableProb;

                // Accumulate composite
                aggregatedComposite += bd.CompositeValue * effectiveWeight;

                // Accumulate per-column scores
                foreach (var (key, value) in bd.RawScores)
                {
                    // A key absent from some terminal's breakdown counts as 0 for that terminal
                    // rather than being averaged over only the terminals that have it.
                    if (!aggRaw.ContainsKey(key)) aggRaw[key] = 0;
                    aggRaw[key] += value * effectiveWeight;
                }
                foreach (var (key, value) in bd.NormalizedScores)
                {
                    if (!aggNorm.ContainsKey(key)) aggNorm[key] = 0;
                    aggNorm[key] += value * effectiveWeight;
                }
                foreach (var (key, value) in bd.WeightedScores)
                {
                    if (!aggWeighted.ContainsKey(key)) aggWeighted[key] = 0;
                    aggWeighted[key] += value * effectiveWeight;
                }

                // Accumulate categorical selections (only for terminal nodes)
                if (model.Nodes.TryGetValue(termId, out var nodeDefinition))
                {
                    // Labels are tallied per categorical key with the same effective weights.
                    // Label matching ignores case, so labels differing only in case share one
                    // tally.
                    if (nodeDefinition is TerminalNodeDefinition terminalDef)
                    {
                        var selections = terminalDef.CriteriaScores?.Selections;
                        if (selections != null)
                        {
                            foreach (var (key, optionLabel) in selections)
                            {
                                if (!aggSelections.TryGetValue(key, out var counts))
                                {
                                    counts = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                                    aggSelections[key] = counts;
                                }
                                counts.TryGetValue(optionLabel, out var existing);
                                counts[optionLabel] = existing + effectiveWeight;
                            }
                        }
                    }
                }
            }

            composites.Add(aggregatedComposite);
            criterionScores.Add(aggRaw);
            criterionNormalized.Add(aggNorm);
            criterionWeighted.Add(aggWeighted);

            // Compute most-likely selected option per categorical key (highest probability weight)
            // Pin the most-likely label per categorical key for this decision option
            var pinnedSelections = new Dictionary<string, string>(StringComparer.Ordinal);
            // Picks the label with the largest accumulated weight, e.g. High 0.6 over Low 0.4. On
            // a tie, the strict comparison keeps the label met first in enumeration. A key whose
            // labels all have zero weight is pinned to an empty string.
            foreach (var (key, counts) in aggSelections)
            {
                string bestLabel = "";
                double bestWeight = 0;
                foreach (var (label, w) in counts)
                {
                    if (w > bestWeight)
                    {
                        bestWeight = w;
                        bestLabel = label;
                    }
                }
                pinnedSelections[key] = bestLabel;
            }
            selectedOptionsPerOption.Add(pinnedSelections);
        }

        // --- 2. Build criterion columns ---
        var columns = BuildColumns(mcda);
        // Column j of every matrix below is columns[j]: financial at index 0, then the configured
        // criteria in order.
        int n = optionNames.Count;
        int nc = columns.Count;

        // --- 3. Extract scores into 2D arrays ---
        var rawScores = new double[n, nc];
        var rawLabels = new string[n, nc];  // display-formatted strings
        var normalized = new double[n, nc];
        var compArray = composites.ToArray();

        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < nc; j++)
            {
                string key = columns[j].Id;
                // TryGetValue yields 0 for a column the option's breakdown lacks, which is how
                // dead-end options end up with all-zero rows.
                criterionScores[i].TryGetValue(key, out double raw);
                rawScores[i, j] = raw;
                criterionNormalized[i].TryGetValue(key, out double norm);
                normalized[i, j] = norm;

                // Format raw for display
                if (key == "_financial")
                {
                    // Financial cells show the aggregated raw value after the display format's
                    // currency symbol, formatted in the current culture. For example, 1234.5 with
                    // no display format reads $1,234.50 where commas group digits.
                    string symbol = ExtractCurrencySymbol(model.Settings.Display?.CalculatedValueFormat);
                    rawLabels[i, j] = symbol + raw.ToString("#,##0.00");
                }
                else
                {
                    // Categorical: the option label with highest probability weight
                    selectedOptionsPerOption[i].TryGetValue(key, out var label);
                    // A key with no pinned label leaves label null, shown as an empty string.
                    rawLabels[i, j] = label ?? "";
                }
            }
        }

        // --- 4. Find optimal ---
        int optimalIndex = 0;
        // Strict comparison keeps the earlier option when composites tie.
        for (int i = 1; i < n; i++)
            if (compArray[i] > compArray[optimalIndex]) optimalIndex = i;

        // --- 5. Build Section A ---
        var sectionA = BuildSectionA(optionNames, compArray, optimalIndex, rawLabels, columns, mcda);

        // --- 6. Build Section B ---
        var sectionB = new ReportSectionB(optionNames, columns, rawScores, rawLabels, normalized, compArray, optimalIndex);

        // --- 7. Section C: Dominance = Pareto-efficient frontier ---
        var domResult = DominanceChecker.Check(optionNames, normalized, columns);
        // TradeOffAnalyzer gets rawLabels, so its trade-off items show the same formatted values
        // as the comparison table instead of generic number formatting.
        var tradeOffs = TradeOffAnalyzer.Analyze(optionNames, normalized, rawLabels, rawScores, columns, compArray);
        var sectionC = new ReportSectionC(domResult.Dominance, tradeOffs, domResult.EfficientFrontier);

        // --- 8. Weight sensitivity sweep ---
        var sectionD = WeightSensitivityAnalyzer.Analyze(optionNames, normalized, columns, weightSensitivitySteps);

        // The mode argument only travels into the report; nothing computed above depends on it.
        return new McdaReport(mode, sectionA, sectionB, sectionC, sectionD);
    }

    /// <summary>
    /// Fixes the column order shared by all matrices. Financial comes first, maximized, weighted by
    /// FinancialWeight and with no option list. Then comes one column per configured criterion with
    /// its own weight, direction and a new list of its options.
    /// </summary>
    private static IReadOnlyList<CriterionColumnDef> BuildColumns(McdaSettings mcda)
    {
        var columns = new List<CriterionColumnDef>();

        columns.Add(new CriterionColumnDef(
            Id: "_financial",
            Name: "Financial",
            Weight: mcda.FinancialWeight,
            Maximize: true,
            null));

        foreach (var c in mcda.Criteria)
        {
            columns.Add(new CriterionColumnDef(
                Id: c.Id,
                Name: c.Name,
                Weight: c.Weight,
                Maximize: c.Maximize,
                c.Options.ToList()));
        }

        return columns;
    }

    private static ReportSectionA BuildSectionA(
        IReadOnlyList<string> optionNames,
        double[] composites,
        int optimalIndex,
        string[,] rawLabels,
        IReadOnlyList<CriterionColumnDef> columns,
        McdaSettings mcda)
    {
        string optimalName = optionNames[optimalIndex];
        double optimalComposite = composites[optimalIndex];

        // Find best non-optimal option
        int bestRunnerUp = -1;
        double bestRunnerUpComp = double.NegativeInfinity;
        // Scans every other option for the highest composite; with a single option there is no
        // runner-up and the index stays -1.
        for (int i = 0; i < composites.Length; i++)
        {
            if (i != optimalIndex && composites[i] > bestRunnerUpComp)
            {
                bestRunnerUpComp = composites[i];
                bestRunnerUp = i;
            }
        }

        string bestRunnerUpName = bestRunnerUp >= 0 ? optionNames[bestRunnerUp] : "";
        // Without a runner-up the margin equals the winner's own composite and the runner-up name
        // is empty.
        double deltaAbsolute = bestRunnerUp >= 0 ? optimalComposite - bestRunnerUpComp : optimalComposite;
        // The percent margin is relative to the runner-up: 0.8 against 0.64 gives 0.16, i.e. 25%.
        // A runner-up composite at or below 1e-15, including zero or negative, gives 0%.
        double deltaRelative = bestRunnerUpComp > 1e-15 ? (deltaAbsolute / bestRunnerUpComp) * 100 : 0;

        // Build scores dictionary for display
        var scores = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int j = 0; j < columns.Count; j++)
        {
            scores[columns[j].Id] = rawLabels[optimalIndex, j];
        }

        return new ReportSectionA(
            RecommendedOption: optimalName,
            CompositeScore: optimalComposite,
            CriterionDisplayValues: scores,
            MarginAbsolute: deltaAbsolute,
            MarginPercent: deltaRelative,
            NextBestOption: bestRunnerUpName,
            DecisionConfidence: null);
    }

    /// <summary>
    /// Recursive traversal from a child node, collecting all reachable terminal nodes with their
    /// cumulative path-to-root probability. Nested decision nodes spread the probability evenly
    /// across their options.
    /// </summary>
    private static void CollectReachableTerminals(
        DecisionTreeModel model, string nodeId, double pathProb,
        List<(string, double)> result)
    {
        // An unknown id ends the walk silently, so a dangling child adds no terminals and no
        // probability.
        if (!model.Nodes.TryGetValue(nodeId, out var node))
            return;

        if (node is TerminalNodeDefinition)
        {
            // A terminal is recorded once per path that reaches it, so one shared by two branches
            // appears twice with separate probabilities.
            result.Add((nodeId, pathProb));
            return;
        }

        // Branch probabilities multiply down the path, e.g. 0.5 then 0.4 gives 0.2 at the
        // terminal. They are not rescaled here; the caller divides by their total.
        if (node is ChanceNodeDefinition chance)
        {
            foreach (var b in chance.Branches)
                CollectReachableTerminals(model, b.ChildId, pathProb * b.Probability, result);
            return;
        }

        // A nested decision with 4 options passes a quarter of the incoming probability to each;
        // node kinds other than these three add nothing.
        if (node is DecisionNodeDefinition decisionNode)
        {
            // Nested decision: split the path probability evenly across its options.
            foreach (var o in decisionNode.Options)
                CollectReachableTerminals(model, o.ChildId, pathProb / decisionNode.Options.Count, result);
        }
    }

    /// <summary>
    /// Returns the text between the first two double quotes when it is non-empty. Otherwise it
    /// returns the first of the four listed symbols found before any '#' or '0'. It falls back to $
    /// when no symbol is found or the format is null or empty.
    /// </summary>
    private static string ExtractCurrencySymbol(string excelFormat)
    {
        if (string.IsNullOrEmpty(excelFormat)) return "$";

        // Excel format like [$£-1000000]#,##0;"£"...
        int quoted = excelFormat.IndexOf('"');
        if (quoted >= 0)
        {
            int endQuote = excelFormat.IndexOf('"', quoted + 1);
            // Two adjacent quotes fail this test, so an empty quoted string falls through to the
            // character scan.
            if (endQuote > quoted + 1)
                return excelFormat.Substring(quoted + 1, endQuote - quoted - 1);
        }

        // Fallback: find any currency symbol character
        foreach (char ch in excelFormat)
        {
            if (ch is '$' or '€' or '£' or '¥') return ch.ToString();
            // Scanning stops at the first digit placeholder, so a symbol appearing only after the
            // number pattern is ignored.
            if (ch is '#' or '0') break;
        }
        return "$";
    }
}
