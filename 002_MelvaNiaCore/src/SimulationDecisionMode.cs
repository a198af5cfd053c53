/*
 * Picks how simulated decisions are made: current optimal, adaptive expected value, or perfect
 * information.
 */
namespace MelvaNia.Core;

public enum SimulationDecisionMode
{
    FollowCurrentOptimal,
    AdaptiveExpectedValue,
    PerfectInformation
}
