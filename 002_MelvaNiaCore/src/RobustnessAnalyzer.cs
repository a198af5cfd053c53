/*
 * Runs a staged robustness check on a decision tree model and packs the findings into one
 * RobustnessResult. The model is compiled and its strategies enumerated. If there is an optimal
 * strategy and at least one rival, each rival is then tested against each sensitivity input for a
 * single-parameter flip threshold, and once more for a joint boundary where several inputs move
 * together. An optional Monte Carlo pass supplies a probabilistic score. The sorted thresholds and
 * boundaries then drive the verdict, the split between root-level and sub-level flips, the summary
 * text, the per-alternative threat cards and the investigation priorities.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelvaNia.Core;

/// <summary>
/// Orchestrates the robustness analysis pipeline: compile → enumerate → analyze → classify → prioritize.
/// </summary>
public sealed class RobustnessAnalyzer
{
    /// <summary>
    /// One instance is held per analyzer and reused by every Analyze call; it turns the compiled
    /// tree into the strategy list and marks the optimal one.
    /// </summary>
    private readonly StrategyAnalyzer _strategyAnalyzer = new();

    /// <summary>
    /// Runs the full robustness analysis pipeline on a decision tree model.
    /// </summary>
    /// <param name="model">MCDM-native model.</param>
    /// <param name="inputs">Sensitivity inputs (defaults to all continuous parameters with "actual_min_max" if null).</param>
    /// <param name="simulationIterations">Number of Monte Carlo trials (0 = skip Stage 4).</param>
    /// <param name="progress">Optional progress callback (completed, total, phase).</param>
    public RobustnessResult Analyze(
        DecisionTreeModel model,
        IReadOnlyList<SensitivityInput>? inputs = null,
        int simulationIterations = 0,
        IProgress<(int completed, int total, string phase)>? progress = null)
    {
        if (model is null) throw new ArgumentNullException(nameof(model));

        // Compile model to flat node tree (translator boundary)
        var compiled = model.Compile();
        // Strategies are enumerated from the compiled tree, but the threshold and boundary
        // searches below are given the uncompiled model, so parameters are addressed by node id
        // and parameter name.
        var analysis = _strategyAnalyzer.Analyze(compiled);
        var strategies = analysis.Strategies;
        var optimal = analysis.OptimalStrategy;

        // With no optimal strategy, or with fewer than two strategies, there is no rival to flip
        // to, so the trivial result is returned and every search stage is skipped.
        if (optimal is null || strategies.Count < 2)
        {
            return MakeTrivialResult(compiled, strategies, optimal);
        }

        double baselineEV = optimal.ExpectedValue;
        string optimalName = BoundarySearchSolver.FormatStrategyName(optimal);

        // A null inputs argument falls back to the generated wide ranges; an empty list passed in
        // is kept as is, which leaves Tier 1 with no work and zero totals.
        var effectiveInputs = inputs ?? GetWideRangeInputs(model);
        var alternatives = strategies.Where(s => !s.IsOptimal).ToList();

        // --- Univariate threshold search (Tier 1) ---
        var thresholds = new List<UnivariateThreshold>();
        // Progress counts one unit per (alternative, input) pair; for example 3 alternatives and 8
        // inputs give 24 Tier 1 steps.
        int totalTier1 = alternatives.Count * effectiveInputs.Count;
        int completedTier1 = 0;

        if (progress is not null)
        {
            progress.Report((0, totalTier1,
                MelvaNia.Core.Resources.Strings.Get("Robustness.Progress.Tier1")));
        }

        foreach (var alt in alternatives)
        {
            foreach (var input in effectiveInputs)
            {
                var threshold = BoundarySearchSolver.FindUnivariateThreshold(
                    model, input, optimal, alt);

                // A null result means this input could not make this alternative overtake the
                // optimal strategy within its range, so the pair adds nothing.
                if (threshold is not null)
                {
                    thresholds.Add(threshold);
                }

                completedTier1++;
                if (progress is not null)
                {
                    progress.Report((completedTier1, totalTier1,
                        MelvaNia.Core.Resources.Strings.Format(
                            "Robustness.Progress.Tier1Detail", completedTier1, totalTier1)));
                }
            }
        }

        // Sort by normalized distance ascending (closest flips first)
        thresholds.Sort((a, b) => a.NormalizedDistance.CompareTo(b.NormalizedDistance));

        // Keep closest threshold per parameter
        var closestThresholds = new List<UnivariateThreshold>();
        var covered = new HashSet<string>(StringComparer.Ordinal);
        // The list is already sorted by ascending distance, so the first threshold met for each
        // ParameterId is that parameter's closest flip across all alternatives and later ones are
        // dropped.
        foreach (var thresh in thresholds)
        {
            if (covered.Add(thresh.ParameterId))
            {
                closestThresholds.Add(thresh);
            }
        }

        // --- Joint boundary search (Tier 2) ---
        var jointBoundaries = new List<BoundaryPoint>();
        if (progress is not null)
        {
            // Tier 2 reports once, with its total extended by one unit per alternative beyond the
            // Tier 1 count.
            progress.Report((totalTier1, totalTier1 + alternatives.Count,
                MelvaNia.Core.Resources.Strings.Get("Robustness.Progress.Tier2")));
        }

        foreach (var alt in alternatives)
        {
            // A single joint boundary is sought per alternative, varying all effective inputs
            // together rather than one at a time.
            var boundary = BoundarySearchSolver.FindJointBoundary(
                model, optimal, alt, effectiveInputs);

            if (boundary is not null)
            {
                jointBoundaries.Add(boundary);
            }
        }

        // Sort joint boundaries by normalized distance
        jointBoundaries.Sort((a, b) => a.NormalizedDistance.CompareTo(b.NormalizedDistance));

        // --- Optional: Probabilistic robustness from Monte Carlo simulation ---
        ProbabilisticRobustnessResult? probabilistic = null;
        if (simulationIterations > 0)
        {
            if (progress is not null)
            {
                progress.Report((totalTier1, totalTier1,
                    MelvaNia.Core.Resources.Strings.Get("Robustness.Progress.Probabilistic")));
            }

            // The probabilistic pass works on the compiled tree and the full strategy list, and
            // receives the same progress callback.
            probabilistic = RobustnessSimulationCollector.Evaluate(
                compiled, strategies.ToList(), optimal, simulationIterations, progress: progress);
        }

        // --- Classify overall verdict ---
        double closestThresholdDist = closestThresholds.Count > 0
            ? closestThresholds[0].NormalizedDistance
            : double.MaxValue;
        double closestJointDist = jointBoundaries.Count > 0
            ? jointBoundaries[0].NormalizedDistance
            : double.MaxValue;
        // The smaller of the closest univariate and closest joint distances becomes
        // MinBoundaryDistance, since both lists are sorted ascending and their first items are the
        // minima.
        double bestDistance = Math.Min(closestThresholdDist, closestJointDist);
        // When neither search found anything, 1.0 is used instead of double.MaxValue; in
        // ClassifyVerdict any distance of 0.6 or more already maps to VeryRobust.
        if (bestDistance == double.MaxValue) bestDistance = 1.0;

        // --- Root vs sub-level decomposition ---
        // Identify the root DecisionNode (if any) and its effective probability (PathProb).
        var rootDecision = compiled as DecisionNode;
        // The root name is known only when the compiled root is a DecisionNode; for a chance or
        // terminal root it stays null and no root/sub split is made.
        string? rootDecisionName = rootDecision?.Name;
        string? optimalRootChoice = null;
        double? minRootDist = null;
        double? minSubDist = null;

        // The split runs over the full threshold list, not the per-parameter closest ones, so
        // every flip of every alternative counts toward the root and sub minima.
        if (rootDecisionName is not null
            && optimal.Choices.TryGetValue(rootDecisionName, out var rootChoiceName))
        {
            optimalRootChoice = rootChoiceName;

            // Classify each univariate threshold by whether its flip target matches the
            // root's optimal choice (root-level flip) or not (sub-level flip).
            foreach (var thresh in thresholds)
            {
                bool isRootFlip = false;
                // The alternative is found by matching its formatted name against the threshold's
                // FlipsToStrategy text, so both sides must be produced by FormatStrategyName.
                var flipTarget = alternatives.FirstOrDefault(
                    s => BoundarySearchSolver.FormatStrategyName(s) == thresh.FlipsToStrategy);
                if (flipTarget is not null
                    && flipTarget.Choices.TryGetValue(rootDecisionName, out var flipTargetChoice))
                {
                    isRootFlip = !string.Equals(
                        flipTargetChoice, rootChoiceName, StringComparison.Ordinal);
                }
                else
                {
                    // A flip whose target strategy cannot be found, or lacks a choice at the root
                    // decision, is counted as a root-level flip.
                    isRootFlip = true; // conservative: can't determine root choice in target
                }

                if (isRootFlip)
                {
                    minRootDist = minRootDist.HasValue
                        ? Math.Min(minRootDist.Value, thresh.NormalizedDistance)
                        : thresh.NormalizedDistance;
                }
                else
                {
                    minSubDist = minSubDist.HasValue
                        ? Math.Min(minSubDist.Value, thresh.NormalizedDistance)
                        : thresh.NormalizedDistance;
                }
            }
        }

        // The verdict prefers the nearest root-level flip; only when no root-level flip exists
        // does it fall back to the overall best distance, which may come from a sub-level or joint
        // boundary.
        double overallDistance = minRootDist.GetValueOrDefault(bestDistance);
        // A probabilistic score, when present, decides the verdict and the distance is then
        // ignored.
        var verdict = ClassifyVerdict(probabilistic?.RobustnessScore, overallDistance);

        // --- Generate summary and threat cards ---
        string summary = GenerateBasicSummary(
            optimalName, closestThresholds, jointBoundaries, verdict, baselineEV,
            rootDecisionName, optimalRootChoice, minRootDist, minSubDist);

        // Threat cards receive the full threshold list, so a card can list every single-parameter
        // path to its alternative, not just each parameter's closest one.
        var threatCards = BuildBasicThreatCards(
            alternatives, thresholds, jointBoundaries, baselineEV, probabilistic);

        // Priorities are built from the deduplicated, ascending list, so they come out already
        // ordered from nearest flip to farthest.
        var priorities = BuildBasicPriorities(closestThresholds);

        if (progress is not null)
        {
            progress.Report((totalTier1, totalTier1,
                MelvaNia.Core.Resources.Strings.Get("Robustness.Progress.Complete")));
        }

        return new RobustnessResult(
            RobustnessScore: probabilistic?.RobustnessScore,
            MinBoundaryDistance: bestDistance,
            UnivariateThresholds: closestThresholds,
            JointBoundaries: jointBoundaries,
            Probabilistic: probabilistic,
            PlainLanguageSummary: summary,
            Verdict: verdict,
            BaselineEV: baselineEV,
            OptimalStrategy: optimalName,
            Strategies: strategies.ToList(),
            ThreatCards: threatCards,
            InvestigationPriorities: priorities,
            MinRootBoundaryDistance: minRootDist,
            MinSubBoundaryDistance: minSubDist,
            RootDecisionName: rootDecisionName);
    }

    /// <summary>
    /// Default sensitivity inputs: every non-zero terminal/branch/option value varied by ±50%
    /// using actual_min_max. Branch probabilities varied across [0.01, 0.99].
    /// </summary>
    internal static List<SensitivityInput> GetWideRangeInputs(DecisionTreeModel model)
    {
        // Parameter names produced here follow the forms that
        // EvGradientCalculator.ComputePartialDerivative parses: "value" for terminals and "value:"
        // or "probability:" plus a branch or option name.
        var inputs = new List<SensitivityInput>();

        foreach (var node in model.Nodes.Values)
        {
            switch (node)
            {
                case TerminalNodeDefinition terminal:
                    // Values within 1e-12 of zero are skipped because a ±50% range around zero
                    // would be empty; a value of 200 gives the range 100 to 300, and -40 gives -60
                    // to -20.
                    if (Math.Abs(terminal.Value) > 1e-12)
                    {
                        double halfAbs = Math.Abs(terminal.Value) * 0.5;
                        inputs.Add(new SensitivityInput(
                            terminal.Id, "value",
                            terminal.Value - halfAbs, terminal.Value + halfAbs));
                    }
                    break;

                case ChanceNodeDefinition chance:
                    foreach (var branch in chance.Branches)
                    {
                        // Per-branch value deltas (stay with "value:" prefix)
                        if (Math.Abs(branch.Value) > 1e-12)
                        {
                            // The half-width uses the absolute value, so the lower bound stays
                            // below the upper bound even for negative branch values.
                            double halfAbs = Math.Abs(branch.Value) * 0.5;
                            inputs.Add(new SensitivityInput(
                                chance.Id, "value:" + branch.Name,
                                branch.Value - halfAbs, branch.Value + halfAbs));
                        }

                        // Per-branch probabilities: "probability:" prefix enables per-branch
                        // variation within a chance node (EV-gradient parameterisation).
                        if (branch.Probability > 1e-12 && branch.Probability < 0.999999999999
                            && chance.Branches.Count > 1)
                        {
                            // A probability input is added only for branches strictly between
                            // about 0 and 1 in nodes with more than one branch; each such branch
                            // is swept over the fixed range 0.01 to 0.99 whatever its baseline.
                            inputs.Add(new SensitivityInput(
                                chance.Id, "probability:" + branch.Name, 0.01, 0.99));
                        }
                    }
                    break;

                case DecisionNodeDefinition decision:
                    foreach (var opt in decision.Options)
                    {
                        if (Math.Abs(opt.Value) > 1e-12)
                        {
                            double halfAbs = Math.Abs(opt.Value) * 0.5;
                            // Decision option values get the same ±50% range, named with the
                            // option name after the "value:" prefix.
                            inputs.Add(new SensitivityInput(
                                decision.Id, "value:" + opt.Name,
                                opt.Value - halfAbs, opt.Value + halfAbs));
                        }
                    }
                    break;
            }
        }

        return inputs;
    }

    /// <summary>
    /// Classifies the overall robustness verdict from the most informative distance measure.
    /// </summary>
    public static RobustnessVerdict ClassifyVerdict(double? score, double distance)
    {
        // Score and distance thresholds use the same cut points, 90, 75, 60 and 50, so both paths
        // share one verdict scale.
        if (score.HasValue)
        {
            // Use probabilistic score if available
            return score.Value switch
            {
                >= 90 => RobustnessVerdict.VeryRobust,
                >= 75 => RobustnessVerdict.Robust,
                >= 60 => RobustnessVerdict.Moderate,
                >= 50 => RobustnessVerdict.Fragile,
                _ => RobustnessVerdict.Critical,
            };
        }

        // Fall back to distance-based classification
        double normalized = Math.Min(distance, 0.6) / 0.6 * 100.0;
        // Distance is capped at 0.6 and rescaled to 0–100 before rounding: 0.3 gives 50, Fragile;
        // 0.45 gives 75, Robust; 0.539 gives 89.83, which rounds to 90, VeryRobust; 0.05 gives
        // about 8, Critical.
        int scaled = (int)Math.Round(normalized);

        return scaled switch
        {
            >= 90 => RobustnessVerdict.VeryRobust,
            >= 75 => RobustnessVerdict.Robust,
            >= 60 => RobustnessVerdict.Moderate,
            >= 50 => RobustnessVerdict.Fragile,
            _ => RobustnessVerdict.Critical,
        };
    }

    /// <summary>
    /// Builds the result for models with no competing strategy: the verdict is VeryRobust,
    /// distances are MaxValue or null, all lists are empty and the baseline EV comes from the
    /// compiled root.
    /// </summary>
    private static RobustnessResult MakeTrivialResult(
        TreeNode compiled,
        IReadOnlyList<Strategy> strategies,
        Strategy? optimal)
    {
        double ev = compiled.ExpectedValue;
        // When no optimal strategy exists the name falls back to the literal "(default)" rather
        // than a formatted strategy name.
        string optimalName = optimal is not null
            ? BoundarySearchSolver.FormatStrategyName(optimal)
            : "(default)";

        return new RobustnessResult(
            RobustnessScore: null,
            MinBoundaryDistance: double.MaxValue,
            UnivariateThresholds: Array.Empty<UnivariateThreshold>(),
            JointBoundaries: Array.Empty<BoundaryPoint>(),
            Probabilistic: null,
            PlainLanguageSummary: MelvaNia.Core.Resources.Strings.Get("Robustness.Summary.TriviallyRobust"),
            Verdict: RobustnessVerdict.VeryRobust,
            BaselineEV: ev,
            OptimalStrategy: optimalName,
            Strategies: strategies.ToList(),
            ThreatCards: Array.Empty<ThreatCard>(),
            InvestigationPriorities: Array.Empty<InvestigationPriority>(),
            MinRootBoundaryDistance: null,
            MinSubBoundaryDistance: null,
            RootDecisionName: null);
    }

    /// <summary>
    /// Chooses a display format by magnitude: 2,500,000,000 gives "$2.5B", 1,234,567 gives "$1.2M",
    /// 2500 gives "$2,500", 3.14159 gives "3.14", 0.005 gives "0.0050" and 0.00005 gives
    /// "0.000050"; only values of 1000 or more get the dollar sign.
    /// </summary>
    private static string FormatReadable(double v)
    {
        double abs = Math.Abs(v);
        if (abs >= 1e9) return $"${v / 1e9:F1}B";
        if (abs >= 1e6) return $"${v / 1e6:F1}M";
        if (abs >= 1e3) return $"${v:N0}";
        if (abs < 1e-4 && abs > 0) return $"{v:F6}";
        if (abs < 0.01) return $"{v:F4}";
        return $"{v:F2}";
    }

    /// <summary>
    /// Generates a human-readable heuristic summary for a decision tree model.
    /// Encodes decision-analysis best practices (Raiffa, Clemen): emphasize flip
    /// magnitude, identify true contributing parameters with baseline→threshold,
    /// and distinguish root-level from sub-level flips.
    /// </summary>
    private static string GenerateBasicSummary(
        string optimalName,
        List<UnivariateThreshold> thresholds,
        List<BoundaryPoint> jointBoundaries,
        RobustnessVerdict verdict,
        double baselineEV,
        string? rootDecisionName = null,
        string? optimalRootChoice = null,
        double? minRootDist = null,
        double? minSubDist = null)
    {
        // Trivially robust — no competitive flips found.
        if (thresholds.Count == 0 && jointBoundaries.Count == 0)
        {
            // With neither univariate thresholds nor joint boundaries there is no flip to
            // describe, so only the optimal strategy name is filled in.
            return MelvaNia.Core.Resources.Strings.Format(
                "Robustness.Summary.HighlyRobust", optimalName);
        }

        // Joint boundaries alone mean the decision only flips when several parameters move
        // together, so the single-parameter text is used.
        if (thresholds.Count == 0)
        {
            // Edge case: no univariate thresholds but joint boundaries exist.
            return MelvaNia.Core.Resources.Strings.Format(
                "Robustness.Summary.RobustToSingle", optimalName);
        }

        // The caller passes the ascending, deduplicated list, so the first item is the nearest
        // single-parameter flip overall.
        var closest = thresholds[0];
        bool isSubFlip = false;
        // The sub-level text is chosen when a sub-level flip exists and is strictly nearer than
        // any root-level one, or when there is no root-level flip at all.
        if (rootDecisionName is not null && optimalRootChoice is not null)
        {
            // Sub-flip = sub-level is the weaker link (sub-distance < root-distance).
            isSubFlip = minSubDist.HasValue
                && (!minRootDist.HasValue || minSubDist.Value < minRootDist.Value);
        }

        // Professional actionable summary grounded in decision analysis –
        // emphasize parameter magnitude change (flip size) and whether the
        // parameter is a true contributor (root vs. sub-level) — best practice
        // (Raiffa/Clemen). Adds parameter baseline and threshold for edge-triggered cases.
        if (verdict == RobustnessVerdict.Critical || verdict == RobustnessVerdict.Fragile)
        {
            // The flip size is shown as an absolute percentage here, while the non-edge text below
            // shows the signed RelativeChange.
            string rootContext = isSubFlip
                ? MelvaNia.Core.Resources.Strings.Format("Robustness.Summary.SubFlip",
                    Math.Abs(closest.RelativeChange).ToString("P0"), closest.ParameterName,
                    FormatReadable(closest.BaselineValue), FormatReadable(closest.ThresholdValue),
                    closest.FlipsToStrategy, optimalRootChoice!)
                : MelvaNia.Core.Resources.Strings.Format("Robustness.Summary.RootFlip",
                    Math.Abs(closest.RelativeChange).ToString("P0"), closest.ParameterName,
                    FormatReadable(closest.BaselineValue), FormatReadable(closest.ThresholdValue),
                    closest.FlipsToStrategy);
            // Edge wording is used only for Critical or Fragile verdicts; it chains the
            // on-the-edge header, the root or sub context and a closing data-investment sentence.
            return MelvaNia.Core.Resources.Strings.Format("Robustness.Summary.OnTheEdge", optimalName)
                   + rootContext + MelvaNia.Core.Resources.Strings.Get("Robustness.Summary.InvestInData");
        }

        // Non-edge: concise verdict with flip magnitude and parameter context.
        return MelvaNia.Core.Resources.Strings.Format("Robustness.Summary.VerdictGeneric",
            optimalName, verdict.ToString().ToLowerInvariant(),
            closest.ParameterName, FormatReadable(closest.BaselineValue), FormatReadable(closest.ThresholdValue),
            closest.RelativeChange.ToString("P0"));
    }

    /// <summary>
    /// Builds one card per alternative, rating how near it is to displacing the optimal strategy,
    /// and returns the cards nearest first.
    /// </summary>
    private static List<ThreatCard> BuildBasicThreatCards(
        List<Strategy> alternatives,
        List<UnivariateThreshold> thresholds,
        List<BoundaryPoint> jointBoundaries,
        double baselineEV,
        ProbabilisticRobustnessResult? probabilistic)
    {
        var cards = new List<ThreatCard>();

        foreach (var alt in alternatives)
        {
            string altName = BoundarySearchSolver.FormatStrategyName(alt);
            // The gap is the baseline EV minus the alternative's EV, so it is positive when the
            // alternative currently scores lower.
            double evGap = baselineEV - alt.ExpectedValue;

            // Best univariate threshold for this alternative
            var relevant = thresholds.Where(t => t.FlipsToStrategy == altName).ToList();
            // Joint boundaries arrive sorted by ascending distance, so the first match is the
            // nearest joint boundary for this alternative.
            var nearestJoint = jointBoundaries.FirstOrDefault(j => j.AlternativeStrategy == altName);

            // Single-parameter paths take precedence; the joint distance is used only when no
            // univariate threshold targets this alternative, and MaxValue when neither exists.
            double minDist = relevant.Count > 0
                ? relevant.Min(t => t.NormalizedDistance)
                : (nearestJoint?.NormalizedDistance ?? double.MaxValue);

            // Distance bands: below 0.1 is High, below 0.3 Medium, below 0.6 Low, and anything
            // else, including MaxValue, Safe.
            var level = minDist switch
            {
                < 0.1 => ThreatLevel.High,
                < 0.3 => ThreatLevel.Medium,
                < 0.6 => ThreatLevel.Low,
                _ => ThreatLevel.Safe,
            };

            double? winPct = null;
            // The win percentage is filled only when the simulation ran and recorded a value under
            // this alternative's formatted name; otherwise it stays null.
            if (probabilistic?.StrategyWinPercents is not null
                && probabilistic.StrategyWinPercents.TryGetValue(altName, out double wp))
            {
                winPct = wp;
            }

            cards.Add(new ThreatCard(
                AlternativeStrategy: altName,
                EVGap: evGap,
                BoundaryDistance: minDist,
                ThreatLevel: level,
                SingleParamPaths: relevant,
                JointPath: nearestJoint,
                WinProbability: winPct));
        }

        // Cards are ordered by ascending boundary distance, so the most threatening alternative
        // comes first.
        cards.Sort((a, b) => a.BoundaryDistance.CompareTo(b.BoundaryDistance));
        return cards;
    }

    /// <summary>
    /// Turns each parameter's closest threshold into a priority score and a rationale text, keeping
    /// the input order.
    /// </summary>
    private static List<InvestigationPriority> BuildBasicPriorities(
        List<UnivariateThreshold> thresholds)
    {
        var priorities = new List<InvestigationPriority>();
        var covered = new HashSet<string>(StringComparer.Ordinal);

        foreach (var thresh in thresholds)
        {
            // Deduplication here is by ParameterName, while the caller deduplicated by
            // ParameterId, so two parameters sharing a display name yield one entry.
            if (!covered.Add(thresh.ParameterName)) continue;

            // The score is the reciprocal of distance capped at 100: 0.05 gives 20, 0.5 gives 2,
            // and anything at or below 0.01, including zero, gives 100.
            double priority = thresh.NormalizedDistance < 1e-12 ? 100.0
                : Math.Min(100.0, 1.0 / thresh.NormalizedDistance);

            // Rationale bands match the threat levels: below 0.1 is investigate first, below 0.3
            // investigate if feasible, and otherwise low priority.
            string rationale = thresh.NormalizedDistance < 0.1
                ? MelvaNia.Core.Resources.Strings.Format(
                    "Robustness.Rationale.InvestigateFirst", thresh.RelativeChange.ToString("P0"))
                : thresh.NormalizedDistance < 0.3
                    ? MelvaNia.Core.Resources.Strings.Format(
                        "Robustness.Rationale.InvestigateFeasible", thresh.RelativeChange.ToString("P0"))
                    : MelvaNia.Core.Resources.Strings.Format(
                        "Robustness.Rationale.LowPriority", thresh.RelativeChange.ToString("P0"));

            priorities.Add(new InvestigationPriority(
                thresh.ParameterName, priority, rationale));
        }

        return priorities;
    }
}
