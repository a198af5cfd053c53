/*
 * Contract for a named mapping from payoff to utility and back again.
 */
namespace MelvaNia.Core
{
    public interface IUtilityFunction
    {
        double PayoffToUtility(double payoff);
        double UtilityToPayoff(double utility);
        string Name { get; }
    }
}
