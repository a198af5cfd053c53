/*
 * Runs a two-way sensitivity analysis on the active tree and writes it as two grids to a
 * worksheet. Execute takes the base expected value from a rollback and resolves both inputs to
 * their actual ranges. If either input is a worksheet cell, SweepWithCells evaluates each grid
 * point itself; otherwise SensitivityAnalyzer.AnalyzeTwoWay does the sweep. WriteSheet then writes
 * a header block, an expected-value grid and an optimal-decision grid.
 */
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Two-way sensitivity: sweeps two inputs over a grid and writes the expected value and the
/// optimal decision at each point to the MC_TwoWaySensitivity sheet.
/// </summary>
internal sealed class TwoWaySensitivityCommand
{
    internal const string SheetName = "MC_TwoWaySensitivity";

    public void Execute(SensitivityInput input1, SensitivityInput input2, SensitivityOutputOptions options)
    {
        var model = TreeInteractionManager.Instance.ActiveModel;
        if (model == null) { Diagnostics.Log("TwoWaySensitivityCommand: no active model."); return; }
        dynamic app = ExcelDnaUtil.Application;
        var resolver = new CellReferenceResolver();
        // The unperturbed expected value is written on the sheet and also passed to
        // SetModelValueScale together with the model's calculated-value format.
        double baseEv = model.Compile().Rollback().ExpectedValue;
        SensitivityCommand.SetModelValueScale(baseEv, model.Settings.Display?.CalculatedValueFormat);

        // Each input's range is resolved against the value it holds now, which CurrentValue reads
        // through the resolver.
        var in1 = SensitivityAnalyzer.ResolveToActualRange(input1, SensitivityCommand.CurrentValue(model, input1, resolver));
        var in2 = SensitivityAnalyzer.ResolveToActualRange(input2, SensitivityCommand.CurrentValue(model, input2, resolver));

        // A failure to switch off screen updating is ignored, and the finally block turns it back
        // on whatever the options say.
        if (options.SuppressScreenUpdating) { try { app.ScreenUpdating = false; } catch { } }
        try
        {
            var result = SensitivityCommand.IsCellInput(in1) || SensitivityCommand.IsCellInput(in2)
                ? SweepWithCells(model, in1, in2, resolver)
                : new SensitivityAnalyzer().AnalyzeTwoWay(model, in1, in2);
            // Without the new-workbook option the report goes to the active workbook, or to a new
            // one when no workbook is open.
            dynamic wb = options.PlaceReportInNewWorkbook ? app.Workbooks.Add() : (app.ActiveWorkbook ?? app.Workbooks.Add());
            WriteSheet(wb, model.Settings.ModelName ?? "Untitled", baseEv, result);
            // The row count comes from the grid, the column count from the second input's Steps.
            Diagnostics.Log($"TwoWaySensitivityCommand: {result.Grid.Count}x{in2.Steps} grid written.");
        }
        finally { try { app.ScreenUpdating = true; } catch { } }
    }

    private static TwoWaySensitivityResult SweepWithCells(DecisionTreeModel model, SensitivityInput in1, SensitivityInput in2,
        CellReferenceResolver resolver)
    {
        // The cells' values before the sweep, put back afterwards.
        var originals = new[] { in1, in2 }.Where(SensitivityCommand.IsCellInput)
            .Select(i => (Cell: i.CellAddress!, Value: resolver.ResolveValue(i.CellAddress!))).ToList();
        var grid = new List<IReadOnlyList<TwoWayDataPoint>>();
        // The finally block puts the original cell values back even when an evaluation throws.
        try
        {
            // The outer loop makes rows for the first input and the inner loop makes columns for
            // the second, so 3 and 4 steps give 12 evaluations.
            foreach (double v1 in SensitivityCommand.StepValues(in1))
            {
                var row = new List<TwoWayDataPoint>();
                foreach (double v2 in SensitivityCommand.StepValues(in2))
                {
                    var r = SensitivityCommand.Evaluate(model, resolver, (in1, v1), (in2, v2));
                    row.Add(new TwoWayDataPoint(v1, v2, r.ExpectedValue, r.SelectedDecisionOption, SensitivityCommand.OptionValues(r)));
                }
                grid.Add(row);
            }
        }
        finally
        {
            foreach (var (cell, value) in originals) SensitivityCommand.RestoreCell(resolver, cell, value);
        }
        return new TwoWaySensitivityResult(in1, in2, grid);
    }

    private static void WriteSheet(dynamic wb, string modelName, double baseEv, TwoWaySensitivityResult result)
    {
        // Typed as object so the calls below, one of which takes a lambda, bind statically.
        object ws = SensitivityCommand.GetOrCreateSheet(wb, SheetName);
        int row = SensitivityCommand.WriteTitle(ws, "MelvaNia — Two-Way Sensitivity Analysis", modelName);
        SensitivityCommand.Put(ws, row, 1, "Base expected value", bold: true);
        SensitivityCommand.Put(ws, row++, 2, baseEv, SensitivityCommand.ValueFormat);
        SensitivityCommand.Put(ws, row, 1, "Rows", bold: true);
        SensitivityCommand.Put(ws, row++, 2, SensitivityCommand.LabelOf(result.Input1));
        SensitivityCommand.Put(ws, row, 1, "Columns", bold: true);
        SensitivityCommand.Put(ws, row++, 2, SensitivityCommand.LabelOf(result.Input2));
        // Leaves one blank row before the first grid.
        row++;
        row = WriteGrid(ws, row, "Expected value", result, p => p.ExpectedValue, SensitivityCommand.ValueFormat);
        // row + 1 leaves a blank row between the two grids, and the decision grid gets no number
        // format.
        WriteGrid(ws, row + 1, "Optimal decision", result, p => p.OptimalDecision ?? "", null);
        SensitivityCommand.FinishSheet(ws);
    }

    /// <summary>One grid: rows follow the first input, columns the second. Returns the row after it.</summary>
    private static int WriteGrid(dynamic ws, int row, string caption, TwoWaySensitivityResult result,
        Func<TwoWayDataPoint, object> valueOf, string? format)
    {
        SensitivityCommand.Put(ws, row++, 1, caption, bold: true);
        // An empty grid gets only its caption.
        if (result.Grid.Count == 0) return row;
        // The header row takes the second input's values from the first line, starting in column
        // 2. A 3x4 grid started at row 6 puts its caption on row 6, the header on row 7 and data
        // on rows 8 to 10, and returns 11.
        for (int c = 0; c < result.Grid[0].Count; c++)
            SensitivityCommand.Put(ws, row, c + 2, result.Grid[0][c].Input2Value, bold: true);
        row++;
        foreach (var line in result.Grid)
        {
            if (line.Count > 0) SensitivityCommand.Put(ws, row, 1, line[0].Input1Value, bold: true);
            for (int c = 0; c < line.Count; c++) SensitivityCommand.Put(ws, row, c + 2, valueOf(line[c]), format);
            row++;
        }
        return row;
    }
}
