/*
 * Natural-log utility, so payoff e maps to utility 1; payoffs at or below zero throw, while the
 * inverse exponentiates any utility.
 */
namespace MelvaNia.Core
{
    public sealed class LogarithmicUtility : IUtilityFunction
    {
        public string Name => "Logarithmic";

        public double PayoffToUtility(double payoff)
        {
            if (payoff <= 0)
                throw new ArgumentOutOfRangeException(nameof(payoff), "Logarithmic utility requires positive payoffs.");
            return Math.Log(payoff);
        }

        public double UtilityToPayoff(double utility) => Math.Exp(utility);
    }
}
