using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Licensing;
using MelvaNia.Ui;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// One-way sensitivity: sweeps each input (tree inputs through SensitivityAnalyzer, spreadsheet
/// cells through their cells), writes the MC_Sensitivity sheet and shows the chosen charts.
/// </summary>
internal sealed class SensitivityCommand
{
    internal const string SheetName = "MC_Sensitivity";

    private static double _valueScale;
    private static string? _valueFormat;

    /// <summary>True for headless runs: the sheet is written, no chart window opens.</summary>
    public bool SuppressChartPopups { get; set; }

    /// <summary>Format of money values on the analysis sheets: the model's own, else one suited to the size of its expected value.</summary>
    internal static string ValueFormat => _valueFormat ?? (_valueScale >= 1000 ? "#,##0" : "#,##0.00");

    internal static void SetModelValueScale(double expectedValue, string? valueFormat)
    {
        _valueScale = Math.Abs(expectedValue);
        _valueFormat = string.IsNullOrWhiteSpace(valueFormat) ? null : valueFormat;
    }

    public void ExecuteWithInputs(List<SensitivityInput> inputs, SensitivityOutputOptions? options = null)
    {
        var model = TreeInteractionManager.Instance.ActiveModel;
        if (model == null) { Diagnostics.Log("SensitivityCommand: no active model."); return; }
        options ??= new SensitivityOutputOptions();
        dynamic app = ExcelDnaUtil.Application;
        var resolver = new CellReferenceResolver();
        double baseEv = model.Compile().Rollback().ExpectedValue;
        SetModelValueScale(baseEv, model.Settings.Display?.CalculatedValueFormat);

        var results = new List<(string Label, double BaseValue, OneWaySensitivityResult Result)>();
        if (options.SuppressScreenUpdating) { try { app.ScreenUpdating = false; } catch { } }
        try
        {
            foreach (var raw in inputs)
            {
                double current = CurrentValue(model, raw, resolver);
                // Percent and delta ranges become absolute bounds around the value at run time.
                var input = SensitivityAnalyzer.ResolveToActualRange(raw, current);
                var result = IsCellInput(input) ? SweepCell(model, input, resolver)
                    : new SensitivityAnalyzer().AnalyzeOneWay(model, input);
                results.Add((LabelOf(input), raw.BaseValue ?? current, result));
            }

            dynamic wb = options.PlaceReportInNewWorkbook ? app.Workbooks.Add() : (app.ActiveWorkbook ?? app.Workbooks.Add());
            WriteSheet(wb, model.Settings.ModelName ?? "Untitled", baseEv, results, options);
        }
        finally { try { app.ScreenUpdating = true; } catch { } }
        Diagnostics.Log($"SensitivityCommand: {results.Count} inputs swept, base EV {baseEv}.");

        if (SuppressChartPopups) return;
        if (options.IncludeSensitivityGraphs)
            foreach (var r in results) OneWaySensitivityChart.ShowChart(r.Result, r.Label);
        if (options.IncludeTornado)
            TornadoChart.ShowChart(results.Select(r => ToBar(r.Label, r.Result)).ToList(), baseEv);
        if (options.IncludeSpider)
            SpiderChart.ShowChart(SpiderChart.FromSensitivityResults(results.Select(r => (r.Label, r.Result)).ToList()), baseEv);
    }

    /// <summary>
    /// Copies into <paramref name="model"/> the live values of the tree cells that are linked by
    /// formula: branch probabilities and values held in UserFormulas, terminal values redirected
    /// by CalcOverrides.
    /// </summary>
    internal static void RefreshLinkedValues(DecisionTreeModel model, CellReferenceResolver resolver)
    {
        foreach (var (name, formula) in model.CalcOverrides.ToList())
        {
            if (name.StartsWith(CellWriter.ValuePrefix, StringComparison.Ordinal)
                && model.Nodes.TryGetValue(name.Substring(CellWriter.ValuePrefix.Length), out var node)
                && node is TerminalNodeDefinition terminal)
                model.AddOrUpdate(terminal with { Value = resolver.ResolveValue(formula.TrimStart('=')) });
        }

        foreach (var name in model.UserFormulas.Keys.ToList())
        {
            bool isProb = name.StartsWith(CellWriter.BranchProbPrefix, StringComparison.Ordinal);
            if (!isProb && !name.StartsWith(CellWriter.BranchValuePrefix, StringComparison.Ordinal)) continue;
            // Both prefixes are six characters; the rest is "<parentId>_<childId>", and the
            // parent is the longest leading part that names a node.
            string rest = name.Substring(6);
            for (int i = rest.Length - 2; i >= 1; i--)
            {
                if (rest[i] != '_' || !model.Nodes.TryGetValue(rest.Substring(0, i), out var parent)) continue;
                SetBranch(model, parent, rest.Substring(i + 1), isProb, resolver.ResolveValue(name));
                break;
            }
        }
    }

    private static void SetBranch(DecisionTreeModel model, NodeDefinition parent, string childId, bool isProb, double value)
    {
        if (parent is ChanceNodeDefinition chance)
        {
            var branches = chance.Branches.Select(b => b.ChildId != childId ? b
                : isProb ? b with { Probability = value } : b with { Value = value }).ToList();
            model.AddOrUpdate(chance with { Branches = branches });
        }
        else if (parent is DecisionNodeDefinition decision && !isProb)
        {
            var options = decision.Options.Select(o => o.ChildId == childId ? o with { Value = value } : o).ToList();
            model.AddOrUpdate(decision with { Options = options });
        }
    }

    /// <summary>A spreadsheet cell that is not a tree parameter: it is varied in its cell.</summary>
    internal static bool IsCellInput(SensitivityInput input) =>
        string.IsNullOrEmpty(input.NodeId) && !string.IsNullOrEmpty(input.CellAddress);

    internal static double CurrentValue(DecisionTreeModel model, SensitivityInput input, CellReferenceResolver resolver) =>
        IsCellInput(input) ? resolver.ResolveValue(input.CellAddress!)
            : SensitivityAnalyzer.GetCurrentValue(model, input.NodeId, input.ParameterName);

    internal static string LabelOf(SensitivityInput input) =>
        input.Label ?? (IsCellInput(input) ? input.CellAddress! : input.NodeId + "/" + input.ParameterName);

    /// <summary>The values a sweep visits, spread evenly with both ends included, as SensitivityAnalyzer does.</summary>
    internal static IEnumerable<double> StepValues(SensitivityInput input) =>
        Enumerable.Range(0, Math.Max(0, input.Steps)).Select(s => input.Steps > 1
            ? input.MinValue + (input.MaxValue - input.MinValue) * s / (input.Steps - 1)
            : input.MinValue);

    /// <summary>
    /// Rolls back a copy of <paramref name="model"/> with each input set to its value: cell inputs
    /// are written to their cells, Excel recalculates and the linked tree values are read back.
    /// The caller restores the cells.
    /// </summary>
    internal static RollbackResult Evaluate(DecisionTreeModel model, CellReferenceResolver resolver,
        params (SensitivityInput Input, double Value)[] settings)
    {
        var clone = DecisionTreeModel.FromJson(model.ToJson());
        if (settings.Any(s => IsCellInput(s.Input)))
        {
            foreach (var (input, value) in settings.Where(s => IsCellInput(s.Input)))
                resolver.SetValue(input.CellAddress!, value);
            try { ((dynamic)ExcelDnaUtil.Application).Calculate(); } catch { }
            RefreshLinkedValues(clone, resolver);
        }
        foreach (var (input, value) in settings.Where(s => !IsCellInput(s.Input)))
            SensitivityAnalyzer.ApplyParameter(clone, input.NodeId, input.ParameterName, value);
        return clone.Compile().Rollback();
    }

    internal static IReadOnlyDictionary<string, double>? OptionValues(RollbackResult r) =>
        r.Children?.ToDictionary(kv => kv.Key, kv => kv.Value.ExpectedValue);

    internal static void RestoreCell(CellReferenceResolver resolver, string cellAddress, double value)
    {
        resolver.SetValue(cellAddress, value);
        try { ((dynamic)ExcelDnaUtil.Application).Calculate(); } catch { }
    }

    private static OneWaySensitivityResult SweepCell(DecisionTreeModel model, SensitivityInput input, CellReferenceResolver resolver)
    {
        double original = resolver.ResolveValue(input.CellAddress!);
        var points = new List<SensitivityDataPoint>();
        try
        {
            foreach (double v in StepValues(input))
            {
                var r = Evaluate(model, resolver, (input, v));
                points.Add(new SensitivityDataPoint(v, r.ExpectedValue, r.SelectedDecisionOption, OptionValues(r)));
            }
        }
        finally { RestoreCell(resolver, input.CellAddress!, original); }
        return new OneWaySensitivityResult(input, points, points.Select(p => p.OptimalDecision).Distinct().Count() > 1);
    }

    private static TornadoChart.TornadoBar ToBar(string label, OneWaySensitivityResult result)
    {
        // Low and high are the expected values at the input's minimum and maximum.
        double low = result.DataPoints.Count > 0 ? result.DataPoints[0].ExpectedValue : 0;
        double high = result.DataPoints.Count > 0 ? result.DataPoints[result.DataPoints.Count - 1].ExpectedValue : 0;
        return new TornadoChart.TornadoBar(label, low, high, Math.Abs(high - low));
    }

    private static void WriteSheet(dynamic wb, string modelName, double baseEv,
        List<(string Label, double BaseValue, OneWaySensitivityResult Result)> results, SensitivityOutputOptions options)
    {
        dynamic ws = GetOrCreateSheet(wb, SheetName);
        int row = WriteTitle(ws, "MelvaNia — One-Way Sensitivity Analysis", modelName);
        Put(ws, row, 1, "Base expected value", bold: true); Put(ws, row, 2, baseEv, ValueFormat);
        row += 2;

        if (options.IncludeTornado)
        {
            Put(ws, row++, 1, "Tornado", bold: true);
            string[] heads = { "Input", "Base value", "Minimum", "Maximum", "EV at minimum", "EV at maximum", "Swing" };
            for (int c = 0; c < heads.Length; c++) Put(ws, row, c + 1, heads[c], bold: true);
            row++;
            foreach (var r in results.OrderByDescending(r => ToBar(r.Label, r.Result).Swing))
            {
                var bar = ToBar(r.Label, r.Result);
                Put(ws, row, 1, r.Label);
                Put(ws, row, 2, r.BaseValue); Put(ws, row, 3, r.Result.Input.MinValue); Put(ws, row, 4, r.Result.Input.MaxValue);
                Put(ws, row, 5, bar.LowEV, ValueFormat); Put(ws, row, 6, bar.HighEV, ValueFormat); Put(ws, row, 7, bar.Swing, ValueFormat);
                row++;
            }
            row++;
        }

        if (options.IncludeReport)
        {
            foreach (var (label, baseValue, result) in results)
            {
                Put(ws, row++, 1, label + (result.DecisionChanged ? "  (optimal decision changes)" : ""), bold: true);
                Put(ws, row, 1, options.ReportAsPercentChange ? "Change from base (%)" : "Input value", bold: true);
                Put(ws, row, 2, "Expected value", bold: true);
                Put(ws, row, 3, "Optimal decision", bold: true);
                var optionNames = options.IncludeStrategyRegions ? result.RootOptionNames ?? Array.Empty<string>() : Array.Empty<string>();
                for (int c = 0; c < optionNames.Count; c++) Put(ws, row, c + 4, "EV: " + optionNames[c], bold: true);
                row++;
                foreach (var p in result.DataPoints)
                {
                    if (options.ReportAsPercentChange && Math.Abs(baseValue) > 1e-12)
                        Put(ws, row, 1, (p.InputValue - baseValue) / Math.Abs(baseValue) * 100.0, "0.0");
                    else
                        Put(ws, row, 1, p.InputValue);
                    Put(ws, row, 2, p.ExpectedValue, ValueFormat);
                    Put(ws, row, 3, p.OptimalDecision ?? "");
                    for (int c = 0; c < optionNames.Count; c++)
                        if (p.OptionExpectedValues != null && p.OptionExpectedValues.TryGetValue(optionNames[c], out double ev))
                            Put(ws, row, c + 4, ev, ValueFormat);
                    row++;
                }
                row++;
            }
        }
        FinishSheet(ws);
    }

    // ── Sheet helpers shared by the analysis commands ──

    /// <summary>The named sheet, cleared, or a new one by that name.</summary>
    internal static dynamic GetOrCreateSheet(dynamic wb, string name)
    {
        dynamic ws;
        // A missing sheet makes the indexer throw; the catch then adds it.
        try { ws = wb.Worksheets[name]; ws.Cells.Clear(); }
        catch { ws = wb.Worksheets.Add(); ws.Name = name; }
        return ws;
    }

    /// <summary>Writes the title, model and date rows and returns the next free row.</summary>
    internal static int WriteTitle(dynamic ws, string title, string modelName)
    {
        Put(ws, 1, 1, title, bold: true);
        try { ws.Cells[1, 1].Font.Size = 14; } catch { }
        Put(ws, 2, 1, "Model", bold: true); Put(ws, 2, 2, modelName);
        Put(ws, 3, 1, Resources.Strings.Format("Report.Common.Date", DateTime.Now.ToString("F")));
        return 5;
    }

    internal static void Put(dynamic ws, int row, int col, object value, string? format = null, bool bold = false)
    {
        dynamic cell = ws.Cells[row, col];
        cell.Value2 = value;
        if (format != null) cell.NumberFormat = format;
        if (bold) cell.Font.Bold = true;
    }

    /// <summary>Fits the columns, adds the trial header where the licence asks for it and shows the sheet.</summary>
    internal static void FinishSheet(dynamic ws)
    {
        try { ws.Columns.AutoFit(); } catch { }
        ReportWatermark.ApplyHeaderOnly(ws);
        try { ws.Activate(); } catch { }
    }
}
