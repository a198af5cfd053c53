/*
 * Turns precomputed decision-brief values into one short paragraph. Build wraps the data and
 * options in a NarrativeContext and calls the sentence builders in a fixed order: recommendation,
 * then threat or no-threat, then drivers, then risk. It joins the non-empty results with spaces.
 * Each builder picks a template key from Strings and fills its slots from context values. Validate
 * then shortens overlong text by dropping whole sentences by prefix, rewords one contradictory
 * phrase, and tidies spacing and doubled periods.
 */
namespace MelvaNia.Core;

using Resources;

/// <summary>
/// Stateless engine that converts computed analysis data into a 2-4 sentence paragraph.
/// Three layers: data extraction (DecisionBriefGenerator), sentence assembly (this class),
/// and formatting (caller decides Markdown vs plain text).
/// Sentences are assembled from templates with variable slots filled by computed values.
/// </summary>
public static class NarrativeEngine
{
    /// <summary>
    /// Builds a 2-4 sentence narrative from the provided data.
    /// </summary>
    public static string Build(DecisionBriefData data, DecisionBriefOptions options)
    {
        var ctx = new NarrativeContext(data, options);
        var sentences = new List<string>();

        // Sentence 1: recommendation (always present)
        sentences.Add(BuildRecommendationSentence(ctx));

        // Sentence 2: threat or no-threat (conditional)
        if (ctx.HasThreats)
        {
            // The threat sentence takes priority. The no-threat sentence appears only when there
            // are no threats and robustness data exists, so with neither there is no second
            // sentence.
            sentences.Add(BuildThreatSentence(ctx));
        }
        else if (ctx.HasRobustness)
        {
            sentences.Add(BuildNoThreatSentence(ctx));
        }

        // Sentence 3: driver or two-driver (conditional)
        if (ctx.HasDrivers)
        {
            sentences.Add(BuildDriverSentence(ctx));
        }

        // Sentences 4-6: risk sentences (conditional)
        if (ctx.HasRiskSnapshot)
        {
            // BuildRiskSentences is a lazy iterator, so its sentences are only produced when
            // AddRange enumerates it.
            var riskSentences = BuildRiskSentences(ctx);
            sentences.AddRange(riskSentences);
        }

        // Builders that return null for missing names are dropped here.
        var result = string.Join(" ", sentences.Where(s => !string.IsNullOrEmpty(s)));

        // Length guard
        return Validate(result, ctx);
    }

    private static string BuildRecommendationSentence(NarrativeContext ctx)
    {
        // Branch order decides the template. A single strategy wins over everything, and
        // all-negative EVs win over the minimize case. MCDA models skip both cost wordings even
        // when their EVs are negative.
        if (ctx.IsSingleStrategy)
        {
            return Strings.Format("Narrative.Recommendation.SingleStrategy",
                ctx.StrategyShortName, ctx.ValueLabel, ctx.ValueFormatted);
        }

        if (ctx.AllEvsNegative && !ctx.IsMcda)
        {
            // Without robustness data the qualifier becomes an empty string and the template slot
            // stays blank. Any extra spaces are collapsed later in Validate.
            var rqs = ctx.HasRobustness
                ? Strings.Format("Narrative.Qualifier.AndIsVerdict", ctx.Verdict, ctx.RobustnessScore)
                : "";
            return Strings.Format("Narrative.Recommendation.LeastCostly",
                ctx.StrategyPhrase, rqs, ctx.ValueLabel, ctx.ValueFormatted);
        }

        // CostMinimization: EVccf is the real label; RQS qualifier references it
        if (ctx.IsMinimize && !ctx.IsMcda)
        {
            var rqsClause = ctx.HasRobustness
                ? Strings.Format("Narrative.Qualifier.AndIsVerdict", ctx.Verdict, ctx.RobustnessScore)
                : "";
            return Strings.Format("Narrative.Recommendation.LowestCost",
                ctx.StrategyPhrase, rqsClause, ctx.ValueLabel, ctx.ValueFormatted);
        }

        if (ctx.IsMcda)
        {
            var rqs = ctx.HasRobustness
                ? Strings.Format("Narrative.Qualifier.AndIsVerdict", ctx.Verdict, ctx.RobustnessScore)
                : "";
            return Strings.Format("Narrative.Recommendation.HighestScoring",
                ctx.StrategyPhrase, rqs, ctx.ValueLabel, ctx.ValueFormatted);
        }

        if (ctx.IsUtility)
        {
            // Utility uses a differently shaped qualifier. Without robustness it falls back to the
            // Has qualifier text instead of an empty slot.
            var rqs = ctx.HasRobustness
                ? Strings.Format("Narrative.Qualifier.IsVerdictWith", ctx.Verdict, ctx.RobustnessScore)
                : Strings.Get("Narrative.Qualifier.Has");
            return Strings.Format("Narrative.Recommendation.Utility",
                ctx.StrategyPhrase, rqs, ctx.ValueLabel, ctx.ValueFormatted);
        }

        // Standard: profit/revenue/EVold (only non-negative EVs reach here)
        if (ctx.HasRobustness)
        {
            // Reached only for models that are not MCDA, minimize or utility and whose EVs are not
            // all negative. Robustness adds the verdict and score slots.
            return Strings.Format("Narrative.Recommendation.StandardRobust",
                ctx.StrategyPhrase, ctx.Verdict, ctx.RobustnessScore,
                ctx.ValueLabel, ctx.ValueFormatted);
        }

        return Strings.Format("Narrative.Recommendation.Standard",
            ctx.StrategyPhrase, ctx.ValueLabel, ctx.ValueFormatted);
    }

    private static string BuildThreatSentence(NarrativeContext ctx)
    {
        // Returns null when either the name or the flip description is missing, and Build filters
        // it out.
        if (ctx.ThreatStrategyName == null || ctx.ThreatFlipDescription == null)
            return null!;

        return Strings.Format("Narrative.Threat",
            ctx.ThreatStrategyName, ctx.ThreatFlipDescription,
            ctx.ValueLabel, ctx.ThreatEVGap);
    }

    private static string BuildNoThreatSentence(NarrativeContext ctx)
    {
        return Strings.Get("Narrative.NoThreat");
    }

    private static string BuildDriverSentence(NarrativeContext ctx)
    {
        if (ctx.TopDriverName == null)
            return null!;

        // Two drivers are named together only when both ranges are positive, the names differ, and
        // the relative gap (top minus second, divided by top) is below 0.3. For example, ranges
        // 100 and 80 give (100 - 80) / 100 = 0.2, which qualifies.
        var twoDrivers = ctx.SecondDriverName != null
            && ctx.SecondDriverRange > 0
            && ctx.TopDriverRange > 0
            && (ctx.TopDriverRange - ctx.SecondDriverRange) / ctx.TopDriverRange < 0.3
            && ctx.TopDriverName != ctx.SecondDriverName;

        if (twoDrivers)
        {
            return Strings.Format("Narrative.TwoDrivers",
                ctx.TopDriverName, ctx.SecondDriverName, ctx.ValueLabel);
        }

        return Strings.Format("Narrative.OneDriver",
            ctx.TopDriverName, ctx.TopDriverImpactPhrase);
    }

    private static IEnumerable<string> BuildRiskSentences(NarrativeContext ctx)
    {
        // Only a strictly positive EVPI produces a sentence.
        if (ctx.Evpi > 0)
        {
            if (ctx.IsMcda)
                yield return Strings.Format("Narrative.EVPI.Mcda", ctx.EvpiFormatted);
            else
                yield return Strings.Format("Narrative.EVPI.Standard",
                    ctx.EvpiFormatted);
        }

        // MCDA always reports the worst-to-best range. Minimize models add a sentence only when
        // PLoss is positive. Other models always add one of two sentences, depending on whether
        // PLoss is positive.
        if (ctx.IsMcda)
        {
            yield return Strings.Format("Narrative.Risk.McdaRange",
                ctx.WorstFormatted, ctx.BestFormatted);
        }
        else if (ctx.IsMinimize)
        {
            // Minimize: present "costs" not "profits"
            if (ctx.PLoss > 0)
            {
                yield return Strings.Format("Narrative.Risk.NegativeOutcome",
                    ctx.PLossFormatted, ctx.WorstFormatted);
            }
        }
        else
        {
            if (ctx.PLoss > 0)
            {
                yield return Strings.Format("Narrative.Risk.NegativeWithBest",
                    ctx.PLossFormatted, ctx.WorstFormatted, ctx.BestFormatted);
            }
            else
            {
                yield return Strings.Format("Narrative.Risk.AllNonNegative",
                    ctx.WorstFormatted, ctx.BestFormatted);
            }
        }
    }

    private static string Validate(string narrative, NarrativeContext ctx)
    {
        // Length guard: trim sentences if too long
        if (narrative.Length > 1200)
        {
            narrative = RemoveSentenceStartingWith(narrative, "Perfect information");
        }
        if (narrative.Length > 1200)
        {
            narrative = RemoveSentenceStartingWith(narrative, "The most influential");
        }
        if (narrative.Length > 1200)
        {
            narrative = RemoveSentenceStartingWith(narrative, "The two most influential");
        }
        if (narrative.Length > 1200)
        {
            narrative = RemoveSentenceStartingWith(narrative, "There is a ");
        }
        if (narrative.Length > 1200)
        {
            narrative = RemoveSentenceStartingWith(narrative, "All outcomes under this strategy");
        }

        // Contradiction check: if verdict=robust but PLoss>50%, adjust qualifier
        if (ctx.HasRobustness && ctx.Verdict == "robust" && ctx.PLoss > 0.5)
        {
            narrative = narrative.Replace(
                $"is robust (score {ctx.RobustnessScore}/100)",
                $"is robust against strategy changes (score {ctx.RobustnessScore}/100), " +
                "though the probability of a negative outcome is high");
        }

        // Normalize whitespace
        narrative = System.Text.RegularExpressions.Regex.Replace(narrative, @"\s+", " ");
        // Runs after the whitespace collapse, so a single leading or trailing space left by an
        // empty slot or a removed sentence is gone.
        narrative = narrative.Trim();

        // Fix known wording issues
        narrative = narrative.Replace("..", ".");
        // Both replacements run after whitespace normalization, so a period, a collapsed space and
        // another period collapse into one period.
        narrative = narrative.Replace(". .", ".");

        return narrative;
    }

    private static string RemoveSentenceStartingWith(string text, string prefix)
    {
        // An ordinal search finds the first occurrence of the prefix, wherever it sits in the
        // text.
        var idx = text.IndexOf(prefix, StringComparison.Ordinal);
        if (idx < 0)
            return text;

        // Find the end of the sentence (next "." followed by space or end-of-string)
        for (int i = idx + prefix.Length; i < text.Length; i++)
        {
            // A sentence ends at a period followed by a space or by the end of the text, so the
            // period in 3.5 does not end it. Example: removing prefix P from "A. P x. B." joins
            // "A. " and " B." into "A.  B.", and Validate later collapses the double space.
            if (text[i] == '.' && (i + 1 >= text.Length || text[i + 1] == ' '))
            {
                // Remove the sentence and any trailing space
                var before = text.Substring(0, idx);
                var after = text.Substring(i + 1);
                return (before + after).Trim();
            }
        }

        // No closing period found — remove to end of text
        return text.Substring(0, idx).Trim();
    }
}
