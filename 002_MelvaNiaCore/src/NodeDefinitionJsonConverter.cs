/*
 * Serializes the node hierarchy with a Type discriminator. Write emits Type first, then Id, Name
 * and the payload of that node kind. Read buffers the whole object so Type can be found wherever
 * it appears before it picks the concrete record. Property lookup on read ignores case, so names
 * written under a naming policy still match.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelvaNia.Core;

/// <summary>
/// Writes every node kind in one JSON shape with a "Type" discriminator (Decision, Chance,
/// Terminal) and reads it back. An unknown kind throws <see cref="UnsupportedNodeTypeException"/>.
/// </summary>
public sealed class NodeDefinitionJsonConverter : JsonConverter<NodeDefinition>
{
    public override NodeDefinition Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Buffering the value lets properties be read in any order and moves the reader past the
        // whole object.
        using var document = JsonDocument.ParseValue(ref reader);
        var element = document.RootElement;
        if (element.ValueKind != JsonValueKind.Object)
            throw new JsonException("A node must be a JSON object.");

        string? type = Find(element, "Type")?.GetString();
        string id = Find(element, "Id")?.GetString() ?? throw new JsonException("A node has no Id.");
        string name = Find(element, "Name")?.GetString() ?? "";

        // A property that is missing or JSON null yields the fallback, so a terminal without Value
        // reads as 0 and a decision without Options gets an empty list.
        T Get<T>(string property, T fallback) =>
            Find(element, property) is { ValueKind: not JsonValueKind.Null } value
                ? value.Deserialize<T>(options) ?? fallback
                : fallback;

        // A missing Type throws JsonException, while a name that is present but unknown throws
        // UnsupportedNodeTypeException, so callers can tell a malformed node from an unknown kind.
        return type switch
        {
            nameof(NodeType.Decision) => new DecisionNodeDefinition(id, name, Get<List<DecisionOptionDefinition>>("Options", new())),
            nameof(NodeType.Chance) => new ChanceNodeDefinition(id, name, Get<List<ChanceBranchDefinition>>("Branches", new())),
            nameof(NodeType.Terminal) => new TerminalNodeDefinition(id, name, Get("Value", 0.0))
            {
                CriteriaScores = Get<CriteriaScoreSet?>("CriteriaScores", null)
            },
            null => throw new JsonException($"Node '{id}' has no Type."),
            _ => throw new UnsupportedNodeTypeException(type)
        };
    }

    public override void Write(Utf8JsonWriter writer, NodeDefinition value, JsonSerializerOptions options)
    {
        void Property<T>(string property, T item)
        {
            // Names pass through the options' naming policy: under camelCase, "Type" is written as
            // "type", which Find still matches on read.
            writer.WritePropertyName(options.PropertyNamingPolicy?.ConvertName(property) ?? property);
            JsonSerializer.Serialize(writer, item, options);
        }

        writer.WriteStartObject();
        switch (value)
        {
            case DecisionNodeDefinition decision:
                Property("Type", nameof(NodeType.Decision));
                break;
            case ChanceNodeDefinition:
                Property("Type", nameof(NodeType.Chance));
                break;
            case TerminalNodeDefinition:
                Property("Type", nameof(NodeType.Terminal));
                break;
            default:
                throw new UnsupportedNodeTypeException(value.GetType().Name);
        }

        Property("Id", value.Id);
        Property("Name", value.Name);
        switch (value)
        {
            case DecisionNodeDefinition decision:
                Property("Options", decision.Options);
                break;
            case ChanceNodeDefinition chance:
                Property("Branches", chance.Branches);
                break;
            case TerminalNodeDefinition terminal:
                Property("Value", terminal.Value);
                // Null scores are left out entirely; Read then restores null through its fallback.
                if (terminal.CriteriaScores is not null) Property("CriteriaScores", terminal.CriteriaScores);
                break;
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Returns the first property whose name matches ignoring case, so among names differing only
    /// by case the earlier one wins.
    /// </summary>
    private static JsonElement? Find(JsonElement element, string property)
    {
        foreach (var candidate in element.EnumerateObject())
        {
            if (string.Equals(candidate.Name, property, StringComparison.OrdinalIgnoreCase))
                return candidate.Value;
        }
        return null;
    }
}
