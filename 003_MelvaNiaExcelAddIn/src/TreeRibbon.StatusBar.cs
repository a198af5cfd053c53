using ExcelDna.Integration;

namespace MelvaNia.ExcelAddIn;

public sealed partial class TreeRibbon
{
    /// <summary>Shows text in Excel's status bar; a failure is ignored.</summary>
    private static void TrySetStatusBar(string text)
    {
        try { ((dynamic)ExcelDnaUtil.Application).StatusBar = text; } catch { }
    }
}
