/*
 * Excel commands for the active decision tree: error checking, summary statistics, undo, redo and
 * a test hook that adds a child branch. Each command runs inside a try/catch and logs or writes
 * out failures instead of letting them escape into Excel. Undo and redo serialise the active model
 * to JSON, pass it to the shared undo manager, and only if a snapshot comes back rebuild the
 * model, set it active with skipUndo and re-render it. Statistics reads tree JSON from the active
 * workbook, not from the interaction manager. The test command takes its input from cells A100 and
 * B100 and reports to C100.
 */
using System;
using System.Windows.Forms;
using MelvaNia.Core;
using MelvaNia.Ui;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using System.Linq;
using System.Runtime.InteropServices;

namespace MelvaNia.ExcelAddIn;

public static partial class Functions
{
    [ExcelCommand(Name = "MC_ModelErrors", Description = "MelvaNia: Validate the active tree for errors and warnings.")]
    public static void MC_ModelErrors()
    {
        try
        {
            // The validation and reporting work is done by ModelErrorsCommand; this wrapper only
            // adds failure logging.
            var cmd = new ModelErrorsCommand();
            cmd.Execute();
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"MC_ModelErrors failed: {ex}");
        }
    }

    [ExcelCommand(Name = "MC_Statistics", Description = "MelvaNia: Show tree summary statistics.")]
    public static void MC_Statistics()
    {
        try
        {
            var json = TreeJsonStore.TryLoadFromActiveWorkbook();
            // A null, empty or whitespace-only stored tree ends the command with no message shown.
            if (string.IsNullOrWhiteSpace(json)) return;

            var model = DecisionTreeModel.FromJson(json);

            // Rollback may fail if tree is invalid; that's OK for stats display
            RollbackResult? rollback = null;
            // Rollback is computed only for a tree that passes validation, and any exception from
            // Validate, Compile or Rollback is swallowed, so statistics still appear with no
            // rollback.
            try
            {
                var validation = model.Validate();
                if (validation.IsValid)
                    rollback = model.Compile().Rollback();
            }
            catch { /* Proceed without rollback */ }

            // The rollback passed here is null when the tree was invalid or rollback failed.
            StatisticsView.ShowStatistics(model, rollback);
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"MC_Statistics failed: {ex}");
        }
    }

    [ExcelCommand(Name = "MC_Undo", Description = "MelvaNia: Undo the last tree edit.")]
    public static void MC_Undo()
    {
        try
        {
            var mgr = TreeInteractionManager.Instance;
            // With no active model there is no current state to give the undo manager, so the
            // command does nothing.
            if (mgr.ActiveModel is null) return;

            var currentJson = mgr.ActiveModel.ToJson();
            // A null result means there is nothing to undo, and the active model is left
            // unchanged.
            var undoneJson = mgr.UndoManager.Undo(currentJson);
            if (undoneJson is null) return;

            var model = DecisionTreeModel.FromJson(undoneJson);
            mgr.SetActiveModel(model, skipUndo: true);
            mgr.ReRenderActiveTree();
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"MC_Undo failed: {ex}");
        }
    }

    [ExcelCommand(Name = "MC_Redo", Description = "MelvaNia: Redo a previously undone tree edit.")]
    public static void MC_Redo()
    {
        try
        {
            var mgr = TreeInteractionManager.Instance;
            if (mgr.ActiveModel is null) return;

            var currentJson = mgr.ActiveModel.ToJson();
            // A null result means there is nothing to redo, and the active model is left
            // unchanged.
            var redoneJson = mgr.UndoManager.Redo(currentJson);
            if (redoneJson is null) return;

            var model = DecisionTreeModel.FromJson(redoneJson);
            mgr.SetActiveModel(model, skipUndo: true);
            mgr.ReRenderActiveTree();
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"MC_Redo failed: {ex}");
        }
    }

    [ExcelCommand(Name = "MC_TestAddBranch", Description = "MelvaNia: Add a child branch to a node (for testing).")]
    public static void MC_TestAddBranch()
    {
        try
        {
            dynamic app = ExcelDnaUtil.Application;

            // Read parent ID from A100
            var parentIdCell = app.Range("A100").Value2;
            // An empty A100 gives an empty id, which is reported as an error just below.
            string parentId = parentIdCell?.ToString() ?? "";

            // Read node type from B100
            var nodeTypeCell = app.Range("B100").Value2;
            // An empty B100 falls back to Terminal; text that is not exactly "Decision" or
            // "Chance" (the match is case-sensitive) also becomes Terminal.
            string nodeTypeStr = nodeTypeCell?.ToString() ?? "Terminal";

            // Write result status to C100
            if (string.IsNullOrEmpty(parentId))
            {
                app.Range("C100").Value2 = "ERROR: No parentId";
                return;
            }

            // Parse node type
            var nodeType = nodeTypeStr switch
            {
                "Decision" => NodeType.Decision,
                "Chance" => NodeType.Chance,
                _ => NodeType.Terminal
            };

            // Get tree
            var mgr = TreeInteractionManager.Instance;
            var model = mgr.ActiveModel;
            if (model is null)
            {
                app.Range("C100").Value2 = "ERROR: No active model";
                return;
            }

            // Save state for undo
            mgr.UndoManager.SaveState(model.ToJson());

            // Add child node
            var ops = new NodeOperationService();
            // The undo snapshot is taken before this call changes the model, so MC_Undo brings
            // back the tree as it was before the branch. If this call throws, that snapshot stays
            // recorded and C100 gets the error message.
            string newNodeId = ops.AddChildNode(model, parentId, nodeType);

            // Re-render
            mgr.ReRenderActiveTree(false);

            // Write success to C100
            app.Range("C100").Value2 = newNodeId;
        }
        catch (Exception ex)
        {
            // A failure while writing the error to C100 is dropped here, so it never leaves the
            // command.
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                app.Range("C100").Value2 = "ERROR: " + ex.Message;
            }
            catch { }
        }
    }
}
