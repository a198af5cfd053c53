/*
 * Persists the sensitivity dialog state as one JSON string in a single cell of a hidden worksheet
 * in the active Excel workbook, so the settings are saved with that file. Save turns the state
 * into the private DTOs through ToDto, serializes them with camelCase names and writes the text,
 * creating the sheet when it is absent. TryLoad reads the same cell, deserializes it and rebuilds
 * the state through FromDto. Both stop quietly when there is no Excel application or active
 * workbook, and neither throws: Save logs failures, while TryLoad returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MelvaNia.Core;
using ExcelDna.Integration;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Veri assistant ayarlarını ActiveWorkbook'tan gizli bir sayfada saklar/okur.
/// </summary>
internal static class SensitivitySettingsStore
{
    /// <summary>
    /// The sheet name and cell are the only way saved data is found again; changing either makes
    /// workbooks saved earlier load as null.
    /// </summary>
    private const string StoreSheetName = "_MC_Store";
    private const string StoreCell = "A2";

    /// <summary>
    /// Save and TryLoad share these options, because deserialization here is case-sensitive and a
    /// different naming policy would silently drop every stored value.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = false };

    /// <summary>
    /// Nullable members let JSON with missing keys deserialize without error; FromDto then supplies
    /// the defaults.
    /// </summary>
    private sealed class SensitivitySettingsDto
    {
        public List<SensitivityInputEntryDto>? Inputs { get; set; }
        public string? AnalysisType { get; set; }
        public SensitivityOutputOptionsDto? OutputOptions { get; set; }
    }

    private sealed class SensitivityInputEntryDto
    {
        public string? NodeId { get; set; }
        public string? ParameterName { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public int Steps { get; set; }
        public string? Method { get; set; }
        public string? Label { get; set; }
        /// <summary>
        /// Kept nullable so an absent base value round-trips as null rather than becoming 0.
        /// </summary>
        public double? BaseValue { get; set; }
        public string? CellAddress { get; set; }
        public double CurrentValue { get; set; }
        public string? DisplayLabel { get; set; }
        public bool IsX { get; set; }
        public bool IsY { get; set; }
    }

    private sealed class SensitivityOutputOptionsDto
    {
        public bool IncludeSensitivityGraphs { get; set; }
        public bool IncludeStrategyRegions { get; set; }
        public bool IncludeTornado { get; set; }
        public bool IncludeSpider { get; set; }
        public bool IncludeReport { get; set; }
        public bool ReportAsPercentChange { get; set; }
        public bool PlaceReportInNewWorkbook { get; set; }
        /// <summary>
        /// Defaults to true, unlike the other flags: a stored options object without this key, or
        /// no options object at all, still suppresses screen updating after load.
        /// </summary>
        public bool SuppressScreenUpdating { get; set; } = true;
    }

    public static void Save(SensitivityDialogState? state)
    {
        if (state == null) return;
        dynamic? app = ExcelDnaUtil.Application;
        if (app == null) return;
        dynamic? wb = app.ActiveWorkbook;
        if (wb == null) return;
        try
        {
            var dto = ToDto(state);
            string json = JsonSerializer.Serialize(dto, JsonOptions);

            dynamic? sheet;
            // Indexing Worksheets by a name that does not exist throws, so the catch block is the
            // path that creates the sheet.
            try { sheet = wb.Worksheets[StoreSheetName]; }
            catch
            {
                // Adding a worksheet activates it, so the sheet the user was on is captured first
                // and reactivated afterwards, leaving their view unchanged.
                dynamic? activeSheet = null;
                try { activeSheet = wb.ActiveSheet; } catch { }
                sheet = wb.Worksheets.Add();
                sheet.Name = StoreSheetName;
                // 2 is xlSheetVeryHidden, so the sheet cannot be unhidden from Excel's normal
                // Unhide menu.
                sheet.Visible = 2;
                if (activeSheet != null) { try { activeSheet.Activate(); } catch { } }
            }

            sheet.Range[StoreCell].Value2 = json;
            // Hiding is applied again on every save, so an existing store sheet that was made
            // visible is hidden once more; a failure here does not undo the write.
            try { sheet.Visible = 2; } catch { }
        }
        catch (Exception ex)
        {
            // Only the message is logged, and the caller gets no sign that saving failed.
            Diagnostics.Log("SensitivitySettingsStore.Save failed: " + ex.Message);
        }
    }

    public static SensitivityDialogState? TryLoad()
    {
        dynamic? app = ExcelDnaUtil.Application;
        if (app == null) return null;
        dynamic? wb = app.ActiveWorkbook;
        if (wb == null) return null;
        try
        {
            // A missing sheet throws here and is caught below, so "never saved", bad JSON and
            // Excel errors all give the same null.
            dynamic? sheet = wb.Worksheets[StoreSheetName];
            var cellVal = sheet.Range[StoreCell].Value2;
            string? json = cellVal == null ? null : cellVal.ToString();
            if (string.IsNullOrWhiteSpace(json)) return null;
            var dto = JsonSerializer.Deserialize<SensitivitySettingsDto>(json, JsonOptions);
            if (dto == null) return null;
            return FromDto(dto);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The method enum is stored by name, and FromDto parses it by name, so the stored value does
    /// not depend on the enum's numeric order.
    /// </summary>
    private static SensitivitySettingsDto ToDto(SensitivityDialogState state)
    {
        return new SensitivitySettingsDto
        {
            AnalysisType = state.AnalysisType,
            Inputs = state.Inputs.Select(e => new SensitivityInputEntryDto
            {
                NodeId = e.Input.NodeId,
                ParameterName = e.Input.ParameterName,
                MinValue = e.Input.MinValue,
                MaxValue = e.Input.MaxValue,
                Steps = e.Input.Steps,
                Method = e.Input.Method.ToString(),
                Label = e.Input.Label,
                BaseValue = e.Input.BaseValue,
                CellAddress = e.Input.CellAddress,
                CurrentValue = e.CurrentValue,
                DisplayLabel = e.Label,
                IsX = e.IsX,
                IsY = e.IsY
            }).ToList(),
            OutputOptions = new SensitivityOutputOptionsDto
            {
                IncludeSensitivityGraphs = state.OutputOptions.IncludeSensitivityGraphs,
                IncludeStrategyRegions = state.OutputOptions.IncludeStrategyRegions,
                IncludeTornado = state.OutputOptions.IncludeTornado,
                IncludeSpider = state.OutputOptions.IncludeSpider,
                IncludeReport = state.OutputOptions.IncludeReport,
                ReportAsPercentChange = state.OutputOptions.ReportAsPercentChange,
                PlaceReportInNewWorkbook = state.OutputOptions.PlaceReportInNewWorkbook,
                SuppressScreenUpdating = state.OutputOptions.SuppressScreenUpdating
            }
        };
    }

    private static SensitivityDialogState FromDto(SensitivitySettingsDto dto)
    {
        var inputs = (dto.Inputs ?? new List<SensitivityInputEntryDto>()).Select(e =>
        {
            // A missing or unrecognized method name falls back to ActualMinMax instead of failing the
            // whole load.
            var method = Enum.TryParse<VariationMethod>(e.Method, out var m) ? m : VariationMethod.ActualMinMax;
            // Null strings become empty strings, and a stored step count of zero or less becomes
            // 10; for example, steps 0 loads as 10.
            var input = new SensitivityInput(
                e.NodeId ?? "",
                e.ParameterName ?? "",
                e.MinValue,
                e.MaxValue,
                e.Steps > 0 ? e.Steps : 10,
                method,
                e.Label,
                e.BaseValue,
                e.CellAddress);
            // DisplayLabel fills the entry's own label, which is separate from the input's Label.
            return new SensitivityInputEntry(input, e.CurrentValue, e.DisplayLabel ?? "", e.IsX, e.IsY);
        }).ToList();

        var o = dto.OutputOptions ?? new SensitivityOutputOptionsDto();
        var outputOptions = new SensitivityOutputOptions(
            o.IncludeSensitivityGraphs,
            o.IncludeStrategyRegions,
            o.IncludeTornado,
            o.IncludeSpider,
            o.IncludeReport,
            o.ReportAsPercentChange,
            o.PlaceReportInNewWorkbook,
            o.SuppressScreenUpdating);

        // When the analysis type is missing, it defaults to "OneWay".
        return new SensitivityDialogState(inputs, dto.AnalysisType ?? "OneWay", outputOptions);
    }
}
