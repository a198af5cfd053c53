// Stand-in for the Excel-DNA library, written for this project: only the types and members the add-in names.
using System.Collections.Concurrent;
using ExcelStandIn;

namespace ExcelDna.Integration;

public interface IExcelAddIn
{
    void AutoOpen();
    void AutoClose();
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class ExcelFunctionAttribute : Attribute
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? HelpTopic { get; set; }
    public bool IsVolatile { get; set; }
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class ExcelCommandAttribute : Attribute
{
    public string? Name { get; set; }
    public string? Description { get; set; }
}

[AttributeUsage(AttributeTargets.Parameter)]
public sealed class ExcelArgumentAttribute : Attribute
{
    public string? Description { get; set; }
}

public enum ExcelError
{
    ExcelErrorNull = 0,
    ExcelErrorDiv0 = 7,
    ExcelErrorValue = 15,
    ExcelErrorRef = 23,
    ExcelErrorName = 29,
    ExcelErrorNum = 36,
    ExcelErrorNA = 42,
}

public delegate void ExcelAction();

public static class ExcelDnaUtil
{
    /// <summary>The Excel application; the host sets it to its <see cref="ExcelStandIn.Application"/>.</summary>
    public static dynamic Application { get; set; } = null!;

    /// <summary>Path of the loaded add-in; the host sets it.</summary>
    public static string XllPath { get; set; } = "";
}

public static class ExcelAsyncUtil
{
    private static readonly ConcurrentQueue<ExcelAction> Queue = new();

    public static void QueueAsMacro(ExcelAction action) => Queue.Enqueue(action);

    /// <summary>Runs the queued macros, including those they queue; the host calls it when idle. Returns how many ran.</summary>
    public static int RunQueued()
    {
        int n = 0;
        while (Queue.TryDequeue(out var action)) { action(); n++; }
        return n;
    }
}

/// <summary>A reference to a cell, as XlCall.Excel(xlfCaller) returns it inside a worksheet function.</summary>
public sealed class ExcelReference
{
    internal ExcelReference(Worksheet sheet, int row, int column) { Sheet = sheet; Row = row; Column = column; }
    internal Worksheet Sheet { get; }
    internal int Row { get; }
    internal int Column { get; }
}

public static class XlCall
{
    public const int xlfCaller = 89;
    public const int xlSheetNm = 0x4000 | 5;

    public static object Excel(int xlFunction, params object[] parameters) => xlFunction switch
    {
        xlfCaller => Udf.Caller ?? throw new InvalidOperationException("xlfCaller: not called from a worksheet function."),
        xlSheetNm when parameters.Length == 1 && parameters[0] is ExcelReference r => $"[{r.Sheet.Parent.Name}]{r.Sheet.Name}",
        _ => throw new NotSupportedException($"XlCall.Excel({xlFunction}) is not in the stand-in."),
    };
}
