/*
 * Base record for nodes, serialized through a custom JSON converter; terminal nodes add a value
 * and optional criteria scores.
 */
namespace MelvaNia.Core;

[System.Text.Json.Serialization.JsonConverter(typeof(NodeDefinitionJsonConverter))]
public abstract record NodeDefinition(string Id, string Name);

public sealed record TerminalNodeDefinition(
    string Id,
    string Name,
    double Value)
    : NodeDefinition(Id, Name)
{
    public double Value { get; init; } = Value;

    public CriteriaScoreSet? CriteriaScores { get; init; }
}
