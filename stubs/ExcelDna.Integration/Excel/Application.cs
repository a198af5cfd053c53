// Stand-in for Excel's Application object, written for this project: only the members the add-in calls.
using System.Reflection;

namespace ExcelStandIn;

public sealed class Application : XlObject
{
    internal readonly Dictionary<string, MethodInfo> Commands = new(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<string, MethodInfo> Functions = new(StringComparer.OrdinalIgnoreCase);

    public Application() => Workbooks = new Workbooks(this);

    // ── Host side ──

    /// <summary>Registers an [ExcelFunction] (before any workbook is made): formulas may then call it.</summary>
    public void RegisterFunction(string name, MethodInfo method) => Functions[name] = method;

    /// <summary>Registers an [ExcelCommand]: Run, OnAction and the host may then call it.</summary>
    public void RegisterCommand(string name, MethodInfo method) => Commands[name] = method;

    /// <summary>How many times something was selected; the host tells the new selection.</summary>
    public int Selections { get; internal set; }

    /// <summary>Answers Application.InputBox (prompt, default text); null means Cancel.</summary>
    public Func<string, string, string?>? Ask { get; set; }

    public event Action<object>? WorkbookOpen;
    public event Action<object>? WorkbookActivate;
    public event Action<object>? SheetActivate;
    public event Action<object, object>? SheetChange;

    internal void RaiseWorkbookOpen(Workbook wb) { if (EnableEvents) WorkbookOpen?.Invoke(wb); }
    internal void RaiseWorkbookActivate(Workbook wb) { if (EnableEvents) WorkbookActivate?.Invoke(wb); }
    internal void RaiseSheetActivate(Worksheet ws) { if (EnableEvents) SheetActivate?.Invoke(ws); }
    internal void RaiseSheetChange(Worksheet ws, Range target) { if (EnableEvents) SheetChange?.Invoke(ws, target); }

    // ── Excel's members ──

    public Workbooks Workbooks { get; }
    public Workbook? ActiveWorkbook { get; internal set; }
    public Worksheet? ActiveSheet => ActiveWorkbook?.ActiveSheet;
    public Window? ActiveWindow => ActiveWorkbook?.Window;
    public object? Selection => ActiveSheet?.Selection;
    public Range? ActiveCell => (Selection as Range)?[1, 1];

    /// <summary>The name of the shape whose OnAction macro runs, else null; the host sets it.</summary>
    public object? Caller { get; set; }

    public object StatusBar { get; set; } = false;
    public bool ScreenUpdating { get; set; } = true;
    public bool DisplayAlerts { get; set; } = true;
    public bool EnableEvents { get; set; } = true;
    public bool DisplayFullScreen { get; set; }
    public int Calculation { get; set; } = -4105;
    public int Hwnd => 0;
    public string Version => "16.0";
    public string Path => AppDomain.CurrentDomain.BaseDirectory;
    public bool Visible => true;
    public string UserName => Environment.UserName;

    public Accessor Range => new(a => (ActiveSheet ?? throw Error("No active sheet.")).RangeOf(a));

    public object? Evaluate(string Name) => (ActiveSheet ?? throw Error("No active sheet.")).Evaluate(Name);

    public Range Union(Range Arg1, Range Arg2) => new(Arg1.Sheet, Arg1.Areas.Concat(Arg2.Areas));

    public void Goto(object Reference, object? Scroll = null)
    {
        var target = (Range)Reference;
        target.Sheet.Activate();
        target.Select();
        if (Scroll is true) { target.Sheet.Parent.Window.ScrollRow = target.Row; target.Sheet.Parent.Window.ScrollColumn = target.Column; }
    }

    /// <summary>Type 2 (text) returns the text, or false on Cancel.</summary>
    public object InputBox(string Prompt, object? Title = null, object? Default = null, object? Type = null)
    {
        var answer = Ask?.Invoke(Prompt, Default?.ToString() ?? "");
        return answer == null ? false : answer;
    }

    public object? Run(string Macro, object? Arg1 = null)
    {
        var name = Macro.Substring(Macro.LastIndexOf('!') + 1);
        if (!Commands.TryGetValue(name, out var method))
            throw Error($"Cannot run the macro '{Macro}'. The macro may not be available.");
        var args = method.GetParameters().Select((p, i) => i == 0 && Arg1 != null ? System.Convert.ChangeType(Arg1, p.ParameterType) : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
        try { return method.Invoke(null, args); }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }
}

/// <summary>A workbook's window.</summary>
public sealed class Window
{
    private readonly Workbook _wb;
    internal Window(Workbook wb) => _wb = wb;

    public bool DisplayGridlines
    {
        get => _wb.ActiveSheet.Npoi.DisplayGridlines;
        set => _wb.ActiveSheet.Npoi.DisplayGridlines = value;
    }
    public int ScrollRow { get; set; } = 1;
    public int ScrollColumn { get; set; } = 1;
}
