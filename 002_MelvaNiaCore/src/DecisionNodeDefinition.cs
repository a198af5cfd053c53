/*
 * Defines a decision node by its identifier, name and read-only list of options.
 */
namespace MelvaNia.Core;

public sealed record DecisionNodeDefinition(
    string Id,
    string Name,
    IReadOnlyList<DecisionOptionDefinition> Options)
    : NodeDefinition(Id, Name)
{
    public IReadOnlyList<DecisionOptionDefinition> Options { get; init; } = Options;
}
