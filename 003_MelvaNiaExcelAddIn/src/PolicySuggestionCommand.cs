/*
 * Turns the active decision tree into a suggested policy and shows it: Execute asks the dialog for
 * a starting node and outputs, while ExecuteAuto runs on the whole tree without prompts. Both call
 * Generate, which compiles the model and starts the generator at the chosen node or at the root.
 * Both then call WriteSheet, which lays out the MC_Policy sheet. The decision table lists only
 * decision steps, gathered depth-first by CollectDecisions. The optional outline below it walks
 * every step with WriteOutline and indents each level.
 */
using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Resources;
using MelvaNia.Ui;
using System.Windows.Forms;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Suggests the optimal decision policy: the dialog picks the starting node and outputs, the
/// decision table goes to the MC_Policy sheet and the optimal tree opens in PolicySuggestionView.
/// </summary>
public sealed class PolicySuggestionCommand
{
    public void Execute()
    {
        var model = TreeInteractionManager.Instance.ActiveModel;
        // Without an active tree nothing is compiled or written; the user only gets an information
        // box.
        if (model is null)
        {
            MessageBox.Show(Strings.Get("Msg.NoActiveTree"), Strings.Get("Msg.Title.Default"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        string modelName = model.Settings.ModelName ?? "Untitled";
        var choice = PolicySuggestionDialog.ShowPolicySuggestionDialog(model, modelName);
        // A null choice means the dialog was cancelled, so no sheet or view is produced.
        if (choice is null) return;

        var suggestion = Generate(model, choice.SelectedNodeId);
        if (choice.IncludeDecisionTable)
        {
            dynamic app = ExcelDnaUtil.Application;
            // Unless a new workbook is asked for, the active workbook is used; a new one is added
            // only when none is open.
            dynamic wb = choice.PlaceInNewWorkbook ? app.Workbooks.Add() : app.ActiveWorkbook ?? app.Workbooks.Add();
            WriteSheet(wb, suggestion, modelName, Format(model), includeTree: false);
            // This runs after WriteSheet, so MC_Policy already exists; the cleanup deletes the
            // default sheets of the new workbook and keeps the MC_ sheet.
            if (choice.PlaceInNewWorkbook) ReportSheet.RemoveOtherSheets(app, wb);
        }
        if (choice.IncludeOptimalTree)
            PolicySuggestionView.ShowPolicy(suggestion, modelName);
    }

    /// <summary>Headless: the whole model, both outputs written to the MC_Policy sheet of the
    /// active workbook, no dialog or view.</summary>
    public static void ExecuteAuto()
    {
        var model = TreeInteractionManager.Instance.ActiveModel;
        if (model is null) { Diagnostics.Log("PolicySuggestionCommand (auto): no active model."); return; }

        // A null node id makes Generate start at the compiled root.
        var suggestion = Generate(model, null);
        dynamic app = ExcelDnaUtil.Application;
        dynamic wb = app.ActiveWorkbook ?? app.Workbooks.Add();
        WriteSheet(wb, suggestion, model.Settings.ModelName ?? "Untitled", Format(model), includeTree: true);
        Diagnostics.Log($"PolicySuggestionCommand (auto): EV={suggestion.ExpectedValue}, steps={suggestion.Steps.Count}.");
    }

    /// <summary>Builds the policy from the chosen node's compiled subtree, or the root when none
    /// (or an unknown node) is chosen.</summary>
    private static PolicySuggestion Generate(DecisionTreeModel model, string? nodeId)
    {
        var (root, byId) = model.CompileWithMap();
        // An id that is not in the compiled map falls back to the root instead of failing.
        var start = nodeId != null && byId.TryGetValue(nodeId, out var node) ? node : root;
        return new PolicySuggestionGenerator().Generate(start, model);
    }

    private static void WriteSheet(dynamic wb, PolicySuggestion suggestion, string modelName, string fmt, bool includeTree)
    {
        dynamic ws = ReportSheet.GetOrCreate(wb, "MC_Policy");
        int row = ReportSheet.Title(ws, Strings.Get("Report.Policy.Title"), modelName);
        ReportSheet.Pair(ws, row++, Strings.Get("Report.Common.ExpectedValue"), suggestion.ExpectedValue, fmt);
        // Title returns 6, so the expected value is on row 6 and this leaves row 7 blank. The
        // section heading goes on row 8, the table header on row 9 and the first decision on row
        // 10.
        row++;

        ReportSheet.Section(ws, row++, Strings.Get("Report.Policy.DecisionTable"));
        ReportSheet.Header(ws, row++, Strings.Get("Report.Common.Decision"), Strings.Get("Report.Policy.BestOption"),
            Strings.Get("Report.Common.ExpectedValue"));
        // Decisions are flattened first, so the table has one row per decision step at any depth,
        // in depth-first order.
        var rows = new List<PolicyStep>();
        CollectDecisions(suggestion.Steps, rows);
        foreach (var step in rows)
        {
            ReportSheet.Set(ws, row, 2, step.NodeName);
            // A step with no chosen option gets an empty cell rather than null.
            ReportSheet.Set(ws, row, 3, step.SelectedOption ?? "");
            ReportSheet.Set(ws, row++, 4, step.ExpectedValue, fmt);
        }

        // Only the headless run adds the outline; the interactive run shows the tree in its own
        // view instead.
        if (includeTree)
        {
            row++;
            ReportSheet.Section(ws, row++, Strings.Get("Report.Policy.OptimalTree"));
            WriteOutline(ws, suggestion.Steps, 0, row, fmt);
        }
        ReportSheet.Finish(ws);
    }

    /// <summary>MCDA policies carry composite scores, not money.</summary>
    private static string Format(DecisionTreeModel model) =>
        model.Settings.CalculationMethod == CalculationMethod.Mcda ? "0.000" : ReportSheet.ValueFormat(model);

    private static void CollectDecisions(IEnumerable<PolicyStep> steps, List<PolicyStep> rows)
    {
        foreach (var step in steps)
        {
            // Only decision steps become rows, but the recursion below descends through every
            // step, so decisions nested under other node types are still found.
            if (step.NodeType == NodeType.Decision) rows.Add(step);
            if (step.SubSteps != null) CollectDecisions(step.SubSteps, rows);
        }
    }

    /// <summary>The optimal tree as an indented outline: name (→ chosen option), value, MCDA
    /// detail.</summary>
    private static int WriteOutline(dynamic ws, IEnumerable<PolicyStep> steps, int depth, int row, string fmt)
    {
        foreach (var step in steps)
        {
            // The indent is four spaces per level, so a step at depth 2 starts with 8 spaces, e.g.
            // "        Launch → Go".
            string text = new string(' ', depth * 4) + step.NodeName +
                (step.SelectedOption != null ? " → " + step.SelectedOption : "");
            ReportSheet.Set(ws, row, 2, text);
            ReportSheet.Set(ws, row, 3, step.ExpectedValue, fmt);
            if (step.CriteriaInfo != null) ReportSheet.Set(ws, row, 4, step.CriteriaInfo);
            row++;
            // The recursive call returns the next free row after the subtree, so later siblings
            // continue below their nested steps.
            if (step.SubSteps != null) row = WriteOutline(ws, step.SubSteps, depth + 1, row, fmt);
        }
        return row;
    }
}
