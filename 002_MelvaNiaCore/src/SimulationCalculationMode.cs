/*
 * Chooses whether simulation works from expected values or from a sampled path.
 */
namespace MelvaNia.Core;

public enum SimulationCalculationMode
{
    ExpectedValues,
    SampledPath
}
