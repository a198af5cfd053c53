/*
 * Checks the active workbook's "MC_Tree" worksheet as a decision tree and marks the problems it
 * finds on the sheet itself. ValidateAndAnnotateActiveTreeSheet can clear old annotations first,
 * then reads the root Id from B1, node rows from row 4 and edge rows from row 11, collecting error
 * messages and cell highlights as it goes. Node Ids and types gathered in the node pass drive the
 * edge checks, and chance-edge probabilities are summed per parent and checked once all edges are
 * read. The model built by WorksheetTreeService.ReadModelFromSheet is then validated and its
 * errors are appended, highlights and messages are written back, and the result is valid only when
 * no error was collected.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;

namespace MelvaNia.ExcelAddIn;

internal static partial class WorksheetTreeValidator
{
    public static WorksheetValidationResult ValidateAndAnnotateActiveTreeSheet(bool clearFirst = true)
    {
        dynamic app = ExcelDnaUtil.Application;
        // With no workbook open this throws rather than returning a result.
        dynamic workbook = app.ActiveWorkbook ?? throw new InvalidOperationException("No active workbook.");
        dynamic sheet = workbook.Worksheets["MC_Tree"];

        if (clearFirst)
        {
            ClearAnnotations(sheet);
        }

        var errors = new List<string>();
        // Positions are 1-based sheet coordinates with a short note, and they are applied together
        // only after every check has run.
        var highlights = new List<(int Row, int Col, string Comment)>();

        // Header RootId
        var rootId = Convert.ToString(sheet.Range["B1"].Value2)?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(rootId))
        {
            errors.Add("RootId is required in cell B1.");
            highlights.Add((1, 2, "RootId required"));
        }

        var nodeIds = new HashSet<string>(StringComparer.Ordinal);
        var nodeTypes = new Dictionary<string, string>(StringComparer.Ordinal);

        // Reading stops at the first blank Id, so any rows after a gap are ignored, and at row 9,
        // since row 10 holds the edge headers.
        for (var r = 4; r <= 9; r++)
        {
            // Node columns are A Id, B Name, C Type and D Value.
            var nodeId = Convert.ToString(sheet.Cells[r, 1].Value2)?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(nodeId))
            {
                break;
            }

            var nodeName = Convert.ToString(sheet.Cells[r, 2].Value2)?.Trim() ?? string.Empty;
            // The type is lowercased, so "Chance" and "CHANCE" are accepted as chance.
            var nodeType = Convert.ToString(sheet.Cells[r, 3].Value2)?.Trim().ToLowerInvariant() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(nodeName))
            {
                errors.Add($"Node '{nodeId}' missing Name at row {r}.");
                highlights.Add((r, 2, "Name required"));
            }

            // A duplicate is reported but still processed, so a later row's valid type overwrites
            // the earlier one in nodeTypes.
            if (nodeIds.Contains(nodeId))
            {
                errors.Add($"Duplicate node Id '{nodeId}' at row {r}.");
                highlights.Add((r, 1, "Duplicate Id"));
            }

            nodeIds.Add(nodeId);

            // A node with an invalid type is kept out of nodeTypes, so its outgoing edges get an
            // empty fromType and skip every type-specific edge check.
            if (nodeType is not ("terminal" or "chance" or "decision"))
            {
                errors.Add($"Node '{nodeId}' has invalid Type '{nodeType}' at row {r}. Use terminal|chance|decision.");
                highlights.Add((r, 3, "Invalid type"));
            }
            else
            {
                nodeTypes[nodeId] = nodeType;
            }

            if (nodeType == "terminal")
            {
                var v = sheet.Cells[r, 4].Value2;
                // A numeric cell arrives as a double and passes as is; text is parsed with the
                // invariant culture, so "1.5" passes and "1,5" fails.
                if (v is null || string.IsNullOrWhiteSpace(Convert.ToString(v)))
                {
                    errors.Add($"Terminal node '{nodeId}' missing Value at row {r}.");
                    highlights.Add((r, 4, "Value required"));
                }
                else if (v is not double && !double.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double _))
                {
                    errors.Add($"Terminal node '{nodeId}' has non-numeric Value '{v}' at row {r}.");
                    highlights.Add((r, 4, "Value must be numeric"));
                }
            }
        }

        // The root is matched against node Ids only when at least one node row was read.
        if (!string.IsNullOrWhiteSpace(rootId) && nodeIds.Count > 0 && !nodeIds.Contains(rootId))
        {
            errors.Add($"RootId '{rootId}' does not match any node Id.");
            highlights.Add((1, 2, "RootId not found"));
        }

        var probabilitySums = new Dictionary<string, double>(StringComparer.Ordinal);
        var childCounts = new Dictionary<string, int>(StringComparer.Ordinal);

        // Edge rows start at row 11, below the edge headers.
        for (var r = 11; r <= 4010; r++)
        {
            // Edge columns are A FromId, B Name, C Probability and D ToId; reading stops at the
            // first blank FromId or after row 4010, which allows at most 4000 edges.
            var fromId = Convert.ToString(sheet.Cells[r, 1].Value2)?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(fromId))
            {
                break;
            }

            var name = Convert.ToString(sheet.Cells[r, 2].Value2)?.Trim() ?? string.Empty;
            var probObj = sheet.Cells[r, 3].Value2;
            var toId = Convert.ToString(sheet.Cells[r, 4].Value2)?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(toId))
            {
                errors.Add($"Edge missing ToId at row {r}.");
                highlights.Add((r, 4, "ToId required"));
            }

            if (!nodeIds.Contains(fromId))
            {
                errors.Add($"Edge FromId '{fromId}' not found in nodes (row {r}).");
                highlights.Add((r, 1, "FromId not found"));
            }

            if (!string.IsNullOrWhiteSpace(toId) && !nodeIds.Contains(toId))
            {
                errors.Add($"Edge ToId '{toId}' not found in nodes (row {r}).");
                highlights.Add((r, 4, "ToId not found"));
            }

            // An unknown or untyped FromId falls through to an empty type, which matches none of
            // the terminal, chance or decision branches.
            if (!nodeTypes.TryGetValue(fromId, out string fromType))
            {
                fromType = string.Empty;
            }

            if (fromType == "terminal")
            {
                errors.Add($"Terminal node '{fromId}' cannot have outgoing edges (row {r}).");
                highlights.Add((r, 1, "Terminal cannot have edges"));
            }

            if (fromType == "chance")
            {
                if (probObj is null || string.IsNullOrWhiteSpace(Convert.ToString(probObj)))
                {
                    errors.Add($"Chance edge from '{fromId}' missing Probability at row {r}.");
                    highlights.Add((r, 3, "Probability required"));
                }
                else
                {
                    double probability;
                    bool parsed;
                    // Probability takes the same path as a terminal Value: a double is used
                    // directly, and text goes through an invariant-culture parse.
                    if (probObj is double d)
                    {
                        probability = d;
                        parsed = true;
                    }
                    else
                    {
                        var probStr = Convert.ToString(probObj, System.Globalization.CultureInfo.InvariantCulture);
                        parsed = double.TryParse(probStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out probability);
                    }

                    if (!parsed)
                    {
                        errors.Add($"Chance edge from '{fromId}' has non-numeric Probability '{probObj}' at row {r}.");
                        highlights.Add((r, 3, "Probability must be numeric"));
                    }
                    else
                    {
                        // A negative value is still added to the sum, so 0.5, 0.7 and -0.2 give a
                        // sum of 1.0 and only the negative-value error appears.
                        if (probability < 0)
                        {
                            errors.Add($"Chance edge from '{fromId}' has negative Probability at row {r}.");
                            highlights.Add((r, 3, "Probability must be >= 0"));
                        }

                        // Unparseable probabilities are left out of the sum, so edges of 0.5 and
                        // "x" also produce a sum-is-0.5 error.
                        probabilitySums[fromId] = probabilitySums.TryGetValue(fromId, out double existingSum) ? existingSum + probability : probability;
                        childCounts[fromId] = childCounts.TryGetValue(fromId, out int existingCount) ? existingCount + 1 : 1;
                    }
                }
            }

            if (fromType == "decision" && probObj is not null && !string.IsNullOrWhiteSpace(Convert.ToString(probObj)))
            {
                errors.Add($"Decision edge from '{fromId}' should not have Probability (row {r}).");
                highlights.Add((r, 3, "Probability not used for decision"));
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                // A missing label counts as a full error and makes the overall result invalid.
                errors.Add($"Edge at row {r} has empty Name. Consider adding a label.");
                highlights.Add((r, 2, "Name recommended"));
            }
        }

        foreach (var kvp in probabilitySums)
        {
            var sum = kvp.Value;
            // The 1e-9 tolerance absorbs floating-point rounding, so 0.3 + 0.3 + 0.4 passes even
            // if the sum is not exactly 1. NaN sums, such as those from parsed "NaN" text, are
            // skipped. This error adds no cell highlight.
            if (!double.IsNaN(sum) && childCounts.TryGetValue(kvp.Key, out var count) && count > 0 && Math.Abs(sum - 1d) > 1e-9)
            {
                errors.Add($"Chance node '{kvp.Key}' probabilities sum to {sum} (must be 1.0).");
            }
        }

        try
        {
            // Any exception from reading or validating the model is turned into one message, so
            // the sheet annotations are still written.
            var modelResult = WorksheetTreeService.ReadModelFromSheet().Validate();
            if (!modelResult.IsValid)
            {
                foreach (var error in modelResult.Errors)
                {
                    errors.Add(error);
                }
            }
        }
        catch (Exception ex)
        {
            errors.Add(ex.Message);
        }

        // Highlights are applied first, then the collected messages are written to the sheet.
        ApplyHighlights(sheet, highlights);
        WriteMessages(sheet, errors);

        // The result is valid only when the list is empty, so an edge-label warning alone still
        // makes it invalid.
        return new WorksheetValidationResult(errors.Count == 0, errors);
    }
}
