/*
 * Builds one threat card for each non-optimal strategy in a robustness result. Each card holds its
 * expected-value gap to the baseline, its nearest boundary distance and a threat level bucketed
 * from that distance. It also carries the univariate thresholds that flip to it, a matching joint
 * boundary and a probabilistic win percentage. Strategies are matched to thresholds and boundaries
 * by the name from `BoundarySearchSolver.FormatStrategyName`. The cards come back sorted nearest
 * threat first.
 */
namespace MelvaNia.Core;

/// <summary>
/// Builds threat cards for non-optimal strategies from robustness analysis results.
/// </summary>
public static class ThreatProfileBuilder
{
    /// <summary>
    /// Builds threat cards from a completed robustness analysis.
    /// </summary>
    public static IReadOnlyList<ThreatCard> BuildThreatCards(
        RobustnessResult result)
    {
        var cards = new List<ThreatCard>();
        var nonOptimal = result.Strategies.Where(s => !s.IsOptimal).ToList();

        foreach (var alt in nonOptimal)
        {
            var altName = BoundarySearchSolver.FormatStrategyName(alt);
            var gap = result.BaselineEV - alt.ExpectedValue;

            var flipping = result.UnivariateThresholds
                .Where(t => t.FlipsToStrategy == altName)
                .ToList();

            // This takes the first matching joint boundary in list order, not necessarily the one
            // with the smallest distance.
            var closestJoint = result.JointBoundaries
                .FirstOrDefault(j => j.AlternativeStrategy == altName);

            var boundaryDistance = flipping.Count > 0
                ? flipping.Min(t => t.NormalizedDistance)
                : double.MaxValue;

            if (closestJoint is not null)
                boundaryDistance = Math.Min(boundaryDistance, closestJoint.NormalizedDistance);

            // A strategy with no flipping threshold or joint boundary gets distance 1.0, which
            // buckets as Safe.
            if (boundaryDistance == double.MaxValue)
                boundaryDistance = 1.0;

            // This stays null only when the result has no probabilistic section.
            double? mcWinPct = result.Probabilistic is not null
                ? result.Probabilistic.StrategyWinPercents.GetValueOrDefault(altName)
                : null;

            // For example, a distance of 0.25 is Medium and a distance of 0.6 is Safe.
            var level = boundaryDistance switch
            {
                < 0.1 => ThreatLevel.High,
                < 0.3 => ThreatLevel.Medium,
                < 0.6 => ThreatLevel.Low,
                _ => ThreatLevel.Safe,
            };

            cards.Add(new ThreatCard(
                altName,
                gap,
                boundaryDistance,
                level,
                flipping,
                closestJoint,
                mcWinPct));
        }

        // Ascending distance puts the closest alternative first. `List.Sort` is not stable, so the
        // order among tied cards is not fixed.
        cards.Sort((a, b) => a.BoundaryDistance.CompareTo(b.BoundaryDistance));
        return cards;
    }
}
