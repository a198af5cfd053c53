/*
 * Orders threat levels from High through Medium and Low to Safe.
 */
namespace MelvaNia.Core;

public enum ThreatLevel
{
    High,
    Medium,
    Low,
    Safe
}
