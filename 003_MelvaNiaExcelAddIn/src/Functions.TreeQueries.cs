/*
 * Worksheet functions that report on a decision tree, evaluate its nodes and edit it. Most
 * functions read the in-memory active model held by TreeInteractionManager. MC_GetRootEV,
 * MC_AppendTree and MC_GetNodeCount instead parse the JSON stored in the active workbook. Expected
 * values come from compiling a model and rolling it back. The node value, decision and probability
 * functions find the calling sheet and read a row of calc inputs, ask the manager for a
 * sheet-specific result first, and fall back to its sheet-less overload. Most failures become
 * Excel error values or text starting "ERROR:".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

public static partial class Functions
{
    /// <summary>
    /// Counts the nodes of the in-memory active model. It returns #N/A when no tree is active and
    /// #VALUE! on any exception. The count is cast to double, the numeric type Excel cells hold.
    /// </summary>
    [ExcelFunction(Description = "MelvaNia: Get the number of nodes in the active tree.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1002")]
    public static object MC_NodeCount()
    {
        try
        {
            var model = TreeInteractionManager.Instance.ActiveModel;
            if (model is null)
                return ExcelError.ExcelErrorNA;
            return (double)model.Nodes.Count;
        }
        catch
        {
            return ExcelError.ExcelErrorValue;
        }
    }

    /// <summary>
    /// Joins all node IDs into one comma-separated string sorted by the default string ordering, so
    /// keys "n2" and "n1" give "n1,n2". A model with no nodes gives an empty string.
    /// </summary>
    [ExcelFunction(Description = "MelvaNia: Get all node IDs in the active tree.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1003")]
    public static object MC_AllNodeIds()
    {
        try
        {
            var model = TreeInteractionManager.Instance.ActiveModel;
            if (model is null)
                return ExcelError.ExcelErrorNA;
            return string.Join(",", model.Nodes.Keys.OrderBy(k => k));
        }
        catch
        {
            return ExcelError.ExcelErrorValue;
        }
    }

    /// <summary>
    /// Compiles and rolls back whatever model the manager currently holds as active, and returns
    /// the root expected value. It does not reread the workbook's stored JSON. No active tree gives
    /// #N/A and any exception gives #VALUE!.
    /// </summary>
    [ExcelFunction(Description = "MelvaNia: Compile tree and return root EV (for testing).", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1004")]
    public static object MC_RootEV()
    {
        try
        {
            var model = TreeInteractionManager.Instance.ActiveModel;
            if (model is null)
                return ExcelError.ExcelErrorNA;
            var compiled = model.Compile();
            var result = compiled.Rollback();
            return result.ExpectedValue;
        }
        catch
        {
            return ExcelError.ExcelErrorValue;
        }
    }

    /// <summary>
    /// Removes a node depth-first, along with every node reachable through its decision options or
    /// chance branches and each removed node's metadata entry. It returns at once for an ID not in
    /// the model, so a child that is already removed, or a child ID with no node, simply ends that
    /// branch.
    /// </summary>
    private static void DeleteSubtreeRecursive(DecisionTreeModel model, string nodeId)
    {
        if (!model.Nodes.TryGetValue(nodeId, out var node)) return;

        // Child IDs are copied into a list before the node is removed, so the walk still knows
        // where to go once the parent is gone. Any other node kind, such as a terminal,
        // contributes no children.
        var childIds = node switch
        {
            DecisionNodeDefinition d => d.Options.Select(o => o.ChildId).ToList(),
            ChanceNodeDefinition c => c.Branches.Select(b => b.ChildId).ToList(),
            _ => new List<string>()
        };

        model.Remove(nodeId);
        model.NodeMetadata.Remove(nodeId);

        foreach (var childId in childIds)
        {
            DeleteSubtreeRecursive(model, childId);
        }
    }

    /// <summary>
    /// Returns 1 only when a tree is active and the undo manager reports something to undo. Any
    /// exception also gives 0, never an Excel error.
    /// </summary>
    [ExcelFunction(Description = "MelvaNia: Returns 1 if undo is available, 0 otherwise.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1005")]
    public static object MC_CanUndo()
    {
        try
        {
            var m = TreeInteractionManager.Instance;
            return m.ActiveModel is not null && m.UndoManager.CanUndo ? 1d : 0d;
        }
        catch
        {
            return 0d;
        }
    }

    /// <summary>
    /// Same rule as MC_CanUndo, applied to the redo side of the undo manager.
    /// </summary>
    [ExcelFunction(Description = "MelvaNia: Returns 1 if redo is available, 0 otherwise.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1006")]
    public static object MC_CanRedo()
    {
        try
        {
            var m = TreeInteractionManager.Instance;
            return m.ActiveModel is not null && m.UndoManager.CanRedo ? 1d : 0d;
        }
        catch
        {
            return 0d;
        }
    }

    /// <summary>
    /// Runs a fresh ModelValidator over the active model on every call and counts its errors.
    /// Exceptions are logged before #VALUE! is returned.
    /// </summary>
    [ExcelFunction(Description = "MelvaNia: Get the number of validation errors in the active tree.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1007")]
    public static object MC_GetModelErrorCount()
    {
        try
        {
            var model = TreeInteractionManager.Instance.ActiveModel;
            if (model is null)
                return ExcelError.ExcelErrorNA;

            var validator = new ModelValidator();
            var errors = validator.Validate(model);
            return (double)errors.Errors.Count;
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"MC_GetModelErrorCount failed: {ex}");
            return ExcelError.ExcelErrorValue;
        }
    }

    /// <summary>
    /// Runs the same validation as MC_GetModelErrorCount but counts warnings, so a sheet holding
    /// both functions validates the model twice per recalculation.
    /// </summary>
    [ExcelFunction(Description = "MelvaNia: Get the number of validation warnings in the active tree.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1008")]
    public static object MC_GetModelWarningCount()
    {
        try
        {
            var model = TreeInteractionManager.Instance.ActiveModel;
            if (model is null)
                return ExcelError.ExcelErrorNA;

            var validator = new ModelValidator();
            var errors = validator.Validate(model);
            return (double)errors.Warnings.Count;
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"MC_GetModelWarningCount failed: {ex}");
            return ExcelError.ExcelErrorValue;
        }
    }

    /// <summary>
    /// Parses the tree JSON saved in the active workbook rather than using the manager's active
    /// model, then compiles and rolls it back. Both a missing tree and any exception come back as
    /// text starting "ERROR:", not as Excel error values.
    /// </summary>
    [ExcelFunction(Description = "MelvaNia: Returns the root EV of the current decision tree.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1009")]
    public static object MC_GetRootEV()
    {
        try
        {
            var jsonText = TreeJsonStore.TryLoadFromActiveWorkbook();
            if (string.IsNullOrWhiteSpace(jsonText))
                return "ERROR: No decision tree found.";
            var model = DecisionTreeModel.FromJson(jsonText);
            var compiled = model.Compile();
            var result = compiled.Rollback();
            return result.ExpectedValue;
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"MC_GetRootEV failed: {ex}");
            return "ERROR: " + ex.Message;
        }
    }

    /// <summary>
    /// Validates and annotates the active tree sheet. It returns "OK", or "Errors: n" where n
    /// counts every message the validator produced. An exception from the validator is not caught
    /// here.
    /// </summary>
    [ExcelFunction(Description = "MelvaNia: Validates the MC_Tree sheet, highlights issues, and returns OK or error count.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1010")]
    public static string MC_TreeSheetValidate()
    {
        var result = WorksheetTreeValidator.ValidateAndAnnotateActiveTreeSheet();
        return result.IsValid ? "OK" : $"Errors: {result.Messages.Count}";
    }

    /// <summary>
    /// Hands the calc inputs and the chosen modes to the manager for one tree sheet, and returns
    /// whatever the manager returns. Mode numbers are truncated by the int cast, so 2.9 selects
    /// mode 2.
    /// </summary>
    [ExcelFunction(Description = "MelvaNia: Sets simulation calculation and decision modes for a tree.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1011", IsVolatile = false)]
    public static object MC_SimulationSettings(
        [ExcelArgument(Description = "Reference to the calc input range (e.g. _MC_Calc_1)")] object inputRange,
        [ExcelArgument(Description = "Calculation mode: 1=Expected Values, 2=Sampled Path")] double calcModeNum,
        [ExcelArgument(Description = "Decision mode: 1=Follow Optimal, 2=Adaptive EV, 3=Perfect Info")] double decisionModeNum)
    {
        try
        {
            var callerSheet = GetCallerSheetName();
            var inputValues = ExtractInputValues(inputRange);

            // Any calculation mode other than 1 or 2 falls back to ExpectedValues.
            SimulationCalculationMode calcMode = (int)calcModeNum switch
            {
                1 => SimulationCalculationMode.ExpectedValues,
                2 => SimulationCalculationMode.SampledPath,
                _ => SimulationCalculationMode.ExpectedValues
            };

            // Any decision mode outside 1 to 3 falls back to AdaptiveExpectedValue, which is mode
            // 2, not mode 1.
            SimulationDecisionMode decisionMode = (int)decisionModeNum switch
            {
                1 => SimulationDecisionMode.FollowCurrentOptimal,
                2 => SimulationDecisionMode.AdaptiveExpectedValue,
                3 => SimulationDecisionMode.PerfectInformation,
                _ => SimulationDecisionMode.AdaptiveExpectedValue
            };

            string? treeSheet = null;
            // A formula placed on a tree sheet itself targets that sheet directly. The sheet is
            // matched by the "MC_Tree" prefix, ignoring case.
            if (callerSheet is not null && callerSheet.StartsWith("MC_Tree", StringComparison.OrdinalIgnoreCase))
            {
                treeSheet = callerSheet;
            }
            else
            {
                // Otherwise the first loaded tree sheet returned by GetRegisteredTreeSheets is
                // used, which is the lowest-numbered one.
                var manager = TreeInteractionManager.Instance;
                foreach (var sheet in GetRegisteredTreeSheets())
                {
                    var calcRange = CalcSheetWriter.GetCalcRangeName(sheet);
                    if (manager.GetModelForSheet(sheet) is not null)
                    {
                        treeSheet = sheet;
                        break;
                    }
                }

                if (treeSheet is null)
                {
                    // When no loaded tree sheet is found, the manager maps the calc range name
                    // "_MC_Calc_1" to a sheet. A null answer ends in the error text below.
                    treeSheet = TreeInteractionManager.CalcRangeToTreeSheet("_MC_Calc_1");
                }
            }

            if (treeSheet is null)
                return "ERROR: Cannot determine tree";

            return TreeInteractionManager.Instance.SetSimulationMode(treeSheet, inputValues, calcMode, decisionMode);
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"MC_SimulationSettings failed: {ex}");
            return "ERROR: " + ex.Message;
        }
    }
    /// <summary>
    /// Probes the fixed names MC_Tree_1 through MC_Tree_20 in ascending order and keeps those the
    /// manager holds a model for. A tree sheet named outside that pattern or range is not found
    /// here.
    /// </summary>
    private static IEnumerable<string> GetRegisteredTreeSheets()
    {
        var sheets = new List<string>();
        for (int i = 1; i <= 20; i++)
        {
            var name = $"MC_Tree_{i}";
            if (TreeInteractionManager.Instance.GetModelForSheet(name) is not null)
                sheets.Add(name);
        }
        return sheets;
    }

    /// <summary>
    /// Returns the expected value of a node. When the caller's sheet is known and the input range
    /// gave at least one value, the sheet-specific evaluation with those inputs is tried first. If
    /// that yields nothing, the manager's sheet-less lookup is used. No value from either lookup,
    /// or any exception, gives #N/A.
    /// </summary>
    [ExcelFunction(Description = "MelvaNia: Returns the expected value of a decision tree node.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1012", IsVolatile = false)]
    public static object MC_NodeValue(
        [ExcelArgument(Description = "Reference to the calc input range")] object inputRange,
        [ExcelArgument(Description = "Node ID")] string nodeId,
        [ExcelArgument(Description = "Optional: reference to MC_SimulationSettings cell (ensures correct evaluation order)")] object settingsRef)
    {
        try
        {
            var callerSheet = GetCallerSheetName();
            var inputValues = ExtractInputValues(inputRange);

            if (callerSheet is not null && inputValues.Length > 0)
            {
                var evalValue = TreeInteractionManager.Instance.GetNodeExpectedValue(callerSheet, inputValues, nodeId);
                if (evalValue.HasValue)
                    return evalValue.Value;
            }

            var value = TreeInteractionManager.Instance.GetNodeExpectedValue(nodeId);
            if (value.HasValue)
                return value.Value;
            return ExcelError.ExcelErrorNA;
        }
        catch
        {
            return ExcelError.ExcelErrorNA;
        }
    }

    /// <summary>
    /// Uses the same two-step lookup as MC_NodeValue. It returns the text "optimal" for a node on
    /// the optimal path and an empty string otherwise. It returns #N/A when neither lookup knows
    /// the node.
    /// </summary>
    [ExcelFunction(Description = "MelvaNia: Returns TRUE if the node is on the optimal path.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1013", IsVolatile = false)]
    public static object MC_NodeDecision(
        [ExcelArgument(Description = "Reference to the calc input range")] object inputRange,
        [ExcelArgument(Description = "Node ID")] string nodeId,
        [ExcelArgument(Description = "Optional: reference to MC_SimulationSettings cell")] object settingsRef)
    {
        try
        {
            var callerSheet = GetCallerSheetName();
            var inputValues = ExtractInputValues(inputRange);

            if (callerSheet is not null && inputValues.Length > 0)
            {
                var evalOptimal = TreeInteractionManager.Instance.GetNodeIsOptimal(callerSheet, inputValues, nodeId);
                if (evalOptimal.HasValue)
                    return evalOptimal.Value ? "optimal" : "";
            }

            var isOptimal = TreeInteractionManager.Instance.GetNodeIsOptimal(nodeId);
            if (isOptimal.HasValue)
                return isOptimal.Value ? "optimal" : "";
            return ExcelError.ExcelErrorNA;
        }
        catch
        {
            return ExcelError.ExcelErrorNA;
        }
    }

    /// <summary>
    /// Uses the same two-step lookup as MC_NodeValue, here for the cumulative probability of
    /// reaching the node.
    /// </summary>
    [ExcelFunction(Description = "MelvaNia: Returns the cumulative probability of reaching a node.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1014", IsVolatile = false)]
    public static object MC_NodeProbability(
        [ExcelArgument(Description = "Reference to the calc input range")] object inputRange,
        [ExcelArgument(Description = "Node ID")] string nodeId,
        [ExcelArgument(Description = "Optional: reference to MC_SimulationSettings cell")] object settingsRef)
    {
        try
        {
            var callerSheet = GetCallerSheetName();
            var inputValues = ExtractInputValues(inputRange);

            if (callerSheet is not null && inputValues.Length > 0)
            {
                var evalProb = TreeInteractionManager.Instance.GetNodeProbability(callerSheet, inputValues, nodeId);
                if (evalProb.HasValue)
                    return evalProb.Value;
            }

            var prob = TreeInteractionManager.Instance.GetNodeProbability(nodeId);
            if (prob.HasValue)
                return prob.Value;
            return ExcelError.ExcelErrorNA;
        }
        catch
        {
            return ExcelError.ExcelErrorNA;
        }
    }

    /// <summary>Returns the MCDA composite score at a terminal node.</summary>
    [ExcelFunction(Name = "MC_CompositeScore", Description = "Returns the MCDA composite score at a terminal node", Category = "MelvaNia")]
    public static object MC_CompositeScore(string nodeId)
    {
        try
        {
            var model = TreeInteractionManager.Instance.ActiveModel;
            if (model is null) return ExcelError.ExcelErrorNA;
            // Scores exist only in MCDA mode, so any other calculation method gives #N/A. A
            // missing or non-terminal node, checked next, gives #VALUE!.
            if (model.Settings.CalculationMethod != CalculationMethod.Mcda) return ExcelError.ExcelErrorNA;

            if (!model.Nodes.TryGetValue(nodeId, out var node) || node is not TerminalNodeDefinition terminal)
                return ExcelError.ExcelErrorValue;

            var mcda = model.Settings.Mcda;
            if (mcda is null) return ExcelError.ExcelErrorNA;

            // The financial input is the value accumulated along the path to the node plus the
            // terminal's own value. For example, 100 accumulated and a terminal value of 50 pass
            // 150. The node's entry from FinancialScales is passed alongside, and only the
            // composite part of the returned pair is used.
            var accumulatedValue = model.GetAccumulatedValue(nodeId) + terminal.Value;
            var (composite, _) = McdaCompositor.ComputeComposite(terminal.CriteriaScores, accumulatedValue, mcda, model.FinancialScales()[nodeId]);
            return composite;
        }
        catch
        {
            return ExcelError.ExcelErrorValue;
        }
    }

    /// <summary>Returns the selected option label for a criterion at a terminal node.</summary>
    [ExcelFunction(Name = "MC_CriterionScore", Description = "Returns the selected option label for a criterion at a terminal node", Category = "MelvaNia")]
    public static object MC_CriterionScore(string nodeId, string criterionId)
    {
        try
        {
            var model = TreeInteractionManager.Instance.ActiveModel;
            if (model is null) return ExcelError.ExcelErrorNA;

            if (!model.Nodes.TryGetValue(nodeId, out var node) || node is not TerminalNodeDefinition terminal)
                return ExcelError.ExcelErrorValue;

            // A terminal without criteria scores, or without a selection for this criterion,
            // yields an empty string rather than an error.
            if (terminal.CriteriaScores?.Selections.TryGetValue(criterionId, out var label) ?? false)
                return label;

            return "";
        }
        catch
        {
            return ExcelError.ExcelErrorValue;
        }
    }

    /// <summary>Returns the weight of a criterion by ID.</summary>
    [ExcelFunction(Name = "MC_CriterionWeight", Description = "Returns the weight of a criterion by ID", Category = "MelvaNia")]
    public static object MC_CriterionWeight(string criterionId)
    {
        try
        {
            var model = TreeInteractionManager.Instance.ActiveModel;
            if (model is null) return ExcelError.ExcelErrorNA;

            var mcda = model.Settings.Mcda;
            if (mcda is null) return ExcelError.ExcelErrorNA;

            // "_financial" is a reserved ID for the financial weight. It is checked before the
            // criteria list, so it takes precedence over any criterion with the same ID.
            if (criterionId == "_financial")
                return mcda.FinancialWeight;

            var crit = mcda.Criteria.FirstOrDefault(c => c.Id == criterionId);
            // An unknown criterion ID gives #VALUE!.
            if (crit is null) return ExcelError.ExcelErrorValue;
            return crit.Weight;
        }
        catch
        {
            return ExcelError.ExcelErrorValue;
        }
    }

    /// <summary>Returns the number of MCDA criteria (excluding financial).</summary>
    [ExcelFunction(Name = "MC_CriterionCount", Description = "Returns the number of MCDA criteria (excluding financial)", Category = "MelvaNia")]
    public static object MC_CriterionCount()
    {
        try
        {
            var model = TreeInteractionManager.Instance.ActiveModel;
            if (model is null) return ExcelError.ExcelErrorNA;
            var mcda = model.Settings.Mcda;
            // Missing MCDA settings count as zero criteria, while no active tree gives #N/A.
            if (mcda is null) return 0d;
            return (double)mcda.Criteria.Count;
        }
        catch
        {
            return ExcelError.ExcelErrorValue;
        }
    }

    /// <summary>Returns TRUE if MCDA mode is active.</summary>
    [ExcelFunction(Name = "MC_IsMcdaEnabled", Description = "Returns TRUE if MCDA mode is active", Category = "MelvaNia")]
    public static object MC_IsMcdaEnabled()
    {
        try
        {
            var model = TreeInteractionManager.Instance.ActiveModel;
            // Returns FALSE rather than an error when no tree is active or anything throws.
            if (model is null) return false;
            return model.Settings.CalculationMethod == CalculationMethod.Mcda;
        }
        catch
        {
            return false;
        }
    }

    // -- Live evaluation helpers --

    private static string? GetCallerSheetName()
    {
        try
        {
            // Asks Excel for the calling cell. Outside a cell formula the caller is not an
            // ExcelReference, so the result is null, as it is for any exception.
            var caller = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;
            if (caller is null) return null;

            // xlSheetNm gives a workbook-qualified name such as "[Book.xlsx]MC_Tree_1". Everything
            // after the last ']' is kept, giving "MC_Tree_1", and a name without brackets is
            // returned unchanged.
            var fullName = XlCall.Excel(XlCall.xlSheetNm, caller) as string;
            if (fullName is null) return null;

            var lastBracket = fullName.LastIndexOf(']');
            return lastBracket >= 0 ? fullName.Substring(lastBracket + 1) : fullName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Turns the input argument into doubles. For a range, only the first row is read, one value
    /// per column. Numbers are kept, other non-null values are parsed as invariant-culture floats,
    /// and anything else stays 0, so {1.5, "2", "x"} gives [1.5, 2, 0]. A single number gives a
    /// one-element array and anything else an empty array, which makes the node functions skip
    /// their sheet-specific lookup.
    /// </summary>
    private static double[] ExtractInputValues(object? inputRange)
    {
        if (inputRange is object[,] array)
        {
            var count = array.GetLength(1);
            var values = new double[count];
            for (var i = 0; i < count; i++)
            {
                if (array[0, i] is double d)
                {
                    values[i] = d;
                }
                else if (array[0, i] is not null && double.TryParse(array[0, i].ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                {
                    values[i] = parsed;
                }
            }
            return values;
        }

        if (inputRange is double singleValue)
            return [singleValue];

        return Array.Empty<double>();
    }

    /// <summary>
    /// Evaluates a model against the current contents of a sheet's named calc range in the active
    /// workbook. It needs the sheet's input map from the manager and reads the range's values. It
    /// then applies them to the model, compiles it and rolls it back. A missing input map, workbook
    /// or grid, an empty input row, or an exception returns null instead of a result.
    /// </summary>
    internal static MelvaNia.Core.RollbackResult? ComputeLiveRollbackResult(
        MelvaNia.Core.DecisionTreeModel model, string sheetName)
    {
        try
        {
            var inputMap = TreeInteractionManager.Instance.GetCalcInputMap(sheetName);
            if (inputMap == null)
                return null;

            var calcRangeName = CalcSheetWriter.GetCalcRangeName(sheetName);
            dynamic app = ExcelDnaUtil.Application;
            dynamic workbook = app.ActiveWorkbook;
            if (workbook == null)
                return null;

            // The calc range is looked up by name through the workbook's Names collection. A name
            // that does not exist throws, and that is caught below as null.
            dynamic namedRange = workbook.Names.Item(calcRangeName).RefersToRange;
            object[,]? calcValues = ExcelHelper.Value2Grid(namedRange.Value2);
            if (calcValues == null)
                return null;

            // The grid is read as 1-based, so its first row is calcValues[1, ...] and column i + 1
            // fills inputValues[i]. Cells that are neither numbers nor parseable text stay 0.
            int count = calcValues.GetLength(1);
            var inputValues = new double[count];
            for (int i = 0; i < count; i++)
            {
                if (calcValues[1, i + 1] is double d)
                {
                    inputValues[i] = d;
                }
                else if (calcValues[1, i + 1] is not null && double.TryParse(calcValues[1, i + 1].ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                {
                    inputValues[i] = parsed;
                }
            }

            if (inputValues.Length == 0)
                return null;

            // The inputs are applied through the sheet's input map, and the model that comes back
            // is compiled and rolled back.
            return inputMap.ApplyInputs(model, inputValues).Compile().Rollback();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Appends a symmetric decision or chance subtree at a terminal node of the stored tree, saves
    /// the tree back to the workbook and queues a redraw. Checks run in order: a tree must exist,
    /// the node must be terminal, then the branch count must be 2 to 10 after truncation. So 3.9
    /// becomes 3 and 1.5 is rejected.
    /// </summary>
    [ExcelFunction(Description = "MelvaNia: Append a symmetric subtree to a terminal node.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1015")]
    public static object MC_AppendTree(string terminalNodeId, string nodeType, double branchCount)
    {
        try
        {
            var jsonText = TreeJsonStore.TryLoadFromActiveWorkbook();
            if (string.IsNullOrWhiteSpace(jsonText))
                return "ERROR: No tree found.";

            var model = DecisionTreeModel.FromJson(jsonText);

            if (!model.Nodes.TryGetValue(terminalNodeId, out var node) || node is not TerminalNodeDefinition)
                return $"ERROR: Node '{terminalNodeId}' is not a terminal node.";

            // Only "Chance", ignoring case, picks a chance subtree. Any other text, including an
            // empty string, picks a decision subtree.
            var appendType = string.Equals(nodeType, "Chance", StringComparison.OrdinalIgnoreCase)
                ? AppendNodeType.Chance : AppendNodeType.Decision;

            var count = (int)branchCount;
            if (count < 2 || count > 10)
                return "ERROR: Branch count must be 2-10.";

            var spec = new AppendSubtreeSpec(appendType, count);
            var appender = new TreeAppender();
            appender.AppendSymmetric(model, terminalNodeId, spec);

            // The tree is saved before rendering, so the stored JSON is updated even if the later
            // redraw fails.
            TreeJsonStore.SaveToActiveWorkbook(model.ToJson());

            // Redrawing writes to the worksheet, which a function running during recalculation
            // cannot do, so it is queued to run as a macro. By the time it runs, the function has
            // already returned "OK", and render errors are only logged.
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    var result = model.Compile().Rollback();
                    RenderOnActiveWorksheet(model, result);
                }
                catch (Exception ex)
                {
                    Diagnostics.Log($"MC_AppendTree render: {ex}");
                }
            });

            return "OK";
        }
        catch (Exception ex)
        {
            return "ERROR: " + ex.Message;
        }
    }

    /// <summary>
    /// Counts the nodes of the tree stored in the workbook JSON, unlike MC_NodeCount, which reads
    /// the in-memory model. No stored tree gives 0 rather than #N/A, and a parse failure gives
    /// #N/A.
    /// </summary>
    [ExcelFunction(Description = "MelvaNia: Returns the node count of the active tree.", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1016")]
    public static object MC_GetNodeCount()
    {
        try
        {
            var jsonText = TreeJsonStore.TryLoadFromActiveWorkbook();
            if (string.IsNullOrWhiteSpace(jsonText))
                return 0;
            var model = DecisionTreeModel.FromJson(jsonText);
            return model.Nodes.Count;
        }
        catch
        {
            return ExcelError.ExcelErrorNA;
        }
    }
}
