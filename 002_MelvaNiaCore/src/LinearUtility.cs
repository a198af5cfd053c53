/*
 * Identity utility: payoff and utility are the same number in both directions, so 40 maps to 40.
 */
namespace MelvaNia.Core
{
    public sealed class LinearUtility : IUtilityFunction
    {
        public string Name => "Linear";

        public double PayoffToUtility(double payoff) => payoff;

        public double UtilityToPayoff(double utility) => utility;
    }
}
