/*
 * Summarises a set of sampled payoffs. The constructor sorts a copy of the results and derives
 * from it the mean, population standard deviation, minimum, maximum, median and five percentiles,
 * then fills a default 95% confidence interval. ComputeConfidenceInterval can be called again
 * later to replace that interval at another level. Empty input leaves every statistic at zero and
 * the percentile list empty.
 */
namespace MelvaNia.Core;

public sealed class SimulationResult
{
    public int Iterations { get; }
    public double MeanEV { get; }
    public double StandardDeviation { get; }
    public double Minimum { get; }
    public double Maximum { get; }
    public double Median { get; }
    public IReadOnlyList<double> Percentiles { get; }
    public IReadOnlyList<double> RawResults { get; }
    public TimeSpan ElapsedTime { get; }
    public bool Converged { get; }
    public double ConfidenceLow { get; private set; }
    public double ConfidenceHigh { get; private set; }
    public double ConfidenceLevel { get; private set; } = 0.95;
    /// <summary>
    /// The constructor never sets this; the caller fills it in.
    /// </summary>
    public int? ConvergedAtIteration { get; set; }

    public SimulationResult(
        IReadOnlyList<double> rawResults,
        TimeSpan elapsed,
        bool converged)
    {
        RawResults = rawResults ?? throw new ArgumentNullException(nameof(rawResults));
        Iterations = rawResults.Count;
        ElapsedTime = elapsed;
        Converged = converged;

        if (Iterations > 0)
        {
            var sorted = rawResults.OrderBy(x => x).ToArray();
            MeanEV = sorted.Average();
            Minimum = sorted[0];
            Maximum = sorted[^1];
            // For even counts this takes the upper middle value: with 4 values it returns
            // sorted[2] rather than averaging the two middle values.
            Median = sorted[Iterations / 2];

            // Standard deviation (population)
            var variance = sorted.Sum(x => Math.Pow(x - MeanEV, 2)) / Iterations;
            StandardDeviation = Math.Sqrt(variance);

            // Percentiles: 5th = VaR-like downside, 95th = upside
            Percentiles = new[]
            {
                Percentile(sorted, 0.05),  // 5th — pessimistic
                Percentile(sorted, 0.25),  // 25th
                Median,
                Percentile(sorted, 0.75),  // 75th
                Percentile(sorted, 0.95),  // 95th — optimistic
            };

            // Default 95% confidence interval
            ComputeConfidenceInterval(0.95);
        }
        else
        {
            Percentiles = Array.Empty<double>();
        }
    }

    /// <summary>Compute confidence interval at the specified level (0.90, 0.95, or 0.99).</summary>
    public void ComputeConfidenceInterval(double level)
    {
        ConfidenceLevel = level;
        // A single sample, or effectively zero spread, gives a zero-width interval at the mean.
        if (Iterations <= 1 || StandardDeviation < 1e-15)
        {
            ConfidenceLow = MeanEV;
            ConfidenceHigh = MeanEV;
            return;
        }

        // Z-score for common confidence levels
        double z = level >= 0.99 ? 2.576 : level >= 0.95 ? 1.96 : level >= 0.90 ? 1.645 : 1.96;
        double se = z * StandardDeviation / Math.Sqrt(Iterations);
        ConfidenceLow = MeanEV - se;
        ConfidenceHigh = MeanEV + se;
    }

    private static double Percentile(double[] sorted, double p)
    {
        // Truncating nearest-rank: with 11 values, p = 0.95 gives index (int)9.5 = 9.
        int idx = (int)(p * (sorted.Length - 1));
        return sorted[Math.Clamp(idx, 0, sorted.Length - 1)];
    }
}
