namespace MelvaNia.Core;

/// <summary>A sensitivity driver result for use in the decision brief.</summary>
public sealed record SensitivityDriver(
    string Label,
    double BaseValue,
    double EvLow,
    double EvHigh,
    double EvRange,
    bool DecisionChanged,
    string ParameterType = "value"
);
