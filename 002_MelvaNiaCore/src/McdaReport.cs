namespace MelvaNia.Core;

/// <summary>
/// Top-level MCDA supplemental report.
/// </summary>
/// <param name="Mode">View mode of the report.</param>
/// <param name="Summary">Section A — summary.</param>
/// <param name="Scorecard">Section B — options × criteria scorecard.</param>
/// <param name="TradeOff">Section C — dominance relations, pairwise trade-offs and the non-dominated frontier.</param>
/// <param name="WeightSensitivity">Section D — weight sensitivity analysis.</param>
public sealed record McdaReport(
    McdaReportMode Mode,
    ReportSectionA Summary,
    ReportSectionB Scorecard,
    ReportSectionC TradeOff,
    ReportSectionD WeightSensitivity);
