/*
 * Holds one chance-node branch: its name, probability, child node id and optional value.
 */
namespace MelvaNia.Core;

public sealed record ChanceBranchDefinition(string Name, double Probability, string ChildId, double Value = 0);
