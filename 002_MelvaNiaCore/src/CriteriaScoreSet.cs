using System.Collections.Generic;

namespace MelvaNia.Core;

/// <summary>
/// A set of name-value pairs representing one winning combination of AHP scores.
/// </summary>
public sealed record CriteriaScoreSet(IReadOnlyDictionary<string, string> Selections)
{
    /// <summary>Sentinel returned when no valid combination exists.</summary>
    public static CriteriaScoreSet Empty { get; } =
        new(new Dictionary<string, string>());
}
