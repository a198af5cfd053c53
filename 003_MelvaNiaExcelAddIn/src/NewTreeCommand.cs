/*
 * Builds a five-node starter tree in memory, stores its JSON in the active workbook under the name
 * from GetNextTreeSheetName, then compiles it, rolls it back and renders the result under that
 * same name.
 */
using System.Text.Json;
using ExcelDna.Integration;
using Microsoft.CSharp.RuntimeBinder;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Resources;

namespace MelvaNia.ExcelAddIn;

/// <summary>Creates a small decision + chance starter tree.</summary>
internal sealed class NewTreeCommand
{
    public void Execute()
    {
        // The root id "D" must match the decision node added below.
        var model = new DecisionTreeModel("D");
        AppSettingsStore.Current.ApplyToModelSettings(model.Settings);
        // Option1 leads into the chance node, while Option2 goes straight to terminal T3.
        model.AddOrUpdate(new DecisionNodeDefinition("D", "Decision", new[]
        {
            new DecisionOptionDefinition("Option1", "C", 0),
            new DecisionOptionDefinition("Option2", "T3", 0)
        }));
        // The two branch probabilities, 0.5 + 0.5, sum to 1.
        model.AddOrUpdate(new ChanceNodeDefinition("C", "Chance", new[]
        {
            new ChanceBranchDefinition("Bad", 0.5, "T1", 0),
            new ChanceBranchDefinition("Good", 0.5, "T2", 0)
        }));
        model.AddOrUpdate(new TerminalNodeDefinition("T1", "Loss", 0));
        model.AddOrUpdate(new TerminalNodeDefinition("T2", "Win", 0));
        model.AddOrUpdate(new TerminalNodeDefinition("T3", "End", 0));
        dynamic app = ExcelDnaUtil.Application;
        dynamic wb = app.ActiveWorkbook;
        string analysis = TreeJsonStore.GetNextTreeSheetName(wb);
        TreeJsonStore.SaveToActiveWorkbook(analysis, model.ToJson());
        // The rolled-back values of the compiled tree are what the renderer draws.
        var rollback = model.Compile().Rollback();
        Functions.RenderOnActiveWorksheet(model, rollback, analysis);
        // Any failure setting the status bar is swallowed, so it cannot undo the finished command.
        try { app.StatusBar = Strings.Format("Status.StarterTreeCreatedFormat", analysis); } catch { }
    }

}
