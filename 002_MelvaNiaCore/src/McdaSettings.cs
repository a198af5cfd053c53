using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace MelvaNia.Core;

/// <summary>
/// The report builds its columns from FinancialWeight and Criteria. FinancialWeight is the
/// financial column's weight, set beside each criterion's own weight.
/// </summary>
public sealed class McdaSettings
{
    /// <summary>
    /// Weight assigned to financial outcome vs qualitative criteria (0=qualitative only, 1=financial only).
    /// </summary>
    public double FinancialWeight { get; set; } = 0.5;

    /// <summary>
    /// The aggregation algorithm used to combine normalized scores into a composite.
    /// </summary>
    public McdaAggregationMethod AggregationMethod { get; set; }

    /// <summary>
    /// Lambda parameter for WASPAS (0.0..1.0). Default 0.5.
    /// </summary>
    public double WaspasLambda { get; set; } = 0.5;

    /// <summary>
    /// Strict zero policy for Weighted Geometric mean.
    /// If true, any zero normalized score collapses the composite to 0.
    /// </summary>
    public bool WeightedGeometricStrictZero { get; set; }

    /// <summary>
    /// The user-chosen way to derive criterion weights from the pairwise comparison matrix.
    /// </summary>
    public WeightSource WeightSource { get; set; }

    /// <summary>
    /// The user-supplied reciprocal pairwise comparison matrix.
    /// </summary>
    [JsonConverter(typeof(AhpMatrixJsonConverter))]
    public double[,]? AhpMatrix { get; set; }

    /// <summary>
    /// Grid cell layout: each option node occupies (2 + Criteria.Count) rows.
    /// </summary>
    public int RowsPerNode => 2 + Criteria.Count;
    /// <summary>
    /// The list order sets the column order after the financial column. Its count drives
    /// RowsPerNode, so 3 criteria give 5 rows per node.
    /// </summary>
    public List<CriterionDefinition> Criteria { get; set; } = new();

    /// <summary>
    /// Optional absolute lower bound for the Financial criterion.
    /// Null = use per-decision-node min (default behaviour).
    /// </summary>
    public double? FinancialMinScale { get; set; }

    /// <summary>
    /// Optional absolute upper bound for the Financial criterion.
    /// Null = use per-decision-node max (default behaviour).
    /// </summary>
    public double? FinancialMaxScale { get; set; }
}
