namespace MelvaNia.Core;

/// <summary>
/// Immutable test specification — describes observable test results (signals) and
/// the conditional probability of each signal given each true prevalence state.
/// Independent of any particular prior or decision tree.
/// </summary>
public sealed record TestSpecification(
    string Name,
    string[] States,
    string[] Signals,
    double[,] Likelihoods,
    double Cost
)
{
    /// <summary>Number of prevalence states.</summary>
    public int StateCount => States.Length;

    /// <summary>Number of test signal outcomes.</summary>
    public int SignalCount => Signals.Length;

    /// <summary>
    /// Validate structural integrity: matching array sizes, probabilities in [0,1],
    /// and each likelihood row sums to 1.0 (within floating-point tolerance).
    /// </summary>
    public void Validate()
    {
        // Empty states or signals are rejected first. Otherwise a 0×0 matrix would pass the size
        // check and every row check trivially.
        if (States.Length == 0)
            throw new ArgumentException("At least one state is required.");
        if (Signals.Length == 0)
            throw new ArgumentException("At least one signal is required.");
        // Rows are indexed by state and columns by signal.
        if (Likelihoods.GetLength(0) != StateCount || Likelihoods.GetLength(1) != SignalCount)
        {
            throw new ArgumentException(
                $"Likelihood matrix must be {StateCount}×{SignalCount}, " +
                $"got {Likelihoods.GetLength(0)}×{Likelihoods.GetLength(1)}.");
        }

        // Each row is P(signal | state) and must sum to 1. Column sums are not constrained.
        for (var i = 0; i < StateCount; i++)
        {
            var rowSum = 0.0;
            for (var j = 0; j < SignalCount; j++)
            {
                var p = Likelihoods[i, j];
                // Each entry is range-checked before it is summed, so an out-of-range value is
                // reported even if its row happens to sum to 1.
                if (p < 0 || p > 1)
                    throw new ArgumentException(
                        $"Likelihood P({Signals[j]}|{States[i]}) = {p} is out of [0,1].");
                rowSum += p;
            }

            // The 1e-6 tolerance accepts rounded inputs. For example, three entries of 0.3333333
            // sum to 0.9999999 and pass.
            if (Math.Abs(rowSum - 1.0) > 1e-6)
                throw new ArgumentException(
                    $"Likelihood row for state '{States[i]}' sums to {rowSum:F6}, expected 1.0.");
        }
    }
}
