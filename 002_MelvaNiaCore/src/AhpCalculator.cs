using System;

namespace MelvaNia.Core;

/// <summary>
/// Static utility for Analytic Hierarchy Process weight computation.
/// </summary>
public static class AhpCalculator
{
    // Random Index lookup table (Saaty). Index = n (1-based dimension, 0-indexed in array).
    private static readonly double[] RandomIndex =
    {
        0.0, 0.0, 0.58, 0.9, 1.12, 1.24, 1.32, 1.41, 1.45, 1.49, 1.51, 1.48, 1.56, 1.57, 1.59,
    };

    /// <summary>
    /// Power-iteration formula for pairwise weights.
    /// Iterates until convergence (100 steps or max-diff &lt; 1e-10) and normalises
    /// the weights to sum to one on every step.</summary>
    public static double[] ComputeWeights(double[,] matrix)
    {
        // If 100 steps pass without reaching the tolerance, the last normalised vector is returned
        // without error.
        if (matrix is null)
            throw new ArgumentNullException(nameof(matrix));

        var n = matrix.GetLength(0);
        if (n == 0)
            throw new ArgumentException("Matrix must not be empty.", nameof(matrix));
        if (matrix.GetLength(1) != n)
            throw new ArgumentException("Matrix must be square.", nameof(matrix));

        // A single criterion always gets the full weight, so no iteration is needed.
        if (n == 1)
            return new[] { 1.0 };

        var baseValues = new double[n];
        var temp = new double[n];

        // Initialise to uniform 1/n.
        for (var i = 0; i < n; i++)
            baseValues[i] = 1.0 / n;

        for (var step = 0; step < 100; step++)
        {
            for (var i = 0; i < n; i++)
            {
                temp[i] = 0.0;
                for (var j = 0; j < n; j++)
                    temp[i] += matrix[i, j] * baseValues[j];
            }

            // Normalise by the sum of the new vector.
            double colSum = 0;
            for (var k = 0; k < n; k++)
                colSum += temp[k];

            // This also rejects negative sums, not only zero ones.
            if (colSum < 1e-15)
                throw new ArgumentException("Matrix is degenerate (zero column sum).", nameof(matrix));

            for (var i = 0; i < n; i++)
                temp[i] /= colSum;

            // Convergence check: max abs diff < tolerance.
            double maxDiff = 0;
            for (var i = 0; i < n; i++)
                maxDiff = Math.Max(maxDiff, Math.Abs(temp[i] - baseValues[i]));

            // Swap arrays without allocation.
            (baseValues, temp) = (temp, baseValues);

            if (maxDiff < 1e-10)
                break;
        }

        return baseValues;
    }

    /// <summary>
    /// Saaty Consistency Ratio.
    ///   CI = (λ_max - n) / (n - 1)
    ///   λ_max = (1/n) * Σ [ (A·w)[i] / w[i] ]  for all i where w[i] &gt; 0
    ///   RI   = RandomIndex[min(n, 15) - 1]    (0-indexed into 15-element table)
    ///   CR   = CI / RI
    ///
    /// Returns 0.0 for n ≤ 2 (mathematically consistent by definition).
    /// </summary>
    public static double ConsistencyRatio(double[,] matrix)
    {
        if (matrix is null)
            throw new ArgumentNullException(nameof(matrix));

        var n = matrix.GetLength(0);
        // This returns before any validation, so empty or non-square matrices with at most two
        // rows give 0.0 instead of throwing.
        if (n <= 2)
            return 0.0;

        // Squareness checks and the degenerate-matrix exception come from here.
        var weights = ComputeWeights(matrix);

        // λ_max = (1/n) · Σ (A·w)[i] / w[i]
        double lambdaMax = 0;
        for (var i = 0; i < n; i++)
        {
            var row = 0.0;
            for (var j = 0; j < n; j++)
                row += matrix[i, j] * weights[j];

            // Weights near zero are skipped so the division cannot blow up.
            if (weights[i] > 1e-15)
                lambdaMax += row / weights[i];
        }

        lambdaMax /= n;

        var ci = (lambdaMax - n) / (n - 1);
        // Dimensions above 15 reuse the last entry. Example: n=3 gives index 2, so RI is 0.58.
        var riIndex = Math.Min(n, RandomIndex.Length) - 1;
        var ri = RandomIndex[riIndex];

        if (ri < 1e-15)
            return 0.0;

        return ci / ri;
    }

    /// <summary>
    /// Creates an n×n matrix initialised to 1.0 (full indifference / diagonal).
    /// </summary>
    public static double[,] CreateIdentityMatrix(int n)
    {
        // Every cell is 1.0, meaning all judgments are equal. ComputeWeights then gives 1/n each,
        // for example 1/3 for n=3.
        if (n <= 0)
            throw new ArgumentOutOfRangeException(nameof(n), "Must be positive.");

        var matrix = new double[n, n];
        for (var i = 0; i < n; i++)
            for (var j = 0; j < n; j++)
                matrix[i, j] = 1.0;

        return matrix;
    }

    /// <summary>
    /// Records a judgment and enforces the reciprocal invariant:
    /// matrix[i, j] = value, matrix[j, i] = 1/value.
    /// </summary>
    public static void SetJudgment(double[,] matrix, int i, int j, double value)
    {
        if (matrix is null)
            throw new ArgumentNullException(nameof(matrix));
        // Zero is rejected because the reciprocal 1/value is stored at [j, i].
        if (value <= 0)
            throw new ArgumentOutOfRangeException(nameof(value), "Must be positive.");

        matrix[i, j] = value;
        matrix[j, i] = 1.0 / value;
    }
}
