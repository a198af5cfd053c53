/*
 * Turns a robustness result into localized text: a one-paragraph summary, a decision-readiness
 * line and a list of monitoring triggers. Each public method reads only the `RobustnessResult` it
 * is given. Each one picks a resource key from `Strings` and fills in values from the result's
 * verdict and univariate thresholds. The argument order passed to `Strings.Format` differs from
 * key to key, so each resource string's placeholders must match the order used for its key.
 * `FormatValue` chooses a number format by magnitude and is used only for the trigger texts.
 */
using MelvaNia.Core.Resources;

namespace MelvaNia.Core;

public static class RobustnessTemplateEngine
{
    /// <summary>
    /// The early return covers results with neither univariate thresholds nor joint boundaries. If
    /// only joint boundaries exist, `nearest` is null and each verdict falls back to its no-flip
    /// text. The first univariate threshold is reported as the nearest flip, so the wording depends
    /// on that list's order.
    /// </summary>
    public static string GenerateSummary(RobustnessResult result)
    {
        if (result.UnivariateThresholds.Count == 0 && result.JointBoundaries.Count == 0)
            return Strings.Format("Robustness.Summary.HighlyRobust", result.OptimalStrategy);

        var nearest = result.UnivariateThresholds.Count > 0 ? result.UnivariateThresholds[0] : null;

        // Fragile and Critical share the same Fragile keys, and any other verdict value gets the
        // generic Complete text. Moderate and Fragile print the absolute relative change, while
        // VeryRobust and Robust keep its sign. "P0" multiplies by 100, so 0.25 renders as a
        // whole-number percentage of 25 in the current culture's layout.
        return result.Verdict switch
        {
            RobustnessVerdict.VeryRobust =>
                Strings.Format("Robustness.Summary.VeryRobust.Prefix", result.OptimalStrategy) +
                (nearest is not null
                    ? Strings.Format("Robustness.Summary.VeryRobust.NearestFlip",
                        nearest.ParameterName, nearest.BaselineValue.ToString("G4"), nearest.ThresholdValue.ToString("G4"), nearest.RelativeChange.ToString("P0"))
                    : Strings.Get("Robustness.Summary.VeryRobust.NoFlip")),
            RobustnessVerdict.Robust =>
                Strings.Format("Robustness.Summary.Robust.Prefix", result.OptimalStrategy) +
                (nearest is not null
                    ? Strings.Format("Robustness.Summary.Robust.NearestFlip",
                        nearest.ParameterName, nearest.RelativeChange.ToString("P0"), nearest.BaselineValue.ToString("G4"), nearest.ThresholdValue.ToString("G4"))
                    : Strings.Get("Robustness.Summary.Robust.MonitorParams")),
            RobustnessVerdict.Moderate =>
                Strings.Format("Robustness.Summary.Moderate.Prefix", result.OptimalStrategy) +
                (nearest is not null
                    ? Strings.Format("Robustness.Summary.Moderate.NearestFlip",
                        Math.Abs(nearest.RelativeChange).ToString("P0"), nearest.ParameterName, nearest.FlipsToStrategy)
                    : Strings.Get("Robustness.Summary.Moderate.GatherInfo")),
            RobustnessVerdict.Fragile or RobustnessVerdict.Critical =>
                Strings.Format("Robustness.Summary.Fragile.Prefix", result.OptimalStrategy) +
                (nearest is not null
                    ? Strings.Format("Robustness.Summary.Fragile.NearestFlip",
                        Math.Abs(nearest.RelativeChange).ToString("P0"), nearest.ParameterName, nearest.BaselineValue.ToString("G4"), nearest.ThresholdValue.ToString("G4"), nearest.FlipsToStrategy)
                    : Strings.Get("Robustness.Summary.Fragile.ReduceUncertainty")),
            _ => Strings.Format("Robustness.Summary.Complete", result.OptimalStrategy),
        };
    }

    public static string GenerateDecisionReadiness(RobustnessResult result)
    {
        // Unlike the summary, each named verdict has its own key here, so Fragile and Critical
        // produce different readiness text.
        return result.Verdict switch
        {
            RobustnessVerdict.VeryRobust => Strings.Get("Robustness.Readiness.VeryRobust"),
            RobustnessVerdict.Robust => Strings.Get("Robustness.Readiness.Robust"),
            RobustnessVerdict.Moderate => Strings.Get("Robustness.Readiness.Moderate"),
            RobustnessVerdict.Fragile => Strings.Get("Robustness.Readiness.Fragile"),
            RobustnessVerdict.Critical => Strings.Get("Robustness.Readiness.Critical"),
            _ => Strings.Get("Robustness.Readiness.Complete"),
        };
    }

    public static List<string> GenerateMonitoringTriggers(RobustnessResult result)
    {
        var triggers = new List<string>();
        // Only the first three thresholds in list order get a trigger. Fewer than three simply
        // yields fewer triggers.
        var topThresholds = result.UnivariateThresholds.Take(3);

        foreach (var t in topThresholds)
        {
            // The warning point lies 80% of the way from baseline toward the threshold, on
            // whichever side the threshold is. For example, baseline 100 and threshold 200 give
            // 180, and baseline 100 and threshold 50 give 60.
            var warningValue = t.BaselineValue + (t.ThresholdValue - t.BaselineValue) * 0.8;
            var warningFormatted = FormatValue(warningValue);
            var baselineFormatted = FormatValue(t.BaselineValue);
            var thresholdFormatted = FormatValue(t.ThresholdValue);

            triggers.Add(Strings.Format("Robustness.MonitorTrigger",
                t.ParameterName, baselineFormatted, thresholdFormatted, warningFormatted));
        }

        // The rerun advice is appended unconditionally, so the returned list is never empty even
        // with no thresholds.
        triggers.Add(Strings.Get("Robustness.RerunAdvice"));
        return triggers;
    }

    /// <summary>
    /// Formats by absolute value. For example, 0.5 gives "0.500", 250 gives "250.0", 45000 gives
    /// "$45,000" and 2500000 gives "$2.5M". Every value of magnitude 1000 or more gets a dollar
    /// prefix, whatever the parameter measures. Separators follow the current culture.
    /// </summary>
    private static string FormatValue(double value)
    {
        var abs = Math.Abs(value);
        if (abs <= 1)
            return value.ToString("0.000");
        if (abs < 1000)
            return value.ToString("#,##0.0");
        if (abs < 1_000_000)
            return "$" + value.ToString("#,##0");
        return "$" + (value / 1_000_000).ToString("0.0") + "M";
    }
}
