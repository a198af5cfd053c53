/*
 * Ribbon handlers on the partial ribbon class that bring a decision tree into the workbook from
 * pasted JSON or a PrecisionTree import, and that redraw the active tree. Each handler starts with
 * CheckExpired and returns at once when it reports true. JSON import runs in a fixed order:
 * collect text in a modal dialog, parse it, apply trial size caps, store the re-serialized JSON
 * under a new tree sheet name, try a compile and rollback, render, then activate the sheet. Render
 * Tree reconciles sheet names, validates the active model, and reuses a live rollback result when
 * one exists.
 */
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using Microsoft.CSharp.RuntimeBinder;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Licensing;
using MelvaNia.ExcelAddIn.Resources;
using MelvaNia.Ui.Common;
using System.Runtime.InteropServices;
using System.Text.Json;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WinFormsAnchorStyles = System.Windows.Forms.AnchorStyles;
using WinFormsForm    = System.Windows.Forms.Form;
using WinFormsButton  = System.Windows.Forms.Button;
using WinFormsTextBox = System.Windows.Forms.TextBox;
using WinFormsLabel   = System.Windows.Forms.Label;
using WinFormsPanel   = System.Windows.Forms.Panel;
using WinFormsScrollBars = System.Windows.Forms.ScrollBars;
using WinFormsDockStyle  = System.Windows.Forms.DockStyle;

namespace MelvaNia.ExcelAddIn;

public sealed partial class TreeRibbon : ExcelRibbon
{
    /// <summary>
    /// Errors are split by stage. Parse failures and render failures show their own messages and
    /// return. Compile failures are only logged. Anything else, including a rethrown storage
    /// failure, reaches the outer catch, which logs it and shows its message.
    /// </summary>
    public void OnImportJson(IRibbonControl control)
    {
        Diagnostics.Log($"OnImportJson: button clicked (pid={Environment.ProcessId})");

        if (CheckExpired())
        {
            return;
        }

        // Stays null unless the dialog closes with OK, so Cancel and the close box both end the
        // import at the blank-input check below.
        string? input = null;
        // The whole dialog is built, shown and disposed inside this callback. Its only output is
        // the captured input variable, which is read after this call returns.
        MelvaNia.Ui.DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            // Declared outside the try so the finally block can dispose the form even when a later
            // setup step throws.
            WinFormsForm? dlg = null;
            try
            {
            dlg = new WinFormsForm
            {
                Text            = "MelvaNia — Import JSON",
                Size            = new System.Drawing.Size(700, 500),
                MinimumSize     = new System.Drawing.Size(400, 300),
                StartPosition   = System.Windows.Forms.FormStartPosition.Manual,
                ShowInTaskbar   = false,
                ShowIcon        = false,
                HelpButton      = true,
                MaximizeBox     = false,
                MinimizeBox     = false,
                KeyPreview      = true,
            };

            // The owner is set once a window handle exists, because there is no handle to attach
            // to before HandleCreated.
            dlg.HandleCreated += (_, _) => MelvaNia.Ui.DpiHelper.SetExcelAsOwner(dlg);
            // StartPosition is Manual, so placement happens here on Shown rather than through
            // WinForms centering.
            dlg.Shown += (_, _) => MelvaNia.Ui.DpiHelper.CenterOnScreen(dlg);
            dlg.HelpButtonClicked += (_, args) =>
            {
                // Cancelling the event stops WinForms from entering its question-mark context-help
                // mode; the help page opens instead.
                args.Cancel = true;
                HelpLauncher.Open("import-export/json-export-import.html");
            };
            // KeyPreview is true, so F1 reaches this handler even while the text box has focus.
            dlg.KeyDown += (_, args) =>
            {
                if (args.KeyCode == System.Windows.Forms.Keys.F1)
                {
                    args.Handled = true;
                    HelpLauncher.Open("import-export/json-export-import.html");
                }
            };
            HelpLinkHelper.AttachTo(dlg, "import-export/json-export-import.html");

            var hintLabel = new WinFormsLabel
            {
                Text    = "Paste or type the Decision Tree JSON below:",
                Dock    = WinFormsDockStyle.Top,
                Height  = 28,
                Font    = new System.Drawing.Font("Segoe UI", 9f),
                Padding = new System.Windows.Forms.Padding(6, 6, 0, 0),
            };
            // The text box is prefilled with an empty JSON object. Clicking Import without editing
            // sends that text on to parsing, because it passes the blank-input check.
            var textBox = new WinFormsTextBox
            {
                Multiline   = true,
                ScrollBars  = WinFormsScrollBars.Both,
                WordWrap    = false,
                Dock        = WinFormsDockStyle.Fill,
                Font        = new System.Drawing.Font("Consolas", 9.5f),
                Text        = "{\n}",
            };
            var btnPanel = new WinFormsPanel
            {
                Dock   = WinFormsDockStyle.Bottom,
                Height = 44,
            };
            var cancelBtn = new WinFormsButton
            {
                Text         = "Cancel",
                Size         = new System.Drawing.Size(80, 28),
                DialogResult = WinFormsDialogResult.Cancel,
                Anchor       = WinFormsAnchorStyles.Right | WinFormsAnchorStyles.Bottom,
            };
            var okBtn = new WinFormsButton
            {
                Text         = "Import",
                Size         = new System.Drawing.Size(80, 28),
                DialogResult = WinFormsDialogResult.OK,
                Anchor       = WinFormsAnchorStyles.Right | WinFormsAnchorStyles.Bottom,
            };
            // Keeps both buttons right-aligned whenever the panel resizes: Cancel sits 12 px from
            // the right edge and Import 8 px to its left. With a client width of 684, Cancel goes
            // to x=592 and Import to x=504.
            btnPanel.Resize += (_, _) =>
            {
                cancelBtn.Location = new System.Drawing.Point(btnPanel.ClientSize.Width - cancelBtn.Width - 12, 8);
                okBtn.Location     = new System.Drawing.Point(btnPanel.ClientSize.Width - cancelBtn.Width - okBtn.Width - 20, 8);
            };
            // Initial placement uses the dialog's client width, because the panel has not been
            // sized by docking yet; the Resize handler corrects it once layout runs.
            cancelBtn.Location = new System.Drawing.Point(dlg.ClientSize.Width - cancelBtn.Width - 12, 8);
            okBtn.Location     = new System.Drawing.Point(dlg.ClientSize.Width - cancelBtn.Width - okBtn.Width - 20, 8);
            btnPanel.Controls.Add(cancelBtn);
            btnPanel.Controls.Add(okBtn);

            dlg.AcceptButton = okBtn;
            dlg.CancelButton = cancelBtn;
            // The Fill text box is added before the Top label and Bottom panel. WinForms lays out
            // docking from the back of the z-order, so the text box gets only the space the other
            // two leave.
            dlg.Controls.Add(textBox);
            dlg.Controls.Add(hintLabel);
            dlg.Controls.Add(btnPanel);

            // Automatic scaling is turned off so DpiHelper.ScaleForDpi is the only thing that scales;
            // leaving both on would scale the form twice.
            dlg.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            MelvaNia.Ui.DpiHelper.ScaleForDpi(dlg);

            if (dlg.ShowDialog() == WinFormsDialogResult.OK)
                input = textBox.Text;
            }
            finally
            {
                // Disposed whether ShowDialog returned OK, Cancel or threw. The text is copied
                // into input before disposal.
                dlg?.Dispose();
            }
        });

        Diagnostics.Log($"OnImportJson: dialog returned; input length = {input?.Length ?? 0}");

        // Covers both a cancelled dialog (null) and an OK with only whitespace.
        if (string.IsNullOrWhiteSpace(input))
        {
            Diagnostics.Log("OnImportJson: empty/whitespace input — early return.");
            return;
        }

        try
        {
            Diagnostics.Log($"OnImportJson: starting import; JSON length = {input.Length}");

            DecisionTreeModel model;
            // Parse errors get their own message and return here, so they never reach the generic
            // failure handler.
            try
            {
                model = DecisionTreeModel.FromJson(input);
                Diagnostics.Log($"OnImportJson: parsed model rootId={model.RootId}, nodes={model.Nodes.Count}, mcda={(model.Settings.Mcda != null ? "yes" : "no")}");
            }
            catch (Exception parseEx)
            {
                Diagnostics.Log("OnImportJson: JSON parse failed: " + parseEx.Message);
                System.Windows.Forms.MessageBox.Show(
                    "The JSON could not be parsed:\n\n" + parseEx.Message,
                    "MelvaNia — Import Failed");
                return;
            }

            // A false result ends the import before anything is written to the workbook.
            if (!TrialSizeCaps.ValidateModel(model, null))
            {
                return;
            }

            // Excel is reached by late-bound COM through dynamic, so member errors surface as
            // runtime exceptions and land in the outer catch.
            dynamic excel = ExcelDnaUtil.Application;
            dynamic workbook = excel.ActiveWorkbook;
            // ActiveWorkbook is null when no workbook is open, and a sheet name cannot be chosen
            // without one.
            if (workbook is null)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Open a workbook before importing a tree.",
                    "MelvaNia — Import Failed");
                return;
            }

            // Always create a NEW MelvaNia worksheet for the imported tree, unquali-
            // fied by any active-sheet context. This preserves the user's existing sheet
            // (if any) and gives the imported tree clean, isolated storage.
            string targetSheetName = TreeJsonStore.GetNextTreeSheetName(workbook);
            Diagnostics.Log("OnImportJson: target sheet = " + targetSheetName);

            try
            {
                // Stores the re-serialized model rather than the pasted text, so the stored JSON
                // is the model's own form. Storage happens before compile and render, so the tree
                // is kept even if those steps fail.
                TreeJsonStore.SaveToActiveWorkbook(targetSheetName, model.ToJson());
                Diagnostics.Log("OnImportJson: stored JSON in workbook _MC_Store");
            }
            catch (Exception storeEx)
            {
                Diagnostics.Log("OnImportJson: SaveToActiveWorkbook failed: " + storeEx.Message);
                // Rethrown after logging so the outer catch reports it; nothing further runs,
                // because the tree would have no storage.
                throw;
            }

            // Left null when compile or rollback throws. Render then receives null and draws the
            // tree without rollback values, as the log message says.
            RollbackResult? result = null;
            try
            {
                result = model.Compile().Rollback();
                Diagnostics.Log($"OnImportJson: compile + rollback OK; rootEV={result.ExpectedValue}");
            }
            catch (Exception compileEx)
            {
                Diagnostics.Log("OnImportJson: compile/rollback failed (will render without rollback): " + compileEx.Message);
            }

            try
            {
                Functions.RenderOnActiveWorksheet(model, result, targetSheetName);
                Diagnostics.Log("OnImportJson: render complete");
            }
            catch (Exception renderEx)
            {
                // The full exception, with stack trace, is logged. The return skips sheet
                // activation and the status update, because the tree exists only in storage.
                Diagnostics.Log($"OnImportJson: render failed: {renderEx}");
                System.Windows.Forms.MessageBox.Show(
                    "The tree was imported into storage but rendering failed:\n\n" +
                    renderEx.Message +
                    "\n\nClick 'Render Tree' on the ribbon to retry, or check the " +
                    "diagnostics log at\n%TEMP%\\MelvaNia\\diagnostics.log",
                    "MelvaNia — Render Failed");
                return;
            }

            // Activate the new sheet so the user is immediately focused on the tree.
            // Without this, the new sheet appends to the right of the current sheet
            // and stays loaded as an inactive worksheet, which makes the import feel
            // invisible.
            try
            {
                // An activation failure is only logged, because the tree is already stored and
                // drawn.
                workbook.Worksheets[targetSheetName].Activate();
            }
            catch (Exception activateEx)
            {
                Diagnostics.Log("OnImportJson: could not activate " + targetSheetName + ": " + activateEx.Message);
            }
            TrySetStatusBar(Strings.Get("Status.TreeJsonImported") + " (" + targetSheetName + ")");
            // Refreshes the ribbon after the new tree sheet exists.
            InvalidateRibbon();
        }
        catch (Exception ex)
        {
            // Logs the whole exception and shows only its message.
            Diagnostics.Log($"OnImportJson: unexpected failure: {ex}");
            System.Windows.Forms.MessageBox.Show(ex.Message, "MelvaNia — Import Failed");
        }
    }

    /// <summary>
    /// Runs the PrecisionTree import command. The ribbon is refreshed only when the command returns
    /// without throwing; any exception is shown as a message box.
    /// </summary>
    public void OnImportPrecisionTree(IRibbonControl control)
    {
        if (CheckExpired())
        {
            return;
        }

        try
        {
            new ImportPrecisionTreeCommand().Execute();
            InvalidateRibbon();
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(ex.Message, "MelvaNia Import PrecisionTree Failed");
        }
    }

    public void OnRenderTree(IRibbonControl control)
    {
        if (CheckExpired())
        {
            return;
        }

        TreeInteractionManager interactions = TreeInteractionManager.Instance;
        // Sheet names are reconciled before ActiveModel and ActiveSheetName are read, so both
        // reflect the workbook's current sheets.
        interactions.ReconcileTreeSheetNames();

        DecisionTreeModel? model = interactions.ActiveModel;
        string? targetSheet = interactions.ActiveSheetName;
        // Both a model and a sheet name are needed, because rendering targets a named sheet.
        if (model == null || targetSheet == null)
        {
            System.Windows.Forms.MessageBox.Show(Strings.Get("Msg.NoTreeInWorkbook"), Strings.Get("Msg.Title.Default"));
            return;
        }

        // Validation runs before any rollback is computed. Its errors are shown one per line, and
        // the failing nodes are highlighted.
        DecisionTreeValidationResult validation = model.Validate();
        if (!validation.IsValid)
        {
            System.Windows.Forms.MessageBox.Show(
                string.Join("\n", validation.Errors),
                "MelvaNia Render Failed");
            HighlightErrorNodes(validation.ErrorNodeIds);
            return;
        }

        try
        {
            // Prefer the live rollback result captured during the user's last node edit
            // so repeated Render Tree clicks produce the same EVs; fall back to a fresh
            // compile and rollback when none is available.
            RollbackResult result = Functions.ComputeLiveRollbackResult(model, targetSheet) ?? model.Compile().Rollback();
            // Renders onto the target sheet with a non-null rollback result, unlike the JSON
            // import path, which may pass null.
            Functions.RenderOnActiveWorksheet(model, result, targetSheet);
            TrySetStatusBar(Strings.Get("Status.TreeRenderedWithRollback"));
        }
        catch (Exception ex)
        {
            // Failures from compile, rollback or render all end up in this single message box.
            System.Windows.Forms.MessageBox.Show(ex.Message, "MelvaNia Render Failed");
        }
    }

}
