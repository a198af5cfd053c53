/*
 * Defines five distinct integer codes, numbered one to five, that name node kinds for the
 * converter class.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using ExcelDna.Integration;

namespace MelvaNia.ExcelAddIn;

internal sealed partial class PrecisionTreeConverter
{
    /// <summary>
    /// Zero matches none of these codes.
    /// </summary>
    private const int PT_CHANCE    = 1;
    private const int PT_DECISION  = 2;
    private const int PT_LOGIC     = 3;
    private const int PT_TERMINAL  = 4;
    private const int PT_REFERENCE = 5;
}
