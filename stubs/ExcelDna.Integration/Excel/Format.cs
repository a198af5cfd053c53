// Stand-in for Excel, written for this project: the base of the Excel objects and their formatting objects.
using System.Dynamic;
using System.Runtime.InteropServices;

namespace ExcelStandIn;

/// <summary>Base of the Excel objects. COM lets a parameterized property be called as well as indexed:
/// <c>x.Range("A1")</c> is <c>x.Range["A1"]</c>, <c>x.Columns("B")</c> is <c>x.Columns["B"]</c>.</summary>
public abstract class XlObject : DynamicObject
{
    public override bool TryInvokeMember(InvokeMemberBinder binder, object?[] args, out object? result)
    {
        result = null;
        if (GetType().GetProperty(binder.Name)?.GetValue(this) is not IIndexable target) return false;
        result = target.Get(args);
        return true;
    }

    internal static COMException Error(string message) => new(message, unchecked((int)0x800A03EC));
}

internal interface IIndexable
{
    object? Get(object?[] args);
}

/// <summary>The value of a parameterized property, such as <c>Range</c> or <c>Offset</c>, waiting for its arguments.</summary>
public sealed class Accessor(Func<object?[], object?> get) : DynamicObject, IIndexable
{
    public object? Get(object?[] args) => get(args);

    public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object? result)
    {
        result = get(indexes);
        return true;
    }

    public override bool TryInvoke(InvokeBinder binder, object?[] args, out object? result)
    {
        result = get(args);
        return true;
    }
}

/// <summary>A formatting object (a range's Font or Interior, a shape's Fill, Line or TextFrame2 ...). It takes
/// the members its kind names and keeps what is set on them; reading gives that value, or the nested object.</summary>
public sealed class Format : DynamicObject
{
    private static readonly Dictionary<string, string> Kinds = new()
    {
        ["Font"] = "Bold Italic Size Name Color",
        ["Interior"] = "Color ColorIndex",
        ["Border"] = "LineStyle Weight",
        ["FillFormat"] = "Visible ForeColor:ColorFormat",
        ["LineFormat"] = "Visible Weight ForeColor:ColorFormat",
        ["ColorFormat"] = "RGB",
        ["TextFrame2"] = "TextRange:TextRange2",
        ["TextRange2"] = "Text Font:Font2",
        ["Font2"] = "Bold Size Fill:FillFormat",
    };

    private readonly Dictionary<string, string?> _members = new();
    private readonly Dictionary<string, object?> _values = new();

    internal Format(string kind)
    {
        foreach (var member in Kinds[kind].Split(' '))
        {
            var parts = member.Split(':');
            _members[parts[0]] = parts.Length > 1 ? parts[1] : null;
        }
    }

    public override bool TryGetMember(GetMemberBinder binder, out object? result)
    {
        result = null;
        if (!_members.TryGetValue(binder.Name, out var nested)) return false;
        if (!_values.TryGetValue(binder.Name, out result) && nested != null)
            _values[binder.Name] = result = new Format(nested);
        return true;
    }

    public override bool TrySetMember(SetMemberBinder binder, object? value)
    {
        if (!_members.TryGetValue(binder.Name, out var nested) || nested != null) return false;
        _values[binder.Name] = value;
        return true;
    }
}
