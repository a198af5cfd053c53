/*
 * Declares state shared across the partial CellWriter: two fixed formatting colours and a
 * per-instance settings string.
 */
using MelvaNia.Core;
using ExcelDna.Integration;

namespace MelvaNia.ExcelAddIn;

internal sealed partial class CellWriter
{
    // ── Colour constants for formatting instructions ───────────────────────

    private static readonly System.Drawing.Color DataTextColor    = System.Drawing.Color.FromArgb(95, 94, 90);
    /// <summary>
    /// Static readonly, so one shared colour value serves every CellWriter instance.
    /// </summary>
    private static readonly System.Drawing.Color OptimalIndicatorColor = System.Drawing.Color.FromArgb(15, 110, 86);

    private string _settingsParam = "";
}
