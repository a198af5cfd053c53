/*
 * These are the ribbon button handlers for the decision-tree add-in. Each one runs its feature and
 * catches exceptions so they don't escape into Excel. The analysis handlers first call
 * CheckExpired and stop if it returns true; the documentation, example-model and welcome handlers
 * skip that check. Sensitivity analysis works on the interaction manager's active model, while the
 * strategy table, find and statistics handlers rebuild a model from the tree JSON stored in the
 * active workbook. Failures appear in a message box titled for the feature, except in the welcome
 * handler, which only logs them.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using MelvaNia.Core;
using MelvaNia.Ui;
using MelvaNia.ExcelAddIn.Licensing;
using TreeNode = MelvaNia.Core.TreeNode;

namespace MelvaNia.ExcelAddIn
{
    public sealed partial class TreeRibbon : ExcelRibbon
    {
        /// <summary>
        /// Gets the active model and a sheet name, then shows the input dialog with callbacks that
        /// reach into the workbook. It saves the dialog's state, checks the trial size cap and
        /// dispatches to the two-way or one-way command.
        /// </summary>
        public void OnSensitivityAnalysis(IRibbonControl control)
        {
            if (CheckExpired()) return;
            try
            {
                var mgr = TreeInteractionManager.Instance;
                var model = mgr.ActiveModel;
                if (model == null)
                {
                    MessageBox.Show(
                        "No active tree. Create or open a decision tree first.",
                        "MelvaNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Determine sheet name from active worksheet
                string? sheetName = null;
                // Both lookups use late binding, and their exceptions are swallowed. A failure
                // here leaves sheetName null so Excel's active sheet is tried next. If both fail,
                // the dialog receives null.
                try { sheetName = (string?)((dynamic?)mgr.ActiveWorksheet)?.Name; } catch { }
                if (sheetName == null)
                {
                    try { sheetName = (string?)((dynamic)ExcelDnaUtil.Application).ActiveSheet?.Name; } catch { }
                }

                // Resolve cell refs so the dialog sees actual values
                var cellResolver = new CellReferenceResolver();

                // Load dialog state before showing
                var initialState = SensitivitySettingsStore.TryLoad();

                // The delegates let the dialog read cell values and adjacent labels, follow
                // selection, map cells to tree parameters, reactivate the source workbook and
                // detect formulas, all without holding Excel objects itself.
                var dialog = SensitivityInputDialog.ShowInputDialog(
                    model,
                    sheetName,
                    owner: null,
                    cellValueResolver: (string addr) => cellResolver.ResolveValue(addr),
                    adjacentLabelResolver: (string addr) => cellResolver.GetAdjacentLabels(addr),
                    selectionMonitor: StartSelectionMonitor,
                    cellToTreeParamResolver: ResolveCellToTreeParam,
                    previousState: initialState,
                    activateSourceWorkbook: CreateActivateWorkbookCallback(),
                    cellHasFormulaChecker: CellHasFormula);

                // A null dialog means the user cancelled, so no state is saved and nothing runs.
                if (dialog == null) return;

                // Save dialog state for next time
                SensitivitySettingsStore.Save(dialog.DialogState);

                var inputs = dialog.SelectedInputs;
                var outputOpts = dialog.OutputOptions;

                // Two-way runs only for the "TwoWay" type with exactly two inputs. A "TwoWay"
                // choice with three inputs falls through to the one-way command with all three.
                if (dialog.AnalysisType == "TwoWay" && inputs.Count == 2)
                {
                    // A false result from the cap check ends the handler here with no message
                    // shown by this method.
                    if (!TrialSizeCaps.CanRunSensitivity(inputs.Count, null)) return;
                    var cmd = new TwoWaySensitivityCommand();
                    cmd.Execute(inputs[0], inputs[1], outputOpts);
                }
                else
                {
                    if (!TrialSizeCaps.CanRunSensitivity(inputs.Count, null)) return;
                    var cmd = new SensitivityCommand();
                    cmd.ExecuteWithInputs(inputs, outputOpts);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "MelvaNia Sensitivity Analysis");
            }
        }

        public void OnAppendTree(IRibbonControl control)
        {
            if (CheckExpired()) return;
            try
            {
                var cmd = new AppendTreeCommand();
                cmd.Execute();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "MelvaNia Append Tree");
            }
        }

        /// <summary>
        /// Reloads the tree from workbook JSON and asks where to place the report. It then compiles
        /// the tree once and feeds that same compiled tree to both the strategy and risk-return
        /// analyzers before exporting. A missing model name becomes "Untitled".
        /// </summary>
        public void OnStrategyTable(IRibbonControl control)
        {
            if (CheckExpired()) return;
            try
            {
                string? json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json))
                {
                    MessageBox.Show("No decision tree found in this workbook.", "MelvaNia Strategy Table");
                    return;
                }

                DecisionTreeModel model = DecisionTreeModel.FromJson(json);
                string modelName = model.Settings.ModelName ?? "Untitled";
                bool currentInNewWb = AppSettingsStore.Current.PlaceReportsInNewWorkbook;
                // A null result is a cancel. Compilation and analysis happen only after this, so
                // cancelling skips all analysis work.
                var dialogResult = StrategyTableDialog.ShowStrategyTableDialog(modelName, currentInNewWb);
                if (dialogResult == null) return;

                TreeNode compiled = model.Compile();
                var strategyAnalyzer = new StrategyAnalyzer();
                StrategyTable table = strategyAnalyzer.Analyze(compiled);
                var riskReturn = new RiskReturnAnalyzer().Analyze(compiled);
                var cmd = new ExportStrategyTableCommand();
                cmd.Execute(table, riskReturn, modelName, dialogResult.PlaceInNewWorkbook);
                // The status text reports the number of strategies and the number of frontier
                // points just exported.
                TrySetStatusBar(Resources.Strings.Format(
                    "Status.StrategyTableExportedFormat", table.Strategies.Count, riskReturn.Frontier.Count));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "MelvaNia Strategy Table");
            }
        }

        /// <summary>
        /// After the finder returns an identifier, looks for a shape on the active sheet named
        /// "MC_" plus that identifier and moves the view to it.
        /// </summary>
        public void OnFind(IRibbonControl control)
        {
            if (CheckExpired()) return;
            try
            {
                string? json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json))
                {
                    MessageBox.Show("No decision tree found in this workbook.", "MelvaNia Find");
                    return;
                }

                DecisionTreeModel model = DecisionTreeModel.FromJson(json);
                string? found = FindDialog.ShowFinder(model, owner: null);
                if (found != null)
                {
                    // Navigation failures are swallowed, and if no shape matches, the finder
                    // closes without any visible effect.
                    try
                    {
                        dynamic app = ExcelDnaUtil.Application;
                        dynamic? sheet = app.ActiveSheet;
                        string shapeName = "MC_" + found;
                        // The loop stops at the first shape whose name matches exactly.
                        foreach (dynamic shape in (System.Collections.IEnumerable)sheet!.Shapes)
                        {
                            if ((string)shape.Name == shapeName)
                            {
                                dynamic tlc = shape.TopLeftCell;
                                tlc.Select();
                                dynamic win = app.ActiveWindow;
                                // Scrolls so the target sits about three rows below the top and
                                // two columns right of the left edge, clamped to 1. For example, a
                                // cell at row 2, column 1 gives ScrollRow 1 and ScrollColumn 1.
                                win.ScrollRow = Math.Max(1, (int)tlc.Row - 3);
                                win.ScrollColumn = Math.Max(1, (int)tlc.Column - 2);
                                // Selecting the shape after the cell leaves the shape, not the
                                // cell, as the current selection.
                                shape.Select();
                                break;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "MelvaNia Find");
            }
        }

        /// <summary>
        /// Shows statistics even for trees that can't be analysed. Validation, compilation,
        /// rollback and EVPI are each optional, and any step that fails leaves its value null for
        /// the view.
        /// </summary>
        public void OnStatistics(IRibbonControl control)
        {
            if (CheckExpired()) return;
            try
            {
                string? json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json))
                {
                    MessageBox.Show("No decision tree found in this workbook.", "MelvaNia Statistics");
                    return;
                }

                DecisionTreeModel model = DecisionTreeModel.FromJson(json);
                RollbackResult? rollback = null;
                double? evpi = null;
                TreeNode? compiled = null;

                try
                {
                    // An invalid tree skips compilation, so all three results stay null. If
                    // Compile succeeds but Rollback throws, compiled is set but rollback stays
                    // null.
                    var validation = model.Validate();
                    if (validation.IsValid)
                    {
                        compiled = model.Compile();
                        rollback = compiled.Rollback();

                        // EVPI has its own catch so that a failure here keeps the rollback result
                        // already computed.
                        try
                        {
                            var voi = new ValueOfInformation();
                            evpi = voi.ComputeEVPI(compiled);
                        }
                        catch
                        {
                            // EVPI computation may fail for some tree structures
                        }
                    }
                }
                catch
                {
                    // Compilation/rollback may throw for invalid trees
                }

                StatisticsView.ShowStatistics(model, rollback, evpi, compiled, null);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "MelvaNia Statistics");
            }
        }

        /// <summary>
        /// Opens help with no owner window and without the expiry check, so it still works after
        /// expiry.
        /// </summary>
        public void OnDocumentation(IRibbonControl control)
        {
            Ui.Common.HelpLauncher.Open(null);
        }

        public void OnExampleModels(IRibbonControl control)
        {
            try
            {
                OpenExampleNavigator();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "MelvaNia — Example Models");
            }
        }

        public void OnWelcome(IRibbonControl control)
        {
            try
            {
                var lic = MelvaNia.ExcelAddIn.Licensing.LicenseGate.Current;
                bool isTrial = lic.IsTrial;
                // Converts days left into a trial day clamped to 1–15. For example, 10 days left
                // gives day 5, 15 or more gives day 1, and 0 or fewer gives day 15. Non-trial
                // licenses pass day 0.
                int daysLeft = lic.DaysLeft;
                // "Day N of 15" for trial, where day 1 = first day of the trial.
                int day = isTrial ? Math.Max(1, Math.Min(15, 15 - daysLeft)) : 0;
                MelvaNia.ExcelAddIn.Welcome.TrialWelcomeDialog.Show(
                    MelvaNia.Ui.DpiHelper.ExcelOwner, isTrial, day, daysLeft);
            }
            catch (Exception ex)
            {
                // Welcome failures are only logged, so the user sees no error dialog.
                Diagnostics.LogException(ex, "TreeRibbon.OnWelcome");
            }
        }
    }
}
