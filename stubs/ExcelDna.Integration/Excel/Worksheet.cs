// Stand-in for Excel's Worksheet and PageSetup, written for this project: only the members the add-in calls.
// Cells live in the workbook's NPOI sheet; shapes and comments are kept in memory.
using System.Text.RegularExpressions;
using NPOI.SS.UserModel;

namespace ExcelStandIn;

/// <summary>
/// Hiding and deleting differ from Excel: the Visible setter lacks Excel's check that a workbook
/// keeps one visible sheet, so it hides even the last one.
/// </summary>
public sealed class Worksheet : XlObject
{
    internal const int MaxRow = 1048576, MaxColumn = 16384;
    internal readonly ISheet Npoi;
    internal readonly List<Shape> ShapeList = new();
    internal readonly Dictionary<(int Row, int Column), string> Comments = new();
    internal int ShapesMade;

    internal Worksheet(Workbook wb, ISheet npoi)
    {
        Parent = wb;
        Npoi = npoi;
        _selection = new Range(this, [new Area(1, 1, 1, 1)]);
    }

    public Workbook Parent { get; }
    public Application Application => Parent.Application;
    internal int Index => Parent.Npoi.GetSheetIndex(Npoi);

    /// <summary>Renaming updates the formulas that name the sheet; if one of them no longer parses (it names a deleted
    /// name, as Excel allows), the sheet is renamed alone.</summary>
    public string Name
    {
        get => Npoi.SheetName;
        set
        {
            try { Parent.Npoi.SetSheetName(Index, value); }
            catch (NPOI.SS.Formula.FormulaParseException) { Parent.Npoi.GetCTWorkbook().sheets.sheet[Index].name = value; }
            Parent.Changed();
        }
    }

    /// <summary>-1 visible, 0 hidden, 2 very hidden (true and false are taken too). Hiding the active sheet activates the next visible one.</summary>
    public object Visible
    {
        get => Parent.Npoi.IsSheetVeryHidden(Index) ? 2 : Parent.Npoi.IsSheetHidden(Index) ? 0 : -1;
        set
        {
            var state = value is true || Equals(value, -1) ? SheetState.Visible : Equals(value, 2) ? SheetState.VeryHidden : SheetState.Hidden;
            if (state != SheetState.Visible && Parent.ActiveSheet == this) Neighbour()?.Activate();
            Parent.Npoi.SetSheetHidden(Index, state);
        }
    }

    /// <summary>What is selected on the sheet: a Range or a Shape.</summary>
    internal object Selection
    {
        get => _selection;
        set { _selection = value; Application.Selections++; }
    }
    private object _selection;

    public void Activate()
    {
        if (!Equals(Visible, -1)) throw Error($"Activate method of Worksheet class failed: '{Name}' is hidden.");
        Parent.Activate();
        if (Parent.ActiveSheet == this) return;
        Parent.ActiveSheet = this;
        Application.RaiseSheetActivate(this);
    }

    /// <summary>
    /// Excel asks the user to confirm a deletion while alerts are displayed; this stub deletes at
    /// once without asking.
    /// </summary>
    public void Delete()
    {
        if (Parent.ActiveSheet == this)
            (Neighbour() ?? throw Error("A workbook must contain at least one visible worksheet.")).Activate();
        Parent.Worksheets.Remove(this);
        Parent.Changed();
    }

    /// <summary>The visible sheet Excel activates when this one goes: the next one, else the one before.</summary>
    private Worksheet? Neighbour()
    {
        var sheets = Parent.Worksheets.Cast<Worksheet>().ToList();
        int at = sheets.IndexOf(this);
        return sheets.Skip(at + 1).Concat(sheets.Take(at).Reverse()).FirstOrDefault(s => Equals(s.Visible, -1));
    }

    public Accessor Range => new(RangeOf);
    public Range Cells => new(this, [new Area(1, 1, MaxRow, MaxColumn)]);
    public Range Columns => new(this, [new Area(1, 1, MaxRow, MaxColumn)], RangeKind.Columns);
    public Range Rows => new(this, [new Area(1, 1, MaxRow, MaxColumn)], RangeKind.Rows);
    public Names Names => new(Parent, this);
    public Shapes Shapes => new(this);
    public PageSetup PageSetup => new(this);

    public Range UsedRange
    {
        get
        {
            var rows = Npoi.Cast<IRow>().Where(r => r.PhysicalNumberOfCells > 0).ToList();
            if (rows.Count == 0) return new Range(this, [new Area(1, 1, 1, 1)]);
            return new Range(this, [new Area(rows.Min(r => r.RowNum) + 1, rows.Min(r => r.FirstCellNum) + 1,
                rows.Max(r => r.RowNum) + 1, rows.Max(r => r.LastCellNum))]);
        }
    }

    public bool ProtectDrawingObjects { get; private set; }

    /// <summary>
    /// Only ProtectDrawingObjects is recorded, true when DrawingObjects is omitted as in Excel. The
    /// password and the other arguments are ignored and cells stay writable, whereas Excel's
    /// default protection locks the locked cells.
    /// </summary>
    public void Protect(object? Password = null, object? DrawingObjects = null, object? Contents = null, object? Scenarios = null, object? UserInterfaceOnly = null)
        => ProtectDrawingObjects = DrawingObjects as bool? ?? true;

    /// <summary>
    /// The password is ignored, so protection always lifts; Excel fails the call when a password
    /// was set and a different one is given.
    /// </summary>
    public void Unprotect(object? Password = null) => ProtectDrawingObjects = false;

    /// <summary>A reference gives its Range; any other expression its value, computed by NPOI in a scratch cell of this sheet.</summary>
    public object? Evaluate(string Name)
    {
        var expression = Name.TrimStart('=');
        try { return RangeOf([expression]); }
        catch (System.Runtime.InteropServices.COMException) { }
        var row = Npoi.CreateRow(MaxRow - 1);
        try
        {
            var cell = row.CreateCell(MaxColumn - 1);
            try { cell.SetCellFormula(expression); }
            catch (Exception) { return ExcelStandIn.Range.ErrorValue(29); }
            Parent.Evaluator.NotifySetFormula(cell);
            return new Range(this, [new Area(MaxRow, MaxColumn, MaxRow, MaxColumn)]).Value2;
        }
        finally
        {
            if (row.GetCell(MaxColumn - 1) is { } cell) Parent.Evaluator.NotifyDeleteCell(cell);
            Npoi.RemoveRow(row);
        }
    }

    // ── References ──

    /// <summary>Range[...] and Range(...): "A1", "A1:B2", "A:A", "1:3", "Sheet!A1", a name, comma-separated lists of these;
    /// or two corners (addresses or Ranges).</summary>
    internal Range RangeOf(object?[] args)
    {
        if (args.Length == 2)
        {
            var a = Corner(args[0]!);
            var b = Corner(args[1]!);
            return new Range(a.Sheet, [new Area(Math.Min(a.Row, b.Row), Math.Min(a.Column, b.Column),
                Math.Max(a.Areas[0].R2, b.Areas[0].R2), Math.Max(a.Areas[0].C2, b.Areas[0].C2))]);
        }
        if (args[0] is Range range) return range;
        // Lists are split only on commas. Excel also takes a space between references as their
        // intersection, which this stub does not parse.
        var parts = ((string)args[0]!).Split(',').Select(p => Resolve(p.Trim())).ToList();
        return new Range(parts[0].Sheet, parts.SelectMany(p => p.Areas));
    }

    private Range Corner(object corner) => corner as Range ?? Resolve((string)corner);

    private Range Resolve(string reference)
    {
        int bang = reference.LastIndexOf('!');
        var sheet = bang > 0 ? Parent.Worksheets[Unquote(reference[..bang])] : this;
        var local = reference[(bang + 1)..];
        if (sheet.AddressRange(local) is { } range) return range;
        var name = Parent.Npoi.GetAllNames()
            .Where(n => string.Equals(n.NameName, local, StringComparison.OrdinalIgnoreCase) && (n.SheetIndex == sheet.Index || n.SheetIndex < 0))
            .OrderByDescending(n => n.SheetIndex).FirstOrDefault()
            ?? throw Error($"Method 'Range' of object '_Worksheet' failed: '{reference}'.");
        return new XlName(Parent, name).RefersToRange;
    }

    private static readonly Regex CellsRx = new(@"^\$?([A-Za-z]{1,3})\$?(\d+)(?::\$?([A-Za-z]{1,3})\$?(\d+))?$");
    private static readonly Regex ColumnsRx = new(@"^\$?([A-Za-z]{1,3})(?::\$?([A-Za-z]{1,3}))?$");
    private static readonly Regex RowsRx = new(@"^\$?(\d+):\$?(\d+)$");

    /// <summary>An address on this sheet ("A1", "$A$1:$B$2", "A:B", "1:3"), or null if it is none.</summary>
    internal Range? AddressRange(string address)
    {
        var m = CellsRx.Match(address);
        if (m.Success)
        {
            int r1 = int.Parse(m.Groups[2].Value), c1 = ColumnNumber(m.Groups[1].Value);
            int r2 = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : r1, c2 = m.Groups[3].Success ? ColumnNumber(m.Groups[3].Value) : c1;
            return new Range(this, [new Area(Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2))]);
        }
        if ((m = RowsRx.Match(address)).Success)
            return new Range(this, [new Area(int.Parse(m.Groups[1].Value), 1, int.Parse(m.Groups[2].Value), MaxColumn)], RangeKind.Rows);
        if (address.Contains(':') && (m = ColumnsRx.Match(address)).Success)
            return new Range(this, [new Area(1, ColumnNumber(m.Groups[1].Value), MaxRow, ColumnNumber(m.Groups[2].Value))], RangeKind.Columns);
        return null;
    }

    internal static int ColumnNumber(string letters) => letters.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);

    internal static string ColumnLetters(int column)
    {
        var s = "";
        for (; column > 0; column = (column - 1) / 26) s = (char)('A' + (column - 1) % 26) + s;
        return s;
    }

    internal static string Quote(string sheetName) =>
        Regex.IsMatch(sheetName, @"^[A-Za-z_][A-Za-z0-9_.]*$") ? sheetName : "'" + sheetName.Replace("'", "''") + "'";

    internal static string Unquote(string sheetName) =>
        sheetName.StartsWith("'") ? sheetName[1..^1].Replace("''", "'") : sheetName;

    // ── Geometry, in points: Excel's default column is 8.43 characters (48 pt), its default row 15 pt ──

    internal double ColumnWidth(int column) =>
        Npoi.IsColumnHidden(column - 1) ? 0 : (Npoi.GetColumnWidth(column - 1) / 256 * 7 + 5) * 0.75;

    internal double RowHeight(int row) =>
        Npoi.GetRow(row - 1) is { } r ? (r.ZeroHeight ? 0 : r.HeightInPoints) : Npoi.DefaultRowHeightInPoints;

    internal double ColumnLeft(int column) => Enumerable.Range(1, column - 1).Sum(ColumnWidth);

    internal double RowTop(int row) => (row - 1) * Npoi.DefaultRowHeightInPoints
        + Npoi.Cast<IRow>().Where(r => r.RowNum < row - 1).Sum(r => RowHeight(r.RowNum + 1) - Npoi.DefaultRowHeightInPoints);

    /// <summary>The cell under a point.</summary>
    internal Range CellAt(double left, double top)
    {
        int column = 1, row = 1;
        for (double x = ColumnWidth(1); x <= left && column < MaxColumn; x += ColumnWidth(++column)) { }
        for (double y = RowHeight(1); y <= top && row < MaxRow; y += RowHeight(++row)) { }
        return new Range(this, [new Area(row, column, row, column)]);
    }
}

public sealed class PageSetup
{
    private readonly Worksheet _sheet;
    internal PageSetup(Worksheet sheet) => _sheet = sheet;

    public string CenterHeader
    {
        get => _sheet.Npoi.Header.Center;
        set => _sheet.Npoi.Header.Center = value;
    }
}
