/*
 * Turns raw parsed tree nodes into decision and chance node definitions, and parses the
 * comma-separated gen-info string that supplies a node's type, child ids and parent id. Both
 * builders take the same id-keyed dictionary of raw nodes, resolve each child id against it, and
 * read the branch label, value and probability from the child node itself. Unresolvable children
 * and empty or off-balance nodes are logged to Diagnostics and repaired rather than rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

internal sealed partial class PrecisionTreeConverter
{
    /// <summary>
    /// Each option's label, value and reference id come from the child node, and the reference is
    /// the child's integer id written as a string.
    /// </summary>
    private static DecisionNodeDefinition BuildDecisionNode(string nodeId, PtRawNode raw,
        Dictionary<int, PtRawNode> allNodes)
    {
        var options = new List<DecisionOptionDefinition>();
        foreach (int childId in raw.ChildIds)
        {
            if (!allNodes.TryGetValue(childId, out var child))
            {
                Diagnostics.Log($"PrecisionTreeConverter: Decision node {nodeId} references missing child {childId}.");
                continue;
            }

            var name = child.BranchName ?? $"Option {childId}";
            var refId = childId.ToString();
            double value = child.Value;
            options.Add(new DecisionOptionDefinition(name, refId, value));
        }

        // When no child resolves, a zero-valued placeholder pointing at nodeId plus "_dummy" is
        // added, so a decision node always has at least one option.
        if (options.Count == 0)
        {
            Diagnostics.Log($"PrecisionTreeConverter: Decision node {nodeId} has no valid children, adding dummy.");
            options.Add(new DecisionOptionDefinition("(empty)", nodeId + "_dummy", 0));
        }

        return new DecisionNodeDefinition(nodeId, raw.NodeName ?? $"Decision {nodeId}", options);
    }

    private static ChanceNodeDefinition BuildChanceNode(string nodeId, PtRawNode raw,
        Dictionary<int, PtRawNode> allNodes)
    {
        var branches = new List<ChanceBranchDefinition>();
        foreach (int childId in raw.ChildIds)
        {
            if (!allNodes.TryGetValue(childId, out var child))
            {
                Diagnostics.Log($"PrecisionTreeConverter: Chance node {nodeId} references missing child {childId}.");
                continue;
            }

            var name = child.BranchName ?? $"Branch {childId}";
            var refId = childId.ToString();
            double prob = child.Probability;
            double value = child.Value;
            branches.Add(new ChanceBranchDefinition(name, prob, refId, value));
        }

        if (branches.Count == 0)
        {
            Diagnostics.Log($"PrecisionTreeConverter: Chance node {nodeId} has no valid children, adding dummy.");
            branches.Add(new ChanceBranchDefinition("(empty)", 1.0, nodeId + "_dummy", 0));
        }

        // Rescaling happens only when the sum is positive and more than 0.01 away from one. For
        // example, 0.3 and 0.5 sum to 0.8 and become 0.375 and 0.625. A sum of 0.995 or of exactly
        // zero is left unchanged.
        double probSum = branches.Sum(b => b.Probability);
        if (probSum > 0 && Math.Abs(probSum - 1.0) > 0.01)
        {
            Diagnostics.Log($"PrecisionTreeConverter: Chance node {nodeId} probabilities sum to {probSum:F4}, normalizing.");
            branches = branches.Select(b => new ChanceBranchDefinition(b.Name, b.Probability / probSum, b.ChildId, b.Value)).ToList();
        }

        return new ChanceNodeDefinition(nodeId, raw.NodeName ?? $"Chance {nodeId}", branches);
    }

    private static (int nodeType, int childCount, int[] childIds, int parentId) ParseGenInfo(string genInfo)
    {
        // Empty fields are dropped before indexing, so they shift later positions. A decimal field
        // is read with the invariant culture and truncated, so "2.7" gives 2. An unparseable field
        // gives 0.
        var nums = genInfo.Split(',')
            .Select(s => s.Trim())
            .Where(s => !string.IsNullOrEmpty(s))
            .Select(s => int.TryParse(s, out var v) ? v : (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (int)d : 0))
            .ToArray();

        // Fewer than four usable fields yields node type 4, with no children and parent 0.
        if (nums.Length < 4)
        {
            return (4, 0, Array.Empty<int>(), 0);
        }

        int nodeType = nums[0];
        // The fourth field gives the child count, capped to the fields actually present. For
        // example, "1,0,0,5,7,8" yields two children, 7 and 8.
        int childCount = Math.Min(nums[3], nums.Length - 4);
        int[] childIds = new int[childCount];
        for (int i = 0; i < childCount; i++)
        {
            childIds[i] = nums[4 + i];
        }

        int parentId = 0;
        // The parent id, if present, sits directly after the child list.
        int parentIdx = 4 + childCount;
        if (parentIdx < nums.Length)
        {
            parentId = nums[parentIdx];
        }

        return (nodeType, childCount, childIds, parentId);
    }
}
