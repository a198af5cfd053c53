/*
 * Runs a two-way sensitivity analysis from Excel. It reads two input indices from cells Z10 and
 * Z12 of the active sheet and picks those inputs from the active model's input list. It writes the
 * grid of expected values to a sheet named MC_SensTwoWay. Status text goes to Z13: OK with the
 * grid size, or an ERROR message.
 */
using ExcelDna.Integration;
using System;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn
{
    public static partial class Functions
    {
        [ExcelCommand(Name = "MC_RunSensTwoWay", Description = "MelvaNia: Run two-way sensitivity on two variables (test helper).")]
        public static void MC_RunSensTwoWay()
        {
            try
            {
                dynamic ws = ExcelDnaUtil.Application;
                // Value2 is cast through double, so a blank or text cell throws and ends in the
                // catch, which writes ERROR to Z13.
                int i1 = (int)(double)ws.Range("Z10").Value2;
                int i2 = (int)(double)ws.Range("Z12").Value2;
                var model = TreeInteractionManager.Instance.ActiveModel;
                if (model == null) { ws.Range("Z13").Value2 = "ERROR:NoModel"; return; }
                var inputs = SensitivityAnalyzer.GetAllInputs(model, 0.1, 10);
                // The indices must be distinct and inside the list; for example, 2 and 2 with five
                // inputs gives ERROR:InvalidIndices(2,2/5).
                if (i1 < 0 || i1 >= inputs.Count || i2 < 0 || i2 >= inputs.Count || i1 == i2) { ws.Range("Z13").Value2 = $"ERROR:InvalidIndices({i1},{i2}/{inputs.Count})"; return; }
                var in1 = inputs[i1]; var in2 = inputs[i2];
                var result = new SensitivityAnalyzer().AnalyzeTwoWay(model, in1, in2);
                string name = "MC_SensTwoWay"; dynamic wb = ws.ActiveWorkbook;
                // The output sheet is reused and cleared if the lookup succeeds; if the lookup
                // throws, a new sheet is added and renamed.
                dynamic outWs; try { outWs = wb.Worksheets[name]; outWs.Cells.Clear(); } catch { outWs = wb.Worksheets.Add(); outWs.Name = name; }
                outWs.Cells[1,1].Value2 = "Var1: " + in1.NodeId + "/" + in1.ParameterName;
                outWs.Cells[2,1].Value2 = "Var2: " + in2.NodeId + "/" + in2.ParameterName;
                // Row 3, from column B on, holds the second input's values, taken from the first
                // grid row.
                for (int k = 0; k < result.Grid[0].Count; k++) outWs.Cells[3, k+2].Value2 = result.Grid[0][k].Input2Value;
                // Column A, from row 4 down, holds each row's first-input value, and the cells to
                // its right hold the expected values.
                for (int r = 0; r < result.Grid.Count; r++) { outWs.Cells[r+4,1].Value2 = result.Grid[r][0].Input1Value; for (int c=0;c<result.Grid[r].Count;c++) outWs.Cells[r+4, c+2].Value2 = result.Grid[r][c].ExpectedValue; }
                ws.Range("Z13").Value2 = $"OK:{result.Grid.Count}x{result.Grid[0].Count}";
                Diagnostics.Log($"MC_RunSensTwoWay: {i1}+{i2} → {result.Grid.Count}x{result.Grid[0].Count} grid on '{name}'.");
            }
            catch (Exception ex) { try { ((dynamic)ExcelDnaUtil.Application).Range("Z13").Value2 = "ERROR:" + ex.Message; } catch { } Diagnostics.Log($"MC_RunSensTwoWay failed: {ex}"); }
        }
    }
}
