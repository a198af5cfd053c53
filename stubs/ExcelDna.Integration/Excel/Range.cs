// Stand-in for Excel's Range (and a cell's Validation and Comment), written for this project: only the members the
// add-in calls. Values follow Excel: numbers are double, empty cells null, several cells a 1-based object[,],
// error values Excel's Int32 codes. Writes go to the NPOI sheet and raise SheetChange.
using System.Dynamic;
using System.Globalization;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace ExcelStandIn;

/// <summary>A block of cells, 1-based and inclusive.</summary>
public readonly record struct Area(int R1, int C1, int R2, int C2);

/// <summary>What a one-argument index picks: a cell's Item, or whole columns or rows (ws.Columns["B"], ws.Rows[1]).</summary>
public enum RangeKind { Cells, Columns, Rows }

public sealed class Range : XlObject, IIndexable
{
    internal readonly Worksheet Sheet;
    internal readonly List<Area> Areas;
    private readonly RangeKind _kind;

    internal Range(Worksheet sheet, IEnumerable<Area> areas, RangeKind kind = RangeKind.Cells)
    {
        Sheet = sheet;
        Areas = areas.ToList();
        _kind = kind;
    }

    private Area First => Areas[0];
    private Workbook Book => Sheet.Parent;

    public Worksheet Worksheet => Sheet;
    public Worksheet Parent => Sheet;
    public int Row => First.R1;
    public int Column => First.C1;
    /// <summary>Cells; or rows, or columns, of a Rows or Columns range.</summary>
    public int Count => Areas.Sum(a => _kind switch
    {
        RangeKind.Rows => a.R2 - a.R1 + 1,
        RangeKind.Columns => a.C2 - a.C1 + 1,
        _ => (a.R2 - a.R1 + 1) * (a.C2 - a.C1 + 1),
    });

    /// <summary>Item: a cell relative to the top left; on Columns or Rows, whole columns ("B", "B:C", 2) or rows ("2:5", 2).</summary>
    public Range this[object row, object? column = null]
    {
        get
        {
            if (column == null && _kind != RangeKind.Cells)
            {
                if (row is string s)
                    return Sheet.AddressRange(_kind == RangeKind.Columns && !s.Contains(':') ? s + ":" + s : s)
                           ?? throw Error($"Invalid {_kind} index '{s}'.");
                int n = System.Convert.ToInt32(row);
                return _kind == RangeKind.Columns
                    ? new Range(Sheet, [new Area(1, First.C1 + n - 1, Worksheet.MaxRow, First.C1 + n - 1)], RangeKind.Columns)
                    : new Range(Sheet, [new Area(First.R1 + n - 1, 1, First.R1 + n - 1, Worksheet.MaxColumn)], RangeKind.Rows);
            }
            int r = First.R1 + System.Convert.ToInt32(row) - 1, c = First.C1 + System.Convert.ToInt32(column ?? 1) - 1;
            return new Range(Sheet, [new Area(r, c, r, c)]);
        }
    }

    object? IIndexable.Get(object?[] args) => this[args[0]!, args.Length > 1 ? args[1] : null];

    public Range Cells => new(Sheet, Areas);
    public Range Rows => new(Sheet, Areas, RangeKind.Rows);
    public Range Columns => new(Sheet, Areas, RangeKind.Columns);
    public Accessor Offset => new(a => new Range(Sheet, Areas.Select(x => new Area(
        x.R1 + System.Convert.ToInt32(a[0]), x.C1 + System.Convert.ToInt32(a[1]), x.R2 + System.Convert.ToInt32(a[0]), x.C2 + System.Convert.ToInt32(a[1])))));
    public Range EntireRow => new(Sheet, Areas.Select(a => new Area(a.R1, 1, a.R2, Worksheet.MaxColumn)), RangeKind.Rows);
    public Range EntireColumn => new(Sheet, Areas.Select(a => new Area(1, a.C1, Worksheet.MaxRow, a.C2)), RangeKind.Columns);

    // ── Address: a property, or called as Address(RowAbsolute, ColumnAbsolute) ──

    public string Address => AddressOf(true, true);

    public override bool TryInvokeMember(InvokeMemberBinder binder, object?[] args, out object? result)
    {
        if (binder.Name != nameof(Address)) return base.TryInvokeMember(binder, args, out result);
        result = AddressOf(args.ElementAtOrDefault(0) as bool? ?? true, args.ElementAtOrDefault(1) as bool? ?? true);
        return true;
    }

    private string AddressOf(bool rowAbsolute, bool columnAbsolute)
    {
        string r = rowAbsolute ? "$" : "", c = columnAbsolute ? "$" : "";
        return string.Join(",", Areas.Select(a =>
            a.C1 == 1 && a.C2 == Worksheet.MaxColumn ? $"{r}{a.R1}:{r}{a.R2}"
            : a.R1 == 1 && a.R2 == Worksheet.MaxRow ? $"{c}{Worksheet.ColumnLetters(a.C1)}:{c}{Worksheet.ColumnLetters(a.C2)}"
            : $"{c}{Worksheet.ColumnLetters(a.C1)}{r}{a.R1}" + (a.R1 == a.R2 && a.C1 == a.C2 ? "" : $":{c}{Worksheet.ColumnLetters(a.C2)}{r}{a.R2}")));
    }

    // ── Values and formulas ──

    public object? Value2
    {
        get => Read(CellValue);
        set => Write(value);
    }

    public object? Value
    {
        get => Value2;
        set => Value2 = value;
    }

    /// <summary>"=..." for a formula, else the constant as text ("" when empty).</summary>
    public object? Formula
    {
        get => Read((r, c) => Cell(r, c) is not { } cell ? "" : cell.CellType switch
        {
            CellType.Formula => "=" + cell.CellFormula,
            CellType.Numeric => cell.NumericCellValue.ToString(CultureInfo.InvariantCulture),
            CellType.Boolean => cell.BooleanCellValue ? "TRUE" : "FALSE",
            _ => cell.ToString(),
        });
        set => Write(value);
    }

    /// <summary>True if every cell holds a formula, false if none does, null if some do.</summary>
    public object? HasFormula
    {
        get
        {
            var flags = Cells_().Select(p => Cell(p.Row, p.Column)?.CellType == CellType.Formula).Distinct().ToList();
            return flags.Count == 1 ? flags[0] : null;
        }
    }

    private object? Read(Func<int, int, object?> read)
    {
        if (First.R1 == First.R2 && First.C1 == First.C2) return read(First.R1, First.C1);
        var values = (object?[,])Array.CreateInstance(typeof(object), [First.R2 - First.R1 + 1, First.C2 - First.C1 + 1], [1, 1]);
        for (int r = First.R1; r <= First.R2; r++)
            for (int c = First.C1; c <= First.C2; c++)
                values[r - First.R1 + 1, c - First.C1 + 1] = read(r, c);
        return values;
    }

    /// <summary>A scalar goes into every cell (of a merged block, its top left one), an array cell by cell; text is taken
    /// as typed ("=..." a formula, "1.5" a number, "'..." the text after the apostrophe).</summary>
    private void Write(object? value)
    {
        if (value is Array { Rank: 2 } array)
        {
            for (int i = 0; i < array.GetLength(0); i++)
                for (int j = 0; j < array.GetLength(1); j++)
                    SetCell(First.R1 + i, First.C1 + j, array.GetValue(i + array.GetLowerBound(0), j + array.GetLowerBound(1)));
        }
        else
        {
            var merged = Sheet.Npoi.MergedRegions;
            foreach (var (r, c) in Cells_().Where(p => !merged.Any(m => m.IsInRange(p.Row - 1, p.Column - 1) && (m.FirstRow, m.FirstColumn) != (p.Row - 1, p.Column - 1))))
                SetCell(r, c, value);
        }
        Changed();
    }

    /// <summary>
    /// Sets a formula. Like Excel, a formula may name a defined name that does not exist yet: it is
    /// kept as typed and gives #NAME? until the name is defined.
    /// </summary>
    private void SetFormula(ICell cell, string formula)
    {
        try { cell.SetCellFormula(formula.Substring(1)); }
        catch (NPOI.SS.Formula.FormulaParseException ex) when (ex.Message.Contains("does not exist"))
        {
            Book.Npoi.CellFormulaValidation = false;
            try { cell.SetCellFormula(formula.Substring(1)); }
            finally { Book.Npoi.CellFormulaValidation = true; }
        }
        catch (Exception ex) { throw Error($"Cannot set formula '{formula}': {ex.Message}"); }
    }

    private void SetCell(int r, int c, object? value)
    {
        if (value is null or "")
        {
            if (Cell(r, c) is { } old)
            {
                old.Row.RemoveCell(old);
                // NPOI's evaluator goes on finding a removed cell where it was read before, so it starts afresh.
                Book.Changed();
            }
            return;
        }
        var row = Sheet.Npoi.GetRow(r - 1) ?? Sheet.Npoi.CreateRow(r - 1);
        var cell = row.GetCell(c - 1) ?? row.CreateCell(c - 1);
        // NPOI keeps a cell's formula when a constant is set on it; Excel replaces it.
        if (cell.CellType == CellType.Formula && !(value is string f && f.Length > 1 && f[0] == '='))
            cell.RemoveFormula();
        switch (value)
        {
            case string s when s[0] == '\'': cell.SetCellValue(s.Substring(1)); break;
            case string s when s.Length > 1 && s[0] == '=':
                SetFormula(cell, s);
                break;
            case string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d): cell.SetCellValue(d); break;
            case string s when s.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || s.Equals("FALSE", StringComparison.OrdinalIgnoreCase):
                cell.SetCellValue(s.Equals("TRUE", StringComparison.OrdinalIgnoreCase)); break;
            case string s: cell.SetCellValue(s); break;
            case bool b: cell.SetCellValue(b); break;
            case DateTime t: cell.SetCellValue(t.ToOADate()); break;
            default: cell.SetCellValue(System.Convert.ToDouble(value, CultureInfo.InvariantCulture)); break;
        }
        // As in Excel, only the cell and what depends on it are computed afresh.
        Book.Dirty(cell);
    }

    private void Changed() => Book.Application.RaiseSheetChange(Sheet, this);

    private ICell? Cell(int r, int c) => Sheet.Npoi.GetRow(r - 1)?.GetCell(c - 1);

    private object? CellValue(int r, int c)
    {
        var cell = Cell(r, c);
        if (cell == null) return null;
        switch (cell.CellType)
        {
            case CellType.Numeric: return cell.NumericCellValue;
            case CellType.String: return cell.StringCellValue;
            case CellType.Boolean: return cell.BooleanCellValue;
            case CellType.Error: return ErrorValue(cell.ErrorCellValue);
            case CellType.Formula:
                NPOI.SS.UserModel.CellValue v;
                try { v = Book.Evaluator.Evaluate(cell); }
                catch (NPOI.SS.Formula.FormulaParseException) { return ErrorValue(29); }
                catch (Exception) { return ErrorValue(15); }
                return v.CellType switch
                {
                    CellType.Numeric => v.NumberValue,
                    CellType.String => v.StringValue,
                    CellType.Boolean => v.BooleanValue,
                    CellType.Error => ErrorValue(v.ErrorValue),
                    _ => null,
                };
            default: return null;
        }
    }

    /// <summary>Excel's value for an error (#N/A is code 42): an Int32 such as -2146826246.</summary>
    internal static int ErrorValue(int code) => unchecked((int)0x800A07D0) + code;

    /// <summary>The cells of the range that can hold something: all of them, or only the stored ones for whole rows or columns.</summary>
    private IEnumerable<(int Row, int Column)> Cells_() =>
        Areas.SelectMany(a => (long)(a.R2 - a.R1 + 1) * (a.C2 - a.C1 + 1) <= 100_000
            ? Enumerable.Range(a.R1, a.R2 - a.R1 + 1).SelectMany(r => Enumerable.Range(a.C1, a.C2 - a.C1 + 1).Select(c => (r, c)))
            : Sheet.Npoi.Cast<IRow>().Where(r => r.RowNum + 1 >= a.R1 && r.RowNum + 1 <= a.R2)
                .SelectMany(r => r.Cells.Where(c => c.ColumnIndex + 1 >= a.C1 && c.ColumnIndex + 1 <= a.C2)
                    .Select(c => (r.RowNum + 1, c.ColumnIndex + 1))).ToList());

    public void ClearContents()
    {
        foreach (var (r, c) in Cells_().ToList()) SetCell(r, c, null);
        Changed();
    }

    public void Clear() => ClearContents();

    public void ClearFormats() { }

    /// <summary>Finds the first cell, row by row, whose formula (LookIn -4123) or value holds What (LookAt 1: is What).</summary>
    public Range? Find(object What, object? LookIn = null, object? LookAt = null, object? SearchOrder = null, object? MatchCase = null)
    {
        var comparison = MatchCase is true ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var what = What.ToString();
        foreach (var (r, c) in Cells_().Where(p => Cell(p.Row, p.Column) != null).OrderBy(p => p.Row).ThenBy(p => p.Column))
        {
            var cell = new Range(Sheet, [new Area(r, c, r, c)]);
            var text = (Equals(LookIn, -4123) ? cell.Formula : cell.Value2)?.ToString() ?? "";
            if (Equals(LookAt, 1) ? text.Equals(what, comparison) : text.IndexOf(what, comparison) >= 0) return cell;
        }
        return null;
    }

    // ── Layout ──

    public double Left => Sheet.ColumnLeft(First.C1);
    public double Top => Sheet.RowTop(First.R1);
    public double Width => Enumerable.Range(First.C1, First.C2 - First.C1 + 1).Sum(Sheet.ColumnWidth);
    public double Height => Enumerable.Range(First.R1, First.R2 - First.R1 + 1).Sum(Sheet.RowHeight);

    /// <summary>In characters of the default font.</summary>
    public double ColumnWidth
    {
        get => Sheet.Npoi.GetColumnWidth(First.C1 - 1) / 256;
        set { for (int c = First.C1; c <= First.C2; c++) Sheet.Npoi.SetColumnWidth(c - 1, Math.Min(255, value) * 256); }
    }

    public double RowHeight
    {
        get => Sheet.RowHeight(First.R1);
        set { for (int r = First.R1; r <= First.R2; r++) (Sheet.Npoi.GetRow(r - 1) ?? Sheet.Npoi.CreateRow(r - 1)).HeightInPoints = (float)value; }
    }

    public bool Hidden
    {
        get => _kind == RangeKind.Rows ? Sheet.RowHeight(First.R1) == 0 : Sheet.Npoi.IsColumnHidden(First.C1 - 1);
        set
        {
            if (_kind == RangeKind.Rows)
                for (int r = First.R1; r <= First.R2; r++) (Sheet.Npoi.GetRow(r - 1) ?? Sheet.Npoi.CreateRow(r - 1)).ZeroHeight = value;
            else
                for (int c = First.C1; c <= First.C2; c++) Sheet.Npoi.SetColumnHidden(c - 1, value);
        }
    }

    /// <summary>Inserts as many whole rows above this range as it spans; cells and shapes below move down.</summary>
    public void Insert()
    {
        int n = First.R2 - First.R1 + 1;
        double top = Top;
        if (Sheet.Npoi.LastRowNum >= First.R1 - 1) Sheet.Npoi.ShiftRows(First.R1 - 1, Sheet.Npoi.LastRowNum, n);
        foreach (var shape in Sheet.ShapeList.Where(s => s.Top >= top)) shape.Top += n * Sheet.Npoi.DefaultRowHeightInPoints;
        Book.Changed();
    }

    public void Merge()
    {
        foreach (var a in Areas)
        {
            var region = new CellRangeAddress(a.R1 - 1, a.R2 - 1, a.C1 - 1, a.C2 - 1);
            for (int i = Sheet.Npoi.NumMergedRegions - 1; i >= 0; i--)
                if (Sheet.Npoi.GetMergedRegion(i).Intersects(region)) Sheet.Npoi.RemoveMergedRegion(i);
            Sheet.Npoi.AddMergedRegion(region);
        }
    }

    public void AutoFit() { }

    public void Select() => Sheet.Selection = this;

    // ── Formatting: taken and not kept ──

    public object? NumberFormat { get; set; }
    public object? HorizontalAlignment { get; set; }
    public object? VerticalAlignment { get; set; }
    public object? WrapText { get; set; }
    public object? IndentLevel { get; set; }
    public object? Locked { get; set; }
    public Format Font => new("Font");
    public Format Interior => new("Interior");
    public Accessor Borders => new(_ => new Format("Border"));
    public Validation Validation => new();

    // ── Comments, kept in memory ──

    public Comment? Comment => Sheet.Comments.ContainsKey((Row, Column)) ? new Comment(Sheet, (Row, Column)) : null;

    public Comment AddComment(object? Text = null)
    {
        Sheet.Comments[(Row, Column)] = Text?.ToString() ?? "";
        return new Comment(Sheet, (Row, Column));
    }

    public void ClearComments()
    {
        foreach (var cell in Sheet.Comments.Keys.Where(k => Areas.Any(a => k.Row >= a.R1 && k.Row <= a.R2 && k.Column >= a.C1 && k.Column <= a.C2)).ToList())
            Sheet.Comments.Remove(cell);
    }
}

public sealed class Comment
{
    private readonly Worksheet _sheet;
    private readonly (int, int) _cell;
    internal Comment(Worksheet sheet, (int, int) cell) { _sheet = sheet; _cell = cell; }
    public void Delete() => _sheet.Comments.Remove(_cell);
}

/// <summary>A cell's data validation: taken and not kept.</summary>
public sealed class Validation
{
    public void Add(object Type, object? AlertStyle = null, object? Formula1 = null) { }
    public void Delete() { }
    public object? InCellDropdown { get; set; }
    public object? ShowError { get; set; }
    public object? ErrorTitle { get; set; }
    public object? ErrorMessage { get; set; }
}
