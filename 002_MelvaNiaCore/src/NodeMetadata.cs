/*
 * Per-node layout and display flags in an init-only record; unset members stay false or null.
 */
namespace MelvaNia.Core;

public sealed record NodeMetadata
{
    public bool IsCollapsed { get; init; }
    public bool IsForced { get; init; }
    public int? LayoutRow { get; init; }
    public int? LayoutColumn { get; init; }
    public string? ColorOverride { get; init; }
    public string? ShapeName { get; init; }
}
