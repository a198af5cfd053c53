namespace MelvaNia.Core;

/// <summary>
/// Computes dominance relations (pure Pareto strict dominance) across all option × criterion columns.
/// Action A dominates action B when A scores ≥ B on every column and strictly > on at least one.
/// </summary>
public static class DominanceChecker
{
    /// <summary>
    /// Produces a <see cref="ReportSectionC"/> from the pre-computed normalised score matrix.
    /// </summary>
    /// <param name="optionNames">Ordered action names (index matches row of normalizedScores).</param>
    /// <param name="normalizedScores">
    /// 2-D array <c>[optionIndex, columnIndex]</c>, scores in [0,1].
    /// Column indices correspond to <paramref name="columns"/>.
    /// </param>
    /// <param name="columns">Column definitions, in the same order as the score matrix columns.</param>
    public static ReportSectionC Check(
        IReadOnlyList<string> optionNames,
        double[,] normalizedScores,
        IReadOnlyList<CriterionColumnDef> columns)
    {
        // The score matrix must have at least n rows and totalCols columns, or indexing throws.
        var n = optionNames.Count;
        var totalCols = columns.Count;

        var relations = new List<DominanceRelation>();
        var dominated = new HashSet<int>();

        for (var a = 0; a < n; a++)
        {
            for (var b = 0; b < n; b++)
            {
                if (a == b)
                {
                    continue;
                }

                var geqAll = true;
                var gtAny = false;
                var betterOn = new List<string>();

                for (var col = 0; col < totalCols; col++)
                {
                    var sa = normalizedScores[a, col];
                    var sb = normalizedScores[b, col];
                    // The 1e-12 tolerance makes near-equal scores count as ties, so rounding noise
                    // neither creates nor blocks dominance. The loop stops at the first worse
                    // column; betterOn is then partial but is not used.
                    if (sa < sb - 1e-12)
                    {
                        geqAll = false;
                        break;
                    }

                    if (sa > sb + 1e-12)
                    {
                        gtAny = true;
                        betterOn.Add(columns[col].Name);
                    }
                }

                // Identical rows dominate neither way and both stay on the frontier. With no
                // columns gtAny stays false, so there are no relations and every option is on the
                // frontier.
                if (geqAll && gtAny)
                {
                    var explanation = BuildExplanation(optionNames[a], optionNames[b], betterOn);
                    relations.Add(new DominanceRelation(optionNames[a], optionNames[b], explanation));
                    // A set, because one option may be dominated by several others; each relation
                    // is still listed separately.
                    dominated.Add(b);
                }
            }
        }

        // The frontier keeps the order of optionNames.
        var frontier = new List<string>();
        for (var i = 0; i < n; i++)
        {
            if (!dominated.Contains(i))
            {
                frontier.Add(optionNames[i]);
            }
        }

        // Section C only carries dominance relations; trade-offs stay empty at this level.
        return new ReportSectionC(relations, Array.Empty<PairwiseTradeOff>(), frontier);
    }

    private static string BuildExplanation(string dominator, string dominated, List<string> betterCriteria)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(dominator);
        sb.Append(" dominates ");
        sb.Append(dominated);
        sb.Append(" (equal or better on all criteria, strictly better on ");
        // The list is never empty here because gtAny was true. Three or more names give "A, B, and
        // C".
        if (betterCriteria.Count == 1)
        {
            sb.Append(betterCriteria[0]);
        }
        else if (betterCriteria.Count == 2)
        {
            sb.Append(betterCriteria[0]);
            sb.Append(" and ");
            sb.Append(betterCriteria[1]);
        }
        else
        {
            for (var i = 0; i < betterCriteria.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }

                if (i == betterCriteria.Count - 1)
                {
                    sb.Append("and ");
                }

                sb.Append(betterCriteria[i]);
            }
        }

        sb.Append(')');
        return sb.ToString();
    }
}
