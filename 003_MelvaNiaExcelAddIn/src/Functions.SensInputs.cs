/*
 * Excel command that gathers the active model's sensitivity inputs and writes them to the active
 * sheet: one pipe-separated row per input, joined by newlines, in Z1, and the count in Z2. Z1 gets
 * a status string instead when there is no model, no inputs, or an exception.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

public static partial class Functions
{
    /// <summary>MC_GetSensInputs: writes all sensitivity inputs as a newline-delimited string to Z1.</summary>
    [ExcelCommand(Name = "MC_GetSensInputs",
                  Description = "MelvaNia: Get all sensitivity inputs as formatted string (test helper).")]
    public static void MC_GetSensInputs()
    {
        try
        {
            dynamic app = ExcelDnaUtil.Application;
            var model = TreeInteractionManager.Instance.ActiveModel;
            if (model is null)
            {
                // Z2 is not written on this exit or the empty one, so an earlier count stays.
                app.Range["Z1"].Value2 = "ERROR:NoModel";
                return;
            }

            var inputs = SensitivityAnalyzer.GetAllInputs(model, 0.1, 10);
            if (inputs.Count == 0)
            {
                app.Range["Z1"].Value2 = "EMPTY";
                return;
            }

            var lines = new List<string>();
            for (int i = 0; i < inputs.Count; i++)
            {
                var inp = inputs[i];
                var cur = SensitivityAnalyzer.GetCurrentValue(model, inp.NodeId, inp.ParameterName);
                // A null label falls back to node and parameter, so node N1 with parameter Rate
                // yields N1/Rate.
                var label = inp.Label ?? (inp.NodeId + "/" + inp.ParameterName);
                // Field order: index, node, parameter, current value, min, max, steps, label.
                lines.Add($"{i}|{inp.NodeId}|{inp.ParameterName}|{cur}|{inp.MinValue}|{inp.MaxValue}|{inp.Steps}|{label}");
            }
            app.Range["Z1"].Value2 = string.Join("\n", lines);
            app.Range["Z2"].Value2 = inputs.Count;
            Diagnostics.Log($"MC_GetSensInputs: {inputs.Count} inputs written to Z1.");
        }
        catch (Exception ex)
        {
            // The inner try swallows failures while writing the message, so the log call still
            // runs.
            try { dynamic app = ExcelDnaUtil.Application; app.Range["Z1"].Value2 = "ERROR:" + ex.Message; } catch { }
            Diagnostics.Log($"MC_GetSensInputs failed: {ex}");
        }
    }
}
