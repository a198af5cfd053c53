/*
 * Immutable record of one parameter's baseline and boundary values, with change and
 * distance-contribution figures.
 */
namespace MelvaNia.Core;

public sealed record ParameterShift(
    string ParameterName,
    double BaselineValue,
    double BoundaryValue,
    double RelativeChange,
    double ContributionToDistance);
