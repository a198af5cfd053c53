/*
 * Mutable model-wide settings with defaults: objective direction, calculation method, chance
 * probability handling, display formatting, and optional utility, Mcda and simulation options.
 * Display and Simulation start as new instances, while ModelNameCell, UtilityConfig and Mcda stay
 * null until assigned.
 */
namespace MelvaNia.Core;

public sealed class ModelSettings
{
    public string ModelName { get; set; } = "Untitled";
    public string? ModelNameCell { get; set; }
    public bool Maximize { get; set; } = true;
    /// <summary>
    /// With no initializer, this and both simulation modes start at their enum's zero value.
    /// </summary>
    public CalculationMethod CalculationMethod { get; set; }
    public DisplaySettings Display { get; set; } = new();
    public ChanceProbabilityMode ChanceProbabilities { get; set; } = ChanceProbabilityMode.AutoNormalize;
    public double ProbabilityTolerance { get; set; } = 0.001;
    public UtilityFunctionConfig? UtilityConfig { get; set; }
    public McdaSettings? Mcda { get; set; }
    public SimulationSettings Simulation { get; set; } = new();
}

public sealed class SimulationSettings
{
    public SimulationCalculationMode CalculationMode { get; set; }
    public SimulationDecisionMode DecisionMode { get; set; }
}

public sealed class UtilityFunctionConfig
{
    public string FunctionType { get; set; } = "Linear";
    public double RiskTolerance { get; set; } = 1.0;
    public bool ShowCertaintyEquivalent { get; set; } = true;
}

public sealed class DisplaySettings
{
    public int DecimalPlaces { get; set; } = 2;
    public bool ShowExpectedValues { get; set; } = true;
    public bool ShowOptimalLabels { get; set; } = true;
    public bool ShowRollbackValues { get; set; } = true;

    /// <summary>
    /// These are custom numeric formats in which the quoted dollar sign is literal, so 1234.5 shows
    /// as $1,234.50, and 0.0% shows 0.125 as 12.5%.
    /// </summary>
    public string CalculatedValueFormat { get; set; } = "\"$\"#,##0.00";
    public string CalculatedProbabilityFormat { get; set; } = "0.0%";
    public string InputValueFormat { get; set; } = "\"$\"#,##0.00";
    public string InputProbabilityFormat { get; set; } = "0.0%";

    public string CalculatedValuesLabel { get; set; } = "";

    public int TreeStartRow { get; set; } = 2;
}
