/*
 * Square-root utility: payoff 9 maps to 3, negative payoffs throw, and the inverse squares, so
 * both 3 and -3 give 9.
 */
namespace MelvaNia.Core
{
    public sealed class SquareRootUtility : IUtilityFunction
    {
        public string Name => "Square Root";

        public double PayoffToUtility(double payoff)
        {
            if (payoff < 0)
                throw new ArgumentOutOfRangeException(nameof(payoff), "Square root utility requires non-negative payoffs.");
            return Math.Sqrt(payoff);
        }

        public double UtilityToPayoff(double utility) => utility * utility;
    }
}
