/*
 * Immutable record of one parameter's baseline and threshold values, distance and change, the
 * current and flip-to strategy names, and an approximation flag.
 */
namespace MelvaNia.Core;

public sealed record UnivariateThreshold(
    string ParameterId,
    string ParameterName,
    double BaselineValue,
    double ThresholdValue,
    double NormalizedDistance,
    double RelativeChange,
    string CurrentOptimal,
    string FlipsToStrategy,
    bool IsApproximate);
