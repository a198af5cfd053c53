/*
 * Lists the ways Mcda scores are aggregated: weighted sum, weighted geometric, or Waspas.
 */
namespace MelvaNia.Core
{
    public enum McdaAggregationMethod
    {
        WeightedSum,
        WeightedGeometric,
        Waspas
    }
}
