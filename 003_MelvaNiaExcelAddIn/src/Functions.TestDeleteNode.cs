/*
 * Deletes one node from the active tree model using the node id typed in cell A100, then reports
 * the outcome in C100. It checks for an id and an active model, saves an undo snapshot, deletes
 * the node, and re-renders the tree.
 */
using System;
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn
{
    public static partial class Functions
    {
        [ExcelCommand(Name = "MC_TestDeleteNode", Description = "MelvaNia: Delete a node (for testing).")]
        public static void MC_TestDeleteNode()
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;

                // A numeric cell value is turned into text by ToString, and an empty cell gives an
                // empty string.
                string nodeId = app.Range("A100").Value2?.ToString() ?? "";
                if (string.IsNullOrEmpty(nodeId))
                {
                    app.Range("C100").Value2 = "ERROR: No nodeId";
                    return;
                }

                var mgr = TreeInteractionManager.Instance;
                var model = mgr.ActiveModel;
                if (model == null)
                {
                    app.Range("C100").Value2 = "ERROR: No active model";
                    return;
                }

                // The model is snapshotted before the deletion, so undo can bring back the deleted
                // node.
                mgr.UndoManager.SaveState(model.ToJson());

                var nodeOps = new NodeOperationService();
                nodeOps.DeleteNode(model, nodeId);

                mgr.ReRenderActiveTree(false);
                app.Range("C100").Value2 = "OK";
            }
            catch (Exception ex)
            {
                // If writing the error to C100 also fails, that failure is swallowed so the
                // command does not throw.
                try
                {
                    dynamic app = ExcelDnaUtil.Application;
                    app.Range("C100").Value2 = "ERROR: " + ex.Message;
                }
                catch { }
            }
        }
    }
}
