/*
 * Ranks robustness from VeryRobust down through Robust, Moderate and Fragile to Critical.
 */
namespace MelvaNia.Core
{
    public enum RobustnessVerdict
    {
        VeryRobust,
        Robust,
        Moderate,
        Fragile,
        Critical
    }
}
