/*
 * Ribbon callbacks for the analysis tools share one shape: each first calls CheckExpired and does
 * nothing if it returns true, then runs a command or dialog inside a try/catch that shows any
 * exception's message in a message box titled after the feature. Most handlers create a command
 * object and call Execute, while the MCDA report, robustness, decision brief and force-to-outcome
 * buttons call static Show methods. OnMcdaBreakdown reads the active model from
 * TreeInteractionManager and checks its MCDA settings before compiling. HighlightErrorNodes drives
 * Excel through late-bound COM calls to outline node shapes on the active sheet.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using MelvaNia.Core;
using MelvaNia.Ui;

namespace MelvaNia.ExcelAddIn
{
    public sealed partial class TreeRibbon : ExcelRibbon
    {
        /// <summary>
        /// Finds each node's shape on the active sheet by name and gives it a thick red outline. A
        /// missing shape only skips that id, so the rest are still highlighted; any other failure,
        /// such as no active sheet, is logged rather than thrown.
        /// </summary>
        private static void HighlightErrorNodes(IReadOnlyList<string> errorNodeIds)
        {
            // An empty list returns before Excel is touched, so nothing is highlighted or
            // scrolled.
            if (errorNodeIds.Count == 0) return;
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                dynamic sheet = app.ActiveSheet;

                foreach (var id in errorNodeIds)
                {
                    // Shapes are looked up by the name "MC_" plus the node id, so a node drawn
                    // under another name is skipped silently.
                    var name = $"MC_{id}";
                    try
                    {
                        dynamic shape = sheet.Shapes.Item(name);
                        dynamic border = shape.Line;
                        // Excel packs colours as blue-green-red, so 255 sets only the red byte.
                        border.ForeColor.RGB = 255;   // BGR red
                        border.Weight = 3.0;
                        border.Visible = -1;    // msoTrue

                        // Scroll to the first error node
                        if (id == errorNodeIds[0])
                        {
                            // Converts the shape's position in points to an approximate cell by
                            // dividing by A1's size, which assumes every row and column matches
                            // A1. For example, Top 150 with a row height of 15 gives row 10, and
                            // Left 320 with a width of 64 gives column 5, so the target is E10. A
                            // shape at the very top gives 0, which Math.Max raises to row 1.
                            dynamic controlCell = sheet.Range["A1"];
                            int firstRow = Math.Max(1,
                                (int)((double)shape.Top / (double)controlCell.Height));
                            int firstCol = Math.Max(1,
                                (int)((double)shape.Left / (double)controlCell.Width));
                            dynamic target = sheet.Range[
                                ExcelHelper.CellAddress(firstRow, firstCol)];
                            // Goto with scroll set to true puts the target cell at the top-left of
                            // the window. A failure here is ignored so the remaining nodes still
                            // get their outline.
                            try { app.Goto(target, true); }
                            catch { }
                        }
                    }
                    catch { /* Shape may not exist for this node */ }
                }
            }
            catch (Exception ex) { Diagnostics.LogException(ex, nameof(HighlightErrorNodes)); }
        }
        /// <summary>
        /// Opens the per-model settings through SettingsCommand.
        /// </summary>
        public void OnSettings(IRibbonControl control)
        {
    
        if (CheckExpired()) return;
try
            {
               
            
            var command = new SettingsCommand();
            command.Execute();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    ex.Message,
                    "MelvaNia Settings");
            }
        }
        
        
        /// <summary>
        /// Opens application-wide settings through AppSettingsCommand, separate from the model
        /// settings above.
        /// </summary>
        public void OnAppSettings(IRibbonControl control)
        {
    
        if (CheckExpired()) return;
try
            {
               
            
            var command = new AppSettingsCommand();
            command.Execute();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    ex.Message,
                    "MelvaNia Application Settings");
            }
        }
        
        
        public void OnRiskProfile(IRibbonControl control)
        {
            if (CheckExpired()) return;
            try
            {
                var command = new RiskProfileCommand();
                command.Execute();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    ex.Message,
                    "MelvaNia Risk Profile");
            }
        }

        public void OnPolicySuggestion(IRibbonControl control)
        {
            if (CheckExpired()) return;
            try
            {
                var command = new PolicySuggestionCommand();
                command.Execute();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    ex.Message,
                    "MelvaNia Policy Suggestion");
            }
        }

        public void OnEVII(IRibbonControl control)
        {
            if (CheckExpired()) return;
            try
            {
                var command = new EVIICommand();
                command.Execute();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    ex.Message,
                    "MelvaNia Value of Information");
            }
        }

        public void OnMcdaBreakdown(IRibbonControl control)
        {
            if (CheckExpired()) return;
            try
            {
                // With no active tree, an informational message is shown and nothing is compiled.
                var model = TreeInteractionManager.Instance.ActiveModel;
                if (model is null)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "No active tree. Create or open a decision tree first.",
                        "MelvaNia",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                var mcda = model.Settings.Mcda;
                // The breakdown needs all three of these: the MCDA calculation method, non-null
                // MCDA settings and at least one criterion. Failing any one shows the same
                // enable-MCDA hint.
                if (model.Settings.CalculationMethod != CalculationMethod.Mcda ||
                    mcda is null || mcda.Criteria.Count == 0)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "MCDA is not enabled. Go to Model Settings → MCDA tab to enable and define criteria.",
                        "MelvaNia MCDA",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                // CompileWithMcda returns a pair, and only its second item, the breakdowns, is
                // used here.
                var (_, breakdowns) = model.CompileWithMcda();
                // The dialog gets no owner window, along with the criteria, the breakdowns and the
                // model.
                McdaBreakdownDialog.Show(null, mcda.Criteria, breakdowns, model);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    ex.Message,
                    "MelvaNia MCDA Breakdown");
            }
        }

        /// <summary>
        /// Unlike the command-object handlers, this and the following three buttons call a static
        /// Show method on the command class.
        /// </summary>
        public void OnMcdaReport(IRibbonControl control)
        {
            if (CheckExpired()) return;
            try
            {
                McdaReportCommand.ShowMcdaReportCommand();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    ex.Message,
                    "MelvaNia MCDA Report");
            }
        }

        public void OnRobustness(IRibbonControl control)
        {
            if (CheckExpired()) return;
            try
            {
                RobustnessCommand.ShowRobustnessCommand();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    ex.Message,
                    "MelvaNia Robustness Analysis");
            }
        }

        public void OnDecisionBrief(IRibbonControl control)
        {
            if (CheckExpired()) return;
            try
            {
                DecisionBriefCommand.ShowDecisionBriefCommand();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    ex.Message,
                    "MelvaNia Decision Brief");
            }
        }

        public void OnForceToOutcome(IRibbonControl control)
        {
            if (CheckExpired()) return;
            try
            {
                ForceToOutcomeCommand.ShowForceToOutcomeCommand();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    ex.Message,
                    "Force to Outcome");
            }
        }
    }
}
