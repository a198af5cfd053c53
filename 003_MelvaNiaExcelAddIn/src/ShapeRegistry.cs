using System;
using System.Collections.Generic;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Dual mapping between node IDs and their mirror shape names.
/// Max 31 characters (Excel shape name limit).
/// </summary>
internal sealed class ShapeRegistry
{
    public const string ShapePrefix = "MC_";
    public const int MaxShapeNameLength = 31;

    private int _shortIdCounter;

    private readonly Dictionary<string, string> _nodeToShape = new(StringComparer.Ordinal);
    /// <summary>
    /// Shape names are matched ignoring case, while node IDs are matched exactly.
    /// </summary>
    private readonly Dictionary<string, string> _shapeToNode = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Registers a node-shape mapping.
    /// </summary>
    public void Register(string nodeId, string shapeName)
    {
        _nodeToShape[nodeId] = shapeName;
        _shapeToNode[shapeName] = nodeId;
    }

    /// <summary>
    /// Creates a safe shape name for a node, truncated to 31 chars.
    /// </summary>
    public string CreateSafeName(string nodeId)
    {
        var fullName = ShapePrefix + nodeId;
        if (fullName.Length <= MaxShapeNameLength)
        {
            return fullName;
        }

        // Used when the full name would exceed 31 characters, e.g. a 29-character node ID gives
        // 32, so this returns "MC_S_0", then "MC_S_1". The counter is never reset, not even by
        // ClearAll, so short names from one instance stay distinct.
        return $"{ShapePrefix}S_{_shortIdCounter++}";
    }

    /// <summary>Gets the shape name for a node ID.</summary>
    public string? GetShapeName(string nodeId) =>
        _nodeToShape.TryGetValue(nodeId, out var name) ? name : null;

    /// <summary>Gets the node ID for a shape name.</summary>
    public string? GetNodeId(string shapeName) =>
        _shapeToNode.TryGetValue(shapeName, out var id) ? id : null;

    /// <summary>Checks if a node has a registered shape.</summary>
    public bool HasShape(string nodeId) => _nodeToShape.ContainsKey(nodeId);

    /// <summary>Removes a node's shape mapping.</summary>
    public void Unregister(string nodeId)
    {
        if (_nodeToShape.TryGetValue(nodeId, out var shapeName))
        {
            _nodeToShape.Remove(nodeId);
            // The reverse entry is removed by the shape name stored for this node.
            _shapeToNode.Remove(shapeName);
        }
    }

    /// <summary>
    /// Scans the worksheet for orphaned MC_ shapes and deletes them.
    /// </summary>
    public void ClearAll(dynamic worksheet)
    {
        try
        {
            dynamic shapes = worksheet.Shapes;
            // Names are gathered first and deleted after the loop, so the collection is not
            // changed while it is being enumerated.
            var toDelete = new List<string>();

            foreach (dynamic shape in shapes)
            {
                try
                {
                    string name = shape.Name;
                    // Any shape whose name starts with the prefix in any case is deleted,
                    // registered in this instance or not.
                    if (name.StartsWith(ShapePrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        toDelete.Add(name);
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics.Log("ShapeRegistry.ClearAll: Cannot read shape: " + ex.Message);
                }
            }

            if (toDelete.Count > 0)
            {
                // Batch all MC_ shapes into a single COM call instead of
                // N individual round-trips
                try
                {
                    var names = toDelete.ToArray();
                    // Range accepts an array of names, so every matched shape is removed in one
                    // call.
                    dynamic batch = shapes.Range[names];
                    batch.Delete();
                    Diagnostics.Log($"ShapeRegistry.ClearAll: Batch-deleted {toDelete.Count} shapes.");
                }
                catch
                {
                    // Fallback: try individual deletes if batch fails
                    int deleted = 0;
                    foreach (var name in toDelete)
                    {
                        // One failed delete does not stop the rest; deleted counts only the
                        // successes.
                        try { shapes[name].Delete(); deleted++; }
                        catch { /* shape may already be gone */ }
                    }
                    Diagnostics.Log($"ShapeRegistry.ClearAll: Fallback deleted {deleted}/{toDelete.Count} shapes.");
                }
            }
            else
            {
                Diagnostics.Log("ShapeRegistry.ClearAll: No MC_ shapes to delete.");
            }
        }
        catch (Exception ex)
        {
            Diagnostics.Log("ShapeRegistry.ClearAll: Error iterating shapes: " + ex.Message);
        }

        // Both maps are emptied even when reading or deleting shapes failed, so the registry
        // always ends empty.
        _nodeToShape.Clear();
        _shapeToNode.Clear();
    }
}
