/*
 * Excel commands that build, re-render, import and analyse decision trees, plus headless variants
 * that skip dialogs so automation can call them through Application.Run. Most commands read shared
 * state from TreeInteractionManager.Instance, which holds the active model, worksheet and sheet
 * name, and tree JSON is saved and loaded through TreeJsonStore. The render paths follow one
 * sequence: load or build a DecisionTreeModel, get a rollback result, then pass both to
 * RenderTreeOnNamedSheet. Each command body catches exceptions and logs them through
 * Diagnostics.Log, so a failure shows up in the log rather than as an Excel error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.Ui;

namespace MelvaNia.ExcelAddIn
{
    public static partial class Functions
    {
        /// <summary>Test helper: generate risk profile without dialog, log payoffs for each series</summary>
        [ExcelCommand(Name = "MC_TestRiskProfile", Description = "MelvaNia: Generate risk profile without dialog (test helper).")]
        public static void MC_TestRiskProfile()
        {
            try
            {
                // Without an active model the helper logs and returns, so no profiles are
                // generated and nothing is rendered.
                var model = TreeInteractionManager.Instance.ActiveModel;
                if (model == null) { Diagnostics.Log("MC_TestRiskProfile: No active model."); return; }
                // CompileWithMap returns a pair, and only the compiled root is used here; the map
                // is discarded.
                var (root, _) = model.CompileWithMap();
                var generator = new MelvaNia.Core.RiskProfileGenerator();

                Dictionary<string, MelvaNia.Core.RiskProfile> profiles;
                // A decision root gets one series per option from GeneratePerOption. Any other
                // root type gets a single series labelled "Entire Model", built from the whole
                // subtree.
                if (root is MelvaNia.Core.DecisionNode)
                    profiles = generator.GeneratePerOption(root);
                else
                    profiles = new Dictionary<string, MelvaNia.Core.RiskProfile> { { "Entire Model", generator.GenerateForSubtree(root) } };

                // Each dictionary entry is deconstructed into its key, which is the series label,
                // and its value, which is the profile.
                foreach (var (label, profile) in profiles)
                {
                    Diagnostics.Log($"MC_TestRiskProfile: Series '{label}' — " +
                        $"EV={profile.ExpectedValue:N2}, Min={profile.Minimum:N2}, Max={profile.Maximum:N2}, " +
                        $"StdDev={profile.StandardDeviation:N2}, Outcomes={profile.Entries.Count}");
                    // Probabilities use the P4 format, so 0.41 is logged as a percentage with four
                    // decimals.
                    foreach (var entry in profile.Entries)
                        Diagnostics.Log($"  Payoff={entry.Payoff:N2}, Prob={entry.Probability:P4}");
                }
                
                // A null model name falls back to "Untitled" before it is passed to the renderer.
                string modelName = model.Settings.ModelName ?? "Untitled";
                var cmd = new RiskProfileCommand();
                // "Entire Model" is passed as the scope label even when the profiles are per
                // option. All three outputs are switched on, matching what the dialog-driven
                // command can produce.
                cmd.RenderResults(profiles, modelName, "Entire Model", 
                    includeData: true, includeBars: true, includeCurve: true);
                
                // Outcome counts are summed across every series. For example, two series with 3
                // and 4 entries log 7 outcomes.
                int total = profiles.Values.Sum(p => p.Entries.Count);
                Diagnostics.Log($"MC_TestRiskProfile: Done — {profiles.Count} series, {total} outcomes.");
            }
            catch (Exception ex) { Diagnostics.Log($"MC_TestRiskProfile failed: {ex}"); }
        }

        [ExcelCommand(Name = "MC_CreateOilTree", Description = "MelvaNia: Create the Oil example decision tree.")]
        public static void MC_CreateOilTree()
        {
            try
            {
                // The model is saved to the workbook before rendering, so MC_RenderTree can later
                // rebuild the tree from the stored JSON. Like a new tree, the example gets a new
                // tree sheet, and is stored under the name it is drawn on.
                var model = BuildOilTreeModel();
                // The sheet name is chosen once and reused for both the save and the render. If
                // they differed, MC_RenderStoredTree could not find the JSON for the drawn sheet.
                string sheetName = TreeJsonStore.GetNextTreeSheetName(ExcelDnaUtil.Application.ActiveWorkbook);
                TreeJsonStore.SaveToActiveWorkbook(sheetName, model.ToJson());

                // Unlike the re-render commands, this path does not try a live rollback; the
                // expected value comes only from compiling the freshly built model.
                var rollback = model.Compile().Rollback();
                RenderTreeOnNamedSheet(model, rollback, sheetName);

                dynamic app = ExcelDnaUtil.Application;
                // N0 drops the decimals, so an EV of 20000.4 shows as 20,000 in the status bar.
                app.StatusBar = $"MelvaNia: Oil tree created (EV={rollback.ExpectedValue:N0}).";
            }
            catch (Exception ex)
            {
                Diagnostics.Log($"MC_CreateOilTree failed: {ex}");
            }
        }

        /// <summary>
        /// The example has a test decision at the root, then drill decisions, then oil-found chance
        /// nodes. Money values sit on options and branches, while every terminal carries 0.
        /// </summary>
        private static DecisionTreeModel BuildOilTreeModel()
        {
            // The root id "1" must match the id of the first decision node added below, or the
            // model has no valid root.
            var model = new DecisionTreeModel(rootId: "1");
            model.Settings.ModelName = "Oil";

            // Testing costs 10000 and leads to the test-result chance node. Not testing is free
            // and goes straight to drill decision "3".
            model.AddOrUpdate(new DecisionNodeDefinition(
                Id: "1",
                Name: "Test Decision",
                Options: new[]
                {
                    new DecisionOptionDefinition("Test", ChildId: "2", Value: -10000.0),
                    new DecisionOptionDefinition("Don't Test", ChildId: "3", Value: 0.0),
                }));

            // The three result probabilities sum to 1.00 (0.41 + 0.35 + 0.24). Each result leads
            // to its own drill decision, "4", "5" or "6".
            model.AddOrUpdate(new ChanceNodeDefinition(
                Id: "2",
                Name: "Test Results",
                Branches: new[]
                {
                    new ChanceBranchDefinition("No Structure", Probability: 0.41, ChildId: "4", Value: 0.0),
                    new ChanceBranchDefinition("Open Structure", Probability: 0.35, ChildId: "5", Value: 0.0),
                    new ChanceBranchDefinition("Closed Structure", Probability: 0.24, ChildId: "6", Value: 0.0),
                }));

            // This drill decision is reached without testing. Its Drill option leads to oil-found
            // node "22", and Don't Drill leads to terminal "26".
            model.AddOrUpdate(new DecisionNodeDefinition(
                Id: "3",
                Name: "Drill Decision",
                Options: new[]
                {
                    new DecisionOptionDefinition("Drill", ChildId: "22", Value: -70000.0),
                    new DecisionOptionDefinition("Don't Drill", ChildId: "26", Value: 0.0),
                }));

            // Nodes "4", "5" and "6" share one shape: Drill costs 70000 and leads to an oil-found
            // chance node, while Don't Drill leads to a zero-value terminal.
            model.AddOrUpdate(new DecisionNodeDefinition(
                Id: "4",
                Name: "Drill Decision",
                Options: new[]
                {
                    new DecisionOptionDefinition("Drill", ChildId: "7", Value: -70000.0),
                    new DecisionOptionDefinition("Don't Drill", ChildId: "8", Value: 0.0),
                }));

            model.AddOrUpdate(new DecisionNodeDefinition(
                Id: "5",
                Name: "Drill Decision",
                Options: new[]
                {
                    new DecisionOptionDefinition("Drill", ChildId: "12", Value: -70000.0),
                    new DecisionOptionDefinition("Don't Drill", ChildId: "16", Value: 0.0),
                }));

            model.AddOrUpdate(new DecisionNodeDefinition(
                Id: "6",
                Name: "Drill Decision",
                Options: new[]
                {
                    new DecisionOptionDefinition("Drill", ChildId: "17", Value: -70000.0),
                    new DecisionOptionDefinition("Don't Drill", ChildId: "21", Value: 0.0),
                }));

            // Each oil-found node pays 0, 120000 or 270000 on its Dry, Wet and Soaking branches.
            // Only the probabilities change from node to node, and here they sum to 1.00 (0.73 +
            // 0.22 + 0.05).
            model.AddOrUpdate(new ChanceNodeDefinition(
                Id: "7",
                Name: "Oil Found",
                Branches: new[]
                {
                    new ChanceBranchDefinition("Dry", Probability: 0.73, ChildId: "9", Value: 0.0),
                    new ChanceBranchDefinition("Wet", Probability: 0.22, ChildId: "10", Value: 120000.0),
                    new ChanceBranchDefinition("Soaking", Probability: 0.05, ChildId: "11", Value: 270000.0),
                }));

            // The terminals are zero because the payoffs are already carried on the branches that
            // lead to them.
            model.AddOrUpdate(new TerminalNodeDefinition("9", "Dry", Value: 0.0));
            model.AddOrUpdate(new TerminalNodeDefinition("10", "Wet", Value: 0.0));
            model.AddOrUpdate(new TerminalNodeDefinition("11", "Soaking", Value: 0.0));
            model.AddOrUpdate(new TerminalNodeDefinition("8", "Don't Drill", Value: 0.0));

            // After an open-structure result the probabilities are 0.43, 0.34 and 0.23, which also
            // sum to 1.00.
            model.AddOrUpdate(new ChanceNodeDefinition(
                Id: "12",
                Name: "Oil Found",
                Branches: new[]
                {
                    new ChanceBranchDefinition("Dry", Probability: 0.43, ChildId: "13", Value: 0.0),
                    new ChanceBranchDefinition("Wet", Probability: 0.34, ChildId: "14", Value: 120000.0),
                    new ChanceBranchDefinition("Soaking", Probability: 0.23, ChildId: "15", Value: 270000.0),
                }));

            model.AddOrUpdate(new TerminalNodeDefinition("13", "Dry", Value: 0.0));
            model.AddOrUpdate(new TerminalNodeDefinition("14", "Wet", Value: 0.0));
            model.AddOrUpdate(new TerminalNodeDefinition("15", "Soaking", Value: 0.0));
            model.AddOrUpdate(new TerminalNodeDefinition("16", "Don't Drill", Value: 0.0));

            // After a closed-structure result the probabilities shift towards Soaking (0.21, 0.37,
            // 0.42), which sum to 1.00.
            model.AddOrUpdate(new ChanceNodeDefinition(
                Id: "17",
                Name: "Oil Found",
                Branches: new[]
                {
                    new ChanceBranchDefinition("Dry", Probability: 0.21, ChildId: "18", Value: 0.0),
                    new ChanceBranchDefinition("Wet", Probability: 0.37, ChildId: "19", Value: 120000.0),
                    new ChanceBranchDefinition("Soaking", Probability: 0.42, ChildId: "20", Value: 270000.0),
                }));

            model.AddOrUpdate(new TerminalNodeDefinition("18", "Dry", Value: 0.0));
            model.AddOrUpdate(new TerminalNodeDefinition("19", "Wet", Value: 0.0));
            model.AddOrUpdate(new TerminalNodeDefinition("20", "Soaking", Value: 0.0));
            model.AddOrUpdate(new TerminalNodeDefinition("21", "Don't Drill", Value: 0.0));

            // These are the untested probabilities. Weighting the branch values gives 0.30 ×
            // 120000 + 0.20 × 270000 = 90000, against the Drill option value of −70000.
            model.AddOrUpdate(new ChanceNodeDefinition(
                Id: "22",
                Name: "Oil Found",
                Branches: new[]
                {
                    new ChanceBranchDefinition("Dry", Probability: 0.50, ChildId: "23", Value: 0.0),
                    new ChanceBranchDefinition("Wet", Probability: 0.30, ChildId: "24", Value: 120000.0),
                    new ChanceBranchDefinition("Soaking", Probability: 0.20, ChildId: "25", Value: 270000.0),
                }));

            model.AddOrUpdate(new TerminalNodeDefinition("23", "Dry", Value: 0.0));
            model.AddOrUpdate(new TerminalNodeDefinition("24", "Wet", Value: 0.0));
            model.AddOrUpdate(new TerminalNodeDefinition("25", "Soaking", Value: 0.0));
            model.AddOrUpdate(new TerminalNodeDefinition("26", "Don't Drill", Value: 0.0));

            return model;
        }

        [ExcelCommand(Name = "MC_RenderTree", Description = "MelvaNia: Re-render the tree from stored JSON.")]
        public static void MC_RenderTree()
        {
            try
            {
                // Loads the JSON stored in the active workbook. Null or whitespace is treated as
                // no stored tree, and the command logs and returns.
                var json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json))
                {
                    Diagnostics.Log("MC_RenderTree: No JSON found in workbook.");
                    return;
                }

                var model = DecisionTreeModel.FromJson(json);
                // The tree manager's active sheet name may be null. In that case no live rollback
                // is tried, and a null sheet name is passed to the renderer.
                var rendered = TreeInteractionManager.Instance.ActiveSheetName;
                // A live rollback result is preferred. If it returns null, or there is no sheet
                // name, the rollback is computed from the compiled model instead.
                var rollback = (rendered != null ? ComputeLiveRollbackResult(model, rendered) : null)
                    ?? model.Compile().Rollback();
                RenderTreeOnNamedSheet(model, rollback, sheetName: rendered);
                dynamic app = ExcelDnaUtil.Application;
                app.StatusBar = $"MelvaNia: Tree re-rendered (EV={rollback.ExpectedValue:N0}).";
            }
            catch (Exception ex)
            {
                Diagnostics.Log($"MC_RenderTree failed: {ex}");
            }
        }
        
        /// <summary>Robot/test helper: render a stored tree by sheet name, headless — no UI, no popups.
        /// Call via UiAutomation: Application.Run("MC_RenderStoredTree", "<sheet name>")</summary>
        [ExcelCommand(Name = "MC_RenderStoredTree", Description = "MelvaNia: Render a stored tree by sheet name (headless).")]
        public static void MC_RenderStoredTree(string sheetName)
        {
            try
            {
                // A blank sheet name is rejected before any lookup, because the stored JSON is
                // looked up by that name.
                if (string.IsNullOrWhiteSpace(sheetName))
                {
                    Diagnostics.Log("MC_RenderStoredTree: no sheet name supplied.");
                    return;
                }
                // Loads the JSON stored for this sheet name rather than for the active workbook,
                // so any stored tree can be rendered without activating its sheet.
                var json = TreeJsonStore.TryLoadForSheet(sheetName);
                if (string.IsNullOrWhiteSpace(json))
                {
                    Diagnostics.Log($"MC_RenderStoredTree: no stored JSON for sheet '{sheetName}'.");
                    return;
                }

                var model = DecisionTreeModel.FromJson(json);
                // This uses the same fallback as MC_RenderTree: the live rollback for the named
                // sheet first, then the compiled model.
                var rollback = ComputeLiveRollbackResult(model, sheetName) ?? model.Compile().Rollback();
                RenderTreeOnNamedSheet(model, rollback, sheetName: sheetName);
                dynamic app = ExcelDnaUtil.Application;
                app.StatusBar = $"MelvaNia: Rendered '{sheetName}' (EV={rollback.ExpectedValue:N0}).";
            }
            catch (Exception ex)
            {
                Diagnostics.Log($"MC_RenderStoredTree failed: {ex}");
            }
        }

        /// <summary>Import a PrecisionTree workbook by file path, headless.
        /// Call via UiAutomation: Application.Run("MC_ImportPrecisionTree_Auto", "<path>")</summary>
        [ExcelCommand(Name = "MC_ImportPrecisionTree_Auto", Description = "MelvaNia: Import a PrecisionTree workbook by file path (headless).")]
        public static void MC_ImportPrecisionTree_Auto(string filePath)
        {
            try
            {
                // A blank path is logged and ignored. All other handling of the path, including a
                // missing file, is left to ImportPrecisionTreeCommand and the catch below.
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    Diagnostics.Log("MC_ImportPrecisionTree_Auto: no file path supplied.");
                    return;
                }
                new ImportPrecisionTreeCommand().Execute(filePath);
            }
            catch (Exception ex)
            {
                Diagnostics.Log($"MC_ImportPrecisionTree_Auto failed: {ex}");
            }
        }

        [ExcelCommand(Name = "MC_RiskProfile", Description = "MelvaNia: Generate risk profile for the active tree.")]
        public static void MC_RiskProfile()
        {
            try
            {
                // This is the dialog-driven counterpart of MC_TestRiskProfile; everything from
                // choosing the tree onward happens inside RiskProfileCommand.Execute.
                var command = new RiskProfileCommand();
                command.Execute();
            }
            catch (Exception ex)
            {
                Diagnostics.Log($"MC_RiskProfile failed: {ex}");
            }
        }

        [ExcelCommand(Name = "MC_PolicySuggestion", Description = "MelvaNia: Generate policy suggestion for the active tree.")]
        public static void MC_PolicySuggestion()
        {
            try
            {
                var command = new PolicySuggestionCommand();
                command.Execute();
            }
            catch (Exception ex)
            {
                Diagnostics.Log($"MC_PolicySuggestion failed: {ex}");
            }
        }

        [ExcelCommand(Name = "MC_PolicySuggestion_Auto", Description = "MelvaNia: Generate policy suggestion (no dialog, all options, same workbook).")]
        public static void MC_PolicySuggestion_Auto()
        {
            try
            {
                // ExecuteAuto is static and needs no command instance, unlike the dialog path in
                // MC_PolicySuggestion.
                PolicySuggestionCommand.ExecuteAuto();
            }
            catch (Exception ex)
            {
                Diagnostics.Log($"MC_PolicySuggestion_Auto failed: {ex}");
            }
        }

        [ExcelCommand(Name = "MC_SensitivityAnalysis", Description = "MelvaNia: Run sensitivity analysis on the active tree.")]
        public static void MC_SensitivityAnalysis()
        {
            try
            {
                var tim = TreeInteractionManager.Instance;
                var model = tim.ActiveModel;
                // This is the interactive command, so a missing model is reported in a message box
                // rather than only in the log.
                if (model == null)
                {
                    MessageBox.Show("No active tree. Create or open a decision tree first.",
                        "MelvaNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Get current sheet name for auto-detection
                string? sheetName = null;
                // Exceptions from the dynamic worksheet access are swallowed, leaving sheetName
                // null so the application-level lookup below can try next.
                try { sheetName = (string?)((dynamic?)tim.ActiveWorksheet)?.Name; } catch { }
                if (sheetName == null)
                {
                    try
                    {
                        dynamic app = ExcelDnaUtil.Application;
                        // If this also fails, sheetName stays null and the dialog receives null.
                        sheetName = (string?)app.ActiveSheet?.Name;
                    }
                    catch { }
                }

                // Create the cell resolver
                var cellResolver = new CellReferenceResolver();

                // The callback is created before the dialog opens and handed to it as
                // activateSourceWorkbook.
                var onReturned = TreeRibbon.CreateActivateWorkbookCallback();

                // Cell lookup, selection monitoring and formula checks are passed in as delegates.
                // previousState is null, so the dialog always opens without earlier settings.
                var result = SensitivityInputDialog.ShowInputDialog(model, sheetName,
                    cellValueResolver: cellResolver.ResolveValue,
                    adjacentLabelResolver: cellResolver.GetAdjacentLabels,
                    selectionMonitor: TreeRibbon.StartSelectionMonitor,
                    cellToTreeParamResolver: TreeRibbon.ResolveCellToTreeParam,
                    previousState: null,
                    activateSourceWorkbook: onReturned,
                    cellHasFormulaChecker: TreeRibbon.CellHasFormula);
                // A null result means the dialog produced no selection, and nothing is run.
                if (result == null) return;

                // The two-way command runs only when the type is "TwoWay" and exactly two inputs
                // are selected. Every other case, including "TwoWay" with one or three inputs,
                // runs the one-way command over all selected inputs.
                if (result.AnalysisType == "TwoWay" && result.SelectedInputs.Count == 2)
                {
                    var cmd = new TwoWaySensitivityCommand();
                    cmd.Execute(result.SelectedInputs[0], result.SelectedInputs[1], result.OutputOptions);
                }
                else
                {
                    var cmd = new SensitivityCommand();
                    cmd.ExecuteWithInputs(result.SelectedInputs, result.OutputOptions);
                }
            }
            catch (Exception ex)
            {
                Diagnostics.Log($"MC_SensitivityAnalysis failed: {ex}");
            }
        }

        [ExcelCommand(Name = "MC_SensitivityAnalysis_Auto", Description = "MelvaNia: Run sensitivity analysis (sheets only, no popups).")]
        public static void MC_SensitivityAnalysis_Auto()
        {
            // This command only forwards to MC_TestSensitivity, so the two names behave the same.
            MC_TestSensitivity();
        }

        [ExcelCommand(Name = "MC_TestSensitivity", Description = "MelvaNia: Run sensitivity analysis (sheets only, no popups).")]
        public static void MC_TestSensitivity()
        {
            try
            {
                var model = TreeInteractionManager.Instance.ActiveModel;
                // A missing model, or a model with no inputs, returns silently here without a log
                // line, unlike MC_TwoWaySensitivity_Auto.
                if (model == null) return;
                var inputs = SensitivityAnalyzer.GetAllInputs(model);
                if (inputs.Count == 0) return;
                // SuppressChartPopups keeps the run headless. No output options are passed, so
                // ExecuteWithInputs uses its own defaults.
                var cmd = new SensitivityCommand { SuppressChartPopups = true };
                cmd.ExecuteWithInputs(inputs);
                Diagnostics.Log("MC_TestSensitivity: Completed sheet generation.");
            }
            catch (Exception ex) { Diagnostics.Log($"MC_TestSensitivity failed: {ex}"); }
        }

        [ExcelCommand(Name = "MC_TwoWaySensitivity_Auto", Description = "MelvaNia: Two-way sensitivity on the two most-sensitive inputs (no popups).")]
        public static void MC_TwoWaySensitivity_Auto()
        {
            try
            {
                var model = TreeInteractionManager.Instance.ActiveModel;
                // Both precondition failures are logged, and a model with fewer than two inputs
                // stops before any analysis runs.
                if (model == null) { Diagnostics.Log("MC_TwoWaySensitivity_Auto: no active model."); return; }
                var inputs = SensitivityAnalyzer.GetAllInputs(model);
                if (inputs.Count < 2) { Diagnostics.Log($"MC_TwoWaySensitivity_Auto: need 2+ variable inputs, found {inputs.Count}."); return; }

                var analyzer = new SensitivityAnalyzer();
                // Pick the two inputs with the largest total one-way swing (ExpectedValue range).
                var top2 = inputs.Select(inp =>
                {
                    // Every input gets a full one-way analysis just for ranking, so the cost grows
                    // with the number of inputs.
                    var r = analyzer.AnalyzeOneWay(model, inp);
                    // Swing is the highest expected value minus the lowest. EVs of 10, 25 and 40
                    // give a swing of 30, and an input with no data points gets 0.
                    double swing = r.DataPoints.Count > 0
                        ? r.DataPoints.Max(p => p.ExpectedValue) - r.DataPoints.Min(p => p.ExpectedValue)
                        : 0.0;
                    // OrderByDescending is stable, so inputs with equal swing keep the order
                    // returned by GetAllInputs.
                    return (inp, swing);
                }).OrderByDescending(t => t.swing).ToList();

                // The two largest swings are used. The earlier check of two or more inputs
                // guarantees that top2[0] and top2[1] exist.
                new TwoWaySensitivityCommand().Execute(top2[0].inp, top2[1].inp, new SensitivityOutputOptions(true, true, true, true, true, false, false, true));
                // The log records both swings with two decimals, so the chosen pair can be checked
                // after the run.
                Diagnostics.Log($"MC_TwoWaySensitivity_Auto: top-2 inputs by swing ({top2[0].swing:N2}, {top2[1].swing:N2}).");
            }
            catch (Exception ex) { Diagnostics.Log($"MC_TwoWaySensitivity_Auto failed: {ex}"); }
        }
    }
}
