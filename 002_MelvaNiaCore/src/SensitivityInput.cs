namespace MelvaNia.Core;

/// <summary>Szenzitivitás-elemzés paramétere</summary>
public sealed record SensitivityInput(
    string NodeId,
    string ParameterName,
    double MinValue,
    double MaxValue,
    int Steps = 10,
    VariationMethod Method = VariationMethod.ActualMinMax,
    string? Label = null,
    double? BaseValue = null,
    string? CellAddress = null)
{
    /// <summary>Produces an actual [min, max] pair from the given baseline value and the configured variation method. ActualMinMax ignores the baseline; PercentChange treats min/max as ±percent; ActualChange adds/subtracts min/max absolutely.</summary>
    public (double Min, double Max) ResolveRange(double currentValue)
    {
        // An explicit BaseValue takes precedence over the caller's current value.
        double baseline = BaseValue ?? currentValue;
        // With baseline 50 and min/max -20/20, PercentChange gives (40, 60) and ActualChange gives
        // (30, 70). Any other method returns the bounds unchanged.
        return Method switch
        {
            VariationMethod.PercentChange => (
                baseline * (1.0 + MinValue / 100.0),
                baseline * (1.0 + MaxValue / 100.0)),
            VariationMethod.ActualChange => (
                baseline + MinValue,
                baseline + MaxValue),
            _ => (MinValue, MaxValue),
        };
    }
}

/// <summary>One-way sensitivity analysis result</summary>
public sealed class OneWaySensitivityResult
{
    public SensitivityInput Input { get; }
    public IReadOnlyList<SensitivityDataPoint> DataPoints { get; }
    public bool DecisionChanged { get; }

    /// <summary>Names of the root decision's mutually exclusive options, in stable axis/legend order. Null when the data points carry no option values.</summary>
    public IReadOnlyList<string>? RootOptionNames { get; }

    public OneWaySensitivityResult(
        SensitivityInput input,
        IReadOnlyList<SensitivityDataPoint> dataPoints,
        bool decisionChanged)
    {
        Input = input ?? throw new ArgumentNullException(nameof(input));
        DataPoints = dataPoints ?? throw new ArgumentNullException(nameof(dataPoints));
        DecisionChanged = decisionChanged;

        // Capture the root decision's option labels once, in stable order, so renderers can lay
        // axes consistently without re-deriving them per data point.
        IReadOnlyDictionary<string, double>? firstOptions = dataPoints.FirstOrDefault()?.OptionExpectedValues;
        // Option names come from the first data point only, and an empty list yields null. Sorting
        // keeps axis order independent of dictionary order.
        RootOptionNames = firstOptions is null
            ? null
            : firstOptions.Keys.OrderBy(k => k).ToList();
    }
}

/// <summary>Egy input-pont eredménye</summary>
public sealed record SensitivityDataPoint(
    double InputValue,
    double ExpectedValue,
    string? OptimalDecision = null,
    IReadOnlyDictionary<string, double>? OptionExpectedValues = null);
