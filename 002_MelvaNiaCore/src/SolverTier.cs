/*
 * Enumerates three solver tiers, Tier1 through Tier3.
 */
namespace MelvaNia.Core
{
    public enum SolverTier
    {
        Tier1,
        Tier2,
        Tier3
    }
}
