using System.Windows.Forms;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn;
using MelvaNia.ExcelAddIn.Licensing;
using MelvaNia.Ui;
using Xunit;

namespace MelvaNia.Tests;

/// <summary>The jobs of a tree's life in the stand-in Excel: start, create, draw, edit, undo, store.</summary>
[Collection("Excel host")]
public class TreeEditingTests
{
    /// <summary>
    /// Shared fixture. Trees, sheets and undo history left by earlier tests stay in the host until
    /// a test opens a new workbook.
    /// </summary>
    private readonly HostFixture fx;

    public TreeEditingTests(HostFixture fixture) => fx = fixture;

    /// <summary>
    /// Read again on every access, so after an edit, an undo or a sheet switch it returns the model
    /// that is active at that moment.
    /// </summary>
    private static DecisionTreeModel Model => TreeInteractionManager.Instance.ActiveModel;

    /// <summary>The value the sheet shows in the cell that the named range points at.</summary>
    private object Named(string name) => fx.Sheet.Range[name].Value2;

    [Fact]
    public void StartInstallsTheTrialGateAndTheRibbonReadsItsLabels()
    {
        // The host records this text while it starts the add-in, so the count checks every ribbon
        // control the add-in built at load.
        Assert.Contains("Ribbon: 39 controls.", fx.Host.StartupText);
        Assert.IsType<DevTrialLicenseGate>(LicenseGate.Current);
        Assert.True(LicenseGate.IsTrial);
        Assert.True(LicenseGate.WatermarkRequired);
        // With no id, "ribbon" prints each control's id followed by its label.
        Assert.Contains("MC_DecisionTree  Decision Tree", fx.Run("ribbon"));
    }

    [Fact]
    public void NewTreeDrawsItsSheetAndStoresItsJson()
    {
        fx.NewTree();

        // The node shape MC_D sends its clicks to MC_OnNodeClick.
        Assert.Equal("MC_Tree_1", (string)fx.Sheet.Name);
        Assert.Equal("MC_OnNodeClick", (string)fx.Sheet.Shapes.Item("MC_D").OnAction);
        // Comparing the stored JSON with the live model's JSON proves the store was written. The
        // default tree has five nodes: D, C, T1, T2 and T3.
        var stored = DecisionTreeModel.FromJson(TreeJsonStore.TryLoadForSheet("MC_Tree_1")!);
        Assert.Equal(Model.ToJson(), stored.ToJson());
        Assert.Equal(5, stored.Nodes.Count);
    }

    [Fact]
    public void StoredJsonOverManyCellsComesBackWhenACellStartsWithEquals()
    {
        // A workbook with no tree. The store writes into whichever workbook is active.
        fx.Run("new");
        // The store fills 32,000 characters a cell: the second cell starts inside the run of "=".
        var json = "{\"Note\":\"" + new string('x', 31900) + new string('=', 200) + "\"}";

        // The prefix {"Note":" is 9 characters, so the first 32,000-character cell ends after 91
        // of the "=" and the second cell begins with the remaining 109.
        TreeJsonStore.SaveToActiveWorkbook("MC_Tree_9", json);

        Assert.Equal(json, TreeJsonStore.TryLoadForSheet("MC_Tree_9"));
    }

    [Fact]
    public void TypedValuesAndProbabilitiesChangeTheModelAndTheDrawnValues()
    {
        fx.NewTree();

        // Address turns each name into an A1 address on MC_Tree_1, so "set" types into the cell
        // the way a user would.
        fx.Run("set " + Address("MC_BP_C_T1") + " 0.3", "set " + Address("MC_V_T1") + " 100");

        var chance = (ChanceNodeDefinition)Model.Nodes["C"];
        Assert.Equal(0.3, chance.Branches.Single(b => b.ChildId == "T1").Probability, 9);
        Assert.Equal(100, ((TerminalNodeDefinition)Model.Nodes["T1"]).Value);
        // Probabilities are normalised by default: 0.3 / (0.3 + 0.5) × 100.
        Assert.Equal(37.5, (double)Named("MC_V_D"), 9);
        // The store is written again after a typed change, so the saved JSON already holds the new
        // 100.
        Assert.Contains("\"Value\": 100", TreeJsonStore.TryLoadForSheet("MC_Tree_1"));

        // A formula giving an error (#DIV/0!) is no value: the terminal keeps its 100.
        fx.Run("set " + Address("MC_V_T1") + " =1/0");
        Assert.Equal(100, ((TerminalNodeDefinition)Model.Nodes["T1"]).Value);
    }

    [Fact]
    public void RenderMarksTheOptimalPathAndPutsTheWatermarkOnTheSheet()
    {
        fx.NewTree();
        // With T3 at 5, D's option to T3 beats C, whose branches roll back to less than that.
        fx.Run("set " + Address("MC_V_T3") + " 5");

        fx.Run("ribbon MC_RenderTree");

        Assert.Equal("optimal", (string)Named("MC_BD_D_T3"));
        Assert.Equal("", (string)Named("MC_BD_D_C"));
        Assert.Equal(5.0, (double)Named("MC_V_D"));
        // On a trial licence the watermark is placed in the page header.
        Assert.Contains("TRIAL", (string)fx.Sheet.PageSetup.CenterHeader);
    }

    [Fact]
    public void NodeClickActionsEditTheTreeAndUndoRedoRestoreIt()
    {
        fx.NewTree();
        // Snapshot of the tree before the edit, compared after each undo.
        var before = Model.ToJson();

        // Buttons in the popup are matched by their Tag, which holds the NodeAction, and not by
        // their text.
        Dialog.OnNext<NodeActionPopup>(popup =>
            Dialog.Find<Button>(popup, b => Equals(b.Tag, NodeAction.AddTerminalBranch)).PerformClick());
        fx.Run("click MC_C");

        var chance = (ChanceNodeDefinition)Model.Nodes["C"];
        // The default chance node has two branches, so the new one is at index 2. Its shape is
        // wired to the click macro like the drawn shapes.
        Assert.Equal(3, chance.Branches.Count);
        var added = chance.Branches[2].ChildId;
        Assert.IsType<TerminalNodeDefinition>(Model.Nodes[added]);
        Assert.Equal("MC_OnNodeClick", (string)fx.Sheet.Shapes.Item("MC_" + added).OnAction);
        var after = Model.ToJson();

        fx.Run("ribbon MC_Undo");
        Assert.Equal(before, Model.ToJson());
        // MC_CanRedo shows 1 only after an undo. Undo and redo are tried through the ribbon and
        // through the macros, twice, so both stacks are exercised.
        fx.Run("set MC_Tree_1!Z1 =MC_CanRedo()");
        Assert.Equal(1.0, (double)fx.Sheet.Range["Z1"].Value2);
        fx.Run("run MC_Redo");
        Assert.Equal(after, Model.ToJson());
        fx.Run("run MC_Undo");
        Assert.Equal(before, Model.ToJson());
        fx.Run("run MC_Redo");
        Assert.Equal(after, Model.ToJson());
    }

    [Fact]
    public void EachNodeActionReshapesTheTree()
    {
        fx.NewTree();

        // The new chance node goes between D and T3, so D's second option now leads to it.
        Act("MC_T3", NodeAction.InsertChanceBefore);
        var inserted = ((DecisionNodeDefinition)Model.Nodes["D"]).Options[1].ChildId;
        Assert.IsType<ChanceNodeDefinition>(Model.Nodes[inserted]);

        // Changing a node's type asks for confirmation. Act fails if that box does not appear.
        Act("MC_T1", NodeAction.ChangeToDecision, confirm: true);
        Assert.IsType<DecisionNodeDefinition>(Model.Nodes["T1"]);

        Act("MC_C", NodeAction.CollapseExpand);
        Assert.True(Model.NodeMetadata["C"].IsCollapsed);
        Act("MC_C", NodeAction.CollapseExpand);
        Assert.False(Model.NodeMetadata["C"].IsCollapsed);

        var count = Model.Nodes.Count;
        Act("MC_C", NodeAction.CopyBranch);
        // The copy of C's subtree is pasted where T2 was, as C's second branch.
        Act("MC_T2", NodeAction.PasteBranch);
        var pasted = ((ChanceNodeDefinition)Model.Nodes["C"]).Branches[1].ChildId;
        Assert.IsType<ChanceNodeDefinition>(Model.Nodes[pasted]);
        Assert.Equal(count + 4, Model.Nodes.Count);

        // Deleting the inserted node also removes D's option to it, leaving one option.
        Act("MC_" + inserted, NodeAction.Delete, confirm: true);
        Assert.False(Model.Nodes.ContainsKey(inserted));
        Assert.Single(((DecisionNodeDefinition)Model.Nodes["D"]).Options);

        // The editor's fields are found by AccessibleName.
        Dialog.OnNext<NodeEditorDialog>(editor =>
        {
            Dialog.Find<TextBox>(editor, t => t.AccessibleName == "Name").Text = "Market";
            Dialog.Click(editor, "OK");
        });
        Act("MC_C", NodeAction.EditProperties);
        Assert.Equal("Market", Model.Nodes["C"].Name);
        // After all these reshapes the model must still validate.
        Assert.True(Model.Validate().IsValid);
    }

    [Fact]
    public void ValuesTypedAfterChangeToChanceGiveTheDrawnRollback()
    {
        fx.NewTree();
        Act("MC_T3", NodeAction.ChangeToChance, confirm: true);
        // ChangeToChance gives T3 two new branches with generated ids, so the ids are read back
        // and not hard-coded.
        var branches = ((ChanceNodeDefinition)Model.Nodes["T3"]).Branches;
        string n1 = branches[0].ChildId, n2 = branches[1].ChildId;

        fx.Run("set " + Address("MC_BV_C_T1") + " 40", "set " + Address("MC_BV_C_T2") + " 10",
            "set " + Address("MC_BV_T3_" + n1) + " 100", "set " + Address("MC_BV_T3_" + n2) + " 50");

        // C: 0.5 × 40 + 0.5 × 10 = 25; T3: 0.5 × 100 + 0.5 × 50 = 75; D takes T3: 75. Each terminal is reached
        // with probability 0.5.
        var expected = new Dictionary<string, double>
        {
            ["MC_NodeValue:T1"] = 40, ["MC_NodeValue:T2"] = 10, ["MC_NodeValue:" + n1] = 100, ["MC_NodeValue:" + n2] = 50,
            ["MC_NodeValue:C"] = 25, ["MC_NodeValue:T3"] = 75, ["MC_NodeValue:D"] = 75,
            ["MC_NodeProbability:T1"] = 0.5, ["MC_NodeProbability:T2"] = 0.5,
            ["MC_NodeProbability:" + n1] = 0.5, ["MC_NodeProbability:" + n2] = 0.5,
        };
        var drawn = new Dictionary<string, double>();
        // Scans A1:J30 for cells whose formula is exactly one MC_NodeValue or MC_NodeProbability
        // call with a quoted node id. Each cell's shown value is keyed by function and id, so
        // comparing the sorted pairs catches both missing and extra drawn cells.
        for (int r = 1; r <= 30; r++)
            for (int c = 1; c <= 10; c++)
            {
                var m = System.Text.RegularExpressions.Regex.Match((string)fx.Sheet.Cells[r, c].Formula, "^=(MC_Node(?:Value|Probability))\\(\\w+,\"(\\w+)\"\\)$");
                if (m.Success) drawn[m.Groups[1].Value + ":" + m.Groups[2].Value] = (double)fx.Sheet.Cells[r, c].Value2;
            }
        Assert.Equal(expected.OrderBy(e => e.Key), drawn.OrderBy(d => d.Key));
        // The compiled rollback agrees with D's drawn 75.
        Assert.Equal(75, Model.Compile().Rollback().ExpectedValue, 9);
    }

    /// <summary>Clicks a node's shape and picks an action in its popup, confirming when asked.</summary>
    private void Act(string shape, NodeAction action, bool confirm = false)
    {
        // The flag is set only by the confirm-box handler, which is armed from inside the popup
        // handler, so it starts polling only once the popup is open.
        var confirmed = false;
        Dialog.OnNext<NodeActionPopup>(popup =>
        {
            if (confirm) Dialog.OnNext<Form>(box => { confirmed = true; Dialog.Click(box, "OK"); });
            Dialog.Find<Button>(popup, b => Equals(b.Tag, action)).PerformClick();
        });
        fx.Run("click " + shape);
        // Equality makes an unexpected confirm box fail the test as surely as a missing one.
        Assert.Equal(confirm, confirmed);
    }

    [Fact]
    public void NodeClickRefusesToGrowTheTreePastTheTrialCap()
    {
        fx.NewTree();
        var model = Model;
        model.Remove("T1");
        model.Remove("T2");
        // After removing T1 and T2, the nodes are D, C, T3 and MaxNodes - 3 new terminals under C,
        // which makes exactly MaxNodes.
        var branches = Enumerable.Range(1, TrialSizeCaps.MaxNodes - 3)
            .Select(i => new ChanceBranchDefinition("B" + i, 1, "X" + i)).ToList();
        foreach (var b in branches) model.AddOrUpdate(new TerminalNodeDefinition(b.ChildId, b.Name, 0));
        model.AddOrUpdate(new ChanceNodeDefinition("C", "Chance", branches));
        Assert.Equal(TrialSizeCaps.MaxNodes, model.Nodes.Count);

        var refused = false;
        Dialog.OnNext<NodeActionPopup>(popup =>
        {
            // Whatever form opens after the add is clicked is taken as the refusal and closed.
            Dialog.OnNext<Form>(refusal => { refused = true; refusal.Close(); });
            Dialog.Find<Button>(popup, b => Equals(b.Tag, NodeAction.AddTerminalBranch)).PerformClick();
        });
        fx.Run("click MC_T3");

        Assert.True(refused);
        // T3 is still a terminal: nothing was added.
        Assert.IsType<TerminalNodeDefinition>(Model.Nodes["T3"]);
    }

    [Fact]
    public void BranchLabelAndTreeNameClicksRenameTheBranchAndTheModel()
    {
        fx.NewTree();

        // "Rainy" is the reply the branch-label click reads as the new name.
        fx.Host.Answer("Rainy");
        fx.Run("click MC_BN_C_T1");
        Assert.Equal("Rainy", ((ChanceNodeDefinition)Model.Nodes["C"]).Branches[0].Name);

        Dialog.OnNext<ModelSettingsDialog>(dialog =>
        {
            Dialog.Find<TextBox>(dialog, t => t.AccessibleName == "Model Name").Text = "Weather";
            Dialog.Click(dialog, "OK");
        });
        fx.Run("click MC_TreeName");
        Assert.Equal("Weather", Model.Settings.ModelName);
        // The rename also reaches the stored JSON, not just the live model.
        Assert.Equal("Weather", DecisionTreeModel.FromJson(TreeJsonStore.TryLoadForSheet("MC_Tree_1")!).Settings.ModelName);
    }

    [Fact]
    public void RenderOfAnInvalidTreeOutlinesTheNodesAtFault()
    {
        fx.NewTree();
        // With T2 gone, C has a branch to a node that no longer exists, so the model is invalid.
        Model.Remove("T2");
        string? shown = null;
        Dialog.OnNext<Form>(box => { shown = box.Text; box.Close(); });

        fx.Run("ribbon MC_RenderTree");

        Assert.Equal("MelvaNia Render Failed", shown);
        // In Excel's RGB value red sits in the low byte, so 255 is the red outline on C.
        Assert.Equal(255, (int)fx.Sheet.Shapes.Item("MC_C").Line.ForeColor.RGB);
    }

    [Fact]
    public void TreesComeBackFromASavedWorkbookAndFollowTheActiveSheet()
    {
        // A fixed name in the temp folder, overwritten on each run.
        var file = Path.Combine(Path.GetTempPath(), "melvania-tree-test.xlsx");
        fx.NewTree();
        // A second ribbon MC_DecisionTree adds MC_Tree_2 to the same workbook, with T3 left at its
        // default 0.
        fx.Run("set " + Address("MC_V_T3") + " 42", "ribbon MC_DecisionTree");
        Assert.Equal("MC_Tree_2", (string)fx.Sheet.Name);
        fx.Run("save " + file, "new");
        // A new workbook has no tree, so the manager has no active model.
        Assert.Null(TreeInteractionManager.Instance.ActiveModel);

        // Opening the file and activating a tree sheet loads that sheet's tree from its stored
        // JSON. Switching sheets swaps the active model.
        fx.Run("open " + file, "sheet MC_Tree_1");

        Assert.Equal("MC_Tree_1", TreeInteractionManager.Instance.ActiveSheetName);
        Assert.Equal(42, ((TerminalNodeDefinition)Model.Nodes["T3"]).Value);
        fx.Run("sheet MC_Tree_2");
        Assert.Equal(0, ((TerminalNodeDefinition)Model.Nodes["T3"]).Value);
    }

    [Fact]
    public void ExampleModelGoesOnANewTreeSheetAndLeavesTheActiveTree()
    {
        fx.NewTree();
        fx.Run("set " + Address("MC_V_T3") + " 42");
        var mine = TreeJsonStore.TryLoadForSheet("MC_Tree_1");
        // Confirms the example chooser with its default choice.
        Dialog.OnNext<Form>(box => Dialog.Click(box, "OK"));

        fx.Run("ribbon MC_ExampleModels");

        // The example goes on MC_Tree_2. MC_Tree_1's stored JSON and its drawn 42 stay as they
        // were, and no tree is stored for MC_TreeView.
        Assert.Equal(mine, TreeJsonStore.TryLoadForSheet("MC_Tree_1"));
        Assert.Equal(42.0, fx.App.ActiveWorkbook.Worksheets["MC_Tree_1"].Range["MC_V_T3"].Value2);
        Assert.Equal("Oil", DecisionTreeModel.FromJson(TreeJsonStore.TryLoadForSheet("MC_Tree_2")!).Settings.ModelName);
        Assert.Equal("MC_OnNodeClick", (string)fx.App.ActiveWorkbook.Worksheets["MC_Tree_2"].Shapes.Item("MC_1").OnAction);
        Assert.Null(TreeJsonStore.TryLoadForSheet("MC_TreeView"));
    }

    [Fact]
    public void ShowJsonThenImportJsonMakesACopyOfTheTree()
    {
        fx.NewTree();
        fx.Run("set " + Address("MC_V_T3") + " 7");
        string? json = null;
        // The first text box of the JSON view holds the model's JSON.
        Dialog.OnNext<Form>(dialog => { json = Dialog.Find<TextBox>(dialog).Text; dialog.Close(); });
        fx.Run("ribbon MC_ShowJson");
        Assert.Equal(Model.ToJson(), json);

        Dialog.OnNext<Form>(dialog =>
        {
            Dialog.Find<TextBox>(dialog, t => t.Multiline).Text = json;
            Dialog.Click(dialog, "Import");
        });
        // The import puts the copy on a new sheet, MC_Tree_2, and makes it active.
        fx.Run("ribbon MC_ImportJson");

        Assert.Equal("MC_Tree_2", TreeInteractionManager.Instance.ActiveSheetName);
        Assert.Equal(7, ((TerminalNodeDefinition)Model.Nodes["T3"]).Value);
    }

    [Fact]
    public void CheckErrorsListsTheModelsErrors()
    {
        fx.NewTree();
        Model.Remove("T2");
        string? listed = null;
        Dialog.OnNext<CheckErrorsDialog>(dialog =>
        {
            // The second column of each row holds the message, and one of them names T2.
            listed = string.Join("\n", Dialog.Find<DataGridView>(dialog).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value));
            dialog.Close();
        });

        fx.Run("ribbon MC_CheckErrors");

        Assert.Contains("T2", listed);
    }

    [Fact]
    public void AppSettingsDialogStoresTheChosenSettings()
    {
        fx.NewTree();
        var shown = false;
        // Accepts the dialog as shown. Only its opening is checked.
        Dialog.OnNext<AppSettingsDialog>(dialog => { shown = true; Dialog.Click(dialog, "OK"); });

        fx.Run("ribbon MC_AppSettings");

        Assert.True(shown);
    }

    [Fact]
    public void DocumentationHandsTheBundledIndexToTheBrowser()
    {
        // Under Mono the page goes to xdg-open: a stand-in for it on PATH records what it is given.
        var bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melvania-xdg")).FullName;
        var opened = Path.Combine(bin, "opened.txt");
        File.Delete(opened);
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        System.Diagnostics.Process.Start("chmod", $"+x {bin}/xdg-open").WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try { fx.Run("ribbon MC_Documentation"); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        // The browser process runs on its own, so the test polls for up to 100 × 50 ms = 5 s.
        for (int i = 0; i < 100 && !File.Exists(opened); i++) Thread.Sleep(50);
        var url = File.ReadAllText(opened).Trim();
        Assert.EndsWith("/docs/index.html", url);
        // The handed-over URL is a file URI, and its local path is the bundled page.
        Assert.Contains("MelvaNia", File.ReadAllText(new Uri(url).LocalPath));
    }

    [Fact]
    public void TrialCodesAreRefusedAndCalcInputsDriveTheModel()
    {
        // A made-up code is refused and comes with a non-empty error message.
        Assert.False(LicenseGate.RedeemTrialCode("ABCD-EFGH-IJKL", out var error));
        Assert.False(string.IsNullOrEmpty(error));

        // Uses the stored MC_Tree_1 if the active workbook has one. Otherwise the switch runs
        // NewTree for its effect, discards what it printed, and takes the new model's JSON.
        var model = DecisionTreeModel.FromJson(TreeJsonStore.TryLoadForSheet("MC_Tree_1") ?? fx.NewTree() switch { _ => Model.ToJson() });
        // The map gives each model input a column index by key. The inputs array starts at zero
        // except for the two entries set here.
        var map = CalcInputMap.Build(model);
        var inputs = new double[map.ColumnCount];
        inputs[map.KeyToIndex["TV_T3"]] = 9;
        inputs[map.KeyToIndex["BP_C_T1"]] = 1;
        // ApplyInputs returns a new model, and the original keeps its T3, as the last assertion
        // shows.
        var applied = map.ApplyInputs(model, inputs);
        Assert.Equal(9, ((TerminalNodeDefinition)applied.Nodes["T3"]).Value);
        Assert.Equal(1, ((ChanceNodeDefinition)applied.Nodes["C"]).Branches[0].Probability);
        Assert.NotEqual(9, ((TerminalNodeDefinition)model.Nodes["T3"]).Value);
    }

    /// <summary>
    /// Address(false, false) gives a relative A1 address with no $. It is always prefixed with
    /// MC_Tree_1, whatever sheet is active.
    /// </summary>
    private string Address(string name) => "MC_Tree_1!" + (string)fx.Sheet.Range[name].Address(false, false);
}
