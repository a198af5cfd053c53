/*
 * Checks, through the shared Excel host, that the control panel, the tree-editing and tree-reading
 * worksheet functions and the test macros change and report the stored decision tree and its
 * drawing. Most tests start from a fresh workbook via NewTree or "new", since add-in state
 * persists across the whole collection. Formulas are typed with Type, and results are read back as
 * the host's printed "= value" text, as cell Value2, as the tree JSON saved in the workbook, or as
 * shape names on the sheet.
 */
using System.Text.Json;
using System.Windows.Forms;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn;
using MelvaNia.Ui;
using Xunit;

namespace MelvaNia.Tests;

/// <summary>The control panel, the worksheet functions that edit and read the tree, and the remaining macros.</summary>
[Collection("Excel host")]
public class TreeFormulaTests(HostFixture fx)
{
    // The starter tree: D (Option1 → chance C: Bad 0.5 → T1, Good 0.5 → T2; Option2 → T3), all values 0.

    /// <summary>Types a formula into Sheet1 and returns what the host printed: the value it showed once typed.</summary>
    private string Type(string cell, string formula) => fx.Run($"set Sheet1!{cell} ={formula}");

    /// <summary>
    /// Gathers the name of every shape on the sheet, so a test can tell which node and branch
    /// drawings exist after an edit.
    /// </summary>
    private static List<string> ShapeNames(dynamic sheet)
    {
        var names = new List<string>();
        foreach (dynamic shape in sheet.Shapes) names.Add((string)shape.Name);
        return names;
    }

    /// <summary>
    /// Parses the tree as saved in the active workbook, not the in-memory ActiveModel, so
    /// assertions see what was actually persisted.
    /// </summary>
    private static DecisionTreeModel StoredTree() => DecisionTreeModel.FromJson(TreeJsonStore.TryLoadFromActiveWorkbook());

    [Fact]
    public void ControlPanelCellsDriveTheDrawnValues()
    {
        fx.NewTree();
        fx.Run("run MC_BuildControlPanel_Auto MC_Tree_1");
        Assert.Equal("Loss — payoff", fx.Sheet.Range["B9"].Value2);

        // Loss 100, Win 200, P(Bad) 0.3, P(Good) 0.7: chance EV = 0.3 * 100 + 0.7 * 200 = 170.
        fx.Run("set C9 100", "set C10 200", "set C3 0.3", "set C5 0.7");

        Assert.Equal(170.0, fx.Sheet.Range["MC_V_C"].Value2);
        Assert.Equal(170.0, fx.Sheet.Range["MC_V_D"].Value2);
        Assert.Equal(0.3, fx.Sheet.Range["MC_BP_C_T1"].Value2);
    }

    [Fact]
    public void EditFormulasChangeTheStoredTreeAndRedrawIt()
    {
        fx.NewTree();

        Assert.Contains("= \"OK\"", Type("A1", "MC_AppendTree(\"T1\",\"Chance\",2)"));
        Assert.IsType<ChanceNodeDefinition>(StoredTree().Nodes["T1"]);
        Assert.Contains("MC_BN_T1_AT5", ShapeNames(fx.Sheet));
        // A second append on T1 fails because T1 is now a chance node; the failure comes back as
        // the cell's text value, not as an exception.
        Assert.Contains("ERROR: Node 'T1' is not a terminal node.", Type("A2", "MC_AppendTree(\"T1\",\"Chance\",2)"));
        // Read again after the redraw, the first cell keeps its result: its edit is not made twice.
        Assert.Equal("OK", (string)fx.App.ActiveWorkbook.Worksheets["Sheet1"].Range["A1"].Value2);

        Assert.Contains("= \"OK\"", Type("A3", "MC_CopyPasteSubtree(\"C\",\"T3\")"));
        // The pasted copy replaces T3, so T3's id disappears and the copy appears under D with
        // CpC-prefixed ids.
        Assert.DoesNotContain("T3", StoredTree().Nodes.Keys);
        Assert.Contains("MC_BN_D_CpC_1", ShapeNames(fx.Sheet));

        Assert.Contains("= \"OK\"", Type("A4", "MC_CollapseNode(\"C\")"));
        // Collapsing C removes its subtree's shapes from the drawing; expanding below draws T2
        // again.
        Assert.DoesNotContain("MC_T2", ShapeNames(fx.Sheet));
        Assert.Contains("= \"OK\"", Type("A5", "MC_ExpandNode(\"C\")"));
        Assert.Contains("MC_T2", ShapeNames(fx.Sheet));
        Assert.Contains("ERROR: Node 'XX' not found", Type("A6", "MC_CollapseNode(\"XX\")"));

        // A report sheet added after them leaves their results as they were: no edit is made twice.
        var tree = StoredTree().ToJson();
        fx.Run("run MC_EVPI_Auto");
        Assert.Equal(new[] { "OK", "OK", "OK", "OK" }, new[] { "A1", "A3", "A4", "A5" }.Select(a => (string)fx.App.ActiveWorkbook.Worksheets["Sheet1"].Range[a].Value2));
        Assert.Equal(tree, StoredTree().ToJson());

        // Pasted onto the root, the copy becomes the tree's root.
        Assert.Contains("= \"OK\"", Type("A7", "MC_CopyPasteSubtree(\"C\",\"D\")"));
        // The new root is a copy of C, whose values are all 0 in the starter tree, so the root EV
        // is 0.
        Assert.Contains("= 0", Type("A8", "MC_GetRootEV()"));
        Assert.StartsWith("CpC_", StoredTree().RootId);
    }

    [Fact]
    public void TreeFactFunctionsReadTheEditedTree()
    {
        fx.NewTree();
        // Option2 pays 100; the chance pays Bad 50, Good -20: its EV is 0.5 * 50 + 0.5 * -20 = 15,
        // so Option2 (100) is optimal.
        fx.Run("set C11 100", "set D3 50", "set D7 -20");
        // Strategy 0 is Option1 (EV 15) and strategy 1 is Option2 (EV 100); with only two
        // strategies, index 5 is reported as out of range 0-1.
        var expected = new (string Formula, object Value)[]
        {
            ("MC_NodeCount()", 5.0),
            ("MC_GetNodeCount()", 5.0),
            ("MC_AllNodeIds()", "C,D,T1,T2,T3"),
            ("MC_RootEV()", 100.0),
            ("MC_GetRootEV()", 100.0),
            ("MC_FindNodes(\"\",\"Terminal\")", "T1,T2,T3"),
            ("MC_FindNodes(\"Cha\",\"\")", "C"),
            ("MC_IsCollapsed(\"C\")", false),
            ("MC_GetModelErrorCount()", 0.0),
            ("MC_GetModelWarningCount()", 0.0),
            ("MC_GetStrategyCount()", 2.0),
            ("MC_GetOptimalStrategyEV()", 100.0),
            ("MC_GetStrategyEV(0)", 15.0),
            ("MC_GetStrategyChoice(1,\"Decision\")", "Option2"),
            ("MC_GetStrategyEV(5)", "ERROR: Index 5 out of range (0-1)."),
            ("MC_SimulationSettings(_MC_Calc_1,1,1)", "EV + Follow Optimal"),
            ("MC_SimulationSettings(_MC_Calc_1,1,3)", "ERROR: EV + Perfect Info is invalid"),
        };
        var sheet1 = fx.App.ActiveWorkbook.Worksheets["Sheet1"];
        for (int i = 0; i < expected.Length; i++)
        {
            fx.Run($"set Sheet1!A{i + 1} ={expected[i].Formula}");
            // The formula is compared together with its value, so a failing row names the formula
            // that produced it.
            Assert.Equal(expected[i], (expected[i].Formula, (object)sheet1.Range[$"A{i + 1}"].Value2));
        }
    }

    [Fact]
    public void TreeSheetValidateChecksTheTypedTreeTable()
    {
        fx.Run("new");
        fx.App.ActiveWorkbook.Worksheets.Add().Name = "MC_Tree";
        // Nodes from row 4 (Id, Name, Type, Value), edges from row 11 (FromId, Name, Probability, ToId).
        fx.Run("set B1 C", "set A4 C", "set B4 Market", "set C4 chance",
            "set A5 T1", "set B5 Up", "set C5 terminal", "set D5 10", "set A6 T2", "set B6 Down", "set C6 terminal", "set D6 5",
            "set A11 C", "set B11 Up", "set C11 0.6", "set D11 T1", "set A12 C", "set B12 Down", "set C12 0.4", "set D12 T2");

        Assert.Contains("= \"OK\"", Type("A1", "MC_TreeSheetValidate()"));

        // Lowering Down from 0.4 to 0.3 makes C's probabilities sum to 0.6 + 0.3 = 0.9, which the
        // validation reports as one error and lists at A15.
        fx.Run("set C12 0.3");
        Assert.Contains("= \"Errors: 1\"", Type("A2", "MC_TreeSheetValidate()"));
        Assert.Equal("Chance node 'C' probabilities sum to 0.9 (must be 1.0).", fx.Sheet.Range["A15"].Value2);
    }

    [Fact]
    public void EvalFormulaKeepsPrecedenceAndRefusesUnknownNames()
    {
        fx.Run("new");
        // The variable name is matched regardless of case: "X" binds x, and further names and
        // values follow in pairs.
        Assert.Contains("= 14", Type("A1", "MC_EvalFormula(\"2+3*x\",\"X\",4)"));
        Assert.Contains("= 20", Type("A2", "MC_EvalFormula(\"(2+y)*x\",\"x\",4,\"y\",3)"));
        Assert.Contains("= \"ERROR: Unknown variable: 'z'.\"", Type("A3", "MC_EvalFormula(\"z+1\",\"x\",4)"));
        // ^ is the power, as in Excel, and a leading minus goes first: -2^2 is 4.
        Assert.Contains("= 8", Type("A4", "MC_EvalFormula(\"2^3\")"));
        Assert.Contains("= 11", Type("A5", "MC_EvalFormula(\"2+x^2\",\"x\",3)"));
        // Unary minus binds before ^, so -2^2 is (-2)^2 = 4, as in Excel.
        Assert.Contains("= 4", Type("A6", "MC_EvalFormula(\"-2^2\")"));
    }

    [Fact]
    public void LicenseStatusReportsTheTrial()
    {
        // App.Run calls the macro directly and returns its JSON text, bypassing the host command
        // parser.
        using var status = JsonDocument.Parse((string)fx.App.Run("MC_LicenseStatus_Auto"));

        Assert.True(status.RootElement.GetProperty("trial").GetBoolean());
        Assert.False(status.RootElement.GetProperty("complete").GetBoolean());
        Assert.False(status.RootElement.GetProperty("expired").GetBoolean());
        Assert.Equal(7, status.RootElement.GetProperty("days").GetInt32());
    }

    [Fact]
    public void TestEditMacrosChangeTheTreeFromRow100()
    {
        // The test macros read their input from row 100 (A100 the node id, B100 the argument) and
        // write their result to C100.
        fx.Run("new", "run MC_CreateTree");

        fx.Run("set A100 C", "set B100 Terminal", "run MC_TestAddBranch");
        Assert.Equal("N1", fx.Sheet.Range["C100"].Value2);
        Assert.Contains("MC_BN_C_N1", ShapeNames(fx.Sheet));

        fx.Run("set A100 T3", "run MC_TestDeleteNode");
        Assert.Equal("OK", fx.Sheet.Range["C100"].Value2);
        Assert.DoesNotContain("MC_T3", ShapeNames(fx.Sheet));

        // New nodes are numbered in creation order: N1 from the first added branch, then N2 here.
        fx.Run("set A100 D", "set B100 Drill", "run MC_TestEditAddBranch");
        Assert.Equal("OK:N2", fx.Sheet.Range["C100"].Value2);
        Assert.Contains("MC_BN_D_N2", ShapeNames(fx.Sheet));

        // Removing C's branch to T1 leaves five nodes: D, C, T2, N1 and N2, after T3 was deleted
        // above.
        fx.Run("set A100 C", "set B100 T1", "run MC_TestEditRemoveBranch");
        Assert.Equal("OK:removed=1,nodes=5", fx.Sheet.Range["C100"].Value2);
        Assert.Equal(new[] { "T2", "N1" }, ((ChanceNodeDefinition)TreeInteractionManager.Instance.ActiveModel!.Nodes["C"]).Branches.Select(b => b.ChildId));
    }

    [Fact]
    public void TestAnalysisMacrosWriteRiskProfileAndSensitivitySheets()
    {
        fx.NewTree();
        // Same values as the fact test: Option1's row shows EV 15, minimum -20 and maximum 50, and
        // the sensitivity cell B5 shows 100, the value of the optimal Option2.
        fx.Run("set C11 100", "set D3 50", "set D7 -20", "run MC_TestRiskProfile", "run MC_TestSensitivity");

        dynamic risk = fx.App.ActiveWorkbook.Worksheets["MC_RiskProfile"];
        Assert.Equal(("Option1", 15.0, -20.0, 50.0), ((string)risk.Range["A9"].Value2, (double)risk.Range["B9"].Value2, (double)risk.Range["C9"].Value2, (double)risk.Range["D9"].Value2));
        Assert.Equal(100.0, fx.App.ActiveWorkbook.Worksheets["MC_Sensitivity"].Range["B5"].Value2);
    }

    [Fact]
    public void TestDialogMacrosOpenTheirDialogs()
    {
        fx.NewTree();
        // The distribution editor writes its formula into the selected cell, so H2 is selected
        // first.
        fx.Sheet.Range["H2"].Select();

        Dialog.OnNext<NodeEditorDialog>(f => { Dialog.Find<TextBox>(f, t => t.AccessibleName == "Name").Text = "Drill?"; Dialog.Click(f, "OK"); });
        fx.Run("run MC_TestNodeEditor");
        Assert.Equal("Drill?", TreeInteractionManager.Instance.ActiveModel!.Nodes["D"].Name);

        Dialog.OnNext<DistributionEditorDialog>(f =>
        {
            // Exponential with parameter 5 yields -5*LN(1-RAND()), the inverse-transform sample
            // whose mean is 5.
            Dialog.Find<ComboBox>(f).SelectedIndex = 3; // Exponential
            Dialog.Find<TextBox>(f, t => t.AccessibleName == "Parameter 1").Text = "5";
            Dialog.Click(f, "OK");
        });
        fx.Run("run MC_TestDistEditor");
        Assert.Equal("=-5*LN(1-RAND())", fx.Sheet.Range["H2"].Formula);

        (int Tab, decimal Tolerance) shown = default;
        Dialog.OnNext<ModelSettingsDialog>(f =>
        {
            var tabs = Dialog.Find<TabControl>(f);
            shown = (tabs.SelectedIndex, Dialog.Find<NumericUpDown>(tabs.SelectedTab).Value);
            Dialog.Click(f, "Cancel");
        });
        fx.Run("run MC_TestUtilityDialog");
        // The utility dialog opens the settings dialog on tab index 3 with a tolerance of 100.
        Assert.Equal((3, 100m), shown);

        // With argument 0 the function only reports the attempt as text, which the host prints as
        // the cell's value.
        Assert.Contains("= \"Debugger attach attempted.\"", Type("A1", "MC_AttachDebugger(0)"));
    }
}
