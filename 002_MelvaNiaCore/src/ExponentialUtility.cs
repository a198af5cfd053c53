/*
 * Exponential utility with a positive risk tolerance R, converting in both directions in closed
 * form.
 */
namespace MelvaNia.Core
{
    public sealed class ExponentialUtility : IUtilityFunction
    {
        public string Name => "Exponential";

        public double RiskTolerance { get; }

        public ExponentialUtility(double riskTolerance)
        {
            if (riskTolerance <= 0)
                throw new ArgumentOutOfRangeException(nameof(riskTolerance), "Risk tolerance must be positive.");
            RiskTolerance = riskTolerance;
        }

        /// <summary>
        /// With R = 100, payoff 100 gives 1 - e^-1, about 0.632; negative payoffs give negative
        /// utility.
        /// </summary>
        public double PayoffToUtility(double payoff)
        {
            // U(x) = 1 - exp(-x / R)
            return 1.0 - Math.Exp(-payoff / RiskTolerance);
        }

        /// <summary>
        /// Utility 1 gives Log(0), so the result is positive infinity; utilities above 1 give NaN.
        /// </summary>
        public double UtilityToPayoff(double utility)
        {
            // x = -R * ln(1 - u)
            return -RiskTolerance * Math.Log(1.0 - utility);
        }
    }
}
