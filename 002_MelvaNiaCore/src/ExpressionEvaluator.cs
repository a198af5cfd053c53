using NCalc;

namespace MelvaNia.Core;

/// <summary>
/// Evaluates an arithmetic expression over named variables, handing the parsing to NCalc. Each
/// name in the expression is resolved through the variables callback, which may throw for an
/// unknown name.
/// </summary>
public sealed class ExpressionEvaluator
{
    private readonly Func<string, double> _variables;

    public ExpressionEvaluator(Func<string, double> variables)
    {
        _variables = variables;
    }

    public double Evaluate(string expression)
    {
        var parsed = new Expression(expression, EvaluateOptions.IgnoreCase);
        parsed.EvaluateParameter += (name, args) => args.Result = _variables(name);
        return Convert.ToDouble(parsed.Evaluate(), System.Globalization.CultureInfo.InvariantCulture);
    }
}
