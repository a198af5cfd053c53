/*
 * Piecewise-linear utility built from at least two (payoff, utility) points sorted by payoff.
 * Inside the data range it interpolates between neighbouring points, and outside it extends the
 * first or last segment's straight line. The reverse direction swaps the two axes into a second
 * table sorted by utility. That table is built lazily on the first UtilityToPayoff call and then
 * cached, so repeated utility values are rejected at that call and not at construction.
 */
namespace MelvaNia.Core
{
    public sealed class CustomUtility : IUtilityFunction
    {
        /// <summary>
        /// Sorted ascending by payoff once in the constructor; every lookup below relies on this
        /// order.
        /// </summary>
        private readonly (double Payoff, double Utility)[] _points;
        /// <summary>
        /// Null until GetInversePoints first succeeds; afterwards holds the axis-swapped table
        /// sorted by utility.
        /// </summary>
        private (double Payoff, double Utility)[]? _inversePoints;

        public string Name => "Custom";

        public CustomUtility(IEnumerable<(double Payoff, double Utility)> points)
        {
            _points = points?.OrderBy(p => p.Payoff).ToArray()
                ?? throw new ArgumentNullException(nameof(points));

            // At least two points are needed so each end has a full segment to extrapolate along.
            if (_points.Length < 2)
                throw new ArgumentException("Custom utility requires at least two data points.", nameof(points));
        }

        public double PayoffToUtility(double payoff)
        {
            // At or below the first payoff, extend the first segment: with points (0,0) and
            // (100,1), payoff -50 gives slope 0.01 and utility -0.5.
            if (payoff <= _points[0].Payoff)
            {
                var (x0, y0) = _points[0];
                var (x1, y1) = _points[1];
                var slope = (y1 - y0) / (x1 - x0);
                return y0 + slope * (payoff - x0);
            }

            // At or above the last payoff, extend the last segment from its end point: the same
            // points give payoff 150 a utility of 1.5.
            if (payoff >= _points[^1].Payoff)
            {
                var (x0, y0) = _points[^2];
                var (x1, y1) = _points[^1];
                var slope = (y1 - y0) / (x1 - x0);
                return y1 + slope * (payoff - x1);
            }

            // Interpolate within the data range
            for (var i = 0; i < _points.Length - 1; i++)
            {
                // The scan takes the first segment that contains the payoff; with (0,0) and
                // (100,1), payoff 50 gives frac 0.5 and utility 0.5.
                if (payoff >= _points[i].Payoff && payoff <= _points[i + 1].Payoff)
                {
                    var (x0, y0) = _points[i];
                    var (x1, y1) = _points[i + 1];
                    // A zero-width segment from two equal payoffs would divide by zero, so its
                    // first utility is returned instead.
                    if (Math.Abs(x1 - x0) < 1e-15) return y0;
                    var frac = (payoff - x0) / (x1 - x0);
                    return y0 + frac * (y1 - y0);
                }
            }

            // Reached only when no comparison above holds, as with a NaN payoff.
            return _points[^1].Utility;
        }

        /// <summary>
        /// Mirrors PayoffToUtility on the inverted table, whose Payoff field holds utility and
        /// whose Utility field holds payoff; with (0,0) and (100,1), utility 0.25 gives payoff 25.
        /// </summary>
        public double UtilityToPayoff(double utility)
        {
            var inv = GetInversePoints();

            if (utility <= inv[0].Payoff)
            {
                var (x0, y0) = inv[0];
                var (x1, y1) = inv[1];
                var slope = (y1 - y0) / (x1 - x0);
                return y0 + slope * (utility - x0);
            }

            if (utility >= inv[^1].Payoff)
            {
                var (x0, y0) = inv[^2];
                var (x1, y1) = inv[^1];
                var slope = (y1 - y0) / (x1 - x0);
                return y1 + slope * (utility - x1);
            }

            for (var i = 0; i < inv.Length - 1; i++)
            {
                if (utility >= inv[i].Payoff && utility <= inv[i + 1].Payoff)
                {
                    var (x0, y0) = inv[i];
                    var (x1, y1) = inv[i + 1];
                    if (Math.Abs(x1 - x0) < 1e-15) return y0;
                    var frac = (utility - x0) / (x1 - x0);
                    return y0 + frac * (y1 - y0);
                }
            }

            return inv[^1].Utility;
        }

        private (double Payoff, double Utility)[] GetInversePoints()
        {
            if (_inversePoints is not null) return _inversePoints;

            // Swap payoff/utility then re-sort by new "payoff" (which is original utility)
            var inverted = _points
                .Select(p => (Payoff: p.Utility, Utility: p.Payoff))
                .OrderBy(p => p.Payoff)
                .ToArray();

            // Validate strict monotonicity of inverted points
            for (var i = 1; i < inverted.Length; i++)
            {
                // After sorting, a neighbour that does not increase means two points share a
                // utility value, so the inverse would be ambiguous.
                if (inverted[i].Payoff <= inverted[i - 1].Payoff)
                    throw new InvalidOperationException(
                        "Custom utility function must be strictly monotonic for inverse computation.");
            }

            // Cached only after the check passes, so a failed check repeats on every later call.
            _inversePoints = inverted;
            return _inversePoints;
        }
    }
}
