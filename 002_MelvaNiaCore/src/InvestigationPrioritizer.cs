using System;
using System.Collections.Generic;
using System.Linq;

namespace MelvaNia.Core;

/// <summary>
/// Ranks analyzed parameters by their decision leverage: how close they are to flip
/// the optimal strategy AND how strongly they contribute to joint flip boundaries.
///
/// Priority score formula (classifier-agnostic):
///   priority = closeness × 0.7 + jointContribution × 100 × 0.3
///
/// where closeness = min(100, 10 / distance), to the nearest univariate flip.
/// </summary>
public static class InvestigationPrioritizer
{
    /// <summary>
    /// Generates investigation priorities from a robustness analysis result.
    /// </summary>
    public static IReadOnlyList<InvestigationPriority> Prioritize(RobustnessResult result)
    {
        // Example: distance 0.05 gives closeness 100 (10/0.05 = 200, capped at 100). With
        // jointBonus 0.4, priority = 70 + 12 = 82.
        var priorities = new List<InvestigationPriority>();
        var covered = new HashSet<string>(StringComparer.Ordinal);

        // Add parameters from univariate thresholds (the primary signal)
        foreach (var thresh in result.UnivariateThresholds)
        {
            // Only the first threshold seen per parameter name counts, so the input should be
            // sorted closest-first.
            if (!covered.Add(thresh.ParameterName)) continue;

            // Distance is inverse of closeness: closer = higher priority
            double closeness = thresh.NormalizedDistance < 1e-12 ? 100.0  // already near boundary
                : Math.Min(100.0, 10.0 / thresh.NormalizedDistance);       // 10/distance scaled

            // Cross-check with joint boundaries — parameters that appear prominently there
            // are likely the largest contributors
            double jointBonus = 0.0;
            // The bonus is the largest single contribution from any joint boundary, not a sum over
            // boundaries.
            foreach (var bp in result.JointBoundaries)
            {
                var shift = bp.Shifts.FirstOrDefault(s => s.ParameterName == thresh.ParameterName);
                if (shift is not null && shift.ContributionToDistance > jointBonus)
                {
                    jointBonus = shift.ContributionToDistance;
                }
            }

            double priority = closeness * 0.7 + jointBonus * 100.0 * 0.3;

            // Text tiers: under 0.1 is "first", under 0.3 is "if feasible", and otherwise "low
            // priority". The joint note is only added above 0.3.
            string rationale = thresh.NormalizedDistance < 0.1
                ? $"INVESTIGATE FIRST: Nearest flip at {thresh.RelativeChange:P0} change."
                  + (jointBonus > 0.3
                     ? $" Largest joint boundary contributor ({jointBonus:P0})."
                     : "")
                : thresh.NormalizedDistance < 0.3
                    ? $"INVESTIGATE IF FEASIBLE: Flip at {thresh.RelativeChange:P0} change."
                    : $"LOW PRIORITY: Flip at {thresh.RelativeChange:P0} change. Decision is robust to this parameter.";

            priorities.Add(new InvestigationPriority(thresh.ParameterName, priority, rationale));
        }

        // Sort by priority descending
        priorities.Sort((a, b) => b.Priority.CompareTo(a.Priority));
        // List.Sort is unstable, so equal priorities may come back in any order.
        return priorities;
    }
}
