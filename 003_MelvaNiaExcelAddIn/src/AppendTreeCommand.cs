using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MelvaNia.Core;
using MelvaNia.Ui;
using MelvaNia.ExcelAddIn.Resources;

namespace MelvaNia.ExcelAddIn
{
    /// <summary>
    /// Append a symmetric subtree at a chosen existing terminal node.
    /// The append is undoable via the undo stack; the tree is then re-rendered.
    /// Appends that exceed the trial size caps are rolled back.
    /// </summary>
    internal sealed class AppendTreeCommand
    {
        public void Execute()
        {
            var manager = TreeInteractionManager.Instance;
            var model = manager.ActiveModel;
            // With no active model, the tree is read from the workbook. An empty or whitespace
            // store stops here.
            if (model == null)
            {
                var json = TreeJsonStore.TryLoadFromActiveWorkbook();
                if (string.IsNullOrWhiteSpace(json))
                {
                    MessageBox.Show(Strings.Get("Msg.NoTreeInWorkbookCreate"),
                        Strings.Get("Msg.Title.AppendTree"));
                    return;
                }
                model = DecisionTreeModel.FromJson(json);
            }

            // Sorting by name gives the dialog a stable order independent of dictionary order.
            var terminals = model.Nodes.Values
                .OfType<TerminalNodeDefinition>()
                .OrderBy(t => t.Name)
                .ToList();
            if (terminals.Count == 0)
            {
                MessageBox.Show(Strings.Get("Msg.NoTerminalNodes"),
                    Strings.Get("Msg.Title.AppendTree"));
                return;
            }

            var cells = BuildTerminalCellAddressMap(manager.ActiveLayouts);
            // terminalNodeId null leaves the choice to the user; a null cell map is allowed when
            // there are no layouts.
            var result = AppendTreeDialog.ShowAppendDialog(model, terminals, terminalNodeId: null, terminalCellMap: cells);
            // Null means the dialog was cancelled, and nothing is saved to the undo stack.
            if (result == null) return;

            try
            {
                // Snapshot taken before the append; it serves both the undo stack and the
                // trial-cap rollback below.
                var jsonBefore = model.ToJson();
                manager.UndoManager.SaveState(jsonBefore);

                new TreeAppender().AppendSymmetric(model, result.TerminalNodeId, result.Spec);

                // The append adds nodes; trial caps still apply after the edit.
                if (!Licensing.TrialSizeCaps.ValidateModel(model))
                {
                    Diagnostics.Log("AppendTreeCommand: append exceeded trial cap — rolling back.");
                    // Rolls back by rebuilding from the pre-append JSON, because AppendSymmetric
                    // has already changed model in place. The undo entry saved above is left on
                    // the stack.
                    var restored = DecisionTreeModel.FromJson(jsonBefore);
                    manager.SetActiveModel(restored, skipUndo: true);
                    manager.ReRenderActiveTree();
                    return;
                }

                manager.SetActiveModel(model, skipUndo: true);
                manager.ReRenderActiveTree();
                Diagnostics.Log($"AppendTreeCommand: Appended {result.Spec.NodeType} ({result.Spec.BranchCount} branches) to '{result.TerminalNodeId}'.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(Strings.Format("Msg.AppendSubtreeFailed", ex.Message),
                    Strings.Get("Msg.Title.AppendTree"));
            }
        }

        /// <summary>
        /// Maps each laid-out node id to its cell address (e.g. "U18")
        /// from the stored layouts, or null when there are none.
        /// </summary>
        internal static IReadOnlyDictionary<string, string>? BuildTerminalCellAddressMap(
            Dictionary<string, NodeLayout> layouts)
        {
            if (layouts == null || layouts.Count == 0)
                return null;

            // Ordinal comparison, so node ids that differ only by case stay distinct.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kvp in layouts)
            {
                var node = kvp.Value;
                // Column number is converted to letters and joined with the row, e.g. column 21,
                // row 18 gives "U18".
                var address = $"{ExcelHelper.ColumnLetter(node.CellColumn)}{node.CellRow}";
                map[kvp.Key] = address;
            }
            return map;
        }
    }
}
