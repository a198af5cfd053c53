using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using MelvaNia.Core.Resources;

namespace MelvaNia.Core;

/**
 * Options for the Force to Outcome solver.
 *
 * This model defines how the solver should behave — what target strategy the user wants
 * to achieve, what constraints to respect, and how to present the results.
 *
 * The TargetStrategyName specifies which strategy the user wants to become optimal.
 * The EvThreshold is an optional constraint: the target must score at least or at most
 * this value. MustBeOptimal controls whether the target must beat all competitors or
 * just meet a performance threshold. MaxParamsPerRecipe limits how many parameters a
 * solution can change simultaneously (keeping the solution simple). NewWorkbook
 * determines whether results go to a new sheet or replace content in the current sheet.
 */
public sealed class ForceToOutcomeOptions
{
    /** The name of the strategy the user wants to force to win. Null = any achievable outcome. */
    public string? TargetStrategyName { get; set; }

    /** Optional threshold for the target strategy's outcome score. Null = no constraint. */
    public double? EvThreshold { get; set; }

    /** If true, the target must become the optimal strategy (beat all alternatives). If false, the target only needs to meet the EV/score threshold. */
    public bool MustBeOptimal { get; set; } = true;

    /** Maximum number of decision maker parameters that can change in a single recipe. Keeps solutions simple and interpretable. */
    public int MaxParamsPerRecipe { get; set; } = 3;

    /** If true, results are written to a new workbook sheet. If false, results replace content in the current sheet. */
    public bool NewWorkbook { get; set; } = true;
}

/**
 * A single decision maker adjustment within a recipe.
 *
 * This model represents one parameter change that is part of a larger solution.
 * For example, if the solver finds that increasing BrandAwareness from 0.63 to 0.845
 * is part of a two-parameter recipe with FeationRate, this model stores that single change.
 *
 * The class captures the node identity, the old and new values, and provides helpful
 * computed properties: RelativeChangePct tells you how large the change is in percentage
 * terms, Direction says whether you are increasing or decreasing, and NormalizedShift
 * tells you how large the change is (for probabilities, it is the absolute change in
 * probability, so a 50-point shift sets NormalizedShift to 0.5; for other parameters,
 * large percentage changes result in high NormalizedShift values).
 */
public sealed class ParameterAdjustment
{
    /** The hex address of the formula node that contains this decision maker parameter. */
    public required string NodeId { get; init; }

    /** The human-readable name of the decision maker parameter (e.g., "BrandAwareness"). */
    public required string ParameterName { get; init; }

    /** The display name with unit suffix for UI (e.g., "BrandAwareness (%)"). */
    public required string DisplayName { get; init; }

    /** The current baseline value before any solver changes. */
    public required double CurrentValue { get; init; }

    /** The new value that the solver is recommending to achieve the target. */
    public required double RequiredValue { get; init; }

    /** True if this parameter represents a probability. Determines formatting (percentages) and interpretation of changes. */
    public required bool IsProbability { get; init; }

    /** The signed difference: RequiredValue minus CurrentValue. Positive means increase, negative means decrease. */
    public double AbsoluteChange => RequiredValue - CurrentValue;

    /** The percentage change relative to the current value. Indicates how large the change is in relative terms. */
    public double RelativeChangePct => CurrentValue == 0 ? double.NaN : (AbsoluteChange / Math.Abs(CurrentValue)) * 100.0;

    /** Human-readable direction: "increase" or "decrease". */
    public string Direction => RequiredValue > CurrentValue ? "increase" : "decrease";

    /** A normalized measure of the size of the change. For probabilities, the absolute change in probability. For non-probability parameters, the absolute change relative to twice the current magnitude; larger relative changes score higher (harder). */
    public double NormalizedShift
    {
        get
        {
            // Probabilities are measured in absolute probability units. Other parameters are
            // measured against twice their current magnitude, so doubling the value scores 0.5.
            double denominator = IsProbability
                ? 1.0
                : Math.Abs(CurrentValue) * 2.0;
            // A non-probability parameter whose current value is zero has a zero denominator, so
            // it falls back to 1.0 and counts as a maximal shift. For example, 10 → 20 gives 10 /
            // (2 × 10) = 0.5.
            return denominator > 0 ? Math.Abs(AbsoluteChange) / denominator : 1.0;
        }
    }
}

/**
 * A complete recipe for achieving the target strategy.
 *
 * This model packages a set of parameter adjustments that together make the target strategy
 * optimal (or meet the EV threshold). Each recipe includes the parameter changes themselves,
 * the resulting EV, and metadata about feasibility and difficulty to help the user choose
 * among alternatives.
 */
public sealed class Recipe
{
    /** The list of changes that together form this recipe. Each adjustment is one decision maker parameter. */
    public required List<ParameterAdjustment> Adjustments { get; init; }

    /** The value that the target strategy's outcome score will take when this recipe is applied. */
    public double ResultingEV { get; set; }

    /** A normalized 0-1 score indicating how feasible this recipe is. */
    public double FeasibilityScore { get; set; }

    /** A human-readable difficulty classification: "Moderate" or "High". */
    public string Difficulty { get; set; } = "Moderate";
}

/**
 * Metadata about a decision maker parameter that the solver can adjust.
 *
 * This model describes a parameter as it appears in the ForceToOutcomeResult: its name,
 * its current value, its valid range, and whether it is a probability.
 */
public sealed class ForceParameterInfo
{
    /** The human-readable name of the decision maker parameter (e.g., "BrandAwareness (%)"). */
    public required string Name { get; init; }

    /** The current baseline value of this parameter. */
    public required double CurrentValue { get; init; }

    /** The minimum plausible value for this parameter. */
    public required double RangeLow { get; init; }

    /** The maximum plausible value for this parameter. */
    public required double RangeHigh { get; init; }

    /** True if this parameter represents a probability (constrained to 0-1). */
    public required bool IsProbability { get; init; }
}

/**
 * The complete result of a Force to Outcome run.
 *
 * This model bundles everything the solver produces: whether it succeeded (IsAchievable),
 * what the current optimum is, what the target requires, the recipes themselves, and
 * informational feedback for the user when the solver cannot find a solution. It also
 * carries diagnostic fields that help explain why a particular outcome occurred, such as
 * divergence points and nearest gap analysis (how close the solver got when it failed).
 *
 * IsAlreadyMet is a special case: it tells the user immediately that no changes are needed.
 */
public sealed class ForceToOutcomeResult
{
    /** The name of the strategy that is currently optimal in the model. */
    public required string CurrentOptimalStrategy { get; init; }

    /** The outcome score (EV, composite, or cost) of the current optimal strategy. */
    public required double CurrentOptimalEV { get; init; }

    /** The name of the target strategy that the user asked to force. */
    public string? TargetStrategyName { get; init; }

    /** If the user specified an EV threshold, the threshold value that the target must achieve or beat. */
    public double? TargetEV { get; init; }

    /** The outcome score of the target strategy at baseline (before any parameter changes). */
    public double? CurrentTargetEV { get; init; }

    /** The gap showing how far short the target is of the goal. */
    public double? GapToTarget { get; init; }

    /** Information about each decision maker parameter the solver considered, including bounds and probability flags. */
    public required List<ForceParameterInfo> Parameters { get; init; }

    /** True if the solver found at least one recipe that achieves the target. */
    public required bool IsAchievable { get; init; }

    /** True if the target strategy is already optimal and meets any EV threshold, meaning no changes are needed. */
    public bool IsAlreadyMet { get; init; }

    /** The list of recipes found by the solver, ranked by the sort key. */
    public required List<Recipe> Recipes { get; init; }

    /** Informational message for the user. */
    public string Narrative { get; set; } = "";

    /** When the solver fails to find recipes, this holds the closest achievable gap to the requirement. */
    public double? NearestGap { get; set; }

    /** When NearestGap is set, this holds the name of the parameter that produced the closest achievable gap. */
    public string? NearestParam { get; set; }

    /** Diagnostic field: where the target and optimal strategies diverge. */
    public string? CommonPrefix { get; set; }

    /** Diagnostic field: the point where the target strategy scores differently from the optimal strategy. Used as the target name in narrative prose when set. */
    public string? TargetDivergence { get; set; }

    /** Diagnostic field: the point where the current optimal strategy scores differently from the target strategy. */
    public string? OptimalDivergence { get; set; }

    /** When the optimizer found zero recipes, this explains why. */
    public string? DivergenceDecision { get; set; }

    /** The clean strategy name for the current optimal strategy. Used for narrative prose. */
    public string? CleanOptimalName { get; set; }

    /** The clean strategy name for the target strategy. Used for narrative prose. */
    public string? CleanTargetName { get; set; }

    /** The name of the model that was solved. */
    public required string ModelName { get; init; }

    /** True when the model's Decision is McdaWeightedSum, so that the narrative uses Composite Score / score wording rather than Expected Value / EV and $ sign. */
    public bool IsMcda { get; init; }

    /** True when the model's Decision is CostMinimization, so that the narrative uses Expected Cost / lowest-cost wording (lower is better). */
    public bool IsMinimize { get; init; }
}

/**
 * Narrative generator for Force to Outcome results.
 *
 * Builds paragraph-style narrative text from the solver's structured output:
 * verdict, best recipe, comparison and feasibility sentences.
 */
public static class ForceToOutcomeNarrative
{
    /// <summary>
    /// Builds the narrative sidebar text from a Force to Outcome result.
    /// </summary>
    public static string Build(
        ForceToOutcomeResult result,
        ForceToOutcomeOptions options)
    {
        // Empty sentences are dropped at the join, so each builder may return an empty string
        // without leaving double spaces.
        var sentences = new List<string>();

        // Deterministic facts
        sentences.Add(BuildVerdictSentence(result, options));

        if (result.Recipes.Count > 0)
        {
            sentences.Add(BuildBestRecipeSentence(result));
        }

        if (result.Recipes.Count >= 2)
        {
            bool b1Prob = result.Recipes[0].Adjustments.Any(a => a.IsProbability);
            bool b1NonProb = result.Recipes[0].Adjustments.Any(a => !a.IsProbability);
            bool b2Prob = result.Recipes[1].Adjustments.Any(a => a.IsProbability);
            bool b2NonProb = result.Recipes[1].Adjustments.Any(a => !a.IsProbability);
            // The comparison sentence is added only when both top recipes mix probability and
            // non-probability parameters in the same way. Otherwise percentage points and relative
            // percentages would be compared directly. The third clause covers every case the first
            // two cover.
            bool homogeneous =
                ((b1Prob && !b1NonProb) && b2Prob && !b2NonProb)
                || (!b1Prob && b1NonProb && !b2Prob && b2NonProb)
                || (b1Prob == b2Prob && b1NonProb == b2NonProb);
            if (homogeneous)
            {
                sentences.Add(BuildComparisonSentence(result));
            }
        }

        if (result.Recipes.Count > 0)
        {
            sentences.Add(BuildFeasibilitySentence(result));
        }

        var narrative = string.Join(" ", sentences.Where(s => !string.IsNullOrEmpty(s)));

        // The text is capped at 1200 characters: 1197 characters plus "..." keeps the total
        // exactly at the limit.
        if (narrative.Length > 1200)
        {
            narrative = narrative.Substring(0, 1197) + "...";
        }

        return narrative;
    }

    private static string BuildVerdictSentence(ForceToOutcomeResult result, ForceToOutcomeOptions options)
    {
        string targetPhrase = BuildTargetPhrase(result, options);

        if (result.IsAlreadyMet)
        {
            string label = GetValueLabel(result);
            string currentVal = FormatValue(result.CurrentOptimalEV, result);
            string optName = result.CleanOptimalName ?? result.CurrentOptimalStrategy;
            return Strings.Format("FTO.Verdict.AlreadyMet", optName, label, currentVal);
        }

        if (!result.IsAchievable)
        {
            string prose = Strings.Format("FTO.Verdict.NotAchievable", targetPhrase, options.MaxParamsPerRecipe);

            // This guard avoids dividing by zero when the gap is expressed as a percentage of the
            // current optimum. For example, a gap of 50 on an optimum of 200 reads as 25.0%.
            if (result.GapToTarget.HasValue && result.CurrentOptimalEV != 0)
            {
                double gapVal = Math.Abs(result.GapToTarget.Value);
                string gapFormatted = FormatValue(gapVal, result);
                double gapPct = (gapVal / Math.Abs(result.CurrentOptimalEV)) * 100;
                prose += " " + Strings.Format("FTO.Verdict.EVGap", gapFormatted, gapPct.ToString("F1"));
            }

            if (result.NearestGap.HasValue && result.NearestParam != null)
            {
                // The nearest approach is mentioned only when it closes at least 10% of the
                // baseline gap. For example, with a gap of 100 it appears only if NearestGap is
                // below 90.
                if (result.GapToTarget.HasValue && result.NearestGap.Value < Math.Abs(result.GapToTarget.Value) * 0.9)
                {
                    string nearestFormatted = FormatValue(result.NearestGap.Value, result);
                    prose += " " + Strings.Format("FTO.Verdict.NearestApproach", nearestFormatted, result.NearestParam);
                }
            }

            return prose;
        }

        int n = result.Recipes.Count;
        string recipeWord = n == 1 ? Strings.Get("FTO.Verdict.RecipeWas") : Strings.Get("FTO.Verdict.RecipesWere");

        // Min and Max throw on an empty sequence, so this branch relies on at least one recipe
        // whenever IsAchievable is true and IsAlreadyMet is false.
        int minParams = result.Recipes.Min(r => r.Adjustments.Count);
        int maxParams = result.Recipes.Max(r => r.Adjustments.Count);

        string paramRange;
        if (minParams == maxParams && minParams == 1)
            paramRange = Strings.Get("FTO.Verdict.SingleParamChange");
        else if (minParams == maxParams)
            paramRange = Strings.Format("FTO.Verdict.NParamChanges", minParams);
        else
            paramRange = Strings.Format("FTO.Verdict.RangeParamChanges", minParams, maxParams);

        return Strings.Format("FTO.Verdict.Found", targetPhrase, n, recipeWord, paramRange);
    }

    private static string BuildBestRecipeSentence(ForceToOutcomeResult result)
    {
        var best = result.Recipes[0];

        // A single adjustment gets a magnitude word and a change figure. Multi-parameter recipes
        // list only from→to values.
        if (best.Adjustments.Count == 1)
        {
            var adj = best.Adjustments[0];
            string magnitude = GetMagnitudeWord(adj);
            string currentStr = FormatParam(adj.CurrentValue, adj.IsProbability, result);
            string requiredStr = FormatParam(adj.RequiredValue, adj.IsProbability, result);
            string changeStr = FormatChange(adj, result);

            // For a negative non-probability baseline, "increase"/"decrease" would be ambiguous
            // against the magnitude, so the direction word is left out.
            if (!adj.IsProbability && adj.CurrentValue < 0)
            {
                return Strings.Format("FTO.BestRecipe.SingleAdjustment", magnitude, adj.DisplayName, currentStr, requiredStr, changeStr);
            }
            string direction = GetDirectionWord(adj.Direction);
            return Strings.Format("FTO.BestRecipe.SingleDirection", magnitude, direction, adj.DisplayName, currentStr, requiredStr, changeStr);
        }

        var paramParts = new List<string>();
        foreach (var adj in best.Adjustments)
        {
            string currentStr = FormatParam(adj.CurrentValue, adj.IsProbability, result);
            string requiredStr = FormatParam(adj.RequiredValue, adj.IsProbability, result);
            paramParts.Add(Strings.Format("FTO.BestRecipe.ParamItem", adj.DisplayName, currentStr, requiredStr));
        }

        // Two items are joined as "A, and B". Three or more are joined as "A, B, and C", with all
        // but the last taken through GetRange.
        string paramList = paramParts.Count == 2
            ? paramParts[0] + ", and " + paramParts[1]
            : string.Join(", ", paramParts.GetRange(0, paramParts.Count - 1)) + ", and " + paramParts[paramParts.Count - 1];

        return Strings.Format("FTO.BestRecipe.Multi", best.Adjustments.Count, paramList);
    }

    private static string BuildComparisonSentence(ForceToOutcomeResult result)
    {
        var best = result.Recipes[0];
        var second = result.Recipes[1];

        // Shift size is measured in percentage points for probabilities and in relative percent
        // otherwise. It falls back to NormalizedShift × 100 when the relative change is undefined
        // because the current value is zero.
        double bestMaxShift = best.Adjustments.Max(a =>
            Math.Abs(a.IsProbability ? (a.RequiredValue - a.CurrentValue) * 100 : double.IsNaN(a.RelativeChangePct) ? a.NormalizedShift * 100 : a.RelativeChangePct));
        double secondMaxShift = second.Adjustments.Max(a =>
            Math.Abs(a.IsProbability ? (a.RequiredValue - a.CurrentValue) * 100 : double.IsNaN(a.RelativeChangePct) ? a.NormalizedShift * 100 : a.RelativeChangePct));

        string bestShiftStr = FormatShiftPct(bestMaxShift, best.Adjustments.Any(a => a.IsProbability));
        string secondShiftStr = FormatShiftPct(secondMaxShift, second.Adjustments.Any(a => a.IsProbability));

        // A single-parameter best recipe against a multi-parameter runner-up is phrased as a
        // spread-versus-concentration contrast.
        if (best.Adjustments.Count == 1 && second.Adjustments.Count > 1)
        {
            return Strings.Format("FTO.Comparison.Spread", second.Adjustments.Count, bestShiftStr, secondShiftStr);
        }

        if (second.Adjustments.Count > best.Adjustments.Count)
        {
            return Strings.Format("FTO.Comparison.Distributes", secondShiftStr);
        }

        // Maximum shifts within 5 units of each other are treated as similar and described by the
        // larger of the two.
        if (Math.Abs(bestMaxShift - secondMaxShift) < 5)
        {
            string magnitude = GetMagnitudeWordFromPct(Math.Max(bestMaxShift, secondMaxShift));
            return Strings.Format("FTO.Comparison.SimilarMagnitude", magnitude);
        }

        return Strings.Format("FTO.Comparison.MaxShift", secondShiftStr, bestShiftStr);
    }

    private static string BuildFeasibilitySentence(ForceToOutcomeResult result)
    {
        var best = result.Recipes[0];

        // A probability near 0 or 1 in the best recipe overrides every other feasibility remark.
        // The first such adjustment in list order wins.
        foreach (var adj in best.Adjustments.Where(a => a.IsProbability))
        {
            if (adj.RequiredValue > 0.9)
            {
                return Strings.Format("FTO.Feasibility.NearBound", adj.DisplayName, FormatParam(adj.RequiredValue, true, result), Strings.Get("FTO.Feasibility.UpperBound"));
            }
            if (adj.RequiredValue < 0.1)
            {
                return Strings.Format("FTO.Feasibility.NearBound", adj.DisplayName, FormatParam(adj.RequiredValue, true, result), Strings.Get("FTO.Feasibility.LowerBound"));
            }
        }

        if (best.Adjustments.Count >= 2)
        {
            var directions = best.Adjustments.Select(a => a.Direction).Distinct().ToList();
            if (directions.Count > 1)
            {
                // With more than one distinct direction, both an "increase" and a "decrease"
                // adjustment exist, so First cannot throw. An unchanged value counts as "decrease"
                // because Direction uses a strict greater-than.
                var up = best.Adjustments.First(a => a.Direction == "increase");
                var down = best.Adjustments.First(a => a.Direction == "decrease");
                return Strings.Format("FTO.Feasibility.OppositeDirections", up.DisplayName, down.DisplayName);
            }

            // All adjustments share one direction here, so the first entry stands for the whole
            // recipe.
            string dirWord = directions[0] == "increase" ? Strings.Get("FTO.Direction.Upward") : Strings.Get("FTO.Direction.Downward");
            return Strings.Format("FTO.Feasibility.SameDirection", best.Adjustments.Count, dirWord);
        }

        // This point is reached only when the best recipe has fewer than two adjustments. It takes
        // the largest relative change across all recipes and uses NormalizedShift × 100 when the
        // current value is effectively zero, to avoid dividing by it.
        double maxPctChange = result.Recipes
            .SelectMany(r => r.Adjustments)
            .Max(a => Math.Abs(a.CurrentValue) < 1e-12 ? a.NormalizedShift * 100.0 : Math.Abs(a.AbsoluteChange / a.CurrentValue) * 100);

        if (maxPctChange <= 10)
        {
            return Strings.Format("FTO.Feasibility.WithinPct", "10");
        }

        if (maxPctChange <= 25)
        {
            return Strings.Format("FTO.Feasibility.WithinPct", "25");
        }

        if (maxPctChange <= 50)
        {
            return Strings.Format("FTO.Feasibility.LargestChange", maxPctChange.ToString("F0"));
        }

        return Strings.Format("FTO.Feasibility.LargeChanges", maxPctChange.ToString("F0"));
    }

    private static string BuildTargetPhrase(ForceToOutcomeResult result, ForceToOutcomeOptions options)
    {
        string label = GetValueLabel(result);
        string forcePrefix = "";
        string thresholdSuffix = "";

        // The naming order is divergence point first, then clean name, then the raw option. This
        // way the prose names the point where the strategies actually differ.
        string? targetName = result.TargetDivergence ?? result.CleanTargetName ?? options.TargetStrategyName;
        if (targetName != null)
        {
            if (result.IsMinimize)
                forcePrefix = Strings.Format("FTO.Target.LowestCost", targetName);
            else if (result.IsMcda)
                forcePrefix = Strings.Format("FTO.Target.HighestScoring", targetName);
            else
                forcePrefix = Strings.Format("FTO.Target.Optimal", targetName);
        }

        if (options.EvThreshold.HasValue)
        {
            string thrStr = FormatValue(options.EvThreshold.Value, result);
            // For cost minimisation the threshold is an upper bound (≤). Otherwise it is a lower
            // bound (≥).
            if (result.IsMinimize)
                thresholdSuffix = Strings.Format("FTO.Target.WithLE", label, thrStr);
            else
                thresholdSuffix = Strings.Format("FTO.Target.WithGE", label, thrStr);
        }

        if (forcePrefix != "" && thresholdSuffix != "")
        {
            return forcePrefix + " " + thresholdSuffix;
        }

        if (forcePrefix != "")
        {
            return forcePrefix;
        }

        // Reached when there is no target name. If no threshold is set either, thresholdSuffix is
        // empty and the phrase carries no condition.
        return Strings.Format("FTO.Target.AchieveForAny", thresholdSuffix);
    }

    private static string GetValueLabel(ForceToOutcomeResult result)
    {
        // MCDA is checked before minimisation, so a result flagged as both is labelled as a
        // composite score.
        if (result.IsMcda) return Strings.Get("Label.CompositeScore");
        if (result.IsMinimize) return Strings.Get("Label.ExpectedCost");
        return Strings.Get("Label.ExpectedValue");
    }

    private static string FormatValue(double value, ForceToOutcomeResult result)
    {
        // MCDA scores are unitless, so they get three decimals and no currency formatting.
        if (result.IsMcda) return value.ToString("F3");

        double abs = Math.Abs(value);
        string text;
        // The scale is chosen from the current optimum, not from the value itself. This way the
        // threshold, gap and parameter values in one narrative share a style, e.g. millions once
        // the optimum reaches 100,000.
        if (Math.Abs(result.CurrentOptimalEV) >= 100000)
        {
            // Below the rounding threshold the value prints as zero in millions, which also keeps
            // a tiny negative from showing as "−$0.0M".
            if (abs < 0.005) text = "$0.0M";
            else if (abs >= 1e9) text = "$" + (value / 1e9).ToString("0.0") + "B";
            else if (abs >= 1e6) text = "$" + (value / 1e6).ToString("0.0") + "M";
            else if (abs >= 1000) text = "$" + value.ToString("#,##0");
            else text = value.ToString("0.000");
        }
        else
        {
            if (abs < 0.0005) text = "$0.00";
            else text = (value < 0 ? "-" : "") + "$" + Math.Abs(value).ToString("#,##0.00");
        }

        // A negative value formatted after a literal "$" yields "$-…". That prefix is rewritten so
        // the minus sign (U+2212) leads, e.g. -2,500,000 → "$-2.5M" → "−$2.5M".
        text = text.Replace("$-", "−$");
        // Any remaining ASCII hyphen, such as in the "0.000" branch, also becomes the typographic
        // minus so that all negatives look alike.
        if (text.Contains('-')) text = text.Replace("-", "−");
        return text;
    }

    private static string FormatParam(double value, bool isProbability, ForceToOutcomeResult result)
    {
        // Probabilities are shown as whole percents, e.g. 0.845 → "85%" (F0 rounding).
        if (isProbability) return (value * 100).ToString("F0") + "%";
        return FormatValue(value, result);
    }

    private static string FormatChange(ParameterAdjustment adj, ForceToOutcomeResult result)
    {
        if (adj.IsProbability)
        {
            double diff = (adj.RequiredValue - adj.CurrentValue) * 100;
            string sign = diff > 0 ? "+" : "−";
            // The singular unit is chosen after rounding, so a 0.6-point shift prints as "1
            // percentage point".
            string unit = Math.Abs(Math.Round(diff)) == 1 ? Strings.Get("FTO.Change.PercentagePoint") : Strings.Get("FTO.Change.PercentagePoints");
            return $"{sign}{Math.Abs(diff):F0} {unit}";
        }

        // A zero baseline has no relative change, so only the required value is reported.
        if (Math.Abs(adj.CurrentValue) < 1e-12) return Strings.Format("FTO.Change.FromZero", FormatValue(adj.RequiredValue, result));

        double pct = adj.RelativeChangePct;
        if (double.IsNaN(pct)) return Strings.Format("FTO.Change.ChangeOf", FormatValue(adj.AbsoluteChange, result));

        string sign2 = pct > 0 ? "+" : "−";
        // The same rule applies here: with a negative baseline, the sign shows the change but no
        // direction word is added.
        if (adj.CurrentValue < 0)
            return $"{sign2}{Math.Abs(pct):F0}% " + Strings.Get("FTO.Change.Change");
        string dirWord = GetDirectionWord(adj.Direction);
        return $"{sign2}{Math.Abs(pct):F0}% " + Strings.Format("FTO.Change.RelativeDirection", dirWord);
    }

    private static string FormatShiftPct(double pct, bool hasProbability)
    {
        // Whenever any probability is involved, the whole recipe's shift is labelled in percentage
        // points.
        if (hasProbability)
            return $"{Math.Abs(pct):F0} " + Strings.Get("FTO.Change.PercentagePoints");
        return $"{Math.Abs(pct):F0}%";
    }

    private static string GetMagnitudeWord(ParameterAdjustment adj)
    {
        if (adj.IsProbability)
        {
            // Probability magnitude bands are in points: below 5 small, below 15 moderate, below
            // 30 substantial, otherwise large.
            double shiftPct = Math.Abs(adj.RequiredValue - adj.CurrentValue) * 100;
            if (shiftPct < 5) return Strings.Get("FTO.Magnitude.Small");
            if (shiftPct < 15) return Strings.Get("FTO.Magnitude.Moderate");
            if (shiftPct < 30) return Strings.Get("FTO.Magnitude.Substantial");
            return Strings.Get("FTO.Magnitude.Large");
        }

        double absPct = Math.Abs(adj.RelativeChangePct);
        // An undefined relative change (zero baseline) is described as moderate rather than left
        // without a word.
        if (double.IsNaN(absPct)) return Strings.Get("FTO.Magnitude.Moderate");
        return GetMagnitudeWordFromPct(absPct);
    }

    private static string GetMagnitudeWordFromPct(double absPct)
    {
        if (double.IsNaN(absPct)) return Strings.Get("FTO.Magnitude.Moderate");
        // Relative magnitude bands: below 10% small, below 25% moderate, below 50% substantial,
        // below 100% large, otherwise very large.
        if (absPct < 10) return Strings.Get("FTO.Magnitude.Small");
        if (absPct < 25) return Strings.Get("FTO.Magnitude.Moderate");
        if (absPct < 50) return Strings.Get("FTO.Magnitude.Substantial");
        if (absPct < 100) return Strings.Get("FTO.Magnitude.Large");
        return Strings.Get("FTO.Magnitude.VeryLarge");
    }

    private static string GetDirectionWord(string direction) =>
        direction == "increase" ? Strings.Get("FTO.Direction.Increase") : Strings.Get("FTO.Direction.Decrease");
}
