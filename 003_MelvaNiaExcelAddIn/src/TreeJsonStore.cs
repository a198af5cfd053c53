using System.Text.Json;
using ExcelDna.Integration;
using Microsoft.CSharp.RuntimeBinder;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Reads/writes serialized TreeModel JSON from a hidden worksheet within the Workbook.
/// Supports multiple named tree sheets (keys: sheet name, value: JSON blob).
/// Large JSON is chunked across multiple cells (32,760-char Excel cell limit).
/// </summary>
internal static class TreeJsonStore
{
    private const string StoreSheetName = "_MC_Store";
    private const string LegacyPropertyName = "MelvaNia.DecisionTree.Json";
    private const int MaxCellChars = 32000; // Excel cell limit is 32,767; stay within for safety

    // ── Public API ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Loads all tree JSON entries from the active workbook.
    /// Returns a dictionary keyed by sheet name (e.g. "MC_TreeView", "MC_Tree_2").
    /// </summary>
    public static Dictionary<string, string> TryLoadAllFromActiveWorkbook()
    {
        dynamic? app = ExcelDnaUtil.Application;
        if (app == null) return new();

        dynamic? wb = app.ActiveWorkbook;
        if (wb == null) return new();

        // 1) Try the hidden store sheet (chunked format)
        string? stored = null;
        try
        {
            dynamic sheets = wb.Worksheets;
            var store = sheets[StoreSheetName];
            stored = ReadChunkedContent(store, 1);
        }
        catch { /* sheet does not exist yet */ }

        // An empty or blank store sheet counts as no store, so the legacy property is checked
        // next.
        if (!string.IsNullOrWhiteSpace(stored))
            return ParseStorageFormat(stored);

        // 2) Fallback: workbook custom property (legacy single-tree, stored as plain JSON)
        try
        {
            dynamic? props = wb.CustomDocumentProperties;
            if (props != null)
            {
                foreach (dynamic p in (System.Collections.IEnumerable)props)
                {
                    if ((string)p.Name == LegacyPropertyName)
                    {
                        var value = (string?)p.Value;
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // Bridge old format to multi-tree: migrate into _MC_Store
                            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                            {
                                ["MC_TreeView"] = value
                            };
                            // The legacy tree is copied into the store sheet so later loads find
                            // it in step 1. If that save fails, the tree is still returned. The
                            // custom property itself is left in place.
                            try { SaveAllToWorkbook(wb, result); } catch { }
                            return result;
                        }
                    }
                }
            }
        }
        catch { /* property missing */ }

        return new();
    }

    /// <summary>
    /// Returns the JSON for a specific sheet, or null if not found in the store.
    /// </summary>
    public static string? TryLoadForSheet(string sheetName)
    {
        var all = TryLoadAllFromActiveWorkbook();
        if (all.TryGetValue(sheetName, out var json)) return json;
        return null;
    }

    /// <summary>
    /// Returns JSON for the active tree sheet in the workbook.
    /// Falls back to any stored tree, or null if nothing stored.
    /// </summary>
    public static string? TryLoadFromActiveWorkbook()
    {
        var all = TryLoadAllFromActiveWorkbook();
        if (all.Count == 0) return null;

        // Without an active sheet, or with no entry for it, the first stored tree is returned. The
        // order of Dictionary entries is not guaranteed.
        var active = TreeInteractionManager.Instance.ActiveSheetName;
        if (active != null && all.TryGetValue(active, out var json))
            return json;

        return all.Values.First();
    }

    /// <summary>
    /// Saves JSON to the hidden store sheet, keyed by sheet name. Merges with existing store entries.
    /// Large JSON is chunked across multiple columns to avoid the 32,760-char Excel cell limit.
    /// </summary>
    public static void SaveToActiveWorkbook(string sheetName, string json)
    {
        dynamic? app = ExcelDnaUtil.Application;
        if (app == null) return;

        dynamic? wb = app.ActiveWorkbook;
        if (wb == null) return;

        try
        {
            // Every save, remove and rename reads the whole store, changes one entry and rewrites
            // everything. A failure anywhere is logged and leaves the earlier store contents in
            // place.
            var trees = TryLoadAllFromActiveWorkbook();
            trees[sheetName] = json;
            SaveAllToWorkbook(wb, trees);
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"TreeJsonStore.SaveToActiveWorkbook failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Saves the tree for the current active tree instance, keyed by its sheet name in the workbook.
    /// </summary>
    public static void SaveToActiveWorkbook(string json)
    {
        // With no active tree sheet, the tree is saved under the MC_TreeView key.
        var active = TreeInteractionManager.Instance.ActiveSheetName ?? "MC_TreeView";
        SaveToActiveWorkbook(active, json);
    }

    /// <summary>
    /// Removes a stored tree by sheet name from the workbook store.
    /// </summary>
    public static void RemoveFromActiveWorkbook(string sheetName)
    {
        dynamic? app = ExcelDnaUtil.Application;
        if (app == null) return;

        dynamic? wb = app.ActiveWorkbook;
        if (wb == null) return;

        try
        {
            var trees = TryLoadAllFromActiveWorkbook();
            if (trees.Remove(sheetName))
                SaveAllToWorkbook(wb, trees);
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"TreeJsonStore.RemoveFromActiveWorkbook failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Renames a stored tree key from oldSheetName to newSheetName in the workbook store.
    /// Called when the user renames a tree sheet tab.
    /// </summary>
    public static void RenameKeyInActiveWorkbook(string oldSheetName, string newSheetName)
    {
        dynamic? app = ExcelDnaUtil.Application;
        if (app == null) return;

        dynamic? wb = app.ActiveWorkbook;
        if (wb == null) return;

        try
        {
            var trees = TryLoadAllFromActiveWorkbook();
            if (trees.TryGetValue(oldSheetName, out var json))
            {
                // If newSheetName already has an entry, it is overwritten.
                trees.Remove(oldSheetName);
                trees[newSheetName] = json;
                SaveAllToWorkbook(wb, trees);
            }
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"TreeJsonStore.RenameKeyInActiveWorkbook failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the next available tree sheet name (e.g. "MC_Tree_1", "MC_Tree_2") 
    /// not already used by any existing worksheet in the workbook.
    /// </summary>
    public static string GetNextTreeSheetName(dynamic? workbook)
    {
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // A null workbook throws here and is caught, so the result is then simply MC_Tree_1.
            dynamic sheets = workbook!.Worksheets;
            foreach (dynamic sheet in (System.Collections.IEnumerable)sheets)
                existing.Add((string)sheet.Name);
        }
        catch { }

        // This loop always ends, because the workbook can hold only finitely many names. The
        // lowest free number is chosen, so gaps left by deleted sheets are reused.
        for (int i = 1; ; i++)
        {
            var candidate = $"MC_Tree_{i}";
            if (!existing.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// Returns true if the sheet name is one of the tree sheets.
    /// </summary>
    public static bool IsTreeSheetName(string name) =>
        name.StartsWith("MC_Tree", StringComparison.OrdinalIgnoreCase);

    // ── Storage format helpers ──────────────────────────────────────────────────

    /// <summary>
    /// Parses the raw string content of _MC_Store!A1.
    /// V2 format: {"_v":2,"trees":{"MC_TreeView":"<json>","MC_Tree_2":"<json>"}}
    /// Legacy: a bare tree JSON string (MC_TreeView entry only).
    /// </summary>
    private static Dictionary<string, string> ParseStorageFormat(string raw)
    {
        // Keys match without regard to case, in line with how Excel treats sheet names.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            // The version check accepts any _v of 2 or more. If _v is not a number, GetInt32
            // throws, and the content falls through to the plain-text fallback.
            if (root.TryGetProperty("_v", out var v) && v.GetInt32() >= 2 &&
                root.TryGetProperty("trees", out var trees) && trees.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in trees.EnumerateObject())
                    result[prop.Name] = prop.Value.GetString() ?? "";
                return result;
            }

            // V1: content IS the tree JSON directly
            if (root.TryGetProperty("RootId", out _) || root.TryGetProperty("rootId", out _))
            {
                result["MC_TreeView"] = raw;
                return result;
            }
        }
        catch { /* plain string content */ }

        // Fallback: treat whole content as MC_TreeView JSON
        if (!string.IsNullOrWhiteSpace(raw))
            result["MC_TreeView"] = raw;
        return result;
    }

    /// <summary>Writes all trees to the _MC_Store sheet in V2 format, chunking if needed.</summary>
    private static void SaveAllToWorkbook(dynamic wb, Dictionary<string, string> trees)
    {
        // Values are boxed as object so they serialize as JSON strings inside the trees object,
        // matching what ParseStorageFormat reads back.
        var wrapper = new Dictionary<string, object>();
        foreach (var (k, v) in trees) wrapper[k] = v;

        var v2Json = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["_v"] = 2,
            ["trees"] = wrapper
        });

        WriteToStoreSheet(wb, v2Json);
    }

    /// <summary>
    /// Writes a string to the _MC_Store sheet, chunking into 32K-char cells across columns.
    /// Creates the hidden store sheet if it doesn't exist.
    /// </summary>
    private static void WriteToStoreSheet(dynamic wb, string content)
    {
        dynamic store;
        try
        {
            store = wb.Worksheets[StoreSheetName];
        }
        catch
        {
            // Worksheets.Add activates the new sheet, so the user's sheet is remembered here and
            // made active again below.
            dynamic? cur = null;
            try { cur = wb.ActiveSheet; } catch { }
            store = wb.Worksheets.Add();
            store.Name = StoreSheetName;
            // A value of 2 makes the sheet very hidden, so it cannot be unhidden from the sheet
            // tab menu.
            store.Visible = 2; // xlSheetVeryHidden -- users can't even right-click to unhide
            if (cur != null)
            {
                try { cur.Activate(); } catch { }
            }
        }

        // Write (chunked if necessary)
        WriteChunkedContent(store, 1, content);

        // Always re-hide after write
        try { store.Visible = 2; } catch { }
    }

    /// <summary>
    /// Reads content from the store sheet, reassembling chunks across columns (up to 100).
    /// Stops at the first empty cell after column A.
    /// </summary>
    private static string? ReadChunkedContent(dynamic sheet, int row)
    {
        // Try new multi-column reassembly if present
        var firstRaw = sheet.Cells[row, 1].Value2;
        string? firstStr = firstRaw?.ToString();
        if (string.IsNullOrEmpty(firstStr)) return firstStr;

        // Simple format: all in column A
        if (firstStr.Length < MaxCellChars) return firstStr;

        var content = new System.Text.StringBuilder(firstStr);
        // Reassembly stops at the first empty cell or after column 100, so content longer than 100
        // × 32000 = 3,200,000 characters reads back truncated.
        for (int col = 2; col <= 100; col++)
        {
            var cell = sheet.Cells[row, col].Value2;
            string? s = cell?.ToString();
            if (string.IsNullOrEmpty(s)) break;
            content.Append(s);
        }
        return content.ToString();
    }

    /// <summary>
    /// Writes content to the sheet, one chunk of 32K chars per column.
    /// Columns 1..N are consecutive. If content fits in one cell, only column A is used.
    /// </summary>
    private static void WriteChunkedContent(dynamic sheet, int row, string content)
    {
        // At exactly 32000 characters the content takes this path. ReadChunkedContent then sees a
        // full first cell and looks in column B, which the loop below has already cleared.
        if (content.Length <= MaxCellChars)
        {
            // Fast path: single cell
            sheet.Cells[row, 1].Value2 = content;
            // Clear any leftover columns
            for (int col = 2; col <= 100; col++)
            {
                // Clearing stops at the first empty cell, so stale chunks always end at the first
                // gap. The reader also stops at the first empty cell, so anything past it is never
                // read back.
                if (sheet.Cells[row, col].Value2 == null) break;
                sheet.Cells[row, col].Value2 = null;
            }
        }
        else
        {
            // Chunk into columns
            int col = 1;
            int offset = 0;
            while (offset < content.Length)
            {
                // Only the last chunk can be shorter than MaxCellChars. For example, 70,000
                // characters become 32000 + 32000 + 6000 in columns A, B and C. The leading
                // apostrophe keeps a chunk that starts with "=", "-" or a digit as text.
                int len = Math.Min(MaxCellChars, content.Length - offset);
                sheet.Cells[row, col].Value2 = "'" + content.Substring(offset, len);
                offset += len;
                col++;
            }
            // Clear any leftover columns
            for (; col <= 100; col++)
            {
                if (sheet.Cells[row, col].Value2 == null) break;
                sheet.Cells[row, col].Value2 = null;
            }
            // col has already moved one past the last written column, hence col - 1.
            Diagnostics.Log($"TreeJsonStore: Chunked {content.Length} chars across {col - 1} columns.");
        }
    }
}
