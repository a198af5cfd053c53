/*
 * Bundles a decision tree model with an iteration count and an optional seed, forced decision
 * names and stochastic node mappings. The constructor rejects a null model and iteration counts of
 * zero or below.
 */
namespace MelvaNia.Core;

public sealed class SimulationRequest
{
    public DecisionTreeModel Model { get; }
    public int Iterations { get; }
    public int? RandomSeed { get; init; }
    public IReadOnlyList<string> ForcedDecisions { get; init; } = Array.Empty<string>();
        public IReadOnlyList<StochasticNodeMapping> StochasticMappings { get; init; } = Array.Empty<StochasticNodeMapping>();

    public SimulationRequest(DecisionTreeModel model, int iterations)
    {
        Model = model ?? throw new ArgumentNullException(nameof(model));
        if (iterations <= 0)
            throw new ArgumentOutOfRangeException(nameof(iterations));
        Iterations = iterations;
    }
}
