using System;
using ExcelDna.Integration;

namespace MelvaNia.ExcelAddIn {
  /// <summary>
  /// Opens the SettingsForm when the tree name label is clicked.
  /// </summary>
  public static class TreeNameClickCommand {
    /// <summary>
    /// Bound by this name as the OnAction macro of a worksheet shape, so renaming it detaches every
    /// tree label that already exists.
    /// </summary>
    [ExcelCommand(Name = "MC_OnTreeNameClick")]
    public static void OnTreeNameClick() {
      // Catches everything so an error never escapes into Excel's macro call; failures go to the
      // diagnostics log instead.
      try {
        dynamic  app   = ExcelDnaUtil.Application;
        // Caller returns the name of the shape that triggered the macro.
        string   shape = app.Caller;

        if (string.IsNullOrEmpty(shape)) {
          Diagnostics.Log("TreeNameClickCommand: Application.Caller returned empty.");
          return;
        }

        Diagnostics.Log("TreeNameClickCommand: Label clicked: " + shape);
        // Case-insensitive match, and only this exact name proceeds; any other shape sharing the
        // macro is logged and ignored.
        if (!string.Equals(shape, "MC_TreeName", StringComparison.OrdinalIgnoreCase)) {
          Diagnostics.Log("TreeNameClickCommand: Shape '" + shape + "' is not the tree name label.");
          return;
        }

        // Snap the tree manager to whichever sheet is currently active, so the
        // settings dialog always edits the tree that belongs to the open sheet.
        var mgr = TreeInteractionManager.Instance;
        // Sheet sync is best-effort and swallows its own failures, so a failed reconcile or switch
        // still opens the dialog on the tree already in focus.
        try {
          string sheetName = (string)app.ActiveSheet.Name;
          // Force-reconcile so any current-sheet tree is focused.
          mgr.ReconcileTreeSheetNames();
          // If after reconcile we still have a different sheet focused, switch to the active one.
          if (mgr.HasTreeForSheet(sheetName) &&
              !string.Equals(mgr.ActiveSheetName, sheetName, StringComparison.OrdinalIgnoreCase)) {
            mgr.SwitchToSheet(sheetName);
          }
        } catch { /* best-effort */ }

        new SettingsCommand().Execute();
      } catch (Exception ex) {
        Diagnostics.LogException(ex, "TreeNameClickCommand.OnTreeNameClick");
      }
    }
  }
}
