/*
 * Excel commands that open the add-in's editors and dialogs and inspect or change MCDA settings on
 * the model held by TreeInteractionManager.Instance, plus a helper that renders a model onto a
 * named worksheet. Most commands read ActiveModel first and return early when it is null. Each
 * command catches its own exceptions and reports them in a message box or through Diagnostics.Log,
 * so errors do not reach Excel. MC_TestEnableMcda follows a fixed order: undo snapshot, settings
 * change, save to the workbook, cache invalidation, then re-render. The diagnostic commands report
 * by writing to the status bar.
 */
using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.Ui;

namespace MelvaNia.ExcelAddIn;

public static partial class Functions
{
    /// <summary>
    /// The target sheet name comes from the explicit argument first, then the manager's active
    /// sheet name, then the next tree sheet name from TreeJsonStore. Names are reconciled before
    /// the active name is read. With no open workbook, nothing is rendered.
    /// </summary>
    private static void RenderTreeOnNamedSheet(
        DecisionTreeModel model,
        RollbackResult? rollbackResult = null,
        string? sheetName = null)
    {
        dynamic? wb = ExcelDnaUtil.Application.ActiveWorkbook;
        if (wb is null)
        {
            return;
        }

        TreeInteractionManager.Instance.ReconcileTreeSheetNames();
        sheetName ??= TreeInteractionManager.Instance.ActiveSheetName
                      ?? TreeJsonStore.GetNextTreeSheetName(wb);

        dynamic ws;
        // Indexing Worksheets with a missing name throws, so the catch acts as the existence test:
        // a new sheet is added and given the name. Any other lookup failure also leads to a new
        // sheet.
        try
        {
            ws = wb.Worksheets[sheetName];
        }
        catch
        {
            ws = wb.Worksheets.Add();
            ws.Name = sheetName;
        }

        // A null rollbackResult is passed through unchanged.
        RenderOnSheet(model, ws, rollbackResult);
    }

    [ExcelCommand(Name = "MC_TestNodeEditor", Description = "MelvaNia: Test node editor dialog on root node.")]
    public static void MC_TestNodeEditor()
    {
        try
        {
            var model = TreeInteractionManager.Instance.ActiveModel;
            if (model is null)
            {
                System.Windows.Forms.MessageBox.Show("No model loaded.");
                return;
            }

            // The editor is always opened on the root node.
            string rootId = model.RootId;
            NodeClickCommand.TestEditNode(model, rootId);
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(ex.ToString(), "Test Node Editor");
        }
    }

    [ExcelCommand(Name = "MC_TestDistEditor", Description = "MelvaNia: Test distribution editor dialog.")]
    public static void MC_TestDistEditor()
    {
        try
        {
            var result = DistributionEditorDialog.ShowEditor();
            // Matches only when the dialog returned a result whose FormulaResult is not null. A
            // cancelled dialog or a missing formula leaves the sheet untouched.
            if (result?.FormulaResult is { } formula)
            {
                // If writing to the active cell throws, the formula and its mean are shown in a
                // message box instead, so the result is not lost. When there is no active cell,
                // nothing is shown.
                try
                {
                    dynamic? cell = ExcelDnaUtil.Application.ActiveCell;
                    if (cell is not null)
                    {
                        cell.Formula = formula;
                    }
                }
                catch
                {
                    System.Windows.Forms.MessageBox.Show(
                        $"Formula: {formula}\nMean: {result.MeanValue:G6}",
                        "Distribution Result");
                }
            }
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(ex.ToString(), "Test Dist Editor");
        }
    }

    [ExcelCommand(Name = "MC_TestUtilityDialog", Description = "MelvaNia: Test utility dialog visually.")]
    public static void MC_TestUtilityDialog()
    {
        try
        {
            // Opens the settings dialog on a fresh ModelSettings with an exponential utility and a
            // risk tolerance of 100.
            MelvaNia.Ui.ModelSettingsDialog.ShowSettings(new ModelSettings
            {
                UtilityConfig = new UtilityFunctionConfig
                {
                    FunctionType = "Exponential",
                    RiskTolerance = 100,
                    ShowCertaintyEquivalent = true
                }
            }, 3);
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(ex.ToString(), "Test Utility Dialog");
        }
    }

    [ExcelCommand(Name = "MC_TestEnableMcda", Description = "MelvaNia: Enable MCDA with sample criteria (test helper).")]
    public static void MC_TestEnableMcda()
    {
        try
        {
            var mgr = TreeInteractionManager.Instance;
            var model = mgr.ActiveModel;
            if (model is null)
            {
                Diagnostics.Log("MC_TestEnableMcda: No active model.");
                return;
            }

            // The snapshot is taken before any setting changes, so an undo returns to the model as
            // it was before MCDA.
            mgr.UndoManager.SaveState(model.ToJson());

            model.Settings.CalculationMethod = CalculationMethod.Mcda;
            // Existing MCDA settings are reused, so fields not set here keep their values. Only
            // the financial weight and the criteria list are replaced.
            var mcda = model.Settings.Mcda ?? new McdaSettings();
            mcda.FinancialWeight = 0.5;
            // Clearing first keeps repeated runs from adding duplicate criteria. The weights 0.5 +
            // 0.3 + 0.2 add up to 1.0.
            mcda.Criteria.Clear();
            mcda.Criteria.Add(new CriterionDefinition("safety", "Safety", 0.3, true,
                new List<string> { "Poor", "Fair", "Good", "Excellent" }));
            mcda.Criteria.Add(new CriterionDefinition("enviro", "Environmental", 0.2, true,
                new List<string> { "Low", "Medium", "High" }));
            model.Settings.Mcda = mcda;

            // The cache is invalidated after saving and before re-rendering, so the redrawn tree
            // does not show rollback values computed under the old calculation method.
            TreeJsonStore.SaveToActiveWorkbook(model.ToJson());
            mgr.InvalidateRollbackCache();
            mgr.ReRenderActiveTree(false);

            dynamic app = ExcelDnaUtil.Application;
            app.StatusBar = "MelvaNia: MCDA enabled with Safety + Environmental criteria.";
            Diagnostics.Log("MC_TestEnableMcda: MCDA configured and tree re-rendered.");
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"MC_TestEnableMcda failed: {ex}");
        }
    }

    [ExcelCommand(Name = "MC_TestAhpDialog", Description = "MelvaNia: Open AHP dialog and report criteria (test helper).")]
    public static void MC_TestAhpDialog()
    {
        try
        {
            var model = TreeInteractionManager.Instance.ActiveModel;
            if (model is null)
            {
                Diagnostics.Log("MC_TestAhpDialog: No active model.");
                return;
            }

            var mcda = model.Settings.Mcda;
            if (mcda is null || mcda.Criteria.Count == 0)
            {
                Diagnostics.Log("MC_TestAhpDialog: No MCDA criteria defined.");
                return;
            }

            // Financial is always label 0, followed by the criteria in their stored order. With
            // the sample criteria this gives [Financial (Cost), Safety, Environmental], and the
            // returned weights are read by the same positions.
            var criteriaLabels = new List<string> { "Financial (Cost)" };
            foreach (var c in mcda.Criteria)
            {
                criteriaLabels.Add(c.Name);
            }

            Diagnostics.Log($"MC_TestAhpDialog: Opening AHP with criteria: [{string.Join(", ", criteriaLabels)}]");

            // A null weights array means the dialog was cancelled. The second tuple element is
            // discarded.
            var (weights, _) = AhpWeightDialog.Show(null, criteriaLabels, mcda.AhpMatrix);
            dynamic app = ExcelDnaUtil.Application;
            if (weights is not null)
            {
                var values = new List<string>();
                for (int i = 0; i < weights.Length; i++)
                {
                    // Each weight is printed to four decimals next to its label, for example
                    // "Safety=0.3000".
                    values.Add($"{criteriaLabels[i]}={weights[i]:F4}");
                }

                app.StatusBar = $"AHP Criteria: [{string.Join(", ", criteriaLabels)}] Weights: [{string.Join(", ", values)}]";
            }
            else
            {
                app.StatusBar = $"AHP Cancelled. Criteria shown: [{string.Join(", ", criteriaLabels)}]";
            }
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"MC_TestAhpDialog failed: {ex}");
        }
    }

    [ExcelCommand(Name = "MC_TestMcdaInfo", Description = "MelvaNia: Show MCDA diagnostic info (test helper).")]
    public static void MC_TestMcdaInfo()
    {
        try
        {
            var model = TreeInteractionManager.Instance.ActiveModel;
            if (model is null)
            {
                Diagnostics.Log("MC_TestMcdaInfo: No active model.");
                return;
            }

            var settings = model.Settings;
            string diag = $"CalcMethod={settings.CalculationMethod}";
            var mcda = settings.Mcda;
            if (mcda is not null)
            {
                diag += $", FinWeight={mcda.FinancialWeight:G}, Criteria={mcda.Criteria.Count}";
                // A scale that is not set is reported as "auto" instead of as an empty value.
                diag += $", MinScale={mcda.FinancialMinScale?.ToString("G") ?? "auto"}";
                diag += $", MaxScale={mcda.FinancialMaxScale?.ToString("G") ?? "auto"}";
                foreach (var c in mcda.Criteria)
                {
                    diag += $"\n  [{c.Id}] {c.Name}: Weight={c.Weight:G}, Dir={(c.Maximize ? "Max" : "Min")}, Options=[{string.Join(", ", c.Options)}]";
                }
            }
            else
            {
                diag += ", Mcda=null";
            }

            foreach (var kvp in model.Nodes)
            {
                // The comparison is false when CriteriaScores or Selections is null, so only
                // terminal nodes with at least one selection are listed.
                if (kvp.Value is TerminalNodeDefinition t && t.CriteriaScores?.Selections?.Count > 0)
                {
                    diag += $"\n  Terminal [{kvp.Key}] {t.Name}: ";
                    foreach (var sel in t.CriteriaScores.Selections)
                    {
                        // Each selection is written as key=value followed by ", ", so every line
                        // ends with a trailing separator.
                        diag += $"{sel.Key}={sel.Value}, ";
                    }
                }
            }

            // The same multi-line text goes both to the log and to the status bar.
            Diagnostics.Log($"MC_TestMcdaInfo: {diag}");
            dynamic app = ExcelDnaUtil.Application;
            app.StatusBar = diag;
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"MC_TestMcdaInfo failed: {ex}");
        }
    }

    [ExcelCommand(Name = "MC_TestImportPrecisionTree", Description = "MelvaNia: Import active workbook as PrecisionTree model (test helper).")]
    public static void MC_TestImportPrecisionTree()
    {
        try
        {
            dynamic? wb = ExcelDnaUtil.Application.ActiveWorkbook;
            if (wb is null)
            {
                return;
            }

            // The active workbook's full path is passed to the import. Without an open workbook,
            // the command returns silently.
            string workbookPath = (string)wb.FullName;
            new ImportPrecisionTreeCommand().Execute(workbookPath);
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"MC_TestImportPrecisionTree failed: {ex}");
        }
    }
}
