/*
 * Chooses whether Mcda reporting is Deterministic or Stochastic.
 */
namespace MelvaNia.Core
{
    public enum McdaReportMode
    {
        Deterministic,
        Stochastic
    }
}
