/*
 * Turns a DecisionBriefData and its DecisionBriefOptions into display strings, numbers and flags
 * for narrative text, all computed once in the constructor. The constructor sets the objective
 * flags first, because the value label, verb and every later FormatVal call depend on IsMcda and
 * IsMinimize. It then fills the robustness, threat, driver and risk sections, each only when its
 * option is on and its data is present. Properties of a skipped section keep their defaults: null
 * for unset names and phrases, empty strings for risk text and Verdict, and zero for numbers.
 * Static helpers format money, percentages and labels, and two of them are public for reuse.
 */
using MelvaNia.Core.Resources;

namespace MelvaNia.Core;

#region Narrative Context (all pre-computed formatting & derived values)

/// <summary>
/// Pre-computed formatting context for narrative generation.
/// Lives in Core so it can be unit-tested and reused by any consumer.
/// </summary>
public sealed class NarrativeContext
{
    // Strategy labeling
    public string StrategyPhrase { get; }
    public string StrategyShortName { get; }
    public string ValueLabel { get; }
    public string ValueFormatted { get; }
    public string ObjectiveVerb { get; }

    // Robustness
    public bool HasRobustness { get; }
    public int RobustnessScore { get; }

    // Whether the robustness score is rendered as a probabilistic score
    // rather than as a stability margin.
    public bool HasProbabilisticScore { get; }
    public string Verdict { get; }

    // Threats
    public bool HasThreats { get; }
    public string ThreatStrategyName { get; }
    public string ThreatFlipDescription { get; }
    public string ThreatEVGap { get; }

    // Key drivers
    public bool HasDrivers { get; }
    public string TopDriverName { get; }
    public string TopDriverImpactPhrase { get; }
    public string SecondDriverName { get; }
    public double TopDriverRange { get; }
    public double SecondDriverRange { get; }

    // Risk snapshot
    public bool HasRiskSnapshot { get; }
    public string PLossFormatted { get; } = "";
    public double PLoss { get; }
    public string WorstFormatted { get; } = "";
    public string BestFormatted { get; } = "";
    public string EvpiFormatted { get; } = "";
    public double Evpi { get; }

    // Objective-derived booleans
    public bool IsMinimize { get; }
    public bool IsMcda { get; }
    public bool IsUtility { get; }

    // Structural properties
    public bool IsSingleStrategy { get; }
    public bool AllEvsNegative { get; }
    public int DecisionNodeCount { get; }

    public NarrativeContext(DecisionBriefData data, DecisionBriefOptions options)
    {
        IsMinimize = !data.Maximize;
        IsMcda = data.IsMcda;
        IsUtility = data.IsUtility;
        // A list with zero strategies also counts as single, and All on an empty list returns
        // true, so AllEvsNegative is true when there are no strategies.
        IsSingleStrategy = data.Strategies.Count <= 1;
        DecisionNodeCount = data.DecisionNodeCount;
        AllEvsNegative = data.Strategies.All(s => s.ExpectedValue < 0);

        // ---- Strategy ----

        StrategyPhrase = FormatStrategyPhrase(data);
        // Names longer than 40 characters are cut to 37 characters plus "...", so the result is
        // exactly 40 characters.
        StrategyShortName = data.OptimalStrategy.Length > 40
            ? data.OptimalStrategy[..37] + "..."
            : data.OptimalStrategy;

        // MCDA is tested before utility, so if both flags are set the composite-score wording and
        // plain three-decimal value win.
        if (IsMcda)
        {
            ValueLabel = Strings.Get("Label.CompositeScore");
            ObjectiveVerb = IsMinimize
                ? Strings.Get("Narrative.ObjectiveVerb.McdaMin")
                : Strings.Get("Narrative.ObjectiveVerb.McdaMax");
            ValueFormatted = data.RootEV.ToString("F3");
        }
        else if (IsUtility)
        {
            ValueLabel = Strings.Get("Narrative.CertaintyEquivalent");
            ObjectiveVerb = IsMinimize
                ? Strings.Get("Narrative.ObjectiveVerb.UtilityMin")
                : Strings.Get("Narrative.ObjectiveVerb.UtilityMax");
            ValueFormatted = FormatDollar(data.RootEV);
        }
        else
        {
            ValueLabel = IsMinimize ? Strings.Get("Label.ExpectedCost") : Strings.Get("Label.ExpectedValue");
            ObjectiveVerb = IsMinimize
                ? Strings.Get("Narrative.ObjectiveVerb.Minimizes")
                : Strings.Get("Narrative.ObjectiveVerb.Maximizes");
            ValueFormatted = FormatDollar(data.RootEV);
        }

        // ---- Robustness ----

        HasRobustness = options.IncludeThreats && data.Robustness != null;
        if (HasRobustness)
        {
            // Prefer the explicit score; otherwise normalise the boundary distance
            // (capped at 0.6) onto a 0–100 scale.
            if (data.Robustness!.RobustnessScore.HasValue)
            {
                // The cast truncates, so a score of 79.9 becomes 79 and falls in the Vulnerable
                // band rather than Robust.
                RobustnessScore = (int)data.Robustness.RobustnessScore.Value;
            }
            else
            {
                // Boundary distance is capped at 0.6 and scaled to 0–100, so a distance of 0.3
                // gives 50 (Vulnerable) and any distance of 0.6 or more gives 100.
                double mb = Math.Min(data.Robustness.MinBoundaryDistance, 0.6);
                RobustnessScore = (int)Math.Round(mb / 0.6 * 100);
            }

            // Bands are checked top-down: 80–100 Robust, 50–79 Vulnerable, 20–49 Fragile, anything
            // lower Critical.
            Verdict = RobustnessScore switch
            {
                >= 80 => Strings.Get("Narrative.Verdict.Robust"),
                >= 50 => Strings.Get("Narrative.Verdict.Vulnerable"),
                >= 20 => Strings.Get("Narrative.Verdict.Fragile"),
                _ => Strings.Get("Narrative.Verdict.Critical"),
            };
        }
        else
        {
            Verdict = "";
        }

        // ---- Threats ----

        HasThreats = options.IncludeThreats && data.Threats != null && data.Threats.Count > 0;
        if (HasThreats)
        {
            // Only the first threat is described.
            var t = data.Threats![0];
            ThreatStrategyName = CleanStrategyName(t.AlternativeStrategy);
            ThreatEVGap = FormatVal(t.EVGap, IsMcda);

            // The flip description is set only when the first threat has a path with a nonzero
            // change. Otherwise it stays null even though HasThreats is true.
            var flip = t.SingleParamPaths.FirstOrDefault();
            if (flip != null && Math.Abs(flip.RelativeChange) > 0)
            {
                var direction = flip.RelativeChange < 0
                    ? Strings.Get("Narrative.Direction.Drops")
                    : Strings.Get("Narrative.Direction.Rises");
                // The sign goes into the direction word, so a RelativeChange of -0.25 yields
                // "Drops" with "25".
                var pct = Math.Abs(flip.RelativeChange * 100).ToString("F0");
                var param = StripParameterPrefix(flip.ParameterName);
                ThreatFlipDescription = Strings.Format("Narrative.ThreatFlip", param, direction, pct);
            }
        }

        // ---- Drivers ----

        HasDrivers = options.IncludeKeyDrivers && data.Drivers != null && data.Drivers.Count > 0;
        if (HasDrivers)
        {
            // Only the first two drivers are used. The second driver's name stays null when only
            // one exists.
            var d = data.Drivers![0];
            TopDriverName = StripParameterPrefix(d.Label);
            TopDriverRange = d.EvRange;
            TopDriverImpactPhrase = Strings.Format("Narrative.DriverImpact", ValueLabel, FormatVal(d.EvLow, IsMcda), FormatVal(d.EvHigh, IsMcda));

            if (data.Drivers.Count > 1)
            {
                var d2 = data.Drivers[1];
                SecondDriverName = StripParameterPrefix(d2.Label);
                SecondDriverRange = d2.EvRange;
            }
        }

        // ---- Risk ----

        HasRiskSnapshot = options.IncludeRiskSnapshot && data.RiskProfile != null;
        if (HasRiskSnapshot)
        {
            PLoss = data.PLoss;
            PLossFormatted = FormatPercent(data.PLoss);
            WorstFormatted = FormatVal(data.RiskProfile!.Minimum, IsMcda);
            BestFormatted = FormatVal(data.RiskProfile.Maximum, IsMcda);
            // A missing EVPI is shown and stored as zero.
            Evpi = data.Evpi ?? 0;
            EvpiFormatted = FormatVal(data.Evpi ?? 0, IsMcda);
        }
    }

    // ---- Private static helpers ----

    private static string FormatStrategyPhrase(DecisionBriefData data)
    {
        // Picks a template from the decision-node count, but only when enough optimal decisions
        // exist. For example, two nodes with one optimal decision falls through to the Fallback
        // phrase with the raw strategy text.
        if (data.DecisionNodeCount == 1 && data.OptimalDecisions.Count > 0)
        {
            var primary = data.OptimalDecisions[0];
            return Strings.Format("Narrative.StrategyPhrase.Single", primary.Branch, primary.Node);
        }
        if (data.DecisionNodeCount == 2 && data.OptimalDecisions.Count >= 2)
        {
            var primary = data.OptimalDecisions[0];
            var secondary = data.OptimalDecisions[1];
            return Strings.Format("Narrative.StrategyPhrase.Double", primary.Branch, primary.Node, secondary.Branch, secondary.Node);
        }
        if (data.DecisionNodeCount >= 3 && data.OptimalDecisions.Count > 0)
        {
            var primary = data.OptimalDecisions[0];
            // Counts the decision nodes other than the primary one, so four nodes give "3".
            var othersCount = data.DecisionNodeCount - 1;
            return Strings.Format("Narrative.StrategyPhrase.Multi", primary.Branch, primary.Node, othersCount);
        }
        return Strings.Format("Narrative.StrategyPhrase.Fallback", data.OptimalStrategy);
    }

    /// <summary>
    /// Non-MCDA values are money and go through FormatDollar. MCDA scores are unitless and shown
    /// with three decimals.
    /// </summary>
    private static string FormatVal(double value, bool isMcda)
    {
        if (!isMcda)
            return FormatDollar(value);
        return value.ToString("F3");
    }

    private static string FormatDollar(double value)
    {
        var absVal = Math.Abs(value);
        string result;
        // Tiers by magnitude: 2,500,000 → "$2.5M", 1234.5 → "$1,235", 12.3 → "$12.30", 0.004 →
        // "$0.00".
        if (absVal >= 1_000_000_000) result = "$" + (value / 1_000_000_000).ToString("0.0") + "B";
        else if (absVal >= 1_000_000) result = "$" + (value / 1_000_000).ToString("0.0") + "M";
        else if (absVal >= 1000) result = value.ToString("$#,##0");
        else if (absVal >= 1) result = value.ToString("$#,##0.00");
        else if (absVal < 0.005) result = "$0.00"; // show "$0.00" rather than tiny-value noise
        else result = value.ToString("$#,##0.00");

        // Normalize ASCII hyphen-minus to the typographic minus sign for negative dollars.
        result = result.Replace("$-", "−$");
        // Catches the minus that the custom "$#,##0" formats put before the dollar sign, so
        // -1234.5 becomes "−$1,235".
        if (result.Contains('-')) result = result.Replace("-", "−");

        return result;
    }

    private static string FormatPercent(double value)
    {
        var pct = value * 100; // value is a [0,1] probability; 0.0123 → 1.23%
        // Values under 1% keep one decimal so they do not round to "0%": 0.0042 → "0.4%", while
        // 0.0123 rounds to "1%".
        if (pct > 0 && pct < 1) return pct.ToString("F1") + "%";
        return Math.Round(pct).ToString("F0") + "%";
    }

    /// <summary>
    /// Strips MCDA decision-node segments from multi-node combination labels.
    /// "Option A | Node1: Option B? | Node2: Option C?" → "Option A / Option B / Option C"
    /// </summary>
    public static string CleanStrategyName(string raw)
    {
        // Plain names without '|' or ':' are returned unchanged.
        if (!raw.Contains('|') && !raw.Contains(':'))
            return raw;

        // Splits only on " | " with its spaces. In each segment, text after the first ": " is kept
        // and trailing '?' characters are dropped, so "Launch | Pricing: High?" becomes "Launch /
        // High".
        var segments = raw.Split([" | "], StringSplitOptions.None);
        var cleaned = segments.Select(seg =>
        {
            var colonIdx = seg.IndexOf(": ");
            if (colonIdx >= 0)
                seg = seg[(colonIdx + 2)..];
            seg = seg.TrimEnd('?').Trim();
            return seg;
        });

        return string.Join(" / ", cleaned);
    }

    /// <summary>
    /// Strips parameter-type prefixes ("value:", "probability:", "cost:")
    /// and suffixes ("(probability)", "(value)") for executive-friendly display.
    /// </summary>
    public static string StripParameterPrefix(string name)
    {
        // At most one prefix is removed, matched case-insensitively, before one suffix is checked.
        // For example, "cost:Rent (value)" becomes "Rent".
        if (name.StartsWith("value:", StringComparison.OrdinalIgnoreCase))
            name = name[6..];
        else if (name.StartsWith("probability:", StringComparison.OrdinalIgnoreCase))
            name = name[12..];
        else if (name.StartsWith("cost:", StringComparison.OrdinalIgnoreCase))
            name = name[5..];

        name = name.TrimEnd();

        if (name.EndsWith("(probability)", StringComparison.OrdinalIgnoreCase))
            name = name[..^13].TrimEnd();
        else if (name.EndsWith("(value)", StringComparison.OrdinalIgnoreCase))
            name = name[..^7].TrimEnd();

        return name;
    }
}
#endregion
