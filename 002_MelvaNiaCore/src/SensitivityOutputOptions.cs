/*
 * Immutable records for a sensitivity dialog's state: each input's current value, label and X/Y
 * role, the analysis type, and output toggles that default on except percent-change reporting and
 * a new workbook.
 */
namespace MelvaNia.Core;

public sealed record SensitivityOutputOptions(
    bool IncludeSensitivityGraphs = true,
    bool IncludeStrategyRegions = true,
    bool IncludeTornado = true,
    bool IncludeSpider = true,
    bool IncludeReport = true,
    bool ReportAsPercentChange = false,
    bool PlaceReportInNewWorkbook = false,
    bool SuppressScreenUpdating = true);

public sealed record SensitivityInputEntry(
    SensitivityInput Input,
    double CurrentValue,
    string Label,
    bool IsX,
    bool IsY);

public sealed record SensitivityDialogState(
    System.Collections.Generic.List<SensitivityInputEntry> Inputs,
    string AnalysisType,
    SensitivityOutputOptions OutputOptions);
