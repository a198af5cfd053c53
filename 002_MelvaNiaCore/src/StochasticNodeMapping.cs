/*
 * Links a node id and parameter name to a distribution adapter.
 */
namespace MelvaNia.Core;

public sealed record StochasticNodeMapping(string NodeId, string ParameterName, IDistributionAdapter Distribution);
