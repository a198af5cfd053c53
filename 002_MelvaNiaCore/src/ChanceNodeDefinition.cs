/*
 * Defines a chance node by its identifier, name and read-only list of branches.
 */
namespace MelvaNia.Core;

public sealed record ChanceNodeDefinition(
    string Id,
    string Name,
    IReadOnlyList<ChanceBranchDefinition> Branches)
    : NodeDefinition(Id, Name)
{
    public IReadOnlyList<ChanceBranchDefinition> Branches { get; init; } = Branches;
}
