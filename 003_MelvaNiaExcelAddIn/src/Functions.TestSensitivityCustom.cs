/*
 * Runs a sensitivity analysis from input definitions laid out in column Z of the active sheet. It
 * builds one input per block of rows, reads optional output settings from Z10 and Z11, and hands
 * both to a SensitivityCommand that has chart popups suppressed. Any failure is logged, not
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn
{
    public static partial class Functions
    {
        [ExcelCommand(Name = "MC_TestSensitivityCustom", Description = "MelvaNia: Run sensitivity with custom cell-based inputs from Z cells.")]
        public static void MC_TestSensitivityCustom()
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                var model = TreeInteractionManager.Instance.ActiveModel;
                // Stops before reading the sheet when there is no active model.
                if (model == null)
                {
                    Diagnostics.Log("MC_TestSensitivityCustom: No active model.");
                    return;
                }

                dynamic wsH = app.ActiveSheet;
                object v20 = wsH.Range("Z20").Value2;
                // Z20 holds the input count, and numeric cells come back as double. A fractional
                // 2.7 truncates to 2. An empty Z20 unboxes null, which throws and is caught by the
                // outer handler.
                int inputCount = (int)(double)v20;
                int startRow = 30;
                const int rowStep = 10;

                var inputs = new List<SensitivityInput>();
                for (int i = 0; i < inputCount; i++)
                {
                    // Each input takes a 10-row block starting at row 30: input 0 reads Z30–Z34
                    // and input 1 reads Z40–Z44.
                    int row = startRow + i * rowStep;
                    string cell = (string)wsH.Range($"Z{row}").Value2;
                    double min = (double)wsH.Range($"Z{row + 1}").Value2;
                    double max = (double)wsH.Range($"Z{row + 2}").Value2;
                    int steps = (int)(double)wsH.Range($"Z{row + 3}").Value2;
                    string label = (string)wsH.Range($"Z{row + 4}").Value2;
                    // The input is tied to the cell address from Z rather than to a node, whose id
                    // is left empty.
                    var input = new SensitivityInput(
                        NodeId: "",
                        ParameterName: "cell",
                        MinValue: min,
                        MaxValue: max,
                        Steps: steps,
                        Method: VariationMethod.ActualMinMax,
                        Label: label,
                        BaseValue: null,
                        CellAddress: cell
                    );
                    inputs.Add(input);
                    Diagnostics.Log($"MC_TestSensitivityCustom: Input {i}: cell={cell}, min={min}, max={max}, steps={steps}, label={label}");
                }

                // A count of zero or less skips the loop and runs nothing.
                if (inputs.Count == 0) return;

                SensitivityOutputOptions outOpts = null;
                try
                {
                    object v10 = wsH.Range("Z10").Value2;
                    // The type test lets a blank or text Z10 fall through, leaving outOpts null,
                    // without an exception.
                    if (v10 is double d && d > 0)
                    {
                        bool hasGraph = false;
                        // Z11 sets the seventh option, PlaceReportInNewWorkbook; a non-numeric Z11 leaves it off.
                        try { hasGraph = (double)wsH.Range("Z11").Value2 > 0; } catch { }
                        outOpts = new SensitivityOutputOptions(true, true, true, true, true, false, hasGraph, true);
                    }
                } catch { }

                var cmd = new SensitivityCommand { SuppressChartPopups = true };
                cmd.ExecuteWithInputs(inputs, outOpts);
                Diagnostics.Log($"MC_TestSensitivityCustom: Completed with {inputs.Count} inputs.");
            }
            catch (Exception ex)
            {
                // Also catches the casts above failing on a wrongly typed Z cell.
                Diagnostics.Log($"MC_TestSensitivityCustom failed: {ex}");
            }
        }
    }
}
