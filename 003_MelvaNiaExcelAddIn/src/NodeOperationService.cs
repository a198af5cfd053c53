#nullable enable

namespace MelvaNia.ExcelAddIn;

using System.Linq;
using Core;
using MelvaNia.Ui;

/// <summary>
/// Performs structural operations on DecisionTreeModel nodes that go beyond
/// the parameter-level editing in <see cref="DecisionTreeNodeController"/>.
/// Structural changes: adding/deleting nodes, changing node type, collapse state.
/// </summary>
internal sealed class NodeOperationService
{
    /// <summary>
    /// Adds a child of the specified type to the parent node.
    /// Generates a unique node ID and adds it to the model's Nodes dictionary.
    /// </summary>
    /// <returns>The ID of the newly created child node.</returns>
    public string AddChildNode(DecisionTreeModel model, string parentNodeId, NodeType childType)
    {
        if (!model.Nodes.TryGetValue(parentNodeId, out var parent))
        {
            // A missing parent throws before any node is created, so the model is left unchanged.
            throw new InvalidOperationException($"Parent node '{parentNodeId}' not found.");
        }

        // Generate a unique ID.
        string childId = GenerateNodeId(model);

        // Default type name for the new child.
        string defaultTypeName = childType switch
        {
            NodeType.Decision => "Decision",
            NodeType.Chance => "Chance",
            NodeType.Terminal => "End",
            _ => "Node"
        };

        // Create the child node.
        NodeDefinition childNode = childType switch
        {
            NodeType.Decision => new DecisionNodeDefinition(childId, defaultTypeName, new List<DecisionOptionDefinition>()),
            NodeType.Chance => new ChanceNodeDefinition(childId, defaultTypeName, new List<ChanceBranchDefinition>()),
            NodeType.Terminal => new TerminalNodeDefinition(childId, defaultTypeName, 0),
            _ => new TerminalNodeDefinition(childId, defaultTypeName, 0),
        };

        // The child is stored before the parent refers to it, so the parent never points at a
        // missing node.
        model.AddOrUpdate(childNode);

        // Add a branch from the parent to the new child.
        string branchName = $"Branch {GetChildCount(parent) + 1}";

        switch (parent)
        {
            case DecisionNodeDefinition decisionNode:
                var newOptions = decisionNode.Options.ToList();
                newOptions.Add(new DecisionOptionDefinition(branchName, childId, 0));
                model.AddOrUpdate(decisionNode with { Options = newOptions });
                break;
            case ChanceNodeDefinition chanceNode:
                var newBranches = chanceNode.Branches.ToList();
                // Redistribute probabilities equally, scaling existing ones.
                double prob = 1.0 / (newBranches.Count + 1);
                for (int i = 0; i < newBranches.Count; i++)
                {
                    // Scaling each existing branch by (1 - prob) keeps the total at one when it
                    // already was. For example, with 0.5/0.5 plus a new branch at 1/3, the old
                    // branches become 1/3 each. A total other than one stays off by the same
                    // factor.
                    newBranches[i] = newBranches[i] with { Probability = newBranches[i].Probability * (1.0 - prob) };
                }
                // The new branch receives exactly the share taken from the others, so it gets
                // 1/(n+1) of the probability.
                newBranches.Add(new ChanceBranchDefinition(branchName, prob, childId, 0));
                model.AddOrUpdate(chanceNode with { Branches = newBranches });
                break;
            case TerminalNodeDefinition terminalNode:
                // A terminal parent is turned into a decision node whose single option points to
                // the new child, whatever the child's type.
                ConvertTerminalToParent(model, terminalNode, childId, branchName, childType);
                break;
            default:
                throw new InvalidOperationException($"Cannot add children to node type {parent.GetType().Name}.");
        }

        Diagnostics.Log($"NodeOperationService: Added {childType} child '{childId}' to parent '{parentNodeId}'.");
        return childId;
    }

    /// <summary>
    /// Inserts a new chance or decision node between the parent and the selected node.
    /// The selected node becomes the new node's first child.
    /// </summary>
    /// <returns>The ID of the newly inserted node, or null on failure.</returns>
    public string? InsertNodeBefore(DecisionTreeModel model, string nodeId, NodeType newType)
    {
        // The root has no parent to splice into, so nothing can be inserted above it.
        if (nodeId == model.RootId)
        {
            return null;
        }

        string? oldParentId = FindParentId(model, nodeId);
        // A node with no referencing parent is left untouched, and no new node is created.
        if (oldParentId == null || !model.Nodes.TryGetValue(oldParentId, out var oldParent))
        {
            return null;
        }

        string newId = GenerateNodeId(model);
        string defaultName = newType == NodeType.Chance ? "Chance" : "Decision";

        NodeDefinition newNode = newType == NodeType.Chance
            ? new ChanceNodeDefinition(newId, defaultName, new List<ChanceBranchDefinition>
                { new ChanceBranchDefinition(Name: "Branch 1", Probability: 1.0, ChildId: nodeId, Value: 0) })
            : new DecisionNodeDefinition(newId, defaultName, new List<DecisionOptionDefinition>
                { new DecisionOptionDefinition(Name: "Option 1", ChildId: nodeId, Value: 0) });

        // The new node already points at the selected node before the parent is redirected to it.
        model.AddOrUpdate(newNode);

        // Replace the child reference in the parent with the new node.
        switch (oldParent)
        {
            case DecisionNodeDefinition d:
                var newOptions = d.Options
                    .Select(o => o.ChildId == nodeId
                        ? o with { ChildId = newId }
                        : o)
                    .ToList();
                model.AddOrUpdate(d with { Options = newOptions });
                break;
            case ChanceNodeDefinition c:
                var newBranches = c.Branches
                    .Select(b => b.ChildId == nodeId
                        ? b with { ChildId = newId }
                        : b)
                    .ToList();
                model.AddOrUpdate(c with { Branches = newBranches });
                break;
            default:
                // The parent is neither a decision nor a chance node, so the node just added is
                // removed again. This leaves the model as it was before the call.
                model.Remove(newId);
                return null;
        }

        Diagnostics.Log($"NodeOperationService: Inserted {newType} '{newId}' between '{oldParentId}' and '{nodeId}' (AB#2674).");
        return newId;
    }

    /// <summary>
    /// Deletes the specified node and its subtree. When a child branch is deleted
    /// from a chance node, the remaining branches are renormalized to sum to 1.0.
    /// </summary>
    public void DeleteNode(DecisionTreeModel model, string nodeId)
    {
        if (nodeId == model.RootId)
        {
            throw new InvalidOperationException("Cannot delete the root node.");
        }

        // Find the parent of this node and remove the reference.
        string? parentId = FindParentId(model, nodeId);
        // If no parent refers to the node, the subtree is still removed below.
        if (parentId != null && model.Nodes.TryGetValue(parentId, out var parentValue))
        {
            switch (parentValue)
            {
                case DecisionNodeDefinition decisionParent:
                    var newOptions = decisionParent.Options.Where(o => o.ChildId != nodeId).ToList();
                    model.AddOrUpdate(decisionParent with { Options = newOptions });
                    break;
                case ChanceNodeDefinition chanceParent:
                    var newBranches = chanceParent.Branches.Where(b => b.ChildId != nodeId).ToList();
                    // Renormalize remaining branch probabilities to sum to 1.0.
                    if (newBranches.Count > 0)
                    {
                        double sum = newBranches.Sum(b => b.Probability);
                        // When the remaining sum is zero, the probabilities are left unchanged,
                        // which avoids dividing by zero. They are also left unchanged when the sum
                        // is already within 1e-9 of one. For example, deleting the 0.5 branch from
                        // 0.2/0.3/0.5 gives 0.4/0.6.
                        if (sum > 0 && Math.Abs(sum - 1.0) > 1e-9)
                        {
                            for (int i = 0; i < newBranches.Count; i++)
                            {
                                newBranches[i] = newBranches[i] with { Probability = newBranches[i].Probability / sum };
                            }
                        }
                    }
                    model.AddOrUpdate(chanceParent with { Branches = newBranches });
                    break;
            }
        }

        // Remove the node and all its descendants.
        DeleteSubtree(model, nodeId);

        Diagnostics.Log($"NodeOperationService: Deleted node '{nodeId}' and its subtree.");
    }

    /// <summary>
    /// Changes the type of an existing node while preserving children where possible.
    /// All old children are captured before the node is replaced, preserving their IDs
    /// and parent-branch data (name/cost).
    /// </summary>
    public void ChangeNodeType(DecisionTreeModel model, string nodeId, NodeType newType)
    {
        if (!model.Nodes.TryGetValue(nodeId, out var nodeDef))
        {
            throw new InvalidOperationException($"Node '{nodeId}' not found.");
        }

        NodeType oldType = GetNodeType(nodeDef);
        if (oldType == newType)
        {
            // Changing a node to its current type is a no-op and keeps the existing children and
            // probabilities.
            return; // No change.
        }

        string name = nodeDef.Name;

        // Capture existing children before conversion.
        switch (newType)
        {
            case NodeType.Terminal:
                // Convert to terminal — all children removed (collateral for subtree too).
                var oldChildIds = GetChildIds(nodeDef);
                var terminalNode = new TerminalNodeDefinition(nodeId, name, 0);
                model.AddOrUpdate(terminalNode);
                // Collateral deletion: discard all children subtrees.
                foreach (var cid in oldChildIds)
                {
                    // This runs after the node itself is replaced, so the deleted subtrees are no
                    // longer referenced by anything.
                    DeleteSubtree(model, cid);
                }

                break;

            case NodeType.Decision:
            {
                // Convert to decision — preserve existing children as decision options,
                // carrying over the parent branch's name/cost.
                var childIds = GetChildIds(nodeDef);
                // Branch names and costs are looked up by child ID with the first match. If one
                // child appears under two branches, both options copy the first branch's data.
                var options = childIds.Select((cid, idx) => new DecisionOptionDefinition(
                    Name: GetBranchName(nodeDef, cid) ?? $"Option {idx + 1}",
                    ChildId: cid,
                    Value: GetBranchCost(nodeDef, cid))).ToList();
                // A decision node with no options would be unusable, so two terminal end children
                // are created instead.
                if (options.Count == 0)
                {
                    options = SeedDefaultDecisionOptions(model);
                }

                var decisionNode = new DecisionNodeDefinition(nodeId, name, options);
                model.AddOrUpdate(decisionNode);
                break;
            }

            case NodeType.Chance:
            {
                // Convert to chance — preserve existing children as chance branches,
                // carrying over name/cost (probabilities are renormalized to uniform).
                var childIds = GetChildIds(nodeDef);
                // Earlier probabilities are discarded and every child gets an equal share. For
                // example, four children get 0.25 each. The zero default is never used, because
                // empty lists are seeded below.
                double prob = childIds.Count > 0 ? 1.0 / childIds.Count : 0;
                var branches = childIds.Select((cid, idx) => new ChanceBranchDefinition(
                    Name: GetBranchName(nodeDef, cid) ?? $"Branch {idx + 1}",
                    Probability: prob,
                    ChildId: cid,
                    Value: GetBranchCost(nodeDef, cid))).ToList();
                // Seeded branches are 0.5/0.5, so the new chance node still sums to one.
                if (branches.Count == 0)
                {
                    branches = SeedDefaultChanceBranches(model);
                }

                var chanceNode = new ChanceNodeDefinition(nodeId, name, branches);
                model.AddOrUpdate(chanceNode);
                break;
            }

            default:
                // Only the three known node types can be targets. Any other value throws before
                // the model is changed.
                throw new InvalidOperationException($"Cannot change to node type {newType}.");
        }

        Diagnostics.Log($"NodeOperationService: Changed node '{nodeId}' from {oldType} to {newType}.");
    }

    /// <summary>
    /// Toggles the collapsed state of a node. Persisted in NodeMetadata so the
    /// state survives save/reload and undo/redo.
    /// </summary>
    public void ToggleCollapse(DecisionTreeModel model, string nodeId)
    {
        // Nodes without metadata start from the default record, which is then flipped and stored.
        if (!model.NodeMetadata.TryGetValue(nodeId, out var meta))
        {
            meta = new NodeMetadata();
        }

        var updated = meta with { IsCollapsed = !meta.IsCollapsed };
        model.NodeMetadata[nodeId] = updated;
        Diagnostics.Log($"NodeOperationService: Node '{nodeId}' IsCollapsed={updated.IsCollapsed}.");
    }

    // ─── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Generates a unique node ID that doesn't collide with existing keys.
    /// </summary>
    private static string GenerateNodeId(DecisionTreeModel model)
    {
        int counter = 1;
        string candidate;
        do
        {
            // Returns the lowest unused "N" number, so IDs freed by deletions are reused. For
            // example, with N1 and N3 present, the next ID is N2.
            candidate = $"N{counter}";
            counter++;
        }
        while (model.Nodes.ContainsKey(candidate));
        return candidate;
    }

    /// <summary>
    /// Seeds two default decision options pointing at fresh terminal children,
    /// named "Option 1"/"Option 2".
    /// </summary>
    private static List<DecisionOptionDefinition> SeedDefaultDecisionOptions(DecisionTreeModel model)
    {
        var options = new List<DecisionOptionDefinition>();
        for (int i = 1; i <= 2; i++)
        {
            // The previous child must already be in the model before this call. Otherwise both
            // seeded children would receive the same ID, since the generator only checks existing
            // keys.
            var childId = GenerateNodeId(model);
            model.AddOrUpdate(new TerminalNodeDefinition(childId, "End", 0));
            options.Add(new DecisionOptionDefinition(Name: $"Option {i}", ChildId: childId, Value: 0));
        }

        return options;
    }

    /// <summary>
    /// Seeds two default chance branches pointing at fresh terminal children,
    /// named "Branch 1"/"Branch 2" with probabilities 0.5/0.5.
    /// </summary>
    private static List<ChanceBranchDefinition> SeedDefaultChanceBranches(DecisionTreeModel model)
    {
        var branches = new List<ChanceBranchDefinition>();
        for (int i = 1; i <= 2; i++)
        {
            var childId = GenerateNodeId(model);
            model.AddOrUpdate(new TerminalNodeDefinition(childId, "End", 0));
            branches.Add(new ChanceBranchDefinition(Name: $"Branch {i}", Probability: 0.5, ChildId: childId, Value: 0));
        }

        return branches;
    }

    /// <summary>
    /// Find the parent ID of a node by scanning all nodes for a branch pointing to it.
    /// </summary>
    private static string? FindParentId(DecisionTreeModel model, string childId)
    {
        // The first node that references the child is returned. This relies on each node having a
        // single parent.
        foreach (var (id, node) in model.Nodes)
        {
            var hasRef = node switch
            {
                DecisionNodeDefinition d => d.Options.Any(o => o.ChildId == childId),
                ChanceNodeDefinition c => c.Branches.Any(b => b.ChildId == childId),
                _ => false
            };

            if (hasRef)
            {
                return id;
            }
        }

        return null;
    }

    /// <summary>
    /// Recursively delete a node and all its descendants.
    /// </summary>
    private static void DeleteSubtree(DecisionTreeModel model, string nodeId)
    {
        // Nodes that are already gone are skipped, so a child reached twice is deleted only once.
        if (!model.Nodes.TryGetValue(nodeId, out var node))
        {
            return;
        }

        // Child IDs are captured before the node is removed, because the recursion needs them
        // afterward.
        var childIds = GetChildIds(node);
        model.Remove(nodeId);
        // Collapse metadata is dropped together with the node, so a later node reusing the same ID
        // does not inherit it.
        model.NodeMetadata.Remove(nodeId);

        foreach (var childId in childIds)
        {
            DeleteSubtree(model, childId);
        }
    }

    /// <summary>
    /// Get the child IDs of a node regardless of its type.
    /// </summary>
    private static List<string> GetChildIds(NodeDefinition node)
    {
        return node switch
        {
            DecisionNodeDefinition d => d.Options.Select(o => o.ChildId).ToList(),
            ChanceNodeDefinition c => c.Branches.Select(b => b.ChildId).ToList(),
            _ => new List<string>()
        };
    }

    private static int GetChildCount(NodeDefinition node)
    {
        return node switch
        {
            DecisionNodeDefinition d => d.Options.Count,
            ChanceNodeDefinition c => c.Branches.Count,
            _ => 0
        };
    }

    private static NodeType GetNodeType(NodeDefinition node)
    {
        // Any unrecognised definition type is treated as terminal, which also makes ChangeNodeType
        // see it as having no children.
        return node switch
        {
            TerminalNodeDefinition => NodeType.Terminal,
            ChanceNodeDefinition => NodeType.Chance,
            DecisionNodeDefinition => NodeType.Decision,
            _ => NodeType.Terminal
        };
    }

    /// <summary>
    /// Get the branch name from a parent node that points to the given child ID.
    /// Returns null if no branch points to that child.
    /// </summary>
    private static string? GetBranchName(NodeDefinition parentNode, string childId)
    {
        return parentNode switch
        {
            DecisionNodeDefinition d => d.Options.FirstOrDefault(o => o.ChildId == childId)?.Name,
            ChanceNodeDefinition c => c.Branches.FirstOrDefault(b => b.ChildId == childId)?.Name,
            _ => null
        };
    }

    /// <summary>
    /// Get the branch cost/value from a parent node that points to the given child ID.
    /// Returns 0 if no branch points to that child.
    /// </summary>
    private static double GetBranchCost(NodeDefinition parentNode, string childId)
    {
        return parentNode switch
        {
            DecisionNodeDefinition d => d.Options.FirstOrDefault(o => o.ChildId == childId)?.Value ?? 0,
            ChanceNodeDefinition c => c.Branches.FirstOrDefault(b => b.ChildId == childId)?.Value ?? 0,
            _ => 0
        };
    }

    /// <summary>
    /// Convert a terminal node to a decision node so it can have children.
    /// </summary>
    private static void ConvertTerminalToParent(
        DecisionTreeModel model,
        TerminalNodeDefinition terminal,
        string childId,
        string branchName,
        NodeType childType)
    {
        // Create a decision node with a single option pointing to the new child.
        List<DecisionOptionDefinition> options;
        if (childType == NodeType.Chance || childType == NodeType.Terminal)
        {
            // When adding a chance or terminal node as a child of a terminal, the parent becomes a decision.
            options = new List<DecisionOptionDefinition>
                {
                    new(Name: branchName, ChildId: childId, Value: 0)
                };
            var decisionNode = new DecisionNodeDefinition(terminal.Id, terminal.Name, options);
            model.AddOrUpdate(decisionNode);
        }
        else
        {
            options = new List<DecisionOptionDefinition>
                {
                    new(Name: branchName, ChildId: childId, Value: 0)
                };
            var decisionNode = new DecisionNodeDefinition(terminal.Id, terminal.Name, options);
            model.AddOrUpdate(decisionNode);
        }
    }
}
