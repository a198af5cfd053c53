using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Converts a PrecisionTree decision tree (found in hidden treeCalc_ sheets) into
/// a MelvaNia <see cref="DecisionTreeModel"/>.
/// 
/// PrecisionTree node types: 1 = Chance, 2 = Decision, 3 = Logic, 4 = Terminal, 5 = Reference.
/// </summary>
internal sealed partial class PrecisionTreeConverter
{
    /// <summary>
    /// Detects and converts a PrecisionTree model from the given workbook.
    /// </summary>
    /// <param name="workbook">The Excel workbook COM object.</param>
    /// <returns>A result containing the converted model or error information.</returns>
    public ConversionResult Convert(dynamic workbook)
    {
        try
        {
            // ── Step 1: Find the treeCalc sheet ──
            dynamic? calcSheet = FindCalcSheet(workbook, "treeCalc_");
            if (calcSheet == null)
            {
                return new ConversionResult(null, false,
                    "No PrecisionTree decision tree found in this workbook.\n" +
                    "Expected a hidden worksheet named 'treeCalc_1'.\n" +
                    "Note: Influence diagrams are not supported.",
                    0, null);
            }

            // ── Step 2: Read treeCalc header ──
            string mName        = ReadCellValue<string>(calcSheet, 1, 2) ?? "Imported Tree";  // B1 model name
            int    nodeCount    = ReadCellInt(calcSheet, 8, 2);                               // B8 node count

            // The upper bound of 10,000 caps the per-row COM reads below; a garbage B8 would
            // otherwise drive thousands of cell reads before failing.
            if (nodeCount < 1 || nodeCount > 10000)
            {
                return new ConversionResult(null, false,
                    $"Invalid node count in treeCalc header (B8 = {nodeCount}).\n" +
                    $"Expected a value between 1 and 10,000.",
                    0, null);
            }

            // ── Step 2b: Check for Linked Spreadsheet calculation method ──
            bool isLinkedSpreadsheet = false;

            // First pass: scan column B of rows 1-8 for "Linked"
            for (int checkRow = 1; checkRow <= 8; checkRow++)
            {
                string? val = ReadCellText(calcSheet, checkRow, 2);
                // The match is a case-insensitive substring, so any header text containing
                // "Linked", such as a model name, also triggers the rejection.
                if (val != null && val.IndexOf("Linked", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    isLinkedSpreadsheet = true;
                    break;
                }
            }

            // Fallback: also check the first (up to 5) node rows in column M
            if (!isLinkedSpreadsheet)
            {
                // Only the first five node rows are sampled, and never more rows than nodeCount,
                // so a short tree reads no rows past its last node.
                for (int checkNode = 1; checkNode <= System.Math.Min(nodeCount, 5); checkNode++)
                {
                    int row = 10 + checkNode;
                    // Any non-blank cell other than "0" or "FALSE" counts as a link, so a stray
                    // label in column M of the first five nodes is enough to reject the whole
                    // workbook.
                    string? val = ReadCellText(calcSheet, row, 13); // Column M
                    if (!string.IsNullOrWhiteSpace(val) && val != "0" && val != "FALSE")
                    {
                        isLinkedSpreadsheet = true;
                        break;
                    }
                }
            }

            if (isLinkedSpreadsheet)
            {
                return new ConversionResult(null, false,
                    "This PrecisionTree model uses the Linked Spreadsheet calculation method, " +
                    "which is not currently supported by MelvaNia.\n\n" +
                    "MelvaNia supports the Cumulative calculation method only.\n\n" +
                    "To request support for this feature, please contact the developer of MelvaNia " +
                    "— Lantario Software (www.vosesoftware.com).",
                    0, null);
            }

            string valueFormat  = SanitizeFormatString(ReadCellText(calcSheet, 3, 9)); // I3 value number format
            string probFormat   = SanitizeFormatString(ReadCellText(calcSheet, 4, 9)); // I4 probability number format
            string iValueFormat = SanitizeFormatString(ReadCellText(calcSheet, 5, 9)); // I5 input value number format
            string iProbFormat  = SanitizeFormatString(ReadCellText(calcSheet, 6, 9)); // I6 input probability number format

            // ── Step 3: Read each node ──
            //
            // Node rows start at L11:  node 1 = L11, node 2 = L12, etc.

            var rawNodes = new Dictionary<int, PtRawNode>();

            for (int n = 1; n <= nodeCount; n++)
            {
                // Node n sits in row 10 + n; for example, node 3 is row 13. Row 11 is the first
                // node row.
                int row = 10 + n; // Node n is in row 10+n (L11 = node 1)

                string genInfoStr = ReadCellText(calcSheet, row, 12) ?? "";

                // A blank GenInfo skips the row but leaves a gap in the dictionary keys, so node
                // ids stay equal to their row offsets rather than being renumbered.
                if (string.IsNullOrWhiteSpace(genInfoStr))
                {
                    Diagnostics.Log($"PrecisionTreeConverter: Skipping node {n} — empty GenInfo at L{row}.");
                    continue;
                }

                // Parse GenInfo: type, two fields not read, child count, the child ids, then the parent id
                var (ptNodeType, childCount, childIds, parentId) = ParseGenInfo(genInfoStr);

                string? name = ReadCellText(calcSheet, row, 2);
                double value = ReadCellDouble(calcSheet, row, 10);
                double probability = ReadCellDouble(calcSheet, row, 11);
                string? label = ReadCellText(calcSheet, row, 15);

                // Col 16: IsCollapsed (True/False)
                string collapsed = ReadCellText(calcSheet, row, 16) ?? "";

                // Label falls back to the name in column B, then to "Node n", so it is never
                // blank.
                if (string.IsNullOrWhiteSpace(label))
                    label = name ?? $"Node {n}";

                rawNodes[n] = new PtRawNode(
                    n,
                    name,
                    value,
                    probability,
                    ptNodeType,
                    childCount,
                    childIds,
                    parentId,
                    label,
                    collapsed.Equals("True", StringComparison.OrdinalIgnoreCase)
                );
            }

            // This is reached only when every row in 1..nodeCount had a blank GenInfo cell.
            if (rawNodes.Count == 0)
            {
                return new ConversionResult(null, false,
                    "No valid nodes found in the treeCalc sheet.",
                    0, null);
            }

            // ── Step 3b: Check for unsupported node types ──
            // PT node types: 3 = Logic, 5 = Reference
            var unsupportedTypes = new List<string>();
            // Logic and Reference nodes are both collected before returning, so the message lists
            // every unsupported kind at once instead of failing on the first one.
            bool hasLogic = rawNodes.Values.Any(n => n.NodeType == 3);
            bool hasReference = rawNodes.Values.Any(n => n.NodeType == 5);

            if (hasLogic) unsupportedTypes.Add("Logic");
            if (hasReference) unsupportedTypes.Add("Reference");

            if (unsupportedTypes.Count > 0)
            {
                string typeList = string.Join(" and ", unsupportedTypes);
                return new ConversionResult(null, false,
                    $"This PrecisionTree model contains {typeList} nodes, " +
                    $"which are not currently supported by MelvaNia.\n\n" +
                    $"To request support for this feature, please contact the developer of MelvaNia " +
                    $"— Lantario Software (www.vosesoftware.com).",
                    0, null);
            }

            // ── Step 4: Find the root node ──
            int rootId = -1;
            // The first node found with ParentId 0 becomes root. If several have parent 0, the
            // rest are still built, but they are not reachable from the root.
            foreach (var kvp in rawNodes)
            {
                if (kvp.Value.ParentId == 0)
                {
                    rootId = kvp.Key;
                    break;
                }
            }

            if (rootId < 0)
            {
                // With no parent-0 node, the lowest surviving id is used. This may not be node 1
                // if row 11 was skipped.
                rootId = rawNodes.Keys.Min();
                Diagnostics.Log($"PrecisionTreeConverter: No root found (parentId=0), using node {rootId}.");
            }

            string rootStringId = rootId.ToString();

            // ── Step 5: Build the DecisionTreeModel ──
            var model = new DecisionTreeModel(rootStringId);
            model.Settings.ModelName = mName;
            model.Settings.CalculationMethod = CalculationMethod.Cumulative;

            // Extract objective direction from B3 GenInfo (2nd value: 1 = Minimize)
            model.Settings.Maximize = true; // default
            string? b3GenInfo = ReadCellText(calcSheet, 3, 2);
            if (!string.IsNullOrWhiteSpace(b3GenInfo))
            {
                string[] genParts = b3GenInfo.Split(',');
                // The objective is the second comma-separated value in B3. Only a value of exactly
                // 1 selects Minimize. For example, "x,1,..." gives Maximize=false, while a missing
                // or unparsable field keeps the Maximize default.
                if (genParts.Length >= 2 && int.TryParse(genParts[1].Trim(), out int objVal))
                {
                    model.Settings.Maximize = objVal != 1;
                    Diagnostics.Log($"PrecisionTreeConverter: Objective from B3 GenInfo: {objVal} → Maximize={model.Settings.Maximize}");
                }
            }

            // Number format for calculated columns
            if (!string.IsNullOrWhiteSpace(valueFormat))
                model.Settings.Display.CalculatedValueFormat = valueFormat;
            // Blank or sanitized-empty formats leave the model's existing display defaults
            // untouched instead of overwriting them with empty strings.
            if (!string.IsNullOrWhiteSpace(probFormat))
                model.Settings.Display.CalculatedProbabilityFormat = probFormat;

            // Number format for input columns
            if (!string.IsNullOrWhiteSpace(iValueFormat))
                model.Settings.Display.InputValueFormat = iValueFormat;
            if (!string.IsNullOrWhiteSpace(iProbFormat))
                model.Settings.Display.InputProbabilityFormat = iProbFormat;

            foreach (var kvp in rawNodes)
            {
                int nodeId = kvp.Key;
                PtRawNode raw = kvp.Value;
                string stringId = nodeId.ToString();

                NodeDefinition node;

                switch (raw.NodeType)
                {
                    // The case order does not matter. Types 3 and 5 were rejected above, so the
                    // default branch only sees codes outside 1–5.
                    case 2: // Decision node (children are branches)
                        node = BuildDecisionNode(stringId, raw, rawNodes);
                        break;

                    case 1: // Chance / probabilistic node
                        node = BuildChanceNode(stringId, raw, rawNodes);
                        break;

                    case 4: // Terminal node
                        // Terminal payoff is set to 0 here rather than the column K value read
                        // into PayoffValue.
                        node = new TerminalNodeDefinition(
                            Id: stringId,
                            Name: raw.NodeName ?? $"End {nodeId}",
                            Value: 0);
                        break;

                    // Any unrecognised type code becomes a leaf, so conversion continues rather
                    // than failing on it.
                    default: // Unknown type — treat as terminal
                        node = new TerminalNodeDefinition(
                            Id: stringId,
                            Name: raw.NodeName ?? $"Unknown {nodeId}",
                            Value: 0);
                        break;
                }

                model.AddOrUpdate(node);

                // Store collapsed state if applicable
                if (raw.IsCollapsed)
                {
                    // Metadata is written only for collapsed nodes; an expanded node gets no entry
                    // at all.
                    model.NodeMetadata[stringId] = new NodeMetadata { IsCollapsed = true };
                }
            }

            // ── Step 5b: Extract PT-only control area ──
            ControlAreaData? caData = null;
            string? modelSheetName = null;

            // Control-area extraction failure is deliberately non-fatal. The tree still converts,
            // but with no control area data and no adjusted start row.
            try
            {
                caData = ExtractControlArea(
                    workbook, calcSheet, nodeCount, rawNodes);

                modelSheetName = caData?.ModelSheetName;

                // Adjust tree start row to avoid overlap with control area
                if (caData != null && caData.ControlAreaRowCount > 0)
                {
                    // Use 2 spare rows as spacing from last CA row to tree top.
                    int spareRows = caData.ControlAreaRowCount + 2;
                    // The tree starts two rows below the control area. For example, a 6-row
                    // control area gives TreeStartRow = 8.
                    model.Settings.Display.TreeStartRow = spareRows;

                    Diagnostics.Log($"PrecisionTreeConverter: Control area detected " +
                        $"({caData.ControlAreaRowCount} rows, {caData.Cells.Count} cells, " +
                        $"{caData.NamedRanges.Count} named ranges, {caData.BranchFormulas.Count} branch formulas). " +
                        $"TreeStartRow set to {model.Settings.Display.TreeStartRow}.");
                }
            }
            catch (Exception casEx)
            {
                Diagnostics.Log($"PrecisionTreeConverter: Control area extraction failed (non-fatal) — {casEx.Message}");
            }

            // Fallback: if ExtractControlArea didn't find a model sheet, look it up from the calc sheet
            if (modelSheetName == null)
            {
                // This runs both when extraction threw and when it succeeded without naming a
                // sheet, so modelSheetName may still end up null.
                modelSheetName = FindModelSheetName(calcSheet, nodeCount);
            }

            Diagnostics.Log($"PrecisionTreeConverter: Successfully converted '{mName}' with {rawNodes.Count} nodes (root={rootStringId}), modelSheet='{modelSheetName}'.");
            return new ConversionResult(model, true, null, rawNodes.Count, caData, modelSheetName);
        }
        catch (Exception ex)
        {
            // Any exception, including COM failures, is logged in full and turned into a failed
            // result, so Convert never throws to its caller.
            Diagnostics.Log($"PrecisionTreeConverter: Conversion failed — {ex}");
            return new ConversionResult(null, false,
                $"Failed to convert PrecisionTree model:\n{ex.Message}", 0, null);
        }
    }
}
