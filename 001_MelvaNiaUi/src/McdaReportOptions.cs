namespace MelvaNia.Ui;

/// <summary>
/// User-selected options gathered by <see cref="McdaReportDialog"/>.
/// </summary>
public sealed record McdaReportOptions(
    string DecisionNodeId,
    bool IncludeScorecard,
    bool IncludeTradeOffTable,
    bool IncludeWeightSensitivity,
    bool NewWorkbook)
{
    public bool PlaceInNewWorkbook => NewWorkbook;
}
