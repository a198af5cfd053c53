/*
 * Loads the decision tree JSON saved in the active workbook, then validates and compiles it and
 * rolls it back. It renders the result on the active worksheet and shows the expected value in
 * Excel's status bar. A missing or invalid tree ends early with a message box.
 */
using System.Linq;
using System.Text.Json;
using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Resources;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Runs rollback using <see cref="DecisionTreeModel.Rollback"/> and renders the result on the active worksheet.
/// </summary>
internal sealed class RollbackCommand
{
    public void Execute()
    {
        var json = TreeJsonStore.TryLoadFromActiveWorkbook();
        // Whitespace-only JSON counts as no saved tree.
        if (string.IsNullOrWhiteSpace(json))
        {
            System.Windows.Forms.MessageBox.Show(
                Strings.Get("Msg.NoTreeInWorkbookFind"),
                Strings.Get("Msg.Title.Rollback"));
            return;
        }

        var model = DecisionTreeModel.FromJson(json);
        var validation = model.Validate();
        if (!validation.IsValid)
        {
            // Only the first ten errors are listed, one per line.
            var head = string.Join("\n", validation.Errors.Take(10));
            System.Windows.Forms.MessageBox.Show(
                Strings.Format("Msg.CannotRollbackErrors", head),
                Strings.Get("Msg.Title.Rollback"),
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }

        var compiled = model.Compile();
        var engine = compiled.Rollback();
        Functions.RenderOnActiveWorksheet(model, engine);

        try
        {
            dynamic app = ExcelDnaUtil.Application;
            // N2 gives two decimals with group separators; for example, 1234.5 becomes 1,234.50
            // under an en-US culture.
            app.StatusBar = Strings.Format("Status.RollbackCompleteFormat", engine.ExpectedValue.ToString("N2"));
        }
        catch
        {
            // Ignore status bar failures
        }
    }
}
