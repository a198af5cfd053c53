using System.Windows.Forms;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn;
using MelvaNia.Ui;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Xunit;

namespace MelvaNia.Tests;

[Collection("Excel host")]
public class MacroFunctionTests(HostFixture fx) : IDisposable
{
    // The oil workbook: Drill? chooses Drill (-DrillCost = -70) into Oil? (POil = 0.3 pays 500, else 0)
    // or Don't drill (0). Drill: 0.3 * 500 - 70 = 80 beats 0, so the tree's EV is 80; a path ends at
    // 430 (p 0.3) or -70 (p 0.7). Nodes: 1 Drill?, 2 Oil?, 3 Nothing, 4 Gusher, 5 Dry hole.
    private const double OilEv = 80;

    /// <summary>Writes the workbook in the layout a PrecisionTree model has and imports it from the host.</summary>
    private void ImportOilWorkbook(object? dontDrillValue = null)
    {
        Dispose();
        var path = Path.Combine(Path.GetTempPath(), $"pt_{Guid.NewGuid():N}.xlsx");
        var wb = new XSSFWorkbook();
        ISheet tree = wb.CreateSheet("Tree"), calc = wb.CreateSheet("treeCalc_1");
        wb.SetSheetHidden(1, SheetState.Hidden);
        void Set(ISheet s, string a1, object v)
        {
            var r = new CellReference(a1);
            var cell = (s.GetRow(r.Row) ?? s.CreateRow(r.Row)).CreateCell(r.Col);
            if (v is string f && f.StartsWith("=")) cell.SetCellFormula(f.Substring(1));
            else if (v is string t) cell.SetCellValue(t);
            else cell.SetCellValue(Convert.ToDouble(v));
        }
        // The inputs area on top of the model sheet, two of its cells named.
        Set(tree, "A2", "Drill cost"); Set(tree, "B2", 70);
        Set(tree, "A3", "P(oil)"); Set(tree, "B3", 0.3);
        Set(tree, "A4", "Oil payoff"); Set(tree, "B4", 500);
        foreach (var (name, refersTo) in new[] { ("DrillCost", "Tree!$B$2"), ("POil", "Tree!$B$3") })
        {
            var n = wb.CreateName(); n.NameName = name; n.RefersToFormula = refersTo;
        }
        // The old drawing holds node n's value in E(9+n) and its probability in F(9+n).
        object[] values = { 0, "=-DrillCost", dontDrillValue ?? 0, "=B4", 0 }, probs = { 1, 1, 1, "=POil", "=1-POil" };
        var nodes = new[] { ("Root", "2,0,0,2,2,3,0", "Drill?"), ("Drill", "1,0,0,2,4,5,1", "Oil?"),
            ("Don't drill", "4,0,0,0,1", "Nothing"), ("Oil", "4,0,0,0,2", "Gusher"), ("Dry", "4,0,0,0,2", "Dry hole") };
        Set(calc, "B1", "Oil Drilling"); Set(calc, "B3", "0,0"); Set(calc, "B8", nodes.Length);
        for (int i = 1; i <= nodes.Length; i++)
        {
            Set(tree, $"E{9 + i}", values[i - 1]); Set(tree, $"F{9 + i}", probs[i - 1]);
            Set(calc, $"A{10 + i}", $"=Tree!E{9 + i}"); Set(calc, $"B{10 + i}", nodes[i - 1].Item1);
            Set(calc, $"J{10 + i}", $"=Tree!E{9 + i}"); Set(calc, $"K{10 + i}", $"=Tree!F{9 + i}");
            Set(calc, $"L{10 + i}", nodes[i - 1].Item2); Set(calc, $"O{10 + i}", nodes[i - 1].Item3);
        }
        using (var fs = File.Create(path)) wb.Write(fs);
        fx.Run("run MC_ImportPrecisionTree_Auto " + path);
    }

    // For 2 s after a dialog closes, a switch to another workbook is turned back (DialogBase); a user
    // takes longer than that to open the next file.
    public void Dispose() => DpiHelper.FocusContext.DisarmExpectedFocus();

    /// <summary>Types a formula into a cell of the active sheet and returns its value.</summary>
    private object Formula(string a1, string formula)
    {
        fx.Run($"set {a1} ={formula}");
        return fx.Sheet.Range[a1].Value2;
    }

    private dynamic Sheet(string name) => fx.App.ActiveWorkbook.Worksheets[name];

    [Fact]
    public void ImportConvertsPrecisionTreeWorkbookKeepingItsInputFormulas()
    {
        ImportOilWorkbook();

        var model = TreeInteractionManager.Instance.ActiveModel;
        Assert.Equal("Oil Drilling", model.Settings.ModelName);
        var root = Assert.IsType<DecisionNodeDefinition>(model.Nodes[model.RootId]);
        Assert.Equal(new[] { "Drill", "Don't drill" }, root.Options.Select(o => o.Name));
        Assert.Equal(-70, root.Options[0].Value);
        var oil = Assert.IsType<ChanceNodeDefinition>(model.Nodes["2"]);
        Assert.Equal(0.3, oil.Branches[0].Probability, 9);
        Assert.Equal(500, oil.Branches[0].Value);
        Assert.Equal("=-DrillCost", model.UserFormulas[CellWriter.BranchValuePrefix + "1_2"]);
        Assert.Equal("=POil", model.UserFormulas[CellWriter.BranchProbPrefix + "2_4"]);
        Assert.Equal(OilEv, model.Compile().Rollback().ExpectedValue, 9);
        // The calc sheet is gone; the inputs area stays.
        Assert.DoesNotContain("treeCalc_1", ((System.Collections.IEnumerable)fx.App.ActiveWorkbook.Worksheets).Cast<dynamic>().Select(s => (string)s.Name));
        Assert.Equal(70.0, fx.Sheet.Range["B2"].Value2);

        // A value cell showing an Excel error (#DIV/0!) is read as no value, not as its error code.
        ImportOilWorkbook(dontDrillValue: "=1/0");
        model = TreeInteractionManager.Instance.ActiveModel;
        Assert.Equal(0, ((DecisionNodeDefinition)model.Nodes[model.RootId]).Options[1].Value);
    }

    [Fact]
    public void SimulateExportsTheRunFromTheResultView()
    {
        ImportOilWorkbook();
        Dialog.OnNext<SimulationResultView>(form => { Dialog.Click(form, "Export to Excel"); form.Close(); });

        fx.Run("run MC_Simulate");

        var sheet = Sheet("MC_Simulation");
        Assert.Equal(10000.0, sheet.Range["B3"].Value2);
        Assert.InRange((double)sheet.Range["B4"].Value2, OilEv - 12, OilEv + 12);
        Assert.Equal(-70.0, sheet.Range["B6"].Value2);
        Assert.Equal(430.0, sheet.Range["B7"].Value2);
        Assert.Contains((double)sheet.Range["D10001"].Value2, new[] { -70.0, 430.0 });
    }

    [Fact]
    public void SeededSimulationFunctionsRepeatAndTakeNearestRankPercentiles()
    {
        ImportOilWorkbook();

        // 70 % of the paths end at -70, the rest at 430.
        Assert.Equal(-70.0, Formula("H1", "MC_SimulatePercentile(65,2000,7)"));
        Assert.Equal(430.0, Formula("H2", "MC_SimulatePercentile(75,2000,7)"));
        Assert.Equal("ERROR: Percentile must be between 0 and 100.", Formula("H3", "MC_SimulatePercentile(101,2000,7)"));
        var mean = (double)Formula("H4", "MC_SimulateMean(2000,7)");
        Assert.Equal(mean, Formula("H5", "MC_SimulateMean(2000,7)"));
        Assert.InRange(mean, OilEv - 25, OilEv + 25);
        // Two outcomes 500 apart with p 0.3: sd = 500 * sqrt(0.21) = 229.
        Assert.InRange((double)Formula("H6", "MC_SimulateStdDev(2000,7)"), 215, 245);
    }

    [Fact]
    public void EvpiSheetAndEviiFormulaValueTheInformation()
    {
        ImportOilWorkbook();

        fx.Run("run MC_EVPI_Auto");
        var evpi = Sheet("MC_EVPI");
        // Knowing the outcome: 0.3 * 430 + 0.7 * 0 = 129, so EVPI = 129 - 80 = 49.
        Assert.Equal(OilEv, evpi.Range["C6"].Value2);
        Assert.Equal(49.0, (double)evpi.Range["C7"].Value2, 9);
        Assert.Equal(129.0, (double)evpi.Range["C8"].Value2, 9);

        // A test that says "oil" with P 0.9 given oil, 0.2 given dry: that signal (P 0.41) drills,
        // 0.27 * 500 - 0.41 * 70 = 106.3; the other does not. EVII = 106.3 - 80 = 26.3.
        fx.Run("sheet Tree", "set Tree!I1 0.9", "set Tree!J1 0.1", "set Tree!I2 0.2", "set Tree!J2 0.8");
        Assert.Equal(26.3, (double)Formula("H1", "MC_EVII(\"Oil?\",I1:J2,5)"), 6);
    }

    [Fact]
    public void UtilityAutoAndFormulasGiveTheExponentialCertaintyEquivalent()
    {
        ImportOilWorkbook();
        // U(x) = 1 - exp(-x/R); Drill's CE = -R ln(0.3 e^(-430/R) + 0.7 e^(70/R)).
        double Ce(double r) => -r * Math.Log(0.3 * Math.Exp(-430 / r) + 0.7 * Math.Exp(70 / r));

        Assert.Equal(Ce(1000), (double)Formula("H1", "MC_UtilityRollback(\"Exponential\",1000)"), 6);
        Assert.Equal(Ce(1000), (double)Formula("H2", "MC_GetCertaintyEquivalent(\"Exponential\",1000)"), 6);

        // With R = 100, Drill's CE (-34.6) is below Don't drill's 0: risk aversion changes the choice.
        fx.Run("""run MC_Utility_Auto {"functionType":"Exponential","riskTolerance":100}""");
        var sheet = Sheet("MC_Utility");
        Assert.Equal(OilEv, sheet.Range["C7"].Value2);
        Assert.Equal(0.0, (double)sheet.Range["C8"].Value2, 9);
        Assert.Equal("Drill", sheet.Range["C10"].Value2);
        Assert.Equal("Don't drill", sheet.Range["C11"].Value2);
    }

    [Fact]
    public void ApplyMcdaWithAhpMatrixScoresTerminalsAndDropsTheScoreSheet()
    {
        ImportOilWorkbook();
        fx.App.ActiveWorkbook.Worksheets.Add().Name = McdaScoreSheetWriter.SheetName;
        fx.Run("sheet Tree");
        Assert.False((bool)Formula("H1", "MC_IsMcdaEnabled()"));

        // Financial 3 times as important as safety: weights 0.75 and 0.25.
        fx.Run("""run MC_ApplyMcda_Auto {"weightSource":"ahp","ahpMatrix":[[1,3],[0.3333333333333333,1]],"criteria":[{"id":"safety","name":"Safety","options":["Low","High"]}],"terminalScores":{"4":{"safety":"Low"},"5":{"safety":"High"}}}""");

        Assert.True((bool)Formula("H1", "MC_IsMcdaEnabled()"));
        Assert.Equal(1.0, Formula("H2", "MC_CriterionCount()"));
        Assert.Equal(0.75, (double)Formula("H3", "MC_CriterionWeight(\"_financial\")"), 6);
        Assert.Equal(0.25, (double)Formula("H4", "MC_CriterionWeight(\"safety\")"), 6);
        Assert.Equal("High", Formula("H5", "MC_CriterionScore(\"5\",\"safety\")"));
        // Unset financial bounds come from the payoffs, -70 to 430, with a 10 % margin: -120 to 480. So 430
        // scores 550 / 600 and -70 scores 50 / 600: 0.75 × 0.9167 + 0.25 × 0 and 0.75 × 0.0833 + 0.25 × 1.
        Assert.Equal(0.6875, (double)Formula("H6", "MC_CompositeScore(\"4\")"), 6);
        Assert.Equal(0.3125, (double)Formula("H7", "MC_CompositeScore(\"5\")"), 6);
        // The drawn tree and the brief roll back the composites: Drill 0.3 × 0.6875 + 0.7 × 0.3125 = 0.425, Don't drill
        // (0 on the scale, unscored on safety) 0.75 × 120 / 600 = 0.15.
        Assert.Equal(0.425, (double)fx.Sheet.Range["MC_V_1"].Value2, 9);
        fx.Run("run MC_DecisionBrief_Auto");
        Assert.Equal(("Drill", 0.425, 0.275), ((string)Sheet("MC_DecisionBrief").Range["C9"].Value2,
            Math.Round((double)Sheet("MC_DecisionBrief").Range["C10"].Value2, 9), Math.Round((double)Sheet("MC_DecisionBrief").Range["C13"].Value2, 9)));
        Assert.ThrowsAny<Exception>(() => Sheet(McdaScoreSheetWriter.SheetName));
    }

    [Fact]
    public void TestMcdaMacrosEnableCriteriaAndTakeAhpWeightsFromTheDialog()
    {
        ImportOilWorkbook();
        fx.Run("run MC_TestEnableMcda");
        Assert.Contains("CalcMethod=Mcda, FinWeight=0.5, Criteria=2", fx.Run("run MC_TestMcdaInfo"));

        // Financial 3 times Safety and Environmental, those two equal: weights 0.6, 0.2, 0.2.
        Dialog.OnNext<AhpWeightDialog>(form =>
        {
            var grid = Dialog.Find<DataGridView>(form);
            foreach (var (i, j, text) in new[] { (0, 1, "3"), (0, 2, "3"), (1, 2, "1") })
            {
                grid.CurrentCell = grid.Rows[i].Cells[j];
                grid.BeginEdit(true);
                grid.EditingControl.Text = text;
                grid.EndEdit();
            }
            Dialog.Click(form, "OK");
        });
        var printed = fx.Run("run MC_TestAhpDialog");

        Assert.Contains("Weights: [Financial (Cost)=0.6000, Safety=0.2000, Environmental=0.2000]", printed);
    }

    [Fact]
    public void AhpWeightsAreThePrincipalEigenvectorWithSaatysConsistencyRatio()
    {
        var m = AhpCalculator.CreateIdentityMatrix(3);
        AhpCalculator.SetJudgment(m, 0, 1, 3);
        AhpCalculator.SetJudgment(m, 0, 2, 5);
        AhpCalculator.SetJudgment(m, 1, 2, 3);

        var w = AhpCalculator.ComputeWeights(m);

        // Eigenvector of [[1,3,5],[1/3,1,3],[1/5,1/3,1]]: lambda_max 3.0385, CR = 0.01926 / 0.58.
        Assert.Equal(0.6370, w[0], 4);
        Assert.Equal(0.2583, w[1], 4);
        Assert.Equal(0.1047, w[2], 4);
        Assert.Equal(0.0332, AhpCalculator.ConsistencyRatio(m), 4);
    }
}
