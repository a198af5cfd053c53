/*
 * One expected-value result for a pair of input values, optionally with the best decision and
 * per-option values.
 */
using System.Collections.Generic;

namespace MelvaNia.Core;

public sealed record TwoWayDataPoint(
    double Input1Value,
    double Input2Value,
    double ExpectedValue,
    string? OptimalDecision = null,
    IReadOnlyDictionary<string, double>? OptionExpectedValues = null
);
