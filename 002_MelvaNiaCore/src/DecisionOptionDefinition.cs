/*
 * One decision option: its name, child node id, and a value defaulting to zero.
 */
namespace MelvaNia.Core;

public sealed record DecisionOptionDefinition(
    string Name,
    string ChildId,
    double Value = 0.0);
