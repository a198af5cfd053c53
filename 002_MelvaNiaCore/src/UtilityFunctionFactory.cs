/*
 * Builds a utility function from a config according to its FunctionType string.
 */
namespace MelvaNia.Core
{
    public static class UtilityFunctionFactory
    {
        public static IUtilityFunction Create(UtilityFunctionConfig config)
        {
            ArgumentNullException.ThrowIfNull(config);

            // Matching is exact and case-sensitive on the same strings the classes return as Name;
            // RiskTolerance is read only for Exponential, and any other string throws
            // ArgumentException.
            return config.FunctionType switch
            {
                "Exponential" => new ExponentialUtility(config.RiskTolerance),
                "Logarithmic" => new LogarithmicUtility(),
                "Linear" => new LinearUtility(),
                "Square Root" => new SquareRootUtility(),
                _ => throw new ArgumentException($"Unknown utility function type: '{config.FunctionType}'."),
            };
        }
    }
}
