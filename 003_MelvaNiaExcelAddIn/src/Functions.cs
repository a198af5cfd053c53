/*
 * Exposes Excel entry points: a worksheet function that waits for a debugger, a macro that builds
 * a fixed five-node starter decision tree, and helpers that draw a tree onto a sheet. The macro
 * stores the tree's JSON in the workbook, compiles and rolls back the model, then renders it.
 * RenderOnActiveWorksheet passes straight through to RenderTreeOnNamedSheet. RenderOnSheet
 * registers the model with the shared TreeInteractionManager singleton before drawing. It turns
 * off change events, Excel events and automatic calculation around the drawing and restores them
 * in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Win32;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Licensing;

#pragma warning disable CA1416 // Windows / Excel COM — build still OK on non-Windows TFM list

namespace MelvaNia.ExcelAddIn
{
    /// <summary>
    /// Functions.cs contains implementations for commands, macros, and UDFs you will register for your add-in.
    /// </summary>
    public static partial class Functions
    {
        [ExcelFunction(Description = "MelvaNia: Attach debugger to Excel process (waits then breaks).", HelpTopic = "MelvaNia.ExcelAddIn-AddIn.chm!1001")]
        public static string MC_AttachDebugger(int millisecondsTimeout)
        {
            // Waits for up to the given number of milliseconds; the text returned is the same
            // whether or not a debugger attached.
            DebugAttach.WaitForDebugger(millisecondsTimeout);
            return "Debugger attach attempted.";
        }

        /// <summary>
        /// Registers a named macro (<c>MC_CreateTree</c>) for the worksheet control.
        /// </summary>
        [ExcelCommand(
            Name = "MC_CreateTree",
            Description = "MelvaNia: Create and render a starter decision tree.")]
        public static void MC_CreateTree()
        {
            try
            {
                // The root id "D" must match the id of the decision node added just below.
                var model = new DecisionTreeModel("D");
                AppSettingsStore.Current.ApplyToModelSettings(model.Settings);
                // Option1 leads to chance node C and Option2 goes straight to terminal T3; every
                // value starts at 0.0.
                model.AddOrUpdate(new DecisionNodeDefinition(
                    "D",
                    "Decision",
                    new List<DecisionOptionDefinition>
                    {
                        new("Option1", "C", 0.0),
                        new("Option2", "T3", 0.0)
                    }));

                // Splits evenly, 0.5 to T1 and 0.5 to T2, so the branch probabilities sum to 1.
                model.AddOrUpdate(new ChanceNodeDefinition(
                    "C",
                    "Chance",
                    new List<ChanceBranchDefinition>
                    {
                        new("Bad", 0.5, "T1", 0.0),
                        new("Good", 0.5, "T2", 0.0)
                    }));

                // These ids are the targets named by the option and branch definitions above.
                model.AddOrUpdate(new TerminalNodeDefinition("T1", "Loss", 0.0));
                model.AddOrUpdate(new TerminalNodeDefinition("T2", "Win", 0.0));
                model.AddOrUpdate(new TerminalNodeDefinition("T3", "End", 0.0));

                // The tree JSON is stored in the workbook before compiling, so it is saved even if
                // the rollback or the render throws; it is stored under the sheet it is drawn on.
                string sheetName = TreeInteractionManager.Instance.ActiveSheetName
                                   ?? TreeJsonStore.GetNextTreeSheetName(ExcelDnaUtil.Application.ActiveWorkbook);
                TreeJsonStore.SaveToActiveWorkbook(sheetName, model.ToJson(null));
                // The rollback result goes to the renderer together with the model.
                var rollbackResult = model.Compile().Rollback();
                RenderTreeOnNamedSheet(model, rollbackResult, sheetName);

                var app = ExcelDnaUtil.Application;
                // Late binding through dynamic lets the COM StatusBar property be set directly.
                dynamic application = app;
                application.StatusBar = "MelvaNia: Starter tree created and rendered.";
            }
            catch (Exception ex)
            {
                // Failures are only logged; the user sees no message.
                Diagnostics.Log($"MC_CreateTree failed: {ex}");
            }
        }

        /// <summary>
        /// Renders an already-loaded tree.
        /// </summary>
        internal static void RenderOnActiveWorksheet(DecisionTreeModel model, RollbackResult? rollbackResult = null, string? sheetName = null)
        {
            RenderTreeOnNamedSheet(model, rollbackResult, sheetName);
        }

        /// <summary>
        /// Renders a tree onto a specific sheet.
        /// </summary>
        internal static void RenderOnSheet(DecisionTreeModel model, dynamic sheet, RollbackResult? rollbackResult = null)
        {
            // Activate the sheet so events fire properly
            sheet.Activate();

            string sheetName;
            // If reading the sheet's name throws, the fixed name "MC_TreeView" is used for
            // registration and lookup.
            try { sheetName = (string)sheet.Name; }
            catch { sheetName = "MC_TreeView"; }
            TreeInteractionManager.Instance.SwitchToSheet(sheetName);

            // Register tree per-sheet for runtime lookup
            TreeInteractionManager.Instance.RegisterTree(sheetName, model);
            TreeInteractionManager.Instance.PresetActiveModel(model);

            // Suppress change events during rendering, disable recalculation and events
            var handler = TreeInteractionManager.Instance.ChangeHandler;
            // Reset to false in the finally block, so an exception while drawing does not leave
            // events suppressed.
            handler.SuppressEvents = true;

            dynamic? excelApp = null;
            bool savedScreenUpdating = true;
            // -4105 is Excel's automatic calculation mode and -4135 its manual mode; these
            // defaults stand if reading the real settings throws.
            int savedCalc = -4105;
            // Any failure here is swallowed, and rendering goes ahead with whatever settings were
            // already changed.
            try
            {
                excelApp = sheet.Application;
                savedScreenUpdating = excelApp.ScreenUpdating;
                savedCalc = (int)excelApp.Calculation;
                excelApp.EnableEvents = false;
                excelApp.Calculation = -4135;
            }
            catch { }

            try
            {
                var renderer = new TreeShapeRenderer();
                var rollback = renderer.RenderTree(model, sheet, rollbackResult);
                // Protection is applied after drawing, using the rollback returned by the
                // renderer.
                new SheetProtectionManager().ApplyProtection(sheet, model, rollback);
                TreeInteractionManager.Instance.OnTreeRendered(model, sheet, rollback, renderer.ShapeRegistry);

                // A watermark failure is logged and does not stop the MCDA score step below.
                try { MelvaNia.ExcelAddIn.Licensing.ReportWatermark.ApplyHeaderOnly(sheet); }
                catch (Exception ex) { Diagnostics.Log("RenderOnSheet: watermark — " + ex.Message); }

                // Write MCDA numeric scores to Excel cells for user editing
                try
                {
                    dynamic workbook = sheet.Parent;
                    // Runs against the sheet's parent workbook rather than the sheet itself.
                    McdaScoreSheetWriter.WriteOrRemove(workbook, model);
                }
                catch (Exception ex)
                {
                    Diagnostics.Log($"RenderOnSheet: MCDA scores sheet error: {ex.Message}");
                }
            }
            finally
            {
                handler.SuppressEvents = false;

                // Restore Excel settings
                try
                {
                    if (excelApp != null)
                    {
                        // Puts back the calculation mode saved before rendering.
                        excelApp.Calculation = savedCalc;
                        excelApp.EnableEvents = true;  // Re-enable AFTER all shape changes
                        // EnableEvents is set to true whatever its earlier value was.
                        // ScreenUpdating was not changed above, so it is written only when the
                        // saved value was false.
                        if (!savedScreenUpdating) excelApp.ScreenUpdating = false;
                    }
                }
                catch { }
            }
        }
    }
}
