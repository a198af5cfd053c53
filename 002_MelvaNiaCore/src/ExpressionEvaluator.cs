using System.Globalization;
using Flee.PublicTypes;

namespace MelvaNia.Core;

/// <summary>
/// Evaluates an arithmetic expression over named variables, handing the parsing to Flee, which reads
/// <c>^</c> as the power, after a leading minus, as Excel does: "2^3" is 8 and "-2^2" is 4. Each name in
/// the expression is resolved through the variables callback, which may throw for an unknown name.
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
        var context = new ExpressionContext();
        context.Imports.AddType(typeof(Math));
        context.Options.IntegersAsDoubles = true;
        context.Options.ParseCulture = CultureInfo.InvariantCulture;
        context.Variables.ResolveVariableType += (_, e) => e.VariableType = typeof(double);
        context.Variables.ResolveVariableValue += (_, e) => e.VariableValue = _variables(e.VariableName);
        return Convert.ToDouble(context.CompileDynamic(expression).Evaluate(), CultureInfo.InvariantCulture);
    }
}
