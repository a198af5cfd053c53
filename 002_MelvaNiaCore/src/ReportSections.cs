namespace MelvaNia.Core;

using System.Collections.Generic;

/// <summary>Section A — executive summary data.</summary>
public sealed record ReportSectionA(
    string RecommendedOption,
    double CompositeScore,
    IReadOnlyDictionary<string, string> CriterionDisplayValues,
    double MarginAbsolute,
    double MarginPercent,
    string NextBestOption,
    double? DecisionConfidence);

/// <summary>Section B — scoring matrix data.</summary>
public sealed record ReportSectionB(
    IReadOnlyList<string> OptionNames,
    IReadOnlyList<CriterionColumnDef> Columns,
    double[,] RawScores,
    string[,] RawLabels,
    double[,] NormalizedScores,
    double[] Composites,
    int OptimalIndex);

/// <summary>Per-criterion column metadata for the report table.</summary>
public sealed record CriterionColumnDef(
    string Id,
    string Name,
    double Weight,
    bool Maximize,
    IReadOnlyList<string> Options);

/// <summary>Section C — sensitivity analysis data.</summary>
public sealed record ReportSectionC(
    IReadOnlyList<DominanceRelation> Dominance,
    IReadOnlyList<PairwiseTradeOff> TradeOffs,
    IReadOnlyList<string> EfficientFrontier);

/// <summary>A dominance relationship between two options.</summary>
public sealed record DominanceRelation(
    string Dominator,
    string Dominated,
    string Explanation);
