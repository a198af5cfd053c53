namespace MelvaNia.Ui;

/// <summary>
/// The cell formula that samples the chosen distribution, and the distribution's mean.
/// </summary>
public sealed record DistributionEditorResult(string? FormulaResult, double MeanValue);
