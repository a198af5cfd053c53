namespace MelvaNia.Core;

/// <summary>
/// A named, weighted non-financial criterion with an ordinal option ladder for forecast scoring.
/// </summary>
/// <param name="Id">Unique identifier.</param>
/// <param name="Name">Display name.</param>
/// <param name="Weight">Relative importance weight. Weights across all criteria and financial need not sum to 1.0
/// in <see cref="McdaSettings"/>.</param>
/// <param name="Maximize">True when higher option index = better (normalised score 1.0 at the last option).
/// False — lower index = better (normalised score 1.0 at the first option).</param>
/// <param name="Options">Ordered ladder of option labels.
/// Minimum of two options required.</param>
public sealed record CriterionDefinition(
    string Id,
    string Name,
    double Weight,
    bool Maximize,
    IReadOnlyList<string> Options)
{
    /// <summary>
    /// Returns the normalised score in [0.0, 1.0] for a given option label.
    /// Returns <c>null</c> when the label is not found in this criterion's ladder
    /// or the ladder has fewer than two options.
    /// Score = <c>k / (n-1)</c> where <c>k</c> is the 0-based ladder index
    /// and <c>n</c> is the total option count.
    /// For <see cref="Maximize"/> = <c>false</c> the result is inverted: <c>1 − k/(n−1)</c>.
    /// </summary>
    public double? NormalizedScore(string optionLabel)
    {
        // With fewer than two labels the divisor n−1 would be zero or negative, so such a ladder
        // gives no score at all.
        if (Options.Count < 2)
        {
            return null;
        }

        var idx = -1;
        for (var i = 0; i < Options.Count; i++)
        {
            // Matching ignores case, and the first match wins, so labels that differ only in case
            // all score at the lower index.
            if (string.Equals(Options[i], optionLabel, StringComparison.OrdinalIgnoreCase))
            {
                idx = i;
                break;
            }
        }

        if (idx < 0)
        {
            return null;
        }

        // Example: five labels, match at index 3 gives 3/4 = 0.75; with Maximize false it gives
        // 0.25.
        var normalised = (double)idx / (Options.Count - 1);
        return Maximize ? normalised : 1.0 - normalised;
    }
}
