/*
 * The add-in's analysis reports are run through the shared Excel host. Each test starts in a new
 * workbook holding the oil tree. It sets up, through Dialog.OnNext, what is done in each dialog
 * the command opens, then runs a ribbon button or an automatic macro. Finally it reads cells of
 * the report sheet that lands in the active workbook, along with any text captured from the result
 * windows.
 */
using System.Windows.Forms;
using MelvaNia.ExcelAddIn;
using MelvaNia.Ui;
using MelvaNia.Ui.Dialogs;
using Xunit;

namespace MelvaNia.Tests;

/// <summary>
/// The analysis reports, each run on the oil example made in the host: test (cost 10,000) then drill
/// unless there is no structure, EV 22,587; not testing and drilling gives 20,000.
/// </summary>
[Collection("Excel host")]
public sealed class AnalysisReportTests : IDisposable
{
    /// <summary>
    /// The fixture is shared by every test in the "Excel host" collection. xUnit runs those tests
    /// one at a time against the same host, so workbooks opened by earlier tests stay open.
    /// </summary>
    private readonly HostFixture fx;

    public AnalysisReportTests(HostFixture fx)
    {
        this.fx = fx;
        // xUnit builds a new instance for each test, so every test makes its own workbook. The
        // focus guard is disarmed first so that the switch to that workbook is not undone.
        DpiHelper.FocusContext.DisarmExpectedFocus();
        fx.Run("new", "run MC_CreateOilTree");
    }

    /// <summary>A closed add-in dialog has the add-in undo any workbook switch for the next two seconds,
    /// sooner than a user could start another job; the next test's new workbook must not be undone.</summary>
    public void Dispose() => DpiHelper.FocusContext.DisarmExpectedFocus();

    /// <summary>
    /// The report is looked up by sheet name in the active workbook. This only finds it because
    /// SameWorkbook unticks the new-workbook option, or because the automatic macros write there.
    /// </summary>
    private dynamic Report(string name) => fx.App.ActiveWorkbook.Worksheets[name];

    /// <summary>
    /// Unticking this keeps the report in the active workbook, where Report looks for it.
    /// </summary>
    private static void SameWorkbook(Form form) =>
        Dialog.Find<CheckBox>(form, c => c.AccessibleName == "Place Report in New Workbook").Checked = false;

    /// <summary>
    /// Every report sheet must carry TRIAL in its centre page header.
    /// </summary>
    private static void AssertTrialHeader(dynamic sheet) => Assert.Contains("TRIAL", (string)sheet.PageSetup.CenterHeader);

    [Fact]
    public void RiskProfileWritesEachRootOptionsProfileAndShowsBothCharts()
    {
        string? stats = null, cumulativeTitle = null;
        var closeShown = new List<bool>();
        void Close(Form f)
        {
            var close = Dialog.Find<Button>(f, b => b.Text == "Close");
            // This records whether the Close button lies wholly inside its parent's client area,
            // that is, whether it can be seen. The test expects this for both chart windows.
            closeShown.Add(close.Parent.ClientRectangle.Contains(close.Bounds));
            close.PerformClick();
        }
        Dialog.OnNext<RiskProfileDialog>(f => { SameWorkbook(f); Dialog.Click(f, "OK"); });
        Dialog.OnNext<RiskProfileChart>(f => { stats = Dialog.Find<TextBox>(f).Text; Close(f); });
        Dialog.OnNext<CumulativeRiskChart>(f => { cumulativeTitle = f.Text; Close(f); });

        fx.Run("ribbon MC_RiskProfileBtn");

        var ws = Report("MC_RiskProfile");
        Assert.Equal("Test", ws.Range["A9"].Value2);
        Assert.Equal(22587.0, ws.Range["B9"].Value2);
        Assert.Equal(4.0, ws.Range["F9"].Value2);
        Assert.Equal("Don't Test", ws.Range["A10"].Value2);
        Assert.Equal(20000.0, ws.Range["B10"].Value2);
        // The comparison uses 9 decimal places because the cumulative probability summed to 1 can
        // carry floating-point rounding.
        Assert.Equal(1.0, (double)ws.Range["D17"].Value2, 9);
        AssertTrialHeader(ws);
        Assert.Contains("22,587.00", stats);
        Assert.Equal("Cumulative Risk Profile — Entire Model", cumulativeTitle);
        Assert.Equal(new[] { true, true }, closeShown);
    }

    [Fact]
    public void PolicySuggestionWritesTheDecisionTableAndShowsTheOptimalTree()
    {
        string? policy = null;
        Dialog.OnNext<PolicySuggestionDialog>(f => { SameWorkbook(f); Dialog.Click(f, "OK"); });
        Dialog.OnNext<PolicySuggestionView>(f => { policy = Dialog.Find<TextBox>(f).Text; f.Close(); });

        fx.Run("ribbon MC_PolicySuggestionBtn");

        var ws = Report("MC_Policy");
        Assert.Equal(22587.0, ws.Range["C6"].Value2);
        Assert.Equal("Test", ws.Range["C10"].Value2);
        Assert.Equal("Don't Drill", ws.Range["C11"].Value2);
        Assert.Equal(77800.0, ws.Range["D13"].Value2);
        AssertTrialHeader(ws);
        Assert.Contains("Choose \"Test\" (EV = 22,587.00)", policy);
    }

    [Fact]
    public void PolicySuggestionAutoAddsTheOptimalTreeOutlineToTheSheet()
    {
        fx.Run("run MC_PolicySuggestion_Auto");

        var ws = Report("MC_Policy");
        Assert.Equal("Optimal tree", ws.Range["B15"].Value2);
        Assert.Equal("Test Decision → Test", ws.Range["B16"].Value2);
        Assert.Equal(22587.0, ws.Range["C16"].Value2);
    }

    [Fact]
    public void StrategyTableListsEveryStrategyWithItsRiskAndMarksTheOptimum()
    {
        Dialog.OnNext<StrategyTableDialog>(f => { SameWorkbook(f); Dialog.Click(f, "OK"); });

        fx.Run("ribbon MC_StrategyTableBtn");

        var ws = Report("MC_StrategyTable");
        Assert.Equal(4.0, ws.Range["B10"].Value2);
        // Values are rounded to 2 places before comparing, so 103923.05 matches the computed
        // spread.
        Assert.Equal(new object[] { "Don't Test", "Drill", 20000.0, 103923.05, -70000.0, 200000.0, "Yes", "Yes" },
            ((object[,])ws.Range["C9:J9"].Value2).Cast<object>().Select(v => v is double d ? Math.Round(d, 2) : v));
        Assert.Null(ws.Range["I8"].Value2);
        AssertTrialHeader(ws);
    }

    [Fact]
    public void EviiOfAThreeSignalTestOnTheStructureIsWorthItsCost()
    {
        Dialog.OnNext<EVIIDialog>(f =>
        {
            // With three signals and a test cost of 1,000, C12 is C10 less that cost: 8,351.30 −
            // 1,000 = 7,351.30.
            Dialog.Find<NumericUpDown>(f, c => c.AccessibleName == "Number of Signals").Value = 3;
            Dialog.Find<TextBox>(f, c => c.AccessibleName == "Test Cost").Text = "1000";
            SameWorkbook(f);
            Dialog.Click(f, "OK");
        });

        fx.Run("ribbon MC_EVIIBtn");

        var ws = Report("MC_EVII");
        Assert.Equal("Test: Test | Event: Test Results | Model: Oil", ws.Range["B4"].Value2);
        // These cells hold formatted text with thousands separators, not numbers.
        Assert.Equal("12,300.00", ws.Range["C9"].Value2);
        Assert.Equal("8,351.30", ws.Range["C10"].Value2);
        Assert.Equal("7,351.30", ws.Range["C12"].Value2);
        Assert.Equal("Worth testing: the information is worth 8,351, more than the test cost of 1,000.", ws.Range["B15"].Value2);
        Assert.EndsWith("choose Test (EV 57,198).", (string)ws.Range["B16"].Value2);
        // The header is checked on every sheet of the active workbook, not only on MC_EVII.
        foreach (dynamic sheet in fx.App.ActiveWorkbook.Worksheets) AssertTrialHeader(sheet);
    }

    [Fact]
    public void EviiAutoTakesTheTestFromJsonAndFindsTheEventByName()
    {
        // The JSON names the chance node "test results" while B4 of the dialog-run report shows
        // "Test Results", so the lookup by name is expected to ignore case.
        fx.Run("""run MC_EVII_Auto {"chanceNode":"test results","likelihoods":[[1,0],[0,1],[0,1]],"signals":["Dry hole","Promising"]}""");

        var ws = Report("MC_EVII");
        Assert.Equal("Dry hole", ws.Range["B20"].Value2);
        Assert.Equal("Don't Test / Drill", ws.Range["G20"].Value2);
        Assert.Equal("Test", ws.Range["G21"].Value2);
    }

    [Fact]
    public void McdaReportScoresTheChosenDecisionsOptions()
    {
        // MCDA is switched on by macro before the dialog handler is set up and the button is
        // pressed.
        fx.Run("run MC_TestEnableMcda");
        Dialog.OnNext<McdaReportDialog>(f => { SameWorkbook(f); Dialog.Click(f, "OK"); });

        fx.Run("ribbon MC_McdaReportBtn");

        var ws = Report("MC_McdaReport");
        Assert.Equal("Test Decision", ws.Range["C6"].Value2);
        Assert.Equal("Don't Test", ws.Range["C9"].Value2);
        Assert.Equal("Test", ws.Range["C11"].Value2);
        // Row 20 holds the criterion weights, which add up to 1: 0.5 + 0.3 + 0.2.
        Assert.Equal(new object[] { "Weight", 0.5, 0.3, 0.2 }, ((object[,])ws.Range["B20:E20"].Value2).Cast<object>());
        // No terminal is scored on the criteria, so each composite is half the option's financial score. With no
        // scale set, the payoffs (-80,000 to 200,000, with a 10 % margin: -108,000 to 228,000) set it. Each drill
        // decision counts its two options evenly: Test averages 123, Don't Test 10,000, and scores higher.
        Assert.Equal("Test", ws.Range["B21"].Value2);
        Assert.Equal(0.5 * (123 + 108000) / 336000, (double)ws.Range["F21"].Value2, 9);
        Assert.Equal(0.5 * (10000 + 108000) / 336000, (double)ws.Range["F22"].Value2, 9);
        AssertTrialHeader(ws);
    }

    [Fact]
    public void McdaBreakdownListsEveryTerminalsComposite()
    {
        fx.Run("run MC_TestEnableMcda");
        List<object[]>? rows = null;
        Dialog.OnNext<McdaBreakdownDialog>(f =>
        {
            // Each grid row is turned into an array of its cell values, so a whole row can be
            // compared in one assertion.
            rows = Dialog.Find<DataGridView>(f).Rows.Cast<DataGridViewRow>()
                .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray()).ToList();
            f.Close();
        });

        fx.Run("ribbon MC_McdaBreakdownBtn");

        // 190,000 on the scale the payoffs set, -108,000 to 228,000: 298,000 / 336,000 = 0.887, weighted 0.5.
        Assert.Equal(16, rows!.Count);
        Assert.Equal(new object[] { "Soaking", "190,000.00", "0.887", "0.443", "Poor", "0.000", "0.000", "Low", "0.000", "0.000", "0.443" }, rows[2]);
    }
}
