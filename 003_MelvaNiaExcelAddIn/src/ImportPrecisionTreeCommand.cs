using System.Windows.Forms;
using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Licensing;

namespace MelvaNia.ExcelAddIn;

internal sealed partial class ImportPrecisionTreeCommand
{
    /// <summary>
    /// Parameterless entry point; starts the import with no file preselected.
    /// </summary>
    public void Execute()
    {
        // Null means no file path was chosen in advance.
        Execute(null);
    }

    /// <summary>
    /// Opens the workbook at <paramref name="path"/> (asking for one when null), converts its
    /// PrecisionTree model, strips the PrecisionTree artefacts and draws the tree in place on the
    /// model sheet, below the control area. A failed conversion throws with the converter's message.
    /// </summary>
    public void Execute(string? path)
    {
        if (path is null)
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Import PrecisionTree Model",
                Filter = "Excel workbooks (*.xlsx;*.xlsm;*.xls)|*.xlsx;*.xlsm;*.xls|All files (*.*)|*.*",
            };
            if (dialog.ShowDialog() != DialogResult.OK) return;
            path = dialog.FileName;
        }

        // A workbook already open under that path or name (the active one, for the test macro) is
        // used as it is instead of being opened again.
        dynamic app = ExcelDnaUtil.Application;
        dynamic? wb = null;
        foreach (dynamic open in (System.Collections.IEnumerable)app.Workbooks)
            if (string.Equals((string)open.FullName, path, StringComparison.OrdinalIgnoreCase)) wb = open;
        wb ??= app.Workbooks.Open(path);
        wb.Activate();

        PrecisionTreeConverter.ConversionResult result = new PrecisionTreeConverter().Convert(wb);
        if (!result.Success || result.Model is null)
            throw new InvalidOperationException(result.ErrorMessage);
        var model = result.Model;
        if (!TrialSizeCaps.ValidateModel(model, null)) return;

        // Each branch formula becomes the user formula of the branch cell into its node, keyed by
        // parent and node as the renderer names those cells.
        foreach (var f in result.ControlArea?.BranchFormulas ?? new())
        {
            if (!model.Nodes.TryGetValue(f.ParentIndex.ToString(), out var parent)) continue;
            string key = $"{f.ParentIndex}_{f.NodeIndex}";
            if (f.ValueFormula != null) model.UserFormulas[CellWriter.BranchValuePrefix + key] = f.ValueFormula;
            if (f.ProbFormula != null && parent is ChanceNodeDefinition) model.UserFormulas[CellWriter.BranchProbPrefix + key] = f.ProbFormula;
        }

        // The control area above TreeStartRow, its named ranges and any text frames there stay;
        // the old tree drawing below it, the PrecisionTree formulas and calc sheets go.
        string sheetName = result.ModelSheetName ?? FindFirstVisibleSheet(wb);
        int treeStartRow = model.Settings.Display.TreeStartRow;
        CleanupPrecisionTreeFormulas(wb);
        dynamic ws = wb.Worksheets[sheetName];
        DeletePrecisionTreeShapes(ws, treeStartRow);
        ClearTreeAreaCells(ws, treeStartRow);
        DeleteHiddenSheets(wb, "treeCalc_");

        TreeJsonStore.SaveToActiveWorkbook(sheetName, model.ToJson());
        RollbackResult? rollback = null;
        try { rollback = model.Compile().Rollback(); }
        catch (Exception ex) { Diagnostics.Log($"ImportPrecisionTree: rollback failed (rendering without it) — {ex.Message}"); }
        Functions.RenderOnActiveWorksheet(model, rollback, sheetName);
        // The first render only names the branch cells; the re-render writes the model's formulas
        // into them.
        if (model.UserFormulas.Count > 0)
            TreeInteractionManager.Instance.ReRenderActiveTree(modelFormulasAuthoritative: true);
        Diagnostics.Log($"ImportPrecisionTree: imported {result.NodeCount} nodes onto '{sheetName}' ({model.UserFormulas.Count} branch formulas).");
    }
}
