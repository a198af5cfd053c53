// Stand-in for Excel-DNA's worksheet-function bridge, written for this project: NPOI calls an [ExcelFunction]
// method the host registered, with its arguments converted as Excel-DNA converts them.
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExcelDna.Integration;
using NPOI.SS.Formula;
using NPOI.SS.Formula.Eval;
using NPOI.SS.Formula.Functions;
using NPOI.SS.UserModel;

namespace ExcelStandIn;

internal sealed class Udf(Workbook workbook, MethodInfo method) : FreeRefFunction
{
    /// <summary>The cell whose formula is being computed (XlCall.xlfCaller), while a function runs.</summary>
    [ThreadStatic] internal static ExcelReference? Caller;

    /// <summary>What each cell's call of a function gave, with its arguments. NPOI computes every formula afresh
    /// after sheets or cells go; Excel runs a function again only when its arguments change or its cell is entered.</summary>
    private static readonly ConditionalWeakTable<ICell, Dictionary<Udf, (object?[] Args, ValueEval Result)>> Results = new();

    /// <summary>The cell was entered: its functions run again.</summary>
    internal static void Forget(ICell cell) => Results.Remove(cell);

    public ValueEval Evaluate(ValueEval[] args, OperationEvaluationContext ec)
    {
        var parameters = method.GetParameters();
        var values = new object?[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            var type = parameters[i].ParameterType;
            var arg = i < args.Length ? Value(args[i], type == typeof(object) || type == typeof(object[,])) : null;
            if (!TryConvert(arg, parameters[i].ParameterType, out values[i])) return ErrorEval.VALUE_INVALID;
        }
        var cell = workbook.Npoi.GetSheetAt(ec.SheetIndex).GetRow(ec.RowIndex)?.GetCell(ec.ColumnIndex);
        var results = cell == null ? null : Results.GetOrCreateValue(cell);
        if (results != null && results.TryGetValue(this, out var kept) && Same(kept.Args, values)) return kept.Result;
        var outer = Caller;
        Caller = new ExcelReference(workbook.Worksheets[ec.SheetIndex + 1], ec.RowIndex + 1, ec.ColumnIndex + 1);
        ValueEval result;
        try { result = Eval(method.Invoke(null, values)); }
        catch (TargetInvocationException) { result = ErrorEval.VALUE_INVALID; }
        finally { Caller = outer; }
        if (results != null) results[this] = (values, result);
        return result;
    }

    private static bool Same(object? a, object? b) => a is Array x && b is Array y
        ? x.Rank == y.Rank && Enumerable.Range(0, x.Rank).All(d => x.GetLength(d) == y.GetLength(d))
          && x.Cast<object?>().Zip(y.Cast<object?>(), Same).All(same => same)
        : Equals(a, b);

    /// <summary>double, string, bool, null (empty or missing), ExcelError; a reference to several cells, for an object
    /// parameter or an object[,] one, a 0-based object[,].</summary>
    private static object? Value(ValueEval eval, bool asObject)
    {
        switch (eval)
        {
            case RefEval r: return Value(r.GetInnerValueEval(r.FirstSheetIndex), asObject);
            case AreaEval a when a.Width == 1 && a.Height == 1: return Value(a.GetRelativeValue(0, 0), asObject);
            case AreaEval a when asObject:
                var array = new object?[a.Height, a.Width];
                for (int r = 0; r < a.Height; r++)
                    for (int c = 0; c < a.Width; c++) array[r, c] = Value(a.GetRelativeValue(r, c), true);
                return array;
            case AreaEval: return ExcelError.ExcelErrorValue;
            case NumberEval n: return n.NumberValue;
            case StringEval s: return s.StringValue;
            case BoolEval b: return b.BooleanValue;
            case ErrorEval e: return (ExcelError)e.ErrorCode;
            default: return null;
        }
    }

    private static bool TryConvert(object? value, Type type, out object? result)
    {
        result = value;
        if (type == typeof(object)) return true;
        if (type == typeof(object[,])) { result = value as object?[,] ?? new[,] { { value } }; return true; }
        if (value is ExcelError) return false;
        if (type == typeof(string))
        {
            result = value switch { null => "", bool b => b ? "TRUE" : "FALSE", double d => d.ToString(CultureInfo.InvariantCulture), _ => value.ToString() };
            return true;
        }
        double number = 0;
        if (value is string s && !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return false;
        if (value is not string) number = value switch { null => 0, bool b => b ? 1 : 0, _ => (double)value };
        result = type == typeof(bool) ? number != 0 : System.Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
        return true;
    }

    private static ValueEval Eval(object? result) => result switch
    {
        null => BlankEval.instance,
        string s => new StringEval(s),
        bool b => BoolEval.ValueOf(b),
        ExcelError e => ErrorEval.ValueOf((int)e),
        object[,] a => a.Length > 0 ? Eval(a[a.GetLowerBound(0), a.GetLowerBound(1)]) : BlankEval.instance,
        DateTime t => new NumberEval(t.ToOADate()),
        _ => new NumberEval(System.Convert.ToDouble(result, CultureInfo.InvariantCulture)),
    };
}
