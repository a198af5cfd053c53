/*
 * Drives the add-in's ribbon analysis tools end to end through a shared host fixture. Each test
 * builds a tree with host commands, queues handlers for the modal dialogs the tool will open,
 * presses a ribbon button, then reads report cells, dialog text or model state. Handlers must be
 * queued before the command that shows the form, because the modal form blocks the run until a
 * handler closes it. Nested pickers and message boxes are caught by a polling timer that ticks
 * inside the modal loop. Reports are read from the last workbook, since the workbook indexer
 * counts from 1, so index Count is the newest.
 */
using System.Reflection;
using System.Windows.Forms;
using MelvaNia.ExcelAddIn;
using MelvaNia.ExcelAddIn.Welcome;
using MelvaNia.Ui;
using Xunit;

namespace MelvaNia.Tests;

/// <summary>
/// The xUnit collection shares one fixture among these tests and keeps them from running at the
/// same time, so each test rebuilds its own tree with "new".
/// </summary>
[Collection("Excel host")]
public class AnalysisToolTests(HostFixture fx)
{
    // The oil example: 26 nodes, EV 22,587 (test, then drill unless no structure is found).
    private string OilTree() => fx.Run("new", "run MC_CreateOilTree");

    // The new tree with two values typed in: Option1 leads to Bad (0.5, pays 0) or Good (0.5,
    // pays 100), EV 50; Option2 pays 20.
    private string SmallTree() => fx.Run("new", "ribbon MC_DecisionTree", "set D7 100", "set C11 20");

    /// <summary>A report sheet in the newest workbook (reports go to a new workbook by default).</summary>
    private dynamic Report(string sheet) => fx.App.Workbooks[fx.App.Workbooks.Count].Worksheets[sheet];

    [Fact]
    public void RobustnessRibbonWritesVerdictAndFlipThreshold()
    {
        SmallTree();
        // The handler is queued first because the button opens the dialog modally; clicking OK
        // accepts the dialog's defaults.
        Dialog.OnNext<RobustnessInputDialog>(form => Dialog.Click(form, "OK"));

        fx.Run("ribbon MC_RobustnessBtn");

        // Option2 wins once 100 × P(Good) < 20, at P(Good) = 0.2.
        var ws = Report("MC_Robustness");
        // Option1's EV is 0.5 × 100 + 0.5 × 0 = 50, ahead of Option2's 20, so it is the current
        // choice.
        Assert.Equal("Option1", ws.Range["C7"].Value2);
        Assert.Equal(50, (double)ws.Range["C8"].Value2, 6);
        // This row holds the flip for the Good probability: solving 100 × p = 20 gives p = 0.2.
        Assert.Equal("Good (probability)", ws.Range["B23"].Value2);
        Assert.Equal(0.2, (double)ws.Range["D23"].Value2, 6);
        Assert.Equal("Option2", ws.Range["G23"].Value2);
    }

    [Fact]
    public void DecisionBriefRibbonWritesRecommendationAndMargin()
    {
        SmallTree();
        Dialog.OnNext<DecisionBriefDialog>(form => Dialog.Click(form, "OK"));

        fx.Run("ribbon MC_DecisionBriefBtn");

        var ws = Report("MC_DecisionBrief");
        // The best option is Option1 at 50 and the runner-up is Option2 at 20; C13 holds the
        // margin between them, 50 − 20 = 30.
        Assert.Equal("Option1", ws.Range["C9"].Value2);
        Assert.Equal(50, (double)ws.Range["C10"].Value2, 6);
        Assert.Equal("Option2", ws.Range["C11"].Value2);
        Assert.Equal(30, (double)ws.Range["C13"].Value2, 6);
    }

    [Fact]
    public void ForceToOutcomeRibbonFindsRecipeForChosenStrategy()
    {
        SmallTree();
        Dialog.OnNext<ForceToOutcomeDialog>(form =>
        {
            // Picks the strategy to force from the combo box that lists the options, and leaves
            // the threshold as the dialog fills it.
            Dialog.All<ComboBox>(form).Single(c => c.Items.Contains("Option2")).SelectedItem = "Option2";
            Dialog.Click(form, "OK");
        });

        fx.Run("ribbon MC_ForceOutcomeBtn");

        // The dialog fills the threshold with Option2's 20; the easiest recipe raises P(Bad) to
        // 0.8, where Option1 falls to 100 × 0.2 = 20.
        var ws = Report("MC_ForceToOutcome");
        Assert.Equal("Option2", ws.Range["C11"].Value2);
        Assert.Equal(20, (double)ws.Range["C13"].Value2, 6);
        Assert.Equal("Achievable", ws.Range["C16"].Value2);
        Assert.Equal("P(Bad)", ws.Range["C20"].Value2);
        // Compared to three places, so a value within 0.0005 of 0.8 passes.
        Assert.Equal(0.8, (double)ws.Range["E20"].Value2, 3);
    }

    [Fact]
    public void SensitivityRibbonSweepsPickedInputsAndKeepsThemForTheNextRun()
    {
        OilTree();
        // Filled from the tornado form's private bar list so the test can count the bars the run
        // drew.
        List<TornadoChart.TornadoBar>? bars = null;
        Dialog.OnNext<SensitivityInputDialog>(form =>
        {
            // Unchecked so the report goes to the active workbook, which is why it is read through
            // ActiveWorkbook below rather than through Report.
            Check(form, "Place report in a new workbook", false);
            PickInputs(form, 2);
            Dialog.Click(form, "OK");
        });
        // Both chart forms are closed as soon as they appear so the ribbon command can return.
        Dialog.OnNext<TornadoChart>(form => { bars = Field<List<TornadoChart.TornadoBar>>(form, "_bars"); form.Close(); });
        Dialog.OnNext<SpiderChart>(form => form.Close());

        fx.Run("ribbon MC_SensAnalysis");

        var ws = fx.App.ActiveWorkbook.Worksheets["MC_Sensitivity"];
        Assert.StartsWith("Date: ", (string)ws.Range["A3"].Value2);
        // B5 holds the base EV, the oil tree's 22,587.
        Assert.Equal(22587, (double)ws.Range["B5"].Value2, 6);
        Assert.Equal(2, bars!.Count);
        // G9 must match the largest swing among the two bars.
        Assert.Equal(bars.Max(b => b.Swing), (double)ws.Range["G9"].Value2, 6);

        int restored = 0;
        // A second run should reopen with the two inputs picked before already listed; Cancel then
        // ends the run.
        Dialog.OnNext<SensitivityInputDialog>(form => { restored = Dialog.Find<ListView>(form).Items.Count; Dialog.Click(form, "Cancel"); });
        fx.Run("ribbon MC_SensAnalysis");
        Assert.Equal(2, restored);
    }

    [Fact]
    public void SensitivityCellInputOnATreeCellVariesThatBranch()
    {
        OilTree();
        Dialog.OnNext<SensitivityInputDialog>(form =>
        {
            // Both charts are switched off, so no chart forms need handlers.
            Check(form, "Tornado graph", false);
            Check(form, "Spider graph", false);
            // F23: the Soaking value (270,000) after an open structure; the picker takes a typed address.
            OnNextForm(f => f.Text == "MelvaNia" && f.Controls.OfType<TextBox>().Any(), picker =>
            {
                // The picker is matched by its title and by having a text box, and the address is
                // typed instead of clicking a cell.
                Dialog.Find<TextBox>(picker).Text = "F23";
                Dialog.Click(picker, "OK");
            });
            // Accepts the definition with its suggested range, which the assertions below show to
            // be −25 % to +25 %.
            Dialog.OnNext<SensitivityInputDefinitionDialog>(definition => Dialog.Click(definition, "OK"));
            // The picker and definition handlers are queued before Add Cell... opens them, and OK
            // on the main dialog is clicked only after both have closed.
            Dialog.Click(form, "Add Cell...");
            Dialog.Click(form, "OK");
        });

        fx.Run("ribbon MC_SensAnalysis");

        // −25 % to +25 % in 11 steps; Test's EV moves by P(open) × P(soaking) = 0.35 × 0.23 = 0.0805
        // per unit: at 202,500 Test gives 22,587 − 0.0805 × 67,500 = 17,153.25 and Don't Test's 20,000 wins.
        var ws = Report("MC_Sensitivity");
        // Row 9 is the first step, 270,000 × 0.75 = 202,500; with 11 steps of 5 %, the unchanged
        // 270,000 falls on row 14.
        Assert.Equal(202500, (double)ws.Range["A9"].Value2, 6);
        Assert.Equal(20000, (double)ws.Range["B9"].Value2, 6);
        Assert.Equal(17153.25, (double)ws.Range["E9"].Value2, 6);
        Assert.Equal(270000, (double)ws.Range["A14"].Value2, 6);
        Assert.Equal(22587, (double)ws.Range["B14"].Value2, 6);
    }

    [Fact]
    public void SensitivityCellInputOffTheTreeSuggestsTheLabelAboveItFirst()
    {
        SmallTree();
        // Z2 holds a label to the left of AA2 and AA1 holds one above it, so the test shows which
        // neighbour the definition dialog offers.
        fx.Run("set Z2 Rate:", "set AA1 Price", "set AA2 5");
        string? label = null;
        Dialog.OnNext<SensitivityInputDialog>(form =>
        {
            OnNextForm(f => f.Text == "MelvaNia" && f.Controls.OfType<TextBox>().Any(), picker =>
            {
                Dialog.Find<TextBox>(picker).Text = "AA2";
                Dialog.Click(picker, "OK");
            });
            Dialog.OnNext<SensitivityInputDefinitionDialog>(definition =>
            {
                // Reads the suggested label before Cancel discards the definition.
                label = Field<ComboBox>(definition, "_labelCombo").Text;
                Dialog.Click(definition, "Cancel");
            });
            Dialog.Click(form, "Add Cell...");
            Dialog.Click(form, "Cancel");
        });

        fx.Run("ribbon MC_SensAnalysis");

        Assert.Equal("Price", label);
    }

    [Fact]
    public void SensitivityTrialCapRefusesSixInputs()
    {
        OilTree();
        var messages = new List<string>();
        Dialog.OnNext<SensitivityInputDialog>(form =>
        {
            // Six inputs is one more than the trial cap of 5, so a refusal message box is expected
            // once OK is clicked.
            PickInputs(form, 6);
            OnNextMessageBox(messages);
            Dialog.Click(form, "OK");
        });

        // Counted before the run to show that the refusal opened no report workbook.
        int books = fx.App.Workbooks.Count;

        fx.Run("ribbon MC_SensAnalysis");

        Assert.Contains("up to 5 inputs; 6 were selected", Assert.Single(messages));
        Assert.Equal(books, fx.App.Workbooks.Count);
    }

    [Fact]
    public void StatisticsRibbonShowsCountsAndEvpi()
    {
        OilTree();
        string text = "";
        Dialog.OnNext<StatisticsView>(form => { text = Dialog.Find<TextBox>(form).Text; form.Close(); });

        fx.Run("ribbon MC_Statistics");

        // Perfect information on the first chance event, the structure, before choosing to test:
        // 0.41 × 20,000 + 0.35 × 22,900 + 0.24 × 77,800 = 34,887, less the EV of 22,587.
        Assert.Contains("Total nodes:      26", text);
        // The statistics text pads its labels to a fixed column, so the spacing is part of the
        // match.
        Assert.Contains("EVPI:             12,300.00", text);
    }

    [Fact]
    public void FindRibbonSelectsTheShapeOfTheChosenNode()
    {
        OilTree();
        Dialog.OnNext<FindDialog>(form =>
        {
            // The search box is picked out by its accessible name; Find runs the search and Go To
            // acts on the result.
            Dialog.Find<TextBox>(form, t => t.AccessibleName == "Name").Text = "Test Results";
            Dialog.Click(form, "Find");
            Dialog.Click(form, "Go To");
        });

        fx.Run("ribbon MC_Find");

        // MC_2 is the shape the oil tree draws for the Test Results node; Go To leaves that shape
        // selected.
        Assert.Equal("MC_2", fx.App.Selection.Name);
    }

    [Fact]
    public void SettingsRibbonRenamesTheModel()
    {
        OilTree();
        Dialog.OnNext<ModelSettingsDialog>(form =>
        {
            Dialog.Find<TextBox>(form, t => t.AccessibleName == "Model Name").Text = "Wildcat";
            Dialog.Click(form, "OK");
        });

        fx.Run("ribbon MC_Settings");

        // The new name is checked both in the model settings and in the title shape on the sheet,
        // so the command must update both.
        Assert.Equal("Wildcat", TreeInteractionManager.Instance.ActiveModel!.Settings.ModelName);
        Assert.Equal("Wildcat", fx.Sheet.Shapes.Item("MC_TreeName").TextFrame2.TextRange.Text);
    }

    [Fact]
    public void AppendTreeRibbonAppendsAndRollsBackPastTrialCap()
    {
        OilTree();
        var messages = new List<string>();
        void Append(bool refused = false)
        {
            Dialog.OnNext<AppendTreeDialog>(form =>
            {
                Dialog.Find<NumericUpDown>(form).Value = 10;
                if (refused) OnNextMessageBox(messages);
                Dialog.Click(form, "OK");
            });
            fx.Run("ribbon MC_AppendTree");
        }

        // Each append adds 10 nodes: 26 + 10 + 10 = 46.
        Append();
        Append();
        Assert.Equal(46, TreeInteractionManager.Instance.ActiveModel!.Nodes.Count);

        // A third append would give 56 nodes, over the trial's 50-node cap, so a refusal message
        // box is expected.
        Append(refused: true);

        // The count is still 46, so the refused append leaves no nodes behind.
        Assert.Equal(46, TreeInteractionManager.Instance.ActiveModel!.Nodes.Count);
        Assert.Contains("up to 50 nodes; this change would give the tree 56", Assert.Single(messages));
    }

    [Fact]
    public void HelpButtonsRespondUngated()
    {
        // Only a blank workbook is opened, because these help buttons must work without a tree.
        fx.Run("new");
        var messages = new List<string>();

        // Each message box handler is queued just before the button that shows it, so messages
        // fill in press order.
        OnNextMessageBox(messages);
        fx.Run("ribbon MC_About");
        OnNextMessageBox(messages);
        fx.Run("ribbon MC_License");
        string body = "";
        Dialog.OnNext<TrialWelcomeDialog>(form => { body = string.Join("|", Dialog.All<Label>(form).Select(l => l.Text)); Dialog.Click(form, "Get started"); });
        fx.Run("ribbon MC_Welcome");
        OnNextMessageBox(messages);
        fx.Run("ribbon MC_ExampleModels");
        // These two buttons open no dialogs here; their combined output is checked only for the
        // word "error".
        var help = fx.Run("ribbon MC_SupportTicket", "ribbon MC_CheckUpdates");

        // messages[0] comes from About and messages[1] comes from License, in the order the
        // buttons were pressed.
        Assert.Contains(MelvaNia.Core.MelvaNiaVersion.FormatVersionDisplay(MelvaNia.Core.MelvaNiaVersion.SemVer), messages[0]);
        Assert.Contains("Trial — 7 day(s) left", messages[0]);
        Assert.Contains("License.dll is not available", messages[1]);
        // Day 8 of a 15-day trial agrees with the 7 days left that About reports.
        Assert.Contains("day 8 of your 15-day trial; 7 day(s) left", body);
        // The example-models button leaves the oil example as the active model.
        Assert.Equal("Oil", TreeInteractionManager.Instance.ActiveModel?.Settings.ModelName);
        Assert.DoesNotContain("error", help);
    }

    private static void Check(Form form, string text, bool value) => Dialog.Find<CheckBox>(form, c => c.Text == text).Checked = value;

    /// <summary>Adds the first <paramref name="count"/> tree inputs through the Add button's picker.</summary>
    private static void PickInputs(Form dialog, int count)
    {
        // Queued before Add... is clicked; the picker is the first visible form with a list box,
        // and its first count entries are selected.
        OnNextForm(f => f.Controls.OfType<ListBox>().Any(), picker =>
        {
            var list = Dialog.Find<ListBox>(picker);
            for (int i = 0; i < count; i++) list.SetSelected(i, true);
            Dialog.Click(picker, "OK");
        });
        Dialog.Click(dialog, "Add...");
    }

    /// <summary>Answers the next message box with OK and keeps its text (Mono shows it as a form).</summary>
    private static void OnNextMessageBox(List<string> texts) =>
        OnNextForm(f => f.GetType().Name == "MessageBoxForm", box =>
        {
            // The text is read from a private field by reflection; setting DialogResult closes the
            // modal box and returns OK to its caller.
            texts.Add(Field<string>(box, "msgbox_text"));
            box.DialogResult = DialogResult.OK;
        });

    private static void OnNextForm(Func<Form, bool> match, Action<Form> act)
    {
        // A Windows Forms timer ticks on the UI thread, so it still fires while a modal dialog
        // runs its own message loop.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
            if (form == null) return;
            // The timer is stopped before act runs, so a form that act opens or leaves open is not
            // matched again by a later tick.
            timer.Stop();
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }

    /// <summary>
    /// Reads a non-public instance field by name; a wrong name makes GetField return null, and the
    /// call then throws NullReferenceException.
    /// </summary>
    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;
}
