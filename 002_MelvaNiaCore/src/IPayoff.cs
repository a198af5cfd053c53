namespace MelvaNia.Core
{
    /// <summary>
    /// Represents a payoff that can be either a constant or a distribution-backed random variable.
    /// </summary>
    public interface IPayoff
    {
        /// <summary>
        /// Mean value used when rolling back the tree.
        /// </summary>
        double ExpectedValue { get; }
    }
}
