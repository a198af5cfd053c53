using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelvaNia.Core;

/// <summary>
/// Service for copying subtrees from one model to another or within the same model.
/// Supports deep copy of selected subtrees with new IDs and values.
/// </summary>
public sealed class SubtreeCopier
{
    /// <summary>
    /// Copies a subtree starting from the specified root node to a new model.
    /// </summary>
    /// <param name="source">Source decision tree model.</param>
    /// <param name="subtreeRootId">Root node ID of the subtree to copy.</param>
    /// <param name="newIdPrefix">Prefix for new IDs ("Copy_" if null or blank).</param>
    /// <returns>New model containing the copied subtree.</returns>
    public DecisionTreeModel CopySubtree(DecisionTreeModel source, string subtreeRootId, string newIdPrefix)
    {
        return CopySubtree(source, subtreeRootId, newIdPrefix, out _);
    }

    /// <summary>
    /// Copies a subtree starting from the specified root node to a new model.
    /// </summary>
    /// <param name="source">Source decision tree model.</param>
    /// <param name="subtreeRootId">Root node ID of the subtree to copy.</param>
    /// <param name="newIdPrefix">Prefix for new IDs ("Copy_" if null or blank).</param>
    /// <param name="idMapping">Mapping of original IDs to new IDs.</param>
    /// <returns>New model containing the copied subtree.</returns>
    public DecisionTreeModel CopySubtree(
        DecisionTreeModel source,
        string subtreeRootId,
        string newIdPrefix,
        out Dictionary<string, string> idMapping)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (string.IsNullOrWhiteSpace(subtreeRootId))
        {
            throw new ArgumentException("Subtree root ID is required.", nameof(subtreeRootId));
        }

        if (!source.Nodes.ContainsKey(subtreeRootId))
        {
            throw new KeyNotFoundException($"Node '{subtreeRootId}' not found in model.");
        }

        if (string.IsNullOrWhiteSpace(newIdPrefix))
        {
            newIdPrefix = "Copy_";
        }

        // Collect all node IDs in the subtree depth-first
        var idMap = new Dictionary<string, string>(StringComparer.Ordinal);
        int counter = 1;
        // The counter is shared by reference across the recursion, so every ID in one copy is
        // unique. Each call to CopySubtree starts again at 1.
        CollectIds(source, subtreeRootId, idMap, newIdPrefix, ref counter);

        // Build new model with remapped IDs
        var newModel = new DecisionTreeModel(idMap[subtreeRootId]);
        foreach (var (originalId, newId) in idMap)
        {
            // Entries reserved for missing nodes have no definition to copy and are skipped.
            if (source.Nodes.TryGetValue(originalId, out var originalNode))
            {
                var remapped = CopyNodeDefinition(originalNode, newId, idMap);
                newModel.AddOrUpdate(remapped);
            }
        }

        idMapping = idMap;
        return newModel;
    }

    /// <summary>
    /// Pastes (copies) a subtree into the target model at the specified parent node location.
    /// </summary>
    /// <param name="target">Target decision tree model.</param>
    /// <param name="targetNodeId">Node ID in target that is replaced by the pasted subtree.</param>
    /// <param name="subtreeCopy">Subtree model to paste (typically from CopySubtree).</param>
    public void PasteSubtree(DecisionTreeModel target, string targetNodeId, DecisionTreeModel subtreeCopy)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(subtreeCopy);

        if (!target.Nodes.TryGetValue(targetNodeId, out var targetNode))
        {
            throw new KeyNotFoundException($"Node '{targetNodeId}' not found in target model.");
        }

        // IDs that only the old branch uses do not count as conflicts, since that branch is
        // deleted before the subtree is added.
        var oldBranchIds = new Dictionary<string, string>(StringComparer.Ordinal);
        if (targetNode is not TerminalNodeDefinition)
        {
            int unused = 1;
            CollectIds(target, targetNodeId, oldBranchIds, string.Empty, ref unused);
            oldBranchIds.Remove(targetNodeId);
        }

        // Add all subtree nodes to target (with IDs already remapped by CopySubtree)
        foreach (var nodeId in subtreeCopy.Nodes.Keys)
        {
            if (target.Nodes.ContainsKey(nodeId) && !oldBranchIds.ContainsKey(nodeId))
            {
                throw new InvalidOperationException($"ID conflict: '{nodeId}' already exists in target model.");
            }
        }

        // If target is not a terminal, remove its existing descendants
        if (targetNode is not TerminalNodeDefinition)
        {
            DeleteDescendants(target, targetNode);
        }

        foreach (var node in subtreeCopy.Nodes.Values)
        {
            target.AddOrUpdate(node);
        }

        // Wire target node's parent to subtree root (exclude targetNodeId; it will be removed)
        var subtreeRootId = subtreeCopy.RootId;
        UpdateParentReference(target, targetNodeId, subtreeRootId);

        // Remove the target node so its parent no longer references it; a pasted root becomes the root.
        target.Remove(targetNodeId);
        if (target.RootId == targetNodeId) target.SetRoot(subtreeRootId);
    }

    /// <summary>
    /// Assigns new IDs in depth-first preorder, so the subtree root always gets the prefix plus 1.
    /// A root with children A (which has child A1) and B maps to Copy_1, A to Copy_2, A1 to Copy_3
    /// and B to Copy_4.
    /// </summary>
    private static void CollectIds(
        DecisionTreeModel model,
        string nodeId,
        Dictionary<string, string> idMap,
        string prefix,
        ref int counter)
    {
        // A child reached twice gets one new ID and is copied once, and this check also stops the
        // recursion if the references loop back.
        if (idMap.ContainsKey(nodeId))
        {
            return;
        }

        // An ID is reserved before the node is looked up, so a child ID with no matching node
        // still gets a new name. CopyNodeDefinition then points the copied parent at that name.
        idMap[nodeId] = $"{prefix}{counter++}";

        // A referenced ID with no node ends the walk here and creates nothing in the copy.
        if (!model.Nodes.TryGetValue(nodeId, out var node))
        {
            return;
        }

        // Terminal nodes have no children, so they fall through with no further recursion.
        switch (node)
        {
            case DecisionNodeDefinition decision:
                foreach (var option in decision.Options)
                {
                    CollectIds(model, option.ChildId, idMap, prefix, ref counter);
                }
                break;
            case ChanceNodeDefinition chance:
                foreach (var branch in chance.Branches)
                {
                    CollectIds(model, branch.ChildId, idMap, prefix, ref counter);
                }
                break;
        }
    }

    /// <summary>
    /// Child IDs found in the map are rewritten to the new IDs, and any other child ID is kept as
    /// it is. Names, values and probabilities are carried over unchanged.
    /// </summary>
    private static NodeDefinition CopyNodeDefinition(
        NodeDefinition original,
        string newId,
        Dictionary<string, string> idMap)
    {
        return original switch
        {
            TerminalNodeDefinition terminal => new TerminalNodeDefinition(newId, terminal.Name, terminal.Value),
            DecisionNodeDefinition decision => new DecisionNodeDefinition(
                newId,
                decision.Name,
                decision.Options.Select(o => new DecisionOptionDefinition(
                    o.Name,
                    idMap.TryGetValue(o.ChildId, out var mappedId) ? mappedId : o.ChildId,
                    o.Value)).ToArray()),
            ChanceNodeDefinition chance => new ChanceNodeDefinition(
                newId,
                chance.Name,
                chance.Branches.Select(b => new ChanceBranchDefinition(
                    b.Name,
                    b.Probability,
                    idMap.TryGetValue(b.ChildId, out var mappedId) ? mappedId : b.ChildId,
                    b.Value)).ToArray()),
            _ => throw new InvalidOperationException($"Unknown node type: {original.GetType().Name}")
        };
    }

    private static void DeleteDescendants(DecisionTreeModel model, NodeDefinition node)
    {
        var childIds = node switch
        {
            DecisionNodeDefinition decision => decision.Options.Select(o => o.ChildId),
            ChanceNodeDefinition chance => chance.Branches.Select(b => b.ChildId),
            _ => Enumerable.Empty<string>()
        };

        foreach (var childId in childIds)
        {
            DeleteSubtreeRecursive(model, childId);
        }
    }

    /// <summary>
    /// Children are deleted before their parent (post-order). An ID with no node ends that branch
    /// quietly.
    /// </summary>
    private static void DeleteSubtreeRecursive(DecisionTreeModel model, string nodeId)
    {
        if (!model.Nodes.TryGetValue(nodeId, out var node))
        {
            return;
        }

        switch (node)
        {
            case DecisionNodeDefinition decision:
                foreach (var option in decision.Options)
                {
                    DeleteSubtreeRecursive(model, option.ChildId);
                }
                break;
            case ChanceNodeDefinition chance:
                foreach (var branch in chance.Branches)
                {
                    DeleteSubtreeRecursive(model, branch.ChildId);
                }
                break;
        }

        model.Remove(nodeId);
    }

    /// <summary>
    /// Only the first option or branch found that points to oldChildId is rewritten, and the scan
    /// stops there. The root reference is not changed here.
    /// </summary>
    private static void UpdateParentReference(DecisionTreeModel model, string oldChildId, string newChildId)
    {
        // Find nodes referencing the oldChildId and update them
        foreach (var (nodeId, node) in model.Nodes.ToList())
        {
            if (node is DecisionNodeDefinition decision)
            {
                for (int i = 0; i < decision.Options.Count; i++)
                {
                    if (decision.Options[i].ChildId == oldChildId)
                    {
                        var newOptions = decision.Options.ToList();
                        // The record is copied with `with`, so only the child ID changes and the
                        // option's name and value are kept.
                        newOptions[i] = decision.Options[i] with { ChildId = newChildId };
                        model.AddOrUpdate(new DecisionNodeDefinition(decision.Id, decision.Name, newOptions.ToArray()));
                        return;
                    }
                }
            }
            else if (node is ChanceNodeDefinition chance)
            {
                for (int i = 0; i < chance.Branches.Count; i++)
                {
                    if (chance.Branches[i].ChildId == oldChildId)
                    {
                        var newBranches = chance.Branches.ToList();
                        newBranches[i] = chance.Branches[i] with { ChildId = newChildId };
                        model.AddOrUpdate(new ChanceNodeDefinition(chance.Id, chance.Name, newBranches.ToArray()));
                        return;
                    }
                }
            }
        }
    }
}

/// <summary>
/// Service for appending symmetric subtrees to terminal nodes.
/// Converts a terminal node into a decision or chance node and attaches n uniform terminal branches.
/// </summary>
public sealed class TreeAppender
{
    /// <summary>
    /// Appends an existing subtree (from another model) to a terminal node.
    /// The subtree is copied into the target model and connected to the parent node.
    /// </summary>
    /// <param name="target">Target decision tree model.</param>
    /// <param name="parentNodeId">Node ID to receive the subtree (must be a terminal node).</param>
    /// <param name="source">Source decision tree model containing the subtree to append.</param>
    /// <returns>Modified target model with subtree appended.</returns>
    public DecisionTreeModel Append(DecisionTreeModel target, string parentNodeId, DecisionTreeModel source)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);

        if (!target.Nodes.TryGetValue(parentNodeId, out var parentNode))
        {
            throw new ArgumentException($"Node '{parentNodeId}' not found in target model.");
        }

        if (parentNode is not TerminalNodeDefinition)
        {
            throw new ArgumentException($"Node '{parentNodeId}' must be a terminal node to append a subtree.");
        }

        // Re-ID all nodes in source to avoid conflicts with target
        var idMapping = BuildIdMapping(target, source);

        // Copy all nodes with remapped IDs
        foreach (var (oldId, originalNode) in source.Nodes)
        {
            var newId = idMapping[oldId];
            var remapped = RemapNode(originalNode, newId, idMapping);
            target.AddOrUpdate(remapped);
        }

        // Wire the source root as the new child under the parent node
        var sourceRootId = idMapping[source.RootId];
        // Rewiring runs before the parent is removed, so every reference to the old terminal,
        // including the model root, now points to the grafted root.
        RewireParent(target, parentNodeId, sourceRootId);

        // Remove the original parent terminal node that was replaced
        target.Remove(parentNodeId);

        return target;
    }

    /// <summary>
    /// Appends symmetric uniform terminal branches to a terminal node.
    /// The terminal node is converted to a decision or chance node depending on the specified type.
    /// </summary>
    /// <param name="model">Decision tree model to modify in-place.</param>
    /// <param name="terminalNodeId">Node ID of the terminal node to expand.</param>
    /// <param name="spec">Specification of node type and branch count.</param>
    /// <returns>Modified model (same reference as input).</returns>
    public DecisionTreeModel AppendSymmetric(DecisionTreeModel model, string terminalNodeId, AppendSubtreeSpec spec)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(spec);

        if (!model.Nodes.TryGetValue(terminalNodeId, out var node))
        {
            throw new ArgumentException($"Node '{terminalNodeId}' not found.");
        }

        if (node is not TerminalNodeDefinition)
        {
            throw new ArgumentException($"Node '{terminalNodeId}' must be a terminal node.");
        }

        // Replace terminal node with decision or chance node with n symmetric terminal branches
        var termNode = (TerminalNodeDefinition)node;
        // New child IDs start above the largest numeric ID in the model. If the largest is 7,
        // three branches get AT8, AT9 and AT10.
        var nextId = GetMaxNumericId(model) + 1;

        var childIds = new string[spec.BranchCount];
        for (int i = 0; i < spec.BranchCount; i++)
        {
            var childId = $"AT{nextId++}";
            childIds[i] = childId;

            // Create new terminal node for this branch
            var branchTerminalName = spec.BranchNames?.Length > i ? spec.BranchNames[i] : $"{(spec.NodeType == AppendNodeType.Decision ? "Option" : "Branch")} {i + 1}";
            // New leaves and new options start with a value of 0.
            model.AddOrUpdate(new TerminalNodeDefinition(childId, branchTerminalName, 0.0));
        }

        NodeDefinition newNode;
        if (spec.NodeType == AppendNodeType.Decision)
        {
            var options = new List<DecisionOptionDefinition>();
            for (int i = 0; i < spec.BranchCount; i++)
            {
                var optName = spec.BranchNames?.Length > i ? spec.BranchNames[i] : $"Option {i + 1}";
                options.Add(new DecisionOptionDefinition(optName, childIds[i], 0.0));
            }
            newNode = new DecisionNodeDefinition(terminalNodeId, termNode.Name, options);
        }
        else // NodeType.Chance
        {
            var branches = new List<ChanceBranchDefinition>();
            // Each branch gets 1/n, so 4 branches give 0.25 each. BranchCount is at least 2
            // because of the spec's constructor, so this never divides by zero.
            var uniformProb = 1.0 / spec.BranchCount;
            for (int i = 0; i < spec.BranchCount; i++)
            {
                var branchName = spec.BranchNames?.Length > i ? spec.BranchNames[i] : $"Branch {i + 1}";
                branches.Add(new ChanceBranchDefinition(branchName, uniformProb, childIds[i], 0.0));
            }
            newNode = new ChanceNodeDefinition(terminalNodeId, termNode.Name, branches);
        }

        model.AddOrUpdate(newNode);
        return model;
    }

    /// <summary>
    /// Only IDs already present in the target get an AP-prefixed number, counting up from the
    /// target's highest numeric ID. For example, if the target has N3 and N7 and the source has N3
    /// and X, N3 maps to AP8 and X keeps its name.
    /// </summary>
    private static Dictionary<string, string> BuildIdMapping(DecisionTreeModel target, DecisionTreeModel source)
    {
        var mapping = new Dictionary<string, string>(StringComparer.Ordinal);
        int nextId = GetMaxNumericId(target) + 1;

        foreach (var nodeId in source.Nodes.Keys)
        {
            // If the ID already exists in target, assign a new numeric ID
            if (target.Nodes.ContainsKey(nodeId))
            {
                mapping[nodeId] = $"AP{nextId++}";
            }
            else
            {
                mapping[nodeId] = nodeId;
            }
        }

        return mapping;
    }

    private static NodeDefinition RemapNode(NodeDefinition node, string newId, Dictionary<string, string> idMap)
    {
        return node switch
        {
            TerminalNodeDefinition terminal => new TerminalNodeDefinition(newId, terminal.Name, terminal.Value),
            ChanceNodeDefinition chance => new ChanceNodeDefinition(
                newId,
                chance.Name,
                chance.Branches.Select(b => new ChanceBranchDefinition(
                    b.Name, b.Probability, idMap.GetValueOrDefault(b.ChildId, b.ChildId), b.Value)).ToList()),
            DecisionNodeDefinition decision => new DecisionNodeDefinition(
                newId,
                decision.Name,
                decision.Options.Select(o => new DecisionOptionDefinition(
                    o.Name, idMap.GetValueOrDefault(o.ChildId, o.ChildId), o.Value)).ToList()),
            _ => throw new InvalidOperationException($"Unsupported node type: {node.GetType().Name}")
        };
    }

    /// <summary>
    /// When the replaced node is the root, only the root is changed. Otherwise every option or
    /// branch in every node that references oldChildId is rewritten, not just the first one.
    /// </summary>
    private static void RewireParent(DecisionTreeModel model, string oldChildId, string newChildId)
    {
        // Find the parent of oldChildId
        if (model.RootId == oldChildId)
        {
            model.SetRoot(newChildId);
            return;
        }

        // The nodes are snapshotted because AddOrUpdate changes the collection during the loop.
        foreach (var (parentId, parentNode) in model.Nodes.ToList())
        {
            if (parentNode is ChanceNodeDefinition chance)
            {
                var updatedBranches = chance.Branches.ToList();
                var replaced = false;
                for (int i = 0; i < updatedBranches.Count; i++)
                {
                    if (updatedBranches[i].ChildId == oldChildId)
                    {
                        updatedBranches[i] = new ChanceBranchDefinition(
                            updatedBranches[i].Name,
                            updatedBranches[i].Probability,
                            newChildId,
                            updatedBranches[i].Value);
                        replaced = true;
                    }
                }
                if (replaced)
                {
                    model.AddOrUpdate(new ChanceNodeDefinition(chance.Id, chance.Name, updatedBranches));
                }
            }
            else if (parentNode is DecisionNodeDefinition decision)
            {
                var updatedOptions = decision.Options.ToList();
                var replaced = false;
                for (int i = 0; i < updatedOptions.Count; i++)
                {
                    if (updatedOptions[i].ChildId == oldChildId)
                    {
                        updatedOptions[i] = new DecisionOptionDefinition(
                            updatedOptions[i].Name,
                            newChildId,
                            updatedOptions[i].Value);
                        replaced = true;
                    }
                }
                if (replaced)
                {
                    model.AddOrUpdate(new DecisionNodeDefinition(decision.Id, decision.Name, updatedOptions));
                }
            }
        }
    }

    /// <summary>
    /// All the digits in an ID are joined into one number, so "N1b2" counts as 12 and an ID with no
    /// digits counts as 0. If the digit string does not fit in an int, TryParse fails and that ID
    /// is ignored.
    /// </summary>
    private static int GetMaxNumericId(DecisionTreeModel model)
    {
        int max = 0;
        foreach (var id in model.Nodes.Keys)
        {
            var numericPart = new string(id.Where(char.IsDigit).ToArray());
            if (int.TryParse(numericPart, out var num) && num > max)
            {
                max = num;
            }
        }
        return max;
    }
}

/// <summary>
/// Specification for appending a symmetric subtree to a terminal node.
/// </summary>
public sealed class AppendSubtreeSpec
{
    /// <summary>
    /// The type of intermediate node to create.
    /// </summary>
    public AppendNodeType NodeType { get; }

    /// <summary>
    /// Number of uniform terminal branches to create (2-10).
    /// </summary>
    public int BranchCount { get; }

    /// <summary>
    /// Optional custom names for branches. If null or shorter, defaults are used.
    /// </summary>
    public string[]? BranchNames { get; }

    /// <summary>
    /// Initializes a new instance of the class.
    /// </summary>
    public AppendSubtreeSpec(AppendNodeType nodeType, int branchCount, string[]? branchNames = null)
    {
        // Both ends are inclusive: 2 and 10 are accepted, and 1 or 11 throw.
        if (branchCount < 2 || branchCount > 10)
        {
            throw new ArgumentOutOfRangeException(nameof(branchCount), "Branch count must be between 2 and 10.");
        }

        NodeType = nodeType;
        BranchCount = branchCount;
        // The array is stored by reference, not copied.
        BranchNames = branchNames;
    }
}

/// <summary>
/// Service for searching and finding nodes in a decision tree model by name pattern and node type.
/// Results are sorted by node ID for deterministic output.
/// </summary>
public sealed class TreeFinder
{
    /// <summary>
    /// Finds all nodes in the model matching a name pattern and optional node type filter.
    /// </summary>
    /// <param name="model">The decision tree model to search.</param>
    /// <param name="namePattern">Case-insensitive substring, or a regex when prefixed with "regex:". If null or empty, matches all nodes.</param>
    /// <param name="nodeType">Optional node type to filter by. If null, all node types match.</param>
    /// <returns>Sorted list of node IDs matching the criteria (never null).</returns>
    public IReadOnlyList<string> FindNodes(DecisionTreeModel model, string? namePattern = null, NodeType? nodeType = null)
    {
        ArgumentNullException.ThrowIfNull(model);

        var matches = new List<string>();

        foreach (var (nodeId, nodeDef) in model.Nodes)
        {
            // Check node type filter
            bool typeMatches = nodeType == null || GetNodeType(nodeDef) == nodeType;

            // Check name pattern match
            bool nameMatches = true;
            // A null or empty pattern matches every name, leaving only the type filter.
            if (!string.IsNullOrEmpty(namePattern))
            {
                // Check if RegEx is explicitly requested with "regex:" prefix
                if (namePattern.StartsWith("regex:", StringComparison.OrdinalIgnoreCase))
                {
                    var regexPattern = namePattern.Substring("regex:".Length);
                    // The pattern is parsed again for each node. An invalid pattern makes every
                    // node fail the name test, so only the result is empty and no exception is
                    // thrown.
                    try
                    {
                        nameMatches = System.Text.RegularExpressions.Regex.IsMatch(
                            nodeDef.Name,
                            regexPattern,
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    }
                    catch (ArgumentException)
                    {
                        // If regex is invalid, don't match
                        nameMatches = false;
                    }
                }
                else
                {
                    // Simple case-insensitive substring search
                    nameMatches = nodeDef.Name.IndexOf(namePattern, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }

            if (typeMatches && nameMatches)
            {
                matches.Add(nodeId);
            }
        }

        // Sort by node ID for deterministic output
        matches.Sort(StringComparer.Ordinal);
        return matches;
    }

    /// <summary>
    /// Finds all nodes of a specific type.
    /// Shorthand for FindNodes(model, null, nodeType).
    /// </summary>
    public IReadOnlyList<string> FindByType(DecisionTreeModel model, NodeType type)
    {
        return FindNodes(model, namePattern: null, nodeType: type);
    }

    /// <summary>
    /// Finds all terminal nodes in the model.
    /// </summary>
    public IReadOnlyList<string> FindTerminals(DecisionTreeModel model)
    {
        return FindByType(model, NodeType.Terminal);
    }

    /// <summary>
    /// Finds all decision nodes in the model.
    /// </summary>
    public IReadOnlyList<string> FindDecisions(DecisionTreeModel model)
    {
        return FindByType(model, NodeType.Decision);
    }

    /// <summary>
    /// Finds all chance nodes in the model.
    /// </summary>
    public IReadOnlyList<string> FindChances(DecisionTreeModel model)
    {
        return FindByType(model, NodeType.Chance);
    }

    /// <summary>
    /// Gets the NodeType enum value for a given node definition.
    /// </summary>
    private static NodeType GetNodeType(NodeDefinition node)
    {
        // Any node subclass other than these three throws, which aborts the whole search.
        return node switch
        {
            DecisionNodeDefinition => NodeType.Decision,
            ChanceNodeDefinition => NodeType.Chance,
            TerminalNodeDefinition => NodeType.Terminal,
            _ => throw new ArgumentException($"Unknown node definition type: {node.GetType().Name}")
        };
    }
}

/// <summary>
/// Service for reducing decision tree complexity via node collapsing/expanding.
/// Collapsed subtrees are hidden from default inspection but remain in the model.
/// Collapse operations are idempotent and preserve unknown extra fields.
/// </summary>
public sealed class TreeReducer : ITreeReducer
{
    /// <summary>
    /// Collapses a subtree rooted at the specified node ID.
    /// The node and all its descendants are marked as collapsed (hidden from default views).
    /// Original structure and unknown extra fields are preserved for later expansion.
    /// </summary>
    /// <param name="model">Decision tree model (modified in-place).</param>
    /// <param name="nodeId">ID of the node to collapse.</param>
    /// <returns>Modified model (same reference as input).</returns>
    /// <exception cref="ArgumentNullException">Model is null.</exception>
    /// <exception cref="ArgumentException">Node ID is null/empty.</exception>
    /// <exception cref="KeyNotFoundException">Node not found in model.</exception>
    /// <exception cref="InvalidOperationException">Node is terminal (cannot collapse a leaf node).</exception>
    public DecisionTreeModel CollapseSubtree(DecisionTreeModel model, string nodeId)
    {
        if (model == null)
            throw new ArgumentNullException(nameof(model));
        if (string.IsNullOrWhiteSpace(nodeId))
            throw new ArgumentException("Node ID is required.", nameof(nodeId));

        if (!model.Nodes.ContainsKey(nodeId))
            throw new KeyNotFoundException($"Node '{nodeId}' not found in model.");

        // The node's children are not checked, so any decision or chance node can be collapsed.
        var node = model.Nodes[nodeId];
        if (node is TerminalNodeDefinition)
            throw new InvalidOperationException($"Cannot collapse terminal node '{nodeId}' -- it has no children.");

        // Only this node's metadata entry gets the flag, and the node definitions are not touched.
        // Collapsing twice leaves the same state.
        SetCollapsed(model, nodeId, collapsed: true);
        return model;
    }

    /// <summary>
    /// Expands a previously collapsed node, making it and its descendants visible again.
    /// Unknown extra fields and structure are restored exactly as they were before collapsing.
    /// </summary>
    /// <param name="model">Decision tree model (modified in-place).</param>
    /// <param name="nodeId">ID of the node to expand.</param>
    /// <returns>Modified model (same reference as input).</returns>
    /// <exception cref="ArgumentNullException">Model is null.</exception>
    /// <exception cref="ArgumentException">Node ID is null/empty.</exception>
    /// <exception cref="KeyNotFoundException">Node not found in model.</exception>
    public DecisionTreeModel ExpandSubtree(DecisionTreeModel model, string nodeId)
    {
        if (model == null)
            throw new ArgumentNullException(nameof(model));
        if (string.IsNullOrWhiteSpace(nodeId))
            throw new ArgumentException("Node ID is required.", nameof(nodeId));

        if (!model.Nodes.ContainsKey(nodeId))
            throw new KeyNotFoundException($"Node '{nodeId}' not found in model.");

        // Terminal nodes are not rejected here, and expanding a node that was never collapsed
        // creates a metadata entry with the flag set to false.
        SetCollapsed(model, nodeId, collapsed: false);
        return model;
    }

    /// <summary>
    /// Gets the list of node IDs that are currently collapsed (hidden from default inspection).
    /// Results are sorted for deterministic output.
    /// </summary>
    /// <param name="model">Decision tree model to query.</param>
    /// <returns>Sorted list of collapsed node IDs (empty if none are collapsed).</returns>
    /// <exception cref="ArgumentNullException">Model is null.</exception>
    public IReadOnlyList<string> GetCollapsedNodes(DecisionTreeModel model)
    {
        if (model == null)
            throw new ArgumentNullException(nameof(model));

        // Only the metadata flags are read, so a collapsed ID that was later removed from Nodes
        // may still be listed if its metadata entry remains.
        return model.NodeMetadata
            .Where(kvp => kvp.Value.IsCollapsed)
            .Select(kvp => kvp.Key)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Checks if a specific node is currently collapsed (hidden).
    /// </summary>
    /// <param name="model">Decision tree model to query.</param>
    /// <param name="nodeId">Node ID to check.</param>
    /// <returns>True if the node is collapsed; false otherwise.</returns>
    /// <exception cref="ArgumentNullException">Model is null.</exception>
    public bool IsCollapsed(DecisionTreeModel model, string nodeId)
    {
        if (model == null)
            throw new ArgumentNullException(nameof(model));

        // An ID with no metadata entry counts as not collapsed, and so does an ID that is not in
        // the model.
        return model.NodeMetadata.TryGetValue(nodeId, out var metadata) && metadata.IsCollapsed;
    }

    /// <summary>
    /// Private helper to update the collapsed flag on node metadata.
    /// Creates metadata entry if it doesn't exist.
    /// </summary>
    private static void SetCollapsed(DecisionTreeModel model, string nodeId, bool collapsed)
    {
        if (model.NodeMetadata.TryGetValue(nodeId, out var existing))
        {
            // The record is copied with `with`, so the other metadata fields are kept and only
            // IsCollapsed changes.
            model.NodeMetadata[nodeId] = existing with { IsCollapsed = collapsed };
        }
        else
        {
            model.NodeMetadata[nodeId] = new NodeMetadata { IsCollapsed = collapsed };
        }
    }
}
