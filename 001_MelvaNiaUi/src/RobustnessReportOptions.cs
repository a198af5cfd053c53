namespace MelvaNia.Ui;

/// <summary>
/// User-selected options gathered by <see cref="RobustnessInputDialog"/>.
/// </summary>
public sealed record RobustnessReportOptions(
    bool IncludeVerdictSection,
    bool IncludeVulnerabilitySection,
    bool IncludeJointBoundarySection,
    bool IncludeThreatSection,
    bool IncludeProbabilistic,
    int SimulationIterations,
    bool PlaceInNewWorkbook);
