/*
 * Declares two private integer limits shared by this static partial class.
 */
using ExcelDna.Integration;

namespace MelvaNia.ExcelAddIn;

internal static partial class WorksheetTreeValidator
{
    private const int MaxNodeRows = 2000;
    /// <summary>
    /// Set to twice MaxNodeRows.
    /// </summary>
    private const int MaxEdgeRows = 4000;
}
