/*
 * Builds a decision-tree model from the active workbook's MC_Tree sheet, with the root Id taken
 * from B1. Nodes come first from a fixed block of rows (Id, label, type, probability in columns A
 * to D) and are added with no links. Edge rows (From, label, probability, To in columns A to D)
 * are then read into a list. Each edge is then added as a branch or option to its From node, so
 * every FromId must already be a node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

internal static partial class WorksheetTreeService
{
    public static DecisionTreeModel ReadModelFromSheet()
    {
        // Excel is reached late-bound through the dynamic COM application object, so cell values
        // come back as plain objects.
        dynamic app = ExcelDnaUtil.Application;
        if (app.ActiveWorkbook == null)
        {
            throw new InvalidOperationException("No active workbook.");
        }

        dynamic ws = app.ActiveWorkbook.Worksheets["MC_Tree"];
        string rootId = (Convert.ToString(ws.Range["B1"].Value2) ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(rootId))
        {
            throw new InvalidOperationException("RootId is required in cell B1");
        }

        var model = new DecisionTreeModel(rootId);
        // Nodes are read from row 4 down to the first blank Id or row 9, whichever comes first,
        // since row 10 holds the edge headers; one blank row ends the table and later rows are
        // ignored.
        var row = 4;
        while (row < 10)
        {
            var id = Convert.ToString(ws.Cells[row, 1].Value2) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(id))
            {
                break;
            }

            id = id.Trim();
            var label = (Convert.ToString(ws.Cells[row, 2].Value2) ?? id).Trim();
            // Lower-casing makes the type match case-insensitive, so "Chance" or "TERMINAL" are
            // accepted.
            var nodeType = (Convert.ToString(ws.Cells[row, 3].Value2) ?? string.Empty).Trim().ToLowerInvariant();
            var probObj = ws.Cells[row, 4].Value2;

            switch (nodeType)
            {
                case "terminal":
                    var probability = probObj is null ? 0d : Convert.ToDouble(probObj);
                    model.AddOrUpdate(new TerminalNodeDefinition(id, label, probability));
                    break;
                case "chance":
                    // Chance and decision nodes start with no children; edges add them in the
                    // second pass.
                    model.AddOrUpdate(new ChanceNodeDefinition(id, label, Array.Empty<ChanceBranchDefinition>()));
                    break;
                case "decision":
                    model.AddOrUpdate(new DecisionNodeDefinition(id, label, Array.Empty<DecisionOptionDefinition>()));
                    break;
                default:
                    throw new InvalidOperationException($"Unknown node type '{nodeType}' for node '{id}'. Use terminal|chance|decision.");
            }

            row++;
        }

        // All edge rows are read before any node changes, so a missing ToId throws before the
        // model is modified.
        var edges = new List<(string FromId, string ToId, double? EdgeProbability, string EdgeLabel)>();
        // Edges start at row 11, below the edge headers.
        row = 11;
        // There is no row limit here; the table ends only at the first blank FromId.
        while (true)
        {
            var fromId = (Convert.ToString(ws.Cells[row, 1].Value2) ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(fromId))
            {
                break;
            }

            var toId = (Convert.ToString(ws.Cells[row, 4].Value2) ?? string.Empty).Trim();
            var edgeProbObj = ws.Cells[row, 3].Value2;
            var edgeLabel = (Convert.ToString(ws.Cells[row, 2].Value2) ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(toId))
            {
                throw new InvalidOperationException($"Edge from '{fromId}' missing ToId on row {row}.");
            }

            // A cell that is null or only whitespace gives a null probability, which the chance
            // case below turns into 0.
            edges.Add((fromId, toId, edgeProbObj is null || string.IsNullOrWhiteSpace(Convert.ToString(edgeProbObj)) ? null : Convert.ToDouble(edgeProbObj), edgeLabel));
            row++;
        }

        foreach (var edge in edges)
        {
            // The node is read back from model.Nodes for each edge. Branches from several edges on
            // one FromId build up only if AddOrUpdate keeps the updated copy under that Id.
            if (!model.Nodes.TryGetValue(edge.FromId, out var fromNode))
            {
                throw new InvalidOperationException($"Edge references missing FromId '{edge.FromId}'.");
            }

            switch (fromNode)
            {
                case ChanceNodeDefinition chance:
                    // The record is copied with one branch appended, so branches keep sheet row
                    // order. A blank edge label falls back to the ToId, for example "B" for an
                    // edge into node B.
                    model.AddOrUpdate(chance with
                    {
                        Branches = chance.Branches.Concat([new ChanceBranchDefinition(
                            string.IsNullOrWhiteSpace(edge.EdgeLabel) ? edge.ToId : edge.EdgeLabel,
                            edge.EdgeProbability ?? 0,
                            edge.ToId)]).ToArray(),
                    });
                    break;
                case DecisionNodeDefinition decision:
                    model.AddOrUpdate(decision with
                    {
                        Options = decision.Options.Concat([new DecisionOptionDefinition(
                            string.IsNullOrWhiteSpace(edge.EdgeLabel) ? edge.ToId : edge.EdgeLabel,
                            edge.ToId)]).ToArray(),
                    });
                    break;
                // Edges may only leave chance or decision nodes; terminals are leaves.
                case TerminalNodeDefinition:
                    throw new InvalidOperationException($"Terminal node '{edge.FromId}' cannot have outgoing edges.");
                default:
                    throw new InvalidOperationException($"Unsupported node type for '{edge.FromId}'.");
            }
        }

        // ToIds are not checked against the node list here.
        return model;
    }
}
