namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Right-click routing for tree sheets. No Win32 mouse hook is installed (Mono has none, and the
/// add-in stopped installing one), so this only records whether the active sheet holds a tree.
/// </summary>
internal sealed class ShapeRightClickHook
{
    public bool OnTreeSheet { get; set; }

    public void Uninstall() => OnTreeSheet = false;
}
