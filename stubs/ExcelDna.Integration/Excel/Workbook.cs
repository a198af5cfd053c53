// Stand-in for Excel's Workbooks, Workbook, Worksheets and Names, written for this project: only the members
// the add-in calls. A workbook's cells, names, formulas and custom document properties live in an NPOI XSSFWorkbook.
using System.Collections;
using NPOI.SS.Formula.Functions;
using NPOI.SS.Formula.UDF;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ExcelStandIn;

public sealed class Workbooks : XlObject, IEnumerable
{
    private readonly Application _app;
    private readonly List<Workbook> _list = new();
    private int _made;

    internal Workbooks(Application app) => _app = app;

    public int Count => _list.Count;

    public Workbook this[object index] => index switch
    {
        string name => _list.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)),
        _ => _list.ElementAtOrDefault(System.Convert.ToInt32(index) - 1),
    } ?? throw Error($"Subscript out of range: workbook '{index}'.");

    public IEnumerator GetEnumerator() => _list.GetEnumerator();

    /// <summary>A new workbook with one sheet, made active (WorkbookActivate).</summary>
    public Workbook Add()
    {
        var npoi = new XSSFWorkbook();
        npoi.CreateSheet("Sheet1");
        return Opened(new Workbook(_app, npoi, $"Book{++_made}", ""), open: false);
    }

    /// <summary>Opens an .xlsx file (WorkbookOpen, then WorkbookActivate). A copy already open is closed first.</summary>
    public Workbook Open(string Filename)
    {
        var path = System.IO.Path.GetFullPath(Filename);
        _list.RemoveAll(w => string.Equals(w.FullName, path, StringComparison.OrdinalIgnoreCase));
        XSSFWorkbook npoi;
        using (var stream = File.OpenRead(path)) npoi = new XSSFWorkbook(stream);
        return Opened(new Workbook(_app, npoi, System.IO.Path.GetFileName(path), System.IO.Path.GetDirectoryName(path)!), open: true);
    }

    private Workbook Opened(Workbook wb, bool open)
    {
        _list.Add(wb);
        _app.ActiveWorkbook = wb;
        if (open) _app.RaiseWorkbookOpen(wb);
        _app.RaiseWorkbookActivate(wb);
        return wb;
    }
}

public sealed class Workbook : XlObject
{
    internal readonly XSSFWorkbook Npoi;
    internal readonly IFormulaEvaluator Evaluator;
    private readonly List<Worksheet> _sheets = new();
    private Worksheet _active;

    internal Workbook(Application app, XSSFWorkbook npoi, string name, string path)
    {
        Application = app;
        Npoi = npoi;
        Name = name;
        Path = path;
        var functions = app.Functions.ToList();
        UDFFinder finder = new DefaultUDFFinder(functions.Select(f => f.Key).ToArray(),
            functions.Select(f => (FreeRefFunction)new Udf(this, f.Value)).ToArray());
        Npoi.AddToolPack(finder);
        Evaluator = XSSFFormulaEvaluator.Create(Npoi, null, finder);
        Worksheets = new Worksheets(this, _sheets);
        Window = new Window(this);
        for (int i = 0; i < Npoi.NumberOfSheets; i++) _sheets.Add(new Worksheet(this, Npoi.GetSheetAt(i)));
        _active = _sheets.ElementAtOrDefault(Npoi.ActiveSheetIndex) ?? _sheets.FirstOrDefault()!;
    }

    public Application Application { get; }
    public string Name { get; private set; }
    public string Path { get; private set; }
    public string FullName => Path == "" ? Name : System.IO.Path.Combine(Path, Name);
    public Worksheets Worksheets { get; }
    public Worksheets Sheets => Worksheets;
    public Names Names => new(this, null);
    public Window Window { get; }
    public IEnumerable CustomDocumentProperties =>
        Npoi.GetProperties().CustomProperties.GetUnderlyingProperties().GetPropertyList()
            .Select(p => new DocumentProperty(p.name, p.Item)).ToList();

    public Worksheet ActiveSheet
    {
        get => _active;
        internal set { _active = value; Npoi.SetActiveSheet(Npoi.GetSheetIndex(value.Npoi)); }
    }

    public void Activate()
    {
        if (Application.ActiveWorkbook == this) return;
        Application.ActiveWorkbook = this;
        Application.RaiseWorkbookActivate(this);
    }

    public void SaveAs(string Filename)
    {
        var path = System.IO.Path.GetFullPath(Filename);
        using (var stream = File.Create(path)) Npoi.Write(stream, leaveOpen: true);
        Name = System.IO.Path.GetFileName(path);
        Path = System.IO.Path.GetDirectoryName(path)!;
    }

    /// <summary>Called when sheets change: every formula is computed afresh when next read (the add-in's functions
    /// keep their results where their arguments are the same, see <see cref="Udf"/>).</summary>
    internal void Changed() => Evaluator.ClearAllCachedResultValues();

    /// <summary>A cell was entered, or a name it uses changed: it and what depends on it are computed afresh.</summary>
    internal void Dirty(ICell cell)
    {
        Udf.Forget(cell);
        Evaluator.NotifySetFormula(cell);
    }

    /// <summary>A name was defined, redefined or deleted: the formulas that use it are computed afresh.</summary>
    internal void NameChanged(string name)
    {
        foreach (ISheet sheet in Npoi)
            foreach (IRow row in sheet)
                foreach (var cell in row.Cells.Where(c => c.CellType == CellType.Formula
                             && c.CellFormula.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0))
                    Dirty(cell);
    }
}

public sealed class DocumentProperty(string name, object value)
{
    public string Name => name;
    public object Value => value;
}

public sealed class Worksheets : XlObject, IEnumerable
{
    private readonly Workbook _wb;
    private readonly List<Worksheet> _list;

    internal Worksheets(Workbook wb, List<Worksheet> list) { _wb = wb; _list = list; }

    public int Count => _list.Count;

    public Worksheet this[object index] => index switch
    {
        string name => _list.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)),
        _ => _list.ElementAtOrDefault(System.Convert.ToInt32(index) - 1),
    } ?? throw new System.Runtime.InteropServices.COMException($"Subscript out of range: sheet '{index}'.", unchecked((int)0x8002000B));

    public IEnumerator GetEnumerator() => _list.ToList().GetEnumerator();

    /// <summary>A new sheet "SheetN", before the active sheet (or Before/After the given one), made active.</summary>
    public Worksheet Add(object? Before = null, object? After = null)
    {
        int n = 1;
        while (_list.Any(s => string.Equals(s.Name, $"Sheet{n}", StringComparison.OrdinalIgnoreCase))) n++;
        var ws = new Worksheet(_wb, _wb.Npoi.CreateSheet($"Sheet{n}"));
        int pos = After is Worksheet a ? _list.IndexOf(a) + 1 : _list.IndexOf(Before as Worksheet ?? _wb.ActiveSheet);
        _list.Insert(pos, ws);
        _wb.Npoi.SetSheetOrder(ws.Name, pos);
        _wb.Changed();
        ws.Activate();
        return ws;
    }

    internal void Remove(Worksheet ws)
    {
        _wb.Npoi.RemoveSheetAt(_wb.Npoi.GetSheetIndex(ws.Npoi));
        _list.Remove(ws);
        _wb.ActiveSheet = _wb.ActiveSheet;
    }
}

/// <summary>The names of a workbook (all of them) or of a sheet (those scoped to it).</summary>
public sealed class Names : XlObject, IEnumerable
{
    private readonly Workbook _wb;
    private readonly Worksheet? _sheet;

    internal Names(Workbook wb, Worksheet? sheet) { _wb = wb; _sheet = sheet; }

    private IEnumerable<XlName> All => _wb.Npoi.GetAllNames()
        .Where(n => _sheet == null || n.SheetIndex == _wb.Npoi.GetSheetIndex(_sheet.Npoi))
        .Select(n => new XlName(_wb, n)).ToList();

    public int Count => All.Count();

    public IEnumerator GetEnumerator() => All.GetEnumerator();

    /// <summary>By its name ("X" or "Sheet!X"); a workbook-scoped name wins over a sheet-scoped one.</summary>
    public XlName Item(object Index) =>
        All.Where(n => string.Equals(n.Name, (string)Index, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(n.Npoi.NameName, (string)Index, StringComparison.OrdinalIgnoreCase))
           .OrderBy(n => n.Npoi.SheetIndex).FirstOrDefault()
        ?? throw Error($"The name '{Index}' does not exist.");

    /// <summary>Adds a name scoped to this sheet (worksheet Names) or to the workbook; an existing one is redefined.</summary>
    public XlName Add(string Name, object RefersTo)
    {
        int scope = _sheet == null ? -1 : _wb.Npoi.GetSheetIndex(_sheet.Npoi);
        var existing = _wb.Npoi.GetAllNames().FirstOrDefault(n => n.SheetIndex == scope && string.Equals(n.NameName, Name, StringComparison.OrdinalIgnoreCase));
        var npoi = existing ?? _wb.Npoi.CreateName();
        try
        {
            if (existing == null)
            {
                npoi.SheetIndex = scope;
                npoi.NameName = Name;
            }
            npoi.RefersToFormula = ((string)RefersTo).TrimStart('=');
        }
        catch (Exception ex)
        {
            if (existing == null) _wb.Npoi.RemoveName(npoi);
            throw Error($"Cannot add the name '{Name}' referring to '{RefersTo}': {ex.Message}");
        }
        _wb.NameChanged(Name);
        return new XlName(_wb, npoi);
    }
}

/// <summary>Excel's Name object.</summary>
public sealed class XlName : XlObject
{
    private readonly Workbook _wb;
    internal readonly IName Npoi;

    internal XlName(Workbook wb, IName npoi) { _wb = wb; Npoi = npoi; }

    /// <summary>"X", or "Sheet!X" for a name scoped to a sheet.</summary>
    public string Name => Npoi.SheetIndex < 0 ? Npoi.NameName : $"{Worksheet.Quote(Npoi.SheetName)}!{Npoi.NameName}";

    /// <summary>As Excel gives it back: the sheet name quoted only where it must be.</summary>
    public string RefersTo
    {
        get
        {
            var f = Npoi.RefersToFormula;
            int bang = f.LastIndexOf('!');
            return "=" + (f.StartsWith("'") && bang > 0 ? Worksheet.Quote(Worksheet.Unquote(f[..bang])) + f[bang..] : f);
        }
        set
        {
            try { Npoi.RefersToFormula = value.TrimStart('='); }
            catch (Exception ex) { throw Error($"Cannot refer '{Name}' to '{value}': {ex.Message}"); }
            _wb.NameChanged(Npoi.NameName);
        }
    }

    public Range RefersToRange
    {
        get
        {
            var formula = Npoi.RefersToFormula;
            int bang = formula.LastIndexOf('!');
            return (bang > 0 ? _wb.Worksheets[Worksheet.Unquote(formula[..bang])].AddressRange(formula[(bang + 1)..]) : null)
                   ?? throw Error($"The name '{Name}' does not refer to a range.");
        }
    }

    public void Delete()
    {
        var name = Npoi.NameName;
        _wb.Npoi.RemoveName(Npoi);
        _wb.NameChanged(name);
    }
}
