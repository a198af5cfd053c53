/*
 * Runs a risk-attitude analysis on the active decision tree from an Excel command and writes the
 * results to a worksheet. RunUtilityAuto hands an optional JSON spec to ExecuteHeadless, which
 * reads the utility function type and risk tolerance and builds the utility function. It compiles
 * the model once and rolls it back twice: a plain rollback for the expected value and
 * UtilityRollbackEngine for the certainty equivalent. WriteSheet then puts labels in column B and
 * values in column C of a reused or newly added sheet.
 */
using ExcelDna.Integration;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Text.Json;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn
{
    public sealed class UtilityAutoCommand
    {
        /// <summary>
        /// Every run targets this one sheet name, so a rerun overwrites the previous results
        /// instead of adding sheets.
        /// </summary>
        private const string SheetName = "MC_Utility";

        [ExcelCommand(Name = "MC_Utility_Auto",
            Description = "MelvaNia: Risk-attitude (utility) rollback for the active tree — writes the MC_Utility sheet.")]
        public static void RunUtilityAuto(string specJson)
        {
            // Any exception, including malformed JSON or a sheet-writing error, is logged by its
            // message only, so the command never throws back into Excel.
            try { new UtilityAutoCommand().ExecuteHeadless(specJson); }
            catch (Exception ex) { Diagnostics.Log("UtilityAutoCommand (auto): " + ex.Message); }
        }

        private void ExecuteHeadless(string specJson)
        {
            var model = TreeInteractionManager.Instance.ActiveModel;
            if (model == null) { Diagnostics.Log("UtilityAutoCommand: no active model."); return; }
            if (model.Settings.CalculationMethod == CalculationMethod.Mcda)
            { Diagnostics.Log("UtilityAutoCommand: utility analysis is not defined for MCDA models."); return; }

            // These defaults hold when the spec is empty or a field is missing or of the wrong
            // JSON kind; for example {"riskTolerance":"500"} keeps R=1 because the value is a
            // string, not a number.
            string functionType = "Exponential"; double riskTolerance = 1.0;
            if (!string.IsNullOrWhiteSpace(specJson))
            {
                using var doc = JsonDocument.Parse(specJson);
                var root = doc.RootElement;
                if (root.TryGetProperty("functionType", out var ft) && ft.ValueKind == JsonValueKind.String) functionType = ft.GetString() ?? functionType;
                if (root.TryGetProperty("riskTolerance", out var rt) && rt.ValueKind == JsonValueKind.Number) riskTolerance = rt.GetDouble();
            }

            var config = new Core.UtilityFunctionConfig { FunctionType = functionType, RiskTolerance = riskTolerance };
            IUtilityFunction utility;
            try { utility = Core.UtilityFunctionFactory.Create(config); }
            catch (Exception ex) { Diagnostics.Log("UtilityAutoCommand: " + ex.Message); return; }

            // Both rollbacks use the same compiled tree, so the EV and CE describe identical
            // structure and probabilities.
            var compiled = model.Compile();
            var riskNeutral = compiled.Rollback();
            RollbackResult riskTolerant;
            try { riskTolerant = new UtilityRollbackEngine().Evaluate(compiled, utility); }
            catch (Exception ex) { Diagnostics.Log("UtilityAutoCommand: utility rollback failed (" + ex.Message + "). Logarithmic/Square Root need positive payoffs."); return; }

            // This receives the risk-neutral EV and the model's display format before any cell is
            // written.
            SensitivityCommand.SetModelValueScale(riskNeutral.ExpectedValue, model.Settings.Display?.CalculatedValueFormat);

            dynamic app = ExcelDnaUtil.Application;
            // When no workbook is open, a new one is added to receive the sheet.
            dynamic? wb = app.ActiveWorkbook ?? app.Workbooks.Add();

            WriteSheet(wb!, model.Settings.ModelName ?? "Untitled", functionType, riskTolerance, riskNeutral, riskTolerant, model.Settings.Display?.CalculatedValueFormat);

            Diagnostics.Log($"UtilityAutoCommand (auto): {functionType} R={riskTolerance}, " +
                            $"EV={riskNeutral.ExpectedValue}, CE={riskTolerant.ExpectedValue}.");
        }

        private static void WriteSheet(object wb, string modelName, string functionType, double riskTolerance,
                                       RollbackResult ev, RollbackResult ce, string? valueFormat)
        {
            dynamic sheet = GetOrCreateSheet(wb, SheetName);
            sheet.Range("B2").Value = "MelvaNia — Risk Attitude (Utility) Analysis";
            dynamic t = sheet.Range("B2"); t.Font.Bold = true; t.Font.Size = 14;

            var rows = new (string label, string cell)[]
            {
                ("Model", "B4"), ("Utility function", "B5"), ("Risk tolerance (R)", "B6"),
                ("Expected value (EV)", "B7"), ("Certainty equivalent (CE)", "B8"), ("Risk premium (EV - CE)", "B9"),
                ("Optimal decision (EV)", "B10"), ("Optimal decision (utility)", "B11")
            };
            foreach (var r in rows) { dynamic c = sheet.Range(r.cell); c.Value = r.label; c.Font.Bold = true; }

            sheet.Range("C4").Value = modelName;
            sheet.Range("C5").Value = functionType;
            sheet.Range("C6").Value = riskTolerance;
            sheet.Range("C7").Value = ev.ExpectedValue;
            sheet.Range("C8").Value = ce.ExpectedValue;
            // Risk premium is EV minus CE, written as a double; for example EV 100 and CE 80 gives
            // 20, a positive value.
            sheet.Range("C9").Value = (double)(ev.ExpectedValue - ce.ExpectedValue);
            sheet.Range("C10").Value = ev.SelectedDecisionOption ?? "(no decision)";
            sheet.Range("C11").Value = ce.SelectedDecisionOption ?? "(no decision)";

            // The model's format is applied only to the three money cells C7–C9; the tolerance in
            // C6 keeps Excel's default format.
            if (!string.IsNullOrEmpty(valueFormat)) { sheet.Range("C7").NumberFormat = valueFormat; sheet.Range("C8").NumberFormat = valueFormat; sheet.Range("C9").NumberFormat = valueFormat; }

            sheet.Range("B13").Value = "The certainty equivalent is the guaranteed amount a decision-maker with this risk " +
                "attitude would accept instead of the gamble. A positive risk premium means risk aversion; if the two optimal " +
                "decisions differ, risk attitude changes the choice.";
            // AutoFit failures are ignored so a layout problem cannot abort a sheet whose values
            // are already written.
            try { sheet.Columns("B").AutoFit(); } catch { }
            try { sheet.Columns("C").AutoFit(); } catch { }
        }

        private static dynamic GetOrCreateSheet(object wb, string sheetName)
        {
            dynamic? ws;
            // Indexing a missing sheet throws, which falls through to the catch that adds and
            // names it; an existing sheet has all cells cleared so stale rows never linger.
            try { ws = ((dynamic)wb).Worksheets[sheetName]; ws.Cells.Clear(); }
            catch { ws = ((dynamic)wb).Worksheets.Add(); ((dynamic)ws).Name = sheetName; }
            return ws!;
        }
    }
}
