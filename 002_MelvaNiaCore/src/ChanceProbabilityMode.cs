/*
 * Picks whether chance probabilities must total 100 or are normalized automatically.
 */
namespace MelvaNia.Core;

public enum ChanceProbabilityMode
{
    MustTotal100,
    AutoNormalize,
}
