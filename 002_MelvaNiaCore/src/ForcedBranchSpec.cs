/*
 * Pairs a decision node id with the option name forced there.
 */
namespace MelvaNia.Core;

public sealed record ForcedBranchSpec(
    string DecisionNodeId,
    string ForcedOptionName);
