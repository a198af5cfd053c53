/*
 * Finds parameter values at which two strategies' expected values become equal, either by moving
 * one parameter alone or several together. Each evaluation copies the model through a JSON round
 * trip, applies the trial values, compiles the copy and scores both strategies' fixed choices on
 * the compiled root; the gap is optimal EV minus alternative EV. The single-parameter search
 * brackets a sign change between the current value and each range end, then bisects it. The joint
 * search takes Newton-style steps in a space where each parameter's range is scaled to [0,1], then
 * reports per-parameter shifts and whether the end point lies within tolerance.
 */
using System.Collections.Concurrent;

namespace MelvaNia.Core;

/// <summary>
/// Solves for Decision Boundary (DB) — the parameter values where the optimal strategy changes.
/// Uses multiple solver tiers for increasing accuracy.
/// </summary>
public static class BoundarySearchSolver
{
    /// <summary>
    /// Find a univariate threshold (Tier 1): binary search for the parameter value
    /// where EV(S1) = EV(S2), i.e., where the optimal strategy changes.
    /// </summary>
    public static UnivariateThreshold? FindUnivariateThreshold(
        DecisionTreeModel model,
        SensitivityInput input,
        Strategy optimalStrategy,
        Strategy alternativeStrategy,
        int maxIterations = 50,
        double tolerance = 1e-6)
    {
        // The model's present value is the starting point, and both directions are searched
        // outward from it.
        var currentValue = SensitivityAnalyzer.GetCurrentValue(model, input.NodeId, input.ParameterName);

        // Evaluate at current position to determine which strategy is better
        var gapAtCurrent = EvaluateGap(model, input, currentValue, optimalStrategy, alternativeStrategy);
        // A gap already within tolerance yields null, so no threshold is reported in that case.
        if (Math.Abs(gapAtCurrent) < tolerance) return null; // Already at boundary

        // Binary search: find where sign of gap changes
        // We search in both directions from current value
        double? boundary = null;
        bool isApproximate = false;

        // First, check if sign change happens at bounds
        var gapAtMin = EvaluateGap(model, input, input.MinValue, optimalStrategy, alternativeStrategy);
        var gapAtMax = EvaluateGap(model, input, input.MaxValue, optimalStrategy, alternativeStrategy);

        // If there's a sign change between current and one end, binary search there
        if (SignsDiffer(gapAtCurrent, gapAtMin))
        {
            boundary = BinarySearchThreshold(model, input, currentValue, input.MinValue,
                optimalStrategy, alternativeStrategy, maxIterations, tolerance, out isApproximate);
        }

        // Both sides can bracket a crossing, and the one nearer the current value wins. For
        // example, with current 10, a lower boundary at 7 and an upper one at 12, the upper is
        // kept (2 < 3). A tie keeps the lower one.
        if (SignsDiffer(gapAtCurrent, gapAtMax))
        {
            var upperBoundary = BinarySearchThreshold(model, input, currentValue, input.MaxValue,
                optimalStrategy, alternativeStrategy, maxIterations, tolerance, out var upperApprox);
            if (upperBoundary.HasValue && (!boundary.HasValue || Math.Abs(upperBoundary.Value - currentValue) < Math.Abs(boundary.Value - currentValue)))
            {
                boundary = upperBoundary;
                isApproximate = upperApprox;
            }
        }

        // Null here means neither range end had a gap of opposite sign to the current one.
        if (!boundary.HasValue) return null;

        var sensitivity = input.MaxValue - input.MinValue;
        // Distance as a fraction of the range: range 0..20, current 10, boundary 12 gives 0.1. A
        // zero-width range gives 0.
        var normalizedSens = sensitivity > 1e-12 ? Math.Abs(boundary.Value - currentValue) / sensitivity : 0;
        // Signed relative change: (12 − 10) / 10 = 0.2. A current value near zero gives 0.
        var elasticity = Math.Abs(currentValue) > 1e-12 ? (boundary.Value - currentValue) / currentValue : 0;

        var label = input.Label ?? FormatParameterName(input.NodeId, input.ParameterName);
        var optName = FormatStrategyName(optimalStrategy);
        var altName = FormatStrategyName(alternativeStrategy);

        // The id uses the same "node:param" form that the joint search uses as its gradient key.
        return new UnivariateThreshold(
            $"{input.NodeId}:{input.ParameterName}", label,
            currentValue, boundary.Value, normalizedSens, elasticity,
            optName, altName, isApproximate);
    }

    /// <summary>Evaluate EV gap between two strategies at a given parameter value.</summary>
    public static double EvaluateGap(
        DecisionTreeModel model, SensitivityInput input, double paramValue,
        Strategy optimalStrategy, Strategy alternativeStrategy)
    {
        // Working on a copy keeps the caller's model unchanged. Each call pays for a JSON round
        // trip and a compile.
        var cloned = CloneModel(model);
        SensitivityAnalyzer.ApplyParameter(cloned, input.NodeId, input.ParameterName, paramValue);
        var root = cloned.Compile();

        var evOpt = StrategyAnalyzer.EvaluateWithPolicy(root, optimalStrategy.Choices.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal));
        var evAlt = StrategyAnalyzer.EvaluateWithPolicy(root, alternativeStrategy.Choices.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal));

        // Positive means the optimal strategy is ahead at this value, and negative means the
        // alternative is.
        return evOpt - evAlt;
    }

    /// <summary>
    /// Bisects between from and to, which the caller has already found to have gaps of opposite
    /// sign. From may exceed to when searching toward the minimum, because the midpoint and the
    /// width test both work either way. Only the gap at lo is tracked.
    /// </summary>
    private static double? BinarySearchThreshold(
        DecisionTreeModel model, SensitivityInput input,
        double from, double to,
        Strategy optimalStrategy, Strategy alternativeStrategy,
        int maxIterations, double tolerance,
        out bool isApproximate)
    {
        isApproximate = false;
        var lo = from;
        var hi = to;
        var gapLo = EvaluateGap(model, input, lo, optimalStrategy, alternativeStrategy);

        for (int i = 0; i < maxIterations; i++)
        {
            var mid = (lo + hi) / 2.0;
            var gapMid = EvaluateGap(model, input, mid, optimalStrategy, alternativeStrategy);

            // A gap within tolerance returns at once, and isApproximate stays false.
            if (Math.Abs(gapMid) < tolerance) return mid;

            // When the signs differ, the crossing lies in [lo, mid]. Otherwise it lies in [mid,
            // hi], so lo moves up and takes mid's gap.
            if (SignsDiffer(gapLo, gapMid))
            {
                hi = mid;
            }
            else
            {
                lo = mid;
                gapLo = gapMid;
            }

            // Check convergence
            if (Math.Abs(hi - lo) < tolerance * 0.01) return (lo + hi) / 2.0;
        }

        // This is reached only when neither the gap nor the interval width met its test within
        // maxIterations. An interval of width 100 with tolerance 1e-6 needs about 33 halvings to
        // fall below 1e-8, within the default 50.
        isApproximate = true;
        return (lo + hi) / 2.0;
    }

    /// <summary>
    /// Find a joint boundary (Tier 2): search for the closest point in multi-dimensional
    /// parameter space where EV(S1) = EV(S2). Uses gradient-descent projection.
    /// </summary>
    public static BoundaryPoint? FindJointBoundary(
        DecisionTreeModel model,
        Strategy optimalStrategy,
        Strategy alternativeStrategy,
        IReadOnlyList<SensitivityInput> parameters,
        int maxIterations = 100,
        double tolerance = 1e-6)
    {
        var n = parameters.Count;
        // An empty parameter list gives no boundary.
        if (n == 0) return null;

        // Start at current values
        var currentValues = new double[n];
        var lowerBounds = new double[n];
        var upperBounds = new double[n];
        var rangeSizes = new double[n];
        for (int i = 0; i < n; i++)
        {
            currentValues[i] = SensitivityAnalyzer.GetCurrentValue(model, parameters[i].NodeId, parameters[i].ParameterName);
            lowerBounds[i] = parameters[i].MinValue;
            upperBounds[i] = parameters[i].MaxValue;
            rangeSizes[i] = upperBounds[i] - lowerBounds[i];
        }

        // Point in normalized [0,1] space
        var normalizedPoint = new double[n];
        var normalizedCurrent = new double[n];
        for (int i = 0; i < n; i++)
        {
            // A zero-width range is placed at 0.5. Mapping it back always gives the lower bound,
            // since the range size is zero.
            normalizedPoint[i] = rangeSizes[i] > 1e-12
                ? (currentValues[i] - lowerBounds[i]) / rangeSizes[i]
                : 0.5;
            // The start point is kept so the distance travelled can be measured after the search.
            normalizedCurrent[i] = normalizedPoint[i];
        }

        // The policy dictionaries are built once and reused on every iteration.
        var cloned_optimal = optimalStrategy.Choices.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var cloned_alt = alternativeStrategy.Choices.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

        // Use the EvGradient to walk toward the boundary
        int iterations = 0;
        for (int iter = 0; iter < maxIterations; iter++)
        {
            // The count includes the pass that breaks on convergence.
            iterations = iter + 1;

            // Evaluate gap at current point
            var m = CloneModel(model);
            // Every parameter is mapped back from [0,1] to its own range and applied to a fresh
            // copy.
            for (int i = 0; i < n; i++)
            {
                var value = lowerBounds[i] + normalizedPoint[i] * rangeSizes[i];
                SensitivityAnalyzer.ApplyParameter(m, parameters[i].NodeId, parameters[i].ParameterName, value);
            }
            var root = m.Compile();
            var evOpt = StrategyAnalyzer.EvaluateWithPolicy(root, cloned_optimal);
            var evAlt = StrategyAnalyzer.EvaluateWithPolicy(root, cloned_alt);
            var gap = evOpt - evAlt;

            if (Math.Abs(gap) < tolerance) break;

            // Compute gradient of gap with respect to each parameter
            var gradient = EvGradientCalculator.ComputeGradient(m, cloned_optimal, parameters);
            // Gradients are keyed by "node:param", and any missing key is read as 0.
            var gradientAlt = EvGradientCalculator.ComputeGradient(m, cloned_alt, parameters);

            // Direction toward boundary: negative of gap gradient
            var direction = new double[n];
            double dirNorm2 = 0;
            for (int i = 0; i < n; i++)
            {
                var key = parameters[i].NodeId + ":" + parameters[i].ParameterName;
                var gOpt = gradient.GetValueOrDefault(key);
                var gAlt = gradientAlt.GetValueOrDefault(key);
                // Chain rule: the gap's slope per normalized unit equals its raw slope times the
                // range size.
                direction[i] = (gOpt - gAlt) * rangeSizes[i]; // In normalized space
                dirNorm2 += direction[i] * direction[i];
            }

            // A flat gap gradient gives no direction to move, so the search stops.
            if (dirNorm2 < 1e-20) break;

            // Step size: proportional to gap/direction norm
            var stepSize = gap / dirNorm2;
            for (int i = 0; i < n; i++)
            {
                // The step is gap·d/|d|², which lands exactly on zero for a linear gap. For
                // example, gap 4 and d = 2 give a step of 2 normalized units. Clamping keeps the
                // point in range but can stop it from reaching the boundary.
                normalizedPoint[i] -= stepSize * direction[i];
                normalizedPoint[i] = Math.Clamp(normalizedPoint[i], 0, 1);
            }
        }

        // Compute parameter shifts from search point to boundary point
        double totalDistSq = 0;
        var shifts = new List<ParameterShift>();

        for (int i = 0; i < n; i++)
        {
            // Distance is measured in normalized units so that parameters on different scales
            // compare evenly.
            var deltaNormalized = normalizedPoint[i] - normalizedCurrent[i];
            totalDistSq += deltaNormalized * deltaNormalized;
        }

        var finalTotalDist = Math.Sqrt(totalDistSq);
        for (int i = 0; i < n; i++)
        {
            var deltaNormalized = normalizedPoint[i] - normalizedCurrent[i];
            // Each share is that parameter's part of the squared distance, and the shares sum to
            // 1. For example, deltas 0.3 and 0.4 give a distance of 0.5 with shares 0.36 and 0.64.
            var distShare = finalTotalDist > 1e-12 ? deltaNormalized * deltaNormalized / totalDistSq : 0;

            // Parameters that effectively did not move are left out of the shifts.
            if (Math.Abs(deltaNormalized) < 1e-10) continue;

            var boundaryValue = lowerBounds[i] + normalizedPoint[i] * rangeSizes[i];
            // Relative shift from the current value, set to 0 when the current value is near zero.
            var pctShift = Math.Abs(currentValues[i]) > 1e-12 ? (boundaryValue - currentValues[i]) / currentValues[i] : 0;
            var label = parameters[i].Label ?? FormatParameterName(parameters[i].NodeId, parameters[i].ParameterName);

            shifts.Add(new ParameterShift(
                label, currentValues[i], boundaryValue, pctShift, distShare));
        }

        // Sort by contribution (most important first)
        shifts.Sort((a, b) => b.ContributionToDistance.CompareTo(a.ContributionToDistance));

        // Compute final model at boundary point
        var finalModel = CloneModel(model);
        // The EV is re-evaluated at the final point, because the loop can end right after a step
        // without scoring where that step landed.
        for (int i = 0; i < n; i++)
        {
            var value = lowerBounds[i] + normalizedPoint[i] * rangeSizes[i];
            SensitivityAnalyzer.ApplyParameter(finalModel, parameters[i].NodeId, parameters[i].ParameterName, value);
        }
        var finalRoot = finalModel.Compile();
        var finalEvOpt = StrategyAnalyzer.EvaluateWithPolicy(finalRoot, cloned_optimal);
        var finalEvAlt = StrategyAnalyzer.EvaluateWithPolicy(finalRoot, cloned_alt);
        // Exactness allows ten times the loop's tolerance.
        var isExact = Math.Abs(finalEvOpt - finalEvAlt) < tolerance * 10;

        return new BoundaryPoint(
            FormatStrategyName(alternativeStrategy),
            shifts, finalTotalDist,
            SolverTier.Tier2,
            iterations,
            isExact);
    }

    // ── Helpers ─────────────────────────────────────

    private static bool SignsDiffer(double a, double b) =>
        (a > 0 && b < 0) || (a < 0 && b > 0);

    /// <summary>
    /// Deep copy by serializing and reparsing, so the copy holds whatever ToJson writes and
    /// FromJson reads.
    /// </summary>
    public static DecisionTreeModel CloneModel(DecisionTreeModel model) =>
        DecisionTreeModel.FromJson(model.ToJson());

    public static string FormatStrategyName(Strategy strategy)
    {
        // No choices gives "(default)", one choice gives only its value, and several give "key:
        // value" pairs joined by " | " in dictionary order.
        if (strategy.Choices.Count == 0) return "(default)";
        if (strategy.Choices.Count == 1) return strategy.Choices.First().Value;
        return string.Join(" | ", strategy.Choices.Select(c => $"{c.Key}: {c.Value}"));
    }

    private static string FormatParameterName(string nodeId, string parameterName)
    {
        // A name like "x:y" formats as "y (x)", and a name with no colon formats as "nodeId
        // (parameterName)".
        var colon = parameterName.IndexOf(':');
        if (colon >= 0)
        {
            var suffix = parameterName[..colon];
            var field = parameterName[(colon + 1)..];
            return field + " (" + suffix + ")";
        }
        return nodeId + " (" + parameterName + ")";
    }
}
