/*
 * Excel worksheet functions and ribbon commands that work on a decision tree stored as JSON in the
 * active workbook. Each entry point reloads that JSON, rebuilds the model with
 * DecisionTreeModel.FromJson, compiles it to a root node and hands the root to an engine: utility
 * rollback, strategy analysis, risk/return, Monte Carlo simulation or value of information.
 * Nothing is cached between calls, so every cell recalculation repeats the whole load, parse and
 * compile. The editing functions change the model in memory, save the JSON back, and then queue a
 * macro that rolls the tree back and redraws it. Worksheet functions report failures as "ERROR: "
 * text, while commands show a message box or write to the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn
{
    public static partial class Functions
    {
        // ══════════════════════════════════════════════════════════
        // Utility Functions (reads tree from workbook)
        // ══════════════════════════════════════════════════════════

        [ExcelFunction(Description = "MelvaNia: Utility rollback — returns certainty equivalent.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1017")]
        public static object MC_UtilityRollback(string utilityType, double riskTolerance)
        {
            // Any exception from loading, parsing, compiling or evaluating is caught at the bottom
            // and becomes an "ERROR: " string in the cell, so Excel never sees an unhandled
            // exception from this function.
            try
            {
                // A null, empty or whitespace-only result means no tree is saved in the active
                // workbook, and the cell then shows a text error.
                string json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json))
                    return "ERROR: No tree found.";

                var model = DecisionTreeModel.FromJson(json);
                // A risk tolerance of zero or less is replaced by 1.0, so -5 or 0 both evaluate as
                // 1.0. A positive value such as 250 is passed on unchanged.
                var uf = UtilityFunctionFactory.Create(new UtilityFunctionConfig
                {
                    FunctionType = utilityType,
                    RiskTolerance = riskTolerance > 0 ? riskTolerance : 1.0,
                    ShowCertaintyEquivalent = true
                });
                var root = model.Compile();
                var engine = new UtilityRollbackEngine();
                // The value this function returns, and shows in the status bar as CE, is
                // result.ExpectedValue from the utility rollback.
                var result = engine.Evaluate(root, uf);

                // Trigger render on main thread for post-function
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    // The queued delegate runs later in macro context on Excel's main thread,
                    // where sheet writes are allowed and which a worksheet function cannot reach
                    // during recalculation. By then this function has already returned, so a
                    // render failure can only be logged and never reaches the cell.
                    try
                    {
                        RenderTreeOnNamedSheet(model, result, null);
                        dynamic app = ExcelDnaUtil.Application;
                        // The Application object is used late-bound through dynamic. N2 formats
                        // the value with two decimals, so 1234.5 shows as 1,234.50.
                        app.StatusBar = $"MelvaNia: Utility rollback ({utilityType}, CE={result.ExpectedValue:N2}).";
                    }
                    catch (Exception ex)
                    {
                        Diagnostics.Log($"MC_UtilityRollback render: {ex}");
                    }
                });

                // The number is returned at once and does not wait for the queued render.
                return result.ExpectedValue;
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }
        // ══════════════════════════════════════════════════════════
        // Box 2: New Utility Formlas
        // ══════════════════════════════════════════════════════════

        [ExcelFunction(Description = "MelvaNia: Returns the certainty equivalent of the active tree.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1018")]
        public static object MC_GetCertaintyEquivalent(string utilityType, double riskTolerance)
        {
            // This runs the same utility rollback as MC_UtilityRollback but queues no render and
            // sets no status bar, so recalculating it changes nothing in the workbook.
            try
            {
                var json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json)) return "ERROR: No tree found.";
                var model = DecisionTreeModel.FromJson(json);
                // The same fallback applies here: a tolerance of zero or less becomes 1.0.
                // ShowCertaintyEquivalent is left at its default instead of being set to true.
                var uf = UtilityFunctionFactory.Create(new UtilityFunctionConfig { FunctionType = utilityType, RiskTolerance = riskTolerance > 0 ? riskTolerance : 1.0 });
                var root = model.Compile();
                var engine = new UtilityRollbackEngine();
                var result = engine.Evaluate(root, uf);
                return result.ExpectedValue;
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }

        [ExcelFunction(Description = "MelvaNia: Returns the number of possible strategies.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1019")]
        public static object MC_GetStrategyCount()
        {
            try
            {
                var json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json)) return "ERROR: No tree found.";
                // The model is only needed to produce the compiled root, so FromJson and Compile
                // are chained and the model is not kept.
                var root = DecisionTreeModel.FromJson(json).Compile();
                var analyzer = new StrategyAnalyzer();
                var table = analyzer.Analyze(root);
                return table.StrategyCount;
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }

        [ExcelFunction(Description = "MelvaNia: Returns the EV of the optimal strategy.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1020")]
        public static object MC_GetOptimalStrategyEV()
        {
            try
            {
                var json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json)) return "ERROR: No tree found.";
                var root = DecisionTreeModel.FromJson(json).Compile();
                var analyzer = new StrategyAnalyzer();
                var table = analyzer.Analyze(root);
                // When the analyzer reports no optimal strategy, the null falls through to 0, so a
                // cell showing 0 can mean either no optimal strategy or an optimal EV of exactly
                // 0.
                return table.OptimalStrategy?.ExpectedValue ?? 0;
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }

        [ExcelFunction(Description = "MelvaNia: Returns the EV of a strategy by index.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1021")]
        public static object MC_GetStrategyEV(double strategyIndex)
        {
            try
            {
                var json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json)) return "ERROR: No tree found.";
                var root = DecisionTreeModel.FromJson(json).Compile();
                var analyzer = new StrategyAnalyzer();
                var table = analyzer.Analyze(root);
                // The cast truncates toward zero, so 2.9 selects strategy 2 and -0.5 becomes 0.
                // Indices are zero-based; with 4 strategies the valid range shown in the message
                // is 0-3.
                int idx = (int)strategyIndex;
                if (idx < 0 || idx >= table.StrategyCount)
                    return $"ERROR: Index {idx} out of range (0-{table.StrategyCount - 1}).";
                return table.Strategies[idx].ExpectedValue;
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }

        [ExcelFunction(Description = "MelvaNia: Returns the choice at a decision point for a strategy.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1022")]
        public static object MC_GetStrategyChoice(double strategyIndex, string decisionName)
        {
            try
            {
                var json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json)) return "ERROR: No tree found.";
                var root = DecisionTreeModel.FromJson(json).Compile();
                var analyzer = new StrategyAnalyzer();
                var table = analyzer.Analyze(root);
                // The index is truncated and range-checked the same way as in MC_GetStrategyEV,
                // but the error text omits the valid range.
                int idx = (int)strategyIndex;
                if (idx < 0 || idx >= table.StrategyCount)
                    return $"ERROR: Index {idx} out of range.";
                // The decision name is looked up as a key in the strategy's Choices dictionary,
                // and the stored choice is returned as the cell value.
                if (table.Strategies[idx].Choices.TryGetValue(decisionName, out var choice))
                    return choice;
                return "ERROR: Decision '" + decisionName + "' not found.";
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }

        /// <summary>
        /// A command has no cell to return to, so problems are reported in message boxes instead of
        /// "ERROR: " strings.
        /// </summary>
        [ExcelCommand(Name = "MC_ExportStrategyTable", Description = "MelvaNia: Export strategy table to MC_StrategyTable sheet.")]
        public static void MC_ExportStrategyTable()
        {
            try
            {
                // Use the active workbook (called from ribbon, so it's the user's workbook)
                var json = TreeJsonStore.TryLoadFromActiveWorkbook();

                if (string.IsNullOrWhiteSpace(json))
                {
                    System.Windows.Forms.MessageBox.Show("No decision tree found in this workbook.", "MelvaNia Strategy Table");
                    return;
                }

                var model = DecisionTreeModel.FromJson(json);
                var root = model.Compile();
                var analyzer = new StrategyAnalyzer();
                var table = analyzer.Analyze(root);
                // The risk/return analysis runs on the same compiled root, so the exported table
                // and its risk figures describe the same tree.
                var riskReturn = new RiskReturnAnalyzer().Analyze(root);

                var cmd = new ExportStrategyTableCommand();
                // A model without a name is exported as "Untitled". The last argument comes from
                // the application settings and is passed through as the choice of placing the
                // report in a new workbook.
                cmd.Execute(table, riskReturn, model.Settings.ModelName ?? "Untitled",
                    AppSettingsStore.Current.PlaceReportsInNewWorkbook);
                Diagnostics.Log($"MC_ExportStrategyTable: Exported {table.StrategyCount} strategies.");
            }
            catch (Exception ex)
            {
                // Any failure, including a parse error in the stored JSON, is shown to the user in
                // a message box.
                System.Windows.Forms.MessageBox.Show(ex.Message, "MelvaNia Strategy Table Export");
            }
        }

        /// <summary>
        /// This variant shows no UI at all. A missing tree returns silently, the export always
        /// passes false for the new-workbook flag, and failures only reach the log.
        /// </summary>
        [ExcelCommand(Name = "MC_ExportStrategyTable_Auto", Description = "MelvaNia: Export strategy table to same workbook (no dialog).")]
        public static void MC_ExportStrategyTable_Auto()
        {
            try
            {
                string json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json)) return;

                var model = DecisionTreeModel.FromJson(json);
                var root = model.Compile();
                var analyzer = new StrategyAnalyzer();
                var table = analyzer.Analyze(root);
                var riskReturn = new RiskReturnAnalyzer().Analyze(root);

                var cmd = new ExportStrategyTableCommand();
                cmd.Execute(table, riskReturn, model.Settings.ModelName ?? "Untitled", false);
                Diagnostics.Log($"MC_ExportStrategyTable_Auto: Exported {table.StrategyCount} strategies.");
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged here, while the render handlers elsewhere in this
                // class log the whole exception.
                Diagnostics.Log("MC_ExportStrategyTable_Auto failed: " + ex.Message);
            }
        }
        // ══════════════════════════════════════════════════════════
        // Tree Editing (reads/writes tree from workbook)
        // ══════════════════════════════════════════════════════════

        [ExcelFunction(Description = "MelvaNia: Find nodes by name pattern and/or type.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1023")]
        public static object MC_FindNodes(string namePattern, string nodeTypeFilter)
        {
            try
            {
                string json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json))
                    return "ERROR: No tree found.";

                var model = DecisionTreeModel.FromJson(json);
                var finder = new TreeFinder();
                // A null filter means the node type is not restricted; it stays null when
                // nodeTypeFilter is blank.
                NodeType? filter = null;
                if (!string.IsNullOrWhiteSpace(nodeTypeFilter))
                {
                    // The parse ignores case, so "chance" and "CHANCE" both give NodeType.Chance.
                    // Enum.TryParse also accepts numeric strings that fit the enum's underlying
                    // type.
                    if (Enum.TryParse<NodeType>(nodeTypeFilter, true, out var nt))
                        filter = nt;
                    else
                        return "ERROR: Invalid node type '" + nodeTypeFilter + "'. Use Decision, Chance, or Terminal.";
                }

                // A blank pattern is passed as null, not as an empty string.
                string? pattern = string.IsNullOrWhiteSpace(namePattern) ? null : namePattern;
                var ids = finder.FindNodes(model, pattern, filter);

                // Return as comma-separated string (1-D) so it always works
                if (ids.Count == 0) return "NONE";
                // The ids are joined into one text value, such as "N1,N4,N7", so the result fits
                // in a single cell. An empty result is returned as "NONE" just above.
                return string.Join(",", ids);
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message;
            }
        }


        [ExcelFunction(Description = "MelvaNia: Copy a subtree and paste onto a terminal node.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1024")]
        public static object MC_CopyPasteSubtree(string sourceNodeId, string targetTerminalId)
        {
            try
            {
                string json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json))
                    return "ERROR: No tree found.";

                var model = DecisionTreeModel.FromJson(json);
                var copier = new SubtreeCopier();
                // The third argument is built from the source id, so source "N3" gives "CpN3_".
                var subtree = copier.CopySubtree(model, sourceNodeId, "Cp" + sourceNodeId + "_");
                // The paste changes the in-memory model, which is then serialized and saved below.
                copier.PasteSubtree(model, targetTerminalId, subtree);

                // Save back
                TreeJsonStore.SaveToActiveWorkbook(model.ToJson());
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    try
                    {
                        // The redraw uses the plain Rollback of the edited model, not a utility
                        // rollback. The lambda captures this model instance, so it draws the same
                        // tree that was just saved.
                        var result = model.Compile().Rollback();
                        RenderTreeOnNamedSheet(model, result, null);
                    }
                    catch (Exception ex)
                    {
                        Diagnostics.Log($"MC_CopyPasteSubtree render: {ex}");
                    }
                });

                // "OK" means the edit was saved; the redraw has not happened yet when the cell
                // receives it.
                return "OK";
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }

        [ExcelFunction(Description = "MelvaNia: Collapse a subtree.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1025")]
        public static object MC_CollapseNode(string nodeId)
        {
            try
            {
                string json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json))
                    return "ERROR: No tree found.";

                var model = DecisionTreeModel.FromJson(json);
                var reducer = new TreeReducer();
                // The collapse changes the model in memory; the save, then the queued rollback and
                // redraw, follow in the same order as in MC_CopyPasteSubtree.
                reducer.CollapseSubtree(model, nodeId);

                TreeJsonStore.SaveToActiveWorkbook(model.ToJson());
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    try
                    {
                        var result = model.Compile().Rollback();
                        RenderTreeOnNamedSheet(model, result, null);
                    }
                    catch (Exception ex)
                    {
                        Diagnostics.Log($"MC_CollapseNode render: {ex}");
                    }
                });

                return "OK";
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }

        [ExcelFunction(Description = "MelvaNia: Expand a collapsed subtree.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1026")]
        public static object MC_ExpandNode(string nodeId)
        {
            try
            {
                string json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json))
                    return "ERROR: No tree found.";

                var model = DecisionTreeModel.FromJson(json);
                var reducer = new TreeReducer();
                // Expanding follows the same sequence as collapsing: change in memory, save the
                // JSON, then queue the redraw.
                reducer.ExpandSubtree(model, nodeId);

                TreeJsonStore.SaveToActiveWorkbook(model.ToJson());
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    try
                    {
                        var result = model.Compile().Rollback();
                        RenderTreeOnNamedSheet(model, result, null);
                    }
                    catch (Exception ex)
                    {
                        Diagnostics.Log($"MC_ExpandNode render: {ex}");
                    }
                });

                return "OK";
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }

        [ExcelFunction(Description = "MelvaNia: Check if a node is collapsed.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1027")]
        public static object MC_IsCollapsed(string nodeId)
        {
            try
            {
                string json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json))
                    return "ERROR: No tree found.";

                var model = DecisionTreeModel.FromJson(json);
                var reducer = new TreeReducer();
                // This only reads the collapsed state and returns it as a boolean to the cell; the
                // model is not saved.
                return reducer.IsCollapsed(model, nodeId);
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }
        // ══════════════════════════════════════════════════════════
        // Expression Evaluator
        // ══════════════════════════════════════════════════════════

        [ExcelFunction(Description = "MelvaNia: Evaluate a mathematical formula expression.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1028")]
        public static object MC_EvalFormula(
            string expression,
            [ExcelArgument(Description = "Optional: variable name")] object var1Name,
            [ExcelArgument(Description = "Optional: variable value")] object var1Value,
            [ExcelArgument(Description = "Optional: variable name")] object var2Name,
            [ExcelArgument(Description = "Optional: variable value")] object var2Value)
        {
            try
            {
                // Variable names match without regard to case, so a variable named "X" is found
                // when the expression uses "x".
                var variables = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

                // A variable is only registered when its name is non-blank text and its value is a
                // number; Excel passes numbers as double. Omitted or blank arguments fail these
                // type tests and are skipped. If both names are equal ignoring case, the second
                // value replaces the first.
                if (var1Name is string v1n && !string.IsNullOrWhiteSpace(v1n) && var1Value is double v1v)
                    variables[v1n] = v1v;
                if (var2Name is string v2n && !string.IsNullOrWhiteSpace(v2n) && var2Value is double v2v)
                    variables[v2n] = v2v;

                // The evaluator resolves each name through this callback. An unknown name throws
                // FormatException, which the outer catch turns into, for example, "ERROR: Unknown
                // variable: 'y'.".
                var evaluator = new ExpressionEvaluator(name =>
                {
                    if (variables.TryGetValue(name, out var val)) return val;
                    throw new FormatException($"Unknown variable: '{name}'.");
                });

                return evaluator.Evaluate(expression);
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }


        // ========================================================================
        // MC_Simulate — Tree Simulation command + UDFs
        // ========================================================================

        [ExcelCommand(Name = "MC_Simulate", Description = "MelvaNia: Run Monte Carlo simulation.")]
        public static void MC_Simulate()
        {
            try
            {
                // Use the active workbook (called from ribbon, so it's the user's workbook)
                var json = TreeJsonStore.TryLoadFromActiveWorkbook();

                if (string.IsNullOrWhiteSpace(json))
                {
                    System.Windows.Forms.MessageBox.Show("No decision tree found in this workbook.", "MelvaNia Simulation");
                    return;
                }

                var model = DecisionTreeModel.FromJson(json);
                var root = model.Compile();
                var engine = new TreeSimulationEngine();
                // The ribbon command always runs 10,000 iterations and passes no seed.
                var result = engine.Simulate(root, 10_000);
                var modelName = model.Settings.ModelName ?? "Untitled";
                // The raw payoffs go to the result view as an array. The export is passed as a
                // callback and only runs if the view invokes it, and it uses the same result
                // object that is shown.
                MelvaNia.Ui.SimulationResultView.ShowResults(result.RawResults.ToArray(),
                                $"Simulation — {modelName} ({result.Iterations:N0} iterations)",
                                null,
                                () => new ExportSimulationCommand().Execute(result, modelName));
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "MelvaNia Simulation");
            }
        }

        [ExcelFunction(Description = "MelvaNia: Simulate tree and return mean payoff.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1029")]
        public static object MC_SimulateMean(
            [ExcelArgument(Description = "Number of iterations (default 10000)")] object iterationsArg,
            [ExcelArgument(Description = "Random seed (optional)")] object seedArg)
        {
            try
            {
                string json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json))
                    return "ERROR: No tree found.";

                // The iteration count falls back to 10000 when the argument is omitted, not
                // numeric, or not positive. A fractional count is truncated, so 2500.7 gives 2500.
                int iterations = (iterationsArg is double t1 && t1 > 0) ? (int)t1 : 10000;
                // The seed is only set when the argument is numeric, and is truncated to an int;
                // otherwise null is passed.
                int? seed = seedArg is double t2 ? (int)t2 : null;

                var model = DecisionTreeModel.FromJson(json);
                var root = model.Compile();
                var engine = new TreeSimulationEngine();
                // Each of these simulation functions runs its own complete simulation on every
                // recalculation, and no results are shared between cells.
                var result = engine.Simulate(root, iterations, seed);

                return result.MeanEV;
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }

        [ExcelFunction(Description = "MelvaNia: Simulate tree and return standard deviation.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1030")]
        public static object MC_SimulateStdDev(
            [ExcelArgument(Description = "Number of iterations (default 10000)")] object iterationsArg,
            [ExcelArgument(Description = "Random seed (optional)")] object seedArg)
        {
            try
            {
                string json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json))
                    return "ERROR: No tree found.";

                int iterations = (iterationsArg is double t1 && t1 > 0) ? (int)t1 : 10000;
                int? seed = seedArg is double t2 ? (int)t2 : null;

                var model = DecisionTreeModel.FromJson(json);
                var root = model.Compile();
                var engine = new TreeSimulationEngine();
                var result = engine.Simulate(root, iterations, seed);

                return result.StandardDeviation;
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }

        [ExcelFunction(Description = "MelvaNia: Simulate tree and return a specific percentile.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1031")]
        public static object MC_SimulatePercentile(
            double percentile,
            [ExcelArgument(Description = "Number of iterations (default 10000)")] object iterationsArg,
            [ExcelArgument(Description = "Random seed (optional)")] object seedArg)
        {
            try
            {
                string json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json))
                    return "ERROR: No tree found.";

                int iterations = (iterationsArg is double t1 && t1 > 0) ? (int)t1 : 10000;
                int? seed = seedArg is double t2 ? (int)t2 : null;

                // The percentile is checked before simulating, so an out-of-range value such as
                // 120 costs no simulation run.
                if (percentile < 0 || percentile > 100)
                    return "ERROR: Percentile must be between 0 and 100.";

                var model = DecisionTreeModel.FromJson(json);
                var root = model.Compile();
                var engine = new TreeSimulationEngine();
                var result = engine.Simulate(root, iterations, seed);

                // The results are sorted ascending into a new array, and the percentile is read by
                // position from it.
                var sorted = result.RawResults.OrderBy(x => x).ToArray();
                // The index is the floor of p/100 × (n-1), with no interpolation. With 10,000
                // results, p = 95 gives 0.95 × 9999 = 9499.05, so index 9499; p = 0 gives 0 and p
                // = 100 gives 9999.
                int idx = (int)(percentile / 100.0 * (sorted.Length - 1));
                // The clamp keeps the index in bounds. With an empty result array, Math.Clamp
                // receives max -1 below min 0 and throws, which the catch returns as an "ERROR: "
                // string.
                idx = Math.Clamp(idx, 0, sorted.Length - 1);
                return sorted[idx];
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }



        // ========================================================================
        // MC_EVII — Expected Value of Imperfect Information
        // ========================================================================

        [ExcelFunction(Description = "MelvaNia: Compute EVII (Expected Value of Imperfect Information) for a test.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1032")]
        public static object MC_EVII(
            [ExcelArgument(Description = "Name of the target chance node")] string chanceNodeName,
            [ExcelArgument(Description = "Likelihood matrix P(signal|state) as a range (rows=states, cols=signals)")] object[,] likelihoodRange,
            [ExcelArgument(Description = "Cost of the test (default 0)")] object testCostArg)
        {
            try
            {
                // Load the tree
                string json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json))
                    return "ERROR: No decision tree found.";

                var model = DecisionTreeModel.FromJson(json);
                var root = model.Compile();

                // A missing or non-numeric test cost is treated as 0.
                double cost = testCostArg is double tc ? tc : 0;

                // Find the target chance node
                var targetNode = FindChanceNodeByName(root, chanceNodeName);
                // The chance node is found by a case-insensitive search of the compiled tree,
                // described at FindChanceNodeByName below.
                if (targetNode == null)
                    return $"ERROR: No chance node '{chanceNodeName}' found in the tree.";

                // Parse the likelihood matrix from the range
                int numStates = targetNode.Branches.Count;
                // Rows are states and columns are signals. For a chance node with 3 branches, a
                // 3×2 range gives 3 states and 2 signals, and any other row count is rejected.
                int numSignals = likelihoodRange.GetLength(1);

                if (likelihoodRange.GetLength(0) != numStates)
                    return $"ERROR: Likelihood range must have {numStates} rows (one per state), got {likelihoodRange.GetLength(0)}.";

                // State names come from the branches in their order, so row i of the range is
                // paired with branch i.
                string[] stateNames = targetNode.Branches.Select(b => b.Name).ToArray();
                // Signals have no names of their own and are labelled Signal1 to SignalN by
                // column.
                string[] signalNames = Enumerable.Range(1, numSignals).Select(i => $"Signal{i}").ToArray();
                double[,] likelihoodMatrix = new double[numStates, numSignals];

                for (int s = 0; s < numStates; s++)
                    for (int g = 0; g < numSignals; g++)
                    {
                        double val;
                        var cell = likelihoodRange[s, g];
                        // Every cell must be numeric, and a blank or text cell stops the parse.
                        // The row and column in the message count from 1 within the selected
                        // range, not the sheet.
                        if (cell is double d)
                            val = d;
                        else
                            return $"ERROR: Non-numeric value at row {s + 1}, column {g + 1}.";
                        likelihoodMatrix[s, g] = val;
                    }

                // The test is always named "Test", and the cost defaults to 0 as set above.
                var spec = new TestSpecification("Test", stateNames, signalNames, likelihoodMatrix, cost);
                // Any exception from Validate is caught below and returned as "ERROR: " plus its
                // message.
                spec.Validate();

                var evii = new ValueOfInformation();
                // The chance node's name is passed again here, next to the compiled root and the
                // specification built from that node's branches.
                var result = evii.ComputeEVII(root, spec, chanceNodeName);

                return result.EVII;
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }


        /// <summary>
        /// A depth-first, pre-order search that compares names case-insensitively. The node itself
        /// is checked first, then the children of chance branches or decision options in order, and
        /// the first match is returned. Any other node kind, such as a terminal, ends that path
        /// with null. The children of a matching node are not searched.
        /// </summary>
        private static ChanceNode? FindChanceNodeByName(TreeNode node, string name)
        {
            if (node is ChanceNode cn && string.Equals(cn.Name, name, StringComparison.OrdinalIgnoreCase))
                return cn;
            if (node is ChanceNode parentCn)
            {
                foreach (var b in parentCn.Branches)
                {
                    var found = FindChanceNodeByName(b.Child, name);
                    if (found != null) return found;
                }
            }
            else if (node is DecisionNode parentDn)
            {
                foreach (var o in parentDn.Options)
                {
                    var found = FindChanceNodeByName(o.Child, name);
                    if (found != null) return found;
                }
            }
            return null;
        }
    }
}
