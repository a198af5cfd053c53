/*
 * Runs a force-to-outcome analysis from Excel. Two exported commands each create an instance and
 * call Execute; the interactive one shows any error in a message box and the automation one only
 * logs it. Execute gets a model with current input values from GetLiveModel, rolls it back to set
 * the display value scale, and lists the strategies. It then takes options from a dialog or from
 * fixed defaults, runs the engine, attaches a narrative, and renders the report into a new or the
 * active workbook with screen updating turned off and restored afterwards. GetLiveModel tries
 * three sources in turn and falls back to the next when one fails or yields nothing.
 */
using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.Ui;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Excel entry point for the Force-to-Outcome analysis.
///
/// Flow:
///   1. Resolve the current decision tree model (with live input values).
///   2. Analyze strategies; stop if there is only one.
///   3. Pick the target strategy and options (dialog, or defaults in
///      headless mode).
///   4. Run the engine, build the narrative, and render the report,
///      also when the target is already met.
///
/// In headless mode (used for automation) we accept default options and
/// skip message boxes.
/// </summary>
public sealed class ForceToOutcomeCommand
{
    /// <summary>Interactive entry from ribbon button — shows dialog.</summary>
    [ExcelCommand(Name = "MC_ForceToOutcome")]
    public static void ShowForceToOutcomeCommand()
    {
        // Any exception thrown out of Execute lands here, so the user sees its message under the
        // analysis title.
        try
        {
            new ForceToOutcomeCommand().Execute(headless: false);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(ex.Message, Resources.Strings.Get("Msg.Title.ForceOutcome"));
        }
    }

    /// <summary>Headless entry for automation — no dialogs, default options.</summary>
    [ExcelCommand(Name = "MC_ForceToOutcome_Auto")]
    public static void RunForceToOutcomeAuto()
    {
        try
        {
            // Automation runs never show a dialog, so an unattended caller is not blocked;
            // failures only reach the diagnostics log.
            new ForceToOutcomeCommand().Execute(headless: true);
        }
        catch (System.Exception ex)
        {
            Diagnostics.Log($"ForceToOutcomeCommand (auto): {ex.Message}");
        }
    }

    // ---------------------------------------------------------------
    // Core execution
    // ---------------------------------------------------------------

    public void Execute(bool headless)
    {
        TreeInteractionManager manager = TreeInteractionManager.Instance;
        DecisionTreeModel? model = manager.ActiveModel;

        // Without an active tree there is nothing to analyze: interactive runs say why, and
        // headless runs return silently.
        if (model == null)
        {
            if (!headless)
            {
                MessageBox.Show(
                    Resources.Strings.Get("Msg.NoActiveTree"),
                    Resources.Strings.Get("Msg.Title.Default"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            return;
        }

        // IMPORTANT: Use the LIVE model from the CalcSheet (with current
        // interactive input values), not the stale static snapshot.
        DecisionTreeModel liveModel = GetLiveModel(manager, model);

        // Reference comparison tells whether GetLiveModel built a new model or fell back to the
        // stored one.
        Diagnostics.Log(
            "ForceToOutcomeCommand: Using " +
            (liveModel != model ? "LIVE" : "static") + " model.");

        // Baseline EV for display (live inputs)
        RollbackResult baseline = liveModel.Compile().Rollback();
        // The value scale comes from the live root expected value and the calculated-value format,
        // and it is set before any report work.
        SensitivityCommand.SetModelValueScale(
            baseline.ExpectedValue,
            liveModel.Settings.Display?.CalculatedValueFormat);
        Diagnostics.Log(
            $"ForceToOutcomeCommand: Root EV = {baseline.ExpectedValue:F2}");

        MelvaNia.Core.TreeNode compiled = liveModel.Compile();
        StrategyAnalyzer analyzer = new();
        StrategyTable table = analyzer.Analyze(compiled);

        // The command needs an alternative strategy to force, so it stops when there are zero
        // strategies or one.
        if (table.Strategies.Count < 2)
        {
            if (!headless)
            {
                MessageBox.Show(
                    Resources.Strings.Get("Msg.SingleStrategy"),
                    Resources.Strings.Get("Msg.Title.ForceOutcome"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            return;
        }

        // Each label joins the strategy's choice values with " / ", so choices "Build" and
        // "Expand" give "Build / Expand"; the headless target name below is built the same way.
        List<(string Label, double Value)> strategies = table.Strategies
            .Select(s => (Label: string.Join(" / ", s.Choices.Values), Value: s.ExpectedValue))
            .ToList();

        // Headless: pick the best non-optimal strategy for automation
        ForceToOutcomeOptions? options;
        if (headless)
        {
            // Picks the non-optimal strategy with the highest expected value. For example, with
            // EVs 120 (optimal), 95 and 80 it targets the 95 strategy. The defaults then require
            // it to become optimal, allow at most three parameters per recipe, and render into the
            // active workbook.
            Strategy best = table.Strategies
                .Where(s => !s.IsOptimal)
                .OrderByDescending(s => s.ExpectedValue)
                .First();

            options = new ForceToOutcomeOptions
            {
                TargetStrategyName = string.Join(" / ", best.Choices.Values),
                MustBeOptimal = true,
                MaxParamsPerRecipe = 3,
                NewWorkbook = false
            };
        }
        else
        {
            // The saved preference only seeds the dialog's new-workbook choice; a null result from
            // the dialog is treated as a cancellation below.
            bool initialNewWb = AppSettingsStore.Current.PlaceReportsInNewWorkbook;
            options = ForceToOutcomeDialog.Show(liveModel, strategies, initialNewWb);
        }

        if (options == null)
        {
            Diagnostics.Log("ForceToOutcomeCommand: Dialog cancelled.");
            return;
        }

        Diagnostics.Log(
            $"ForceToOutcomeCommand: Running (headless={headless}, " +
            $"target={options.TargetStrategyName})...");

        ForceToOutcomeResult result = ForceToOutcomeEngine.Compute(liveModel, options);
        // The narrative is built from the computed result and the options and stored on the
        // result, so the renderer receives both together.
        result.Narrative = ForceToOutcomeNarrative.Build(result, options);

        // An already-met target only triggers a notice; execution goes on to render the report.
        if (result.IsAlreadyMet && !headless)
        {
            MessageBox.Show(
                Resources.Strings.Get("Msg.TargetAlreadyMet"),
                Resources.Strings.Get("Msg.Title.ForceOutcome"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        Diagnostics.Log(
            $"ForceToOutcomeCommand: Engine complete. " +
            $"Achievable={result.IsAchievable}, Recipes={result.Recipes.Count}");

        // --- Render ---
        // Always render, also when the target is already met.
        dynamic app = ExcelDnaUtil.Application;
        dynamic targetWsObj;

        // Uses a fresh workbook when the options ask for one; otherwise uses the active workbook,
        // or adds one if no workbook is open.
        if (options.NewWorkbook)
        {
            targetWsObj = app.Workbooks.Add();
        }
        else
        {
            targetWsObj = app.ActiveWorkbook;
            if (targetWsObj == null)
            {
                targetWsObj = app.Workbooks.Add();
            }
        }

        // Starts as true so that, if reading the setting fails, the finally block switches screen
        // updating back on instead of leaving it off.
        bool originalScreenUpdating = true;

        try
        {
            originalScreenUpdating = (bool)app.ScreenUpdating;
            app.ScreenUpdating = false;
        }
        catch
        {
            // Keep original value for later restoration.
        }

        try
        {
            ForceToOutcomeRenderer.Render(result, options, liveModel, targetWsObj);

            // In a new workbook, every sheet whose name does not start with "MC_" (ignoring case)
            // is deleted, so only the report sheets remain. The loop runs from the last index down
            // because deleting a sheet shifts the indexes after it, and alerts are off so Excel
            // asks no confirmation.
            if (options.NewWorkbook)
            {
                app.DisplayAlerts = false;
                int count = targetWsObj.Worksheets.Count;
                for (int i = count; i >= 1; i--)
                {
                    string? shName = targetWsObj.Worksheets[i].Name;
                    if (!(shName ?? "").StartsWith("MC_", System.StringComparison.OrdinalIgnoreCase))
                    {
                        targetWsObj.Worksheets[i].Delete();
                    }
                }
                app.DisplayAlerts = true;
            }

            Diagnostics.Log(
                "ForceToOutcomeCommand: Report rendered successfully.");
        }
        finally
        {
            // Restoring in finally keeps screen updates working even when rendering throws; a
            // failure while restoring is swallowed.
            try
            {
                app.ScreenUpdating = originalScreenUpdating;
            }
            catch
            {
                // Ignore if Excel is busy.
            }
        }
    }

    /// <summary>
    /// Get the live model: apply the current input values from the first
    /// row of the calc range; otherwise fall back to a refreshed clone,
    /// and finally to the stored model.
    /// </summary>
    private static DecisionTreeModel GetLiveModel(
        TreeInteractionManager manager,
        DecisionTreeModel model)
    {
        // Approach 1: Try to read CalcInputMap + calc range values
        try
        {
            // This first approach needs the active sheet name, its input map and an open workbook;
            // if any of them is missing, it falls through to the clone approach.
            string? sheetName = manager.ActiveSheetName;
            if (sheetName != null)
            {
                CalcInputMap? inputMap = manager.GetCalcInputMap(sheetName);
                if (inputMap != null)
                {
                    string calcRangeName = CalcSheetWriter.GetCalcRangeName(sheetName);
                    dynamic app = ExcelDnaUtil.Application;
                    dynamic? workbook = app.ActiveWorkbook;

                    if (workbook != null)
                    {
                        // The named range is looked up by a name derived from the sheet; if the
                        // name does not exist, the COM call throws and the catch below moves on to
                        // the next approach.
                        dynamic calcRange = workbook.Names.Item(calcRangeName).RefersToRange;
                        object[,]? calcGrid = ExcelHelper.Value2Grid(calcRange.Value2);

                        if (calcGrid != null)
                        {
                            // Only the first row of the 1-based grid is read, one input per
                            // column. Double cells are used directly and text is parsed with the
                            // invariant culture, so "1.5" parses but "1,5" does not; any other
                            // cell leaves its input at 0.
                            int colCount = calcGrid.GetLength(1);
                            double[] calcInputs = new double[colCount];

                            for (int c = 0; c < colCount; c++)
                            {
                                object rv = calcGrid[1, c + 1];
                                if (rv is double d) { calcInputs[c] = d; continue; }
                                if (calcGrid[1, c + 1] != null &&
                                    double.TryParse(
                                        calcGrid[1, c + 1].ToString(),
                                        System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture,
                                        out double parsed))
                                {
                                    calcInputs[c] = parsed;
                                }
                            }

                            // A grid with no columns gives no inputs, so control falls through to
                            // the clone approach.
                            if (calcInputs.Length > 0)
                            {
                                DecisionTreeModel liveModel =
                                    inputMap.ApplyInputs(model, calcInputs);
                                Diagnostics.Log(
                                    "ForceToOutcomeCommand: Live model from " +
                                    $"CalcInputMap ({colCount} inputs).");
                                return liveModel;
                            }
                        }
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            Diagnostics.Log(
                $"ForceToOutcomeCommand: CalcInputMap approach failed: {ex.Message}");
        }

        // Approach 2: Deep-clone via JSON, then refresh linked values on
        // the clone.
        try
        {
            // The JSON round trip yields a separate copy, so refreshing linked cell values changes
            // the clone and not the stored model.
            string json = model.ToJson();
            DecisionTreeModel fresh = DecisionTreeModel.FromJson(json);
            var cellRefResolver = new CellReferenceResolver();
            SensitivityCommand.RefreshLinkedValues(fresh, cellRefResolver);
            Diagnostics.Log(
                "ForceToOutcomeCommand: Live model from RefreshLinkedValues.");
            return fresh;
        }
        catch (System.Exception ex)
        {
            Diagnostics.Log(
                $"ForceToOutcomeCommand: RefreshLinkedValues failed: {ex.Message}");
        }

        // Last resort: the stored model is returned unchanged, which Execute reports as "static".
        Diagnostics.Log(
            "ForceToOutcomeCommand: WARNING — using stale model from _MC_Store.");
        return model;
    }
}
