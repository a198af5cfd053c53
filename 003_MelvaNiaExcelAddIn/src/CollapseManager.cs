using MelvaNia.Core;
using MelvaNia.Ui;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Provides collapse/expand functionality for tree nodes.
/// Collapsing a node marks it as collapsed in the model's node metadata.
/// </summary>
internal sealed class CollapseManager
{
    private readonly NodeOperationService _operations = new();

    /// <summary>Collapses a node by its ID.</summary>
    public void CollapseNode(string nodeId, DecisionTreeModel model)
    {
        // A node with no metadata entry counts as expanded, so collapsing it goes on to create an
        // entry.
        if (!model.NodeMetadata.TryGetValue(nodeId, out var metadata) || !metadata.IsCollapsed)
        {
            SetCollapsed(model, nodeId, true);
        }

        // This logs even when the node was already collapsed and nothing changed.
        Diagnostics.Log($"CollapseManager: Collapsed node '{nodeId}'.");
    }

    /// <summary>Expands a collapsed node by its ID.</summary>
    public void ExpandNode(string nodeId, DecisionTreeModel model)
    {
        // Expanding a node with no entry adds nothing, so the metadata only gains entries through
        // collapsing.
        if (model.NodeMetadata.TryGetValue(nodeId, out var metadata) && metadata.IsCollapsed)
        {
            SetCollapsed(model, nodeId, false);
        }

        Diagnostics.Log($"CollapseManager: Expanded node '{nodeId}'.");
    }

    /// <summary>Toggles collapse state.</summary>
    public void ToggleCollapse(string nodeId, DecisionTreeModel model)
    {
        // An absent entry reads as expanded here too, so the first toggle on an unseen node
        // collapses it.
        if (model.NodeMetadata.TryGetValue(nodeId, out var metadata) && metadata.IsCollapsed)
        {
            ExpandNode(nodeId, model);
        }
        else
        {
            CollapseNode(nodeId, model);
        }
    }

    /// <summary>Returns whether a node is currently collapsed.</summary>
    public static bool IsCollapsed(DecisionTreeModel model, string nodeId)
        => model.NodeMetadata.TryGetValue(nodeId, out var m) && m.IsCollapsed;

    // ── Private helpers ────────────────────────────────────────────────────────

    private static void SetCollapsed(DecisionTreeModel model, string nodeId, bool collapsed)
    {
        // Nodes without metadata start from a default NodeMetadata, so collapsing works before any
        // other metadata exists.
        if (!model.NodeMetadata.TryGetValue(nodeId, out var metadata))
        {
            metadata = new NodeMetadata();
        }
        // The with expression yields a new value rather than changing the old one, so it must be
        // stored back under the key.
        model.NodeMetadata[nodeId] = metadata with { IsCollapsed = collapsed };
    }
}
