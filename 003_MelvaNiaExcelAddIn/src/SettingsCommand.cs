using System.Windows.Forms;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Resources;
using MelvaNia.Ui;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Model Settings command: opens the settings dialog on the active tree, then puts the edited
/// settings on the tree (one undo step), stores and re-renders it.
/// </summary>
public sealed class SettingsCommand
{
    public void Execute()
    {
        var manager = TreeInteractionManager.Instance;
        var model = manager.ActiveModel;
        if (model is null)
        {
            MessageBox.Show(Strings.Get("Msg.NoActiveTree"), Strings.Get("Msg.Title.Default"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The dialog edits a copy, so cancelling leaves the active model untouched.
        var draft = DecisionTreeModel.FromJson(model.ToJson());
        var edited = ModelSettingsDialog.ShowSettings(draft.Settings, 0);
        if (edited is null)
        {
            Diagnostics.Log("SettingsCommand: Model settings dialog cancelled.");
            return;
        }

        // SetActiveModel records the replaced model for undo; the re-render stores the new JSON.
        manager.SetActiveModel(new DecisionTreeModel(draft.RootId)
        {
            Nodes = draft.Nodes,
            NodeMetadata = draft.NodeMetadata,
            Settings = edited,
            UserFormulas = draft.UserFormulas,
            CalcOverrides = draft.CalcOverrides,
        });
        manager.InvalidateRollbackCache();
        manager.ReRenderActiveTree();
        Diagnostics.Log("SettingsCommand: Model settings updated.");
    }
}
