// Stand-in for Excel, written for this project: does Excel's part for the add-in and no more. It registers the
// add-in's [ExcelFunction]s and [ExcelCommand]s, calls AutoOpen, loads the ribbon, opens a new workbook, then runs
// commands (see Execute) and the macros they queue, and tells what happened.
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using ExcelStandIn;

namespace ExcelHost;

public sealed class Host
{
    private readonly List<XElement> _controls = new();
    private readonly Queue<string?> _answers = new();
    private StringWriter _buffer = new();
    private TextWriter? _live;
    private TextReader? _input;

    /// <summary>Loads the add-in as Excel and Excel-DNA would, and opens a new workbook.</summary>
    public Host(Assembly addIn)
    {
        ExcelDnaUtil.Application = App;
        ExcelDnaUtil.XllPath = addIn.Location;
        App.Ask = Ask;
        Type[] types;
        try { types = addIn.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray()!; }
        int functions = 0, commands = 0;
        // Only methods that carry one of the two attributes are registered. Excel-DNA, unless the
        // add-in asks for explicit exports, also registers other public static methods with
        // suitable signatures.
        foreach (var method in types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static)))
        {
            if (method.GetCustomAttribute<ExcelFunctionAttribute>() is { } f) { App.RegisterFunction(f.Name ?? method.Name, method); functions++; }
            if (method.GetCustomAttribute<ExcelCommandAttribute>() is { } c) { App.RegisterCommand(c.Name ?? method.Name, method); commands++; }
        }
        Print($"{addIn.GetName().Name}: {functions} functions, {commands} commands.");

        // Single throws unless exactly one class implements IExcelAddIn. Excel-DNA accepts none or
        // several and calls AutoOpen on each one.
        AddIn = (IExcelAddIn)Activator.CreateInstance(types.Single(t => typeof(IExcelAddIn).IsAssignableFrom(t) && !t.IsAbstract));
        Try(" in AutoOpen", AddIn.AutoOpen);

        // SingleOrDefault throws if there are two ribbon classes, whereas Excel-DNA loads every
        // ExcelRibbon it finds.
        var ribbonType = types.SingleOrDefault(t => typeof(ExcelRibbon).IsAssignableFrom(t) && !t.IsAbstract);
        if (ribbonType != null)
        {
            Ribbon = (ExcelRibbon)Activator.CreateInstance(ribbonType);
            Try(" loading the ribbon", () =>
            {
                var xml = XDocument.Parse(Ribbon.GetCustomUI("Microsoft.Excel.Workbook"));
                _controls.AddRange(xml.Descendants().Where(e => e.Attribute("id") != null && !e.Name.LocalName.EndsWith("eparator")));
                if (xml.Root!.Attribute("onLoad") is { } onLoad) Callback(onLoad.Value, new RibbonUI());
                Print($"Ribbon: {_controls.Count} controls.");
            });
        }

        var wb = App.Workbooks.Add();
        Print($"Workbook {wb.Name} open; active sheet {wb.ActiveSheet.Name}.");
        Try(" in a queued macro", () => ExcelAsyncUtil.RunQueued());
        StartupText = Flush();
    }

    public Application App { get; } = new();
    public IExcelAddIn AddIn { get; }
    public ExcelRibbon? Ribbon { get; }

    /// <summary>What the start printed.</summary>
    public string StartupText { get; }

    /// <summary>True once "quit" has run.</summary>
    public bool Quit { get; private set; }

    /// <summary>Queues the answer to the next Application.InputBox (null: Cancel). Without one, the input is read.</summary>
    public void Answer(string? text) => _answers.Enqueue(text);

    /// <summary>Reads commands until "quit" or the end of input, printing as it goes; waits while forms are open.</summary>
    public void Run(TextReader input, TextWriter output, bool prompt = false)
    {
        (_input, _live) = (input, output);
        while (!Quit)
        {
            if (prompt) output.Write("> ");
            var line = input.ReadLine();
            if (line == null) break;
            Execute(line);
            while (System.Windows.Forms.Application.OpenForms.Count > 0)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(20);
            }
            Execute("");
        }
    }

    /// <summary>Runs one command, then the macros it queued; returns what it printed. The commands:
    /// new | open FILE | save FILE | sheet NAME | sheets | ribbon | ribbon ID | click SHAPE | run MACRO [ARGUMENT] |
    /// set REF VALUE | show [SHEET] | quit. Empty lines and lines starting with # do nothing.</summary>
    public string Execute(string line)
    {
        var (status, selections) = (App.StatusBar, App.Selections);
        line = line.Trim();
        int space = line.IndexOf(' ');
        var verb = (space < 0 ? line : line[..space]).ToLowerInvariant();
        var rest = space < 0 ? "" : line[(space + 1)..].Trim();
        Try("", () => Command(verb, rest));
        Try(" in a queued macro", () => ExcelAsyncUtil.RunQueued());
        if (!Equals(App.StatusBar, status) && App.StatusBar is string text) Print("status: " + text);
        if (App.Selections != selections)
            Print("selection: " + (App.Selection is Shape shape ? "shape " + shape.Name
                : App.Selection is ExcelStandIn.Range range ? $"{range.Worksheet.Name}!{((dynamic)range).Address(false, false)}" : ""));
        return Flush();
    }

    private void Command(string verb, string rest)
    {
        var wb = App.ActiveWorkbook;
        switch (verb)
        {
            case var comment when comment == "" || comment.StartsWith("#"):
                break;
            case "new":
                wb = App.Workbooks.Add();
                Print($"New workbook {wb.Name}.");
                break;
            case "open":
                wb = App.Workbooks.Open(rest);
                Print($"Opened {wb.FullName}: {string.Join(", ", wb.Worksheets.Cast<Worksheet>().Select(s => s.Name))}.");
                break;
            case "save":
                wb!.SaveAs(rest);
                Print($"Saved {wb.FullName}.");
                break;
            case "sheet":
                SheetNamed(rest).Activate();
                Print($"Active sheet {App.ActiveSheet!.Name}.");
                break;
            case "sheets":
                foreach (Workbook book in App.Workbooks)
                {
                    Print((book == wb ? "* " : "  ") + book.Name);
                    foreach (Worksheet s in book.Worksheets)
                        Print((s == book.ActiveSheet ? "  * " : "    ") + s.Name + s.Visible switch { 0 => " (hidden)", 2 => " (very hidden)", _ => "" });
                }
                break;
            case "ribbon" when rest == "":
                // getLabel and getEnabled callbacks run again each time the ribbon is listed.
                // Office instead caches their answers until IRibbonUI.Invalidate is called, so
                // here a changed state shows without invalidating.
                foreach (var control in _controls)
                    Print(new string(' ', 2 * (control.Ancestors().Count() - 3)) + $"{Id(control)}  {Label(control)}" + (Enabled(control) ? "" : "  (disabled)"));
                break;
            case "ribbon":
                var pressed = _controls.FirstOrDefault(c => Id(c) == rest) ?? throw new ArgumentException($"No ribbon control '{rest}'.");
                if (!Enabled(pressed)) { Print($"{rest} is disabled."); break; }
                Print($"Pressed {rest}.");
                Callback((string?)pressed.Attribute("onAction") ?? throw new ArgumentException($"{rest} has no onAction."), new RibbonControl(rest));
                break;
            case "click":
                var shape = App.ActiveSheet!.Shapes.Item(rest);
                if (shape.OnAction == "") { Print($"{shape.Name} has no macro."); break; }
                Print($"Clicked {shape.Name}: {shape.OnAction}.");
                App.Caller = shape.Name;
                try { App.Run(shape.OnAction); }
                finally { App.Caller = null; }
                break;
            case "run":
                int argAt = rest.IndexOf(' ');
                var macro = argAt < 0 ? rest : rest[..argAt];
                App.Run(macro, argAt < 0 ? null : rest[(argAt + 1)..].Trim());
                Print($"Ran {macro}.");
                break;
            case "set":
                int valueAt = rest.IndexOf(' ');
                var target = (ExcelStandIn.Range)App.Range.Get([valueAt < 0 ? rest : rest[..valueAt]])!;
                target.Value2 = valueAt < 0 ? null : rest[(valueAt + 1)..].Trim();
                Print($"{target.Worksheet.Name}!{((dynamic)target).Address(false, false)} = {Text(target.Value2)}");
                break;
            case "show":
                Show(rest == "" ? App.ActiveSheet! : SheetNamed(rest));
                break;
            case "quit":
                Quit = true;
                break;
            default:
                Print($"Unknown command '{verb}'.");
                break;
        }
    }

    /// <summary>A sheet of the active workbook ("NAME"), or of any open one ("[BOOK]NAME", as show prints it).</summary>
    private Worksheet SheetNamed(string name) => name.StartsWith("[") && name.IndexOf(']') is > 0 and var end
        ? App.Workbooks[name[1..end]].Worksheets[name[(end + 1)..]]
        : App.ActiveWorkbook!.Worksheets[name];

    private void Show(Worksheet sheet)
    {
        Print($"[{sheet.Parent.Name}]{sheet.Name}");
        if (sheet.PageSetup.CenterHeader is { Length: > 0 } header) Print("  header: " + header);
        var used = sheet.UsedRange;
        for (int r = used.Row; r < used.Row + used.Rows.Count; r++)
            for (int c = used.Column; c < used.Column + used.Columns.Count; c++)
            {
                var cell = sheet.Cells[r, c];
                var formula = (string)cell.Formula!;
                if (formula == "") continue;
                Print($"  {((dynamic)cell).Address(false, false),-8}" + (formula.StartsWith("=") ? $"{formula}  -> " : "") + Text(cell.Value2));
            }
        foreach (Shape shape in sheet.Shapes)
            Print($"  shape {shape.Name}  \"{((dynamic)shape.TextFrame2).TextRange.Text}\"" + (shape.OnAction == "" ? "" : "  -> " + shape.OnAction));
    }

    // ── Ribbon ──

    private static string Id(XElement control) => (string)control.Attribute("id")!;

    private string Label(XElement control) =>
        control.Attribute("getLabel") is { } get ? (string)Callback(get.Value, new RibbonControl(Id(control)))! : (string?)control.Attribute("label") ?? "";

    /// <summary>Enabled, and so are the menus and groups it sits in.</summary>
    private bool Enabled(XElement control) => control.AncestorsAndSelf().Where(e => e.Attribute("id") != null).All(e =>
        e.Attribute("getEnabled") is { } get ? (bool)Callback(get.Value, new RibbonControl(Id(e)))! : (string?)e.Attribute("enabled") != "false");

    private object? Callback(string method, object argument)
    {
        var callback = Ribbon!.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance)
                       ?? throw new MissingMethodException(Ribbon.GetType().Name, method);
        try { return callback.Invoke(Ribbon, [argument]); }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    private sealed class RibbonControl(string id) : IRibbonControl
    {
        public string Id => id;
    }

    private sealed class RibbonUI : IRibbonUI
    {
        /// <summary>
        /// Invalidate does nothing in this stub. In Office it makes the ribbon call its get
        /// callbacks again; here Label and Enabled call them on every listing anyway.
        /// </summary>
        public void Invalidate() { }
    }

    // ── Output and input ──

    private string? Ask(string prompt, string defaultText)
    {
        Print($"InputBox: {prompt} [{defaultText}]");
        var answer = _answers.Count > 0 ? _answers.Dequeue() : _input?.ReadLine();
        Print(answer == null ? "  (Cancel)" : "  " + answer);
        return answer;
    }

    private void Print(string text)
    {
        _buffer.WriteLine(text);
        _live?.WriteLine(text);
    }

    private string Flush()
    {
        var text = _buffer.ToString();
        _buffer = new StringWriter();
        return text;
    }

    private void Try(string where, Action action)
    {
        try { action(); }
        catch (Exception ex) { Print($"error{where}: {Unwrap(ex).Message}"); }
    }

    private static Exception Unwrap(Exception ex) => ex is TargetInvocationException { InnerException: { } inner } ? Unwrap(inner) : ex;

    private static string Text(object? value) => value switch
    {
        null => "(empty)",
        string s => "\"" + s + "\"",
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        bool b => b ? "TRUE" : "FALSE",
        int error => NPOI.SS.Formula.Eval.ErrorEval.GetText(error - unchecked((int)0x800A07D0)),
        _ => value.ToString()!,
    };
}
