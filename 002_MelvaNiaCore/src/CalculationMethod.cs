/*
 * Selects Cumulative or Mcda as the way results are calculated.
 */
namespace MelvaNia.Core
{
    public enum CalculationMethod
    {
        Cumulative,
        Mcda
    }
}
