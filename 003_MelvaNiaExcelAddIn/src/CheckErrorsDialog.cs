/*
 * Shows a model validation report as a resizable, read-only grid under a colored summary line. The
 * grid lists errors, then warnings, then info messages. Each message is searched for a quoted node
 * name or key so its Node column can act as a link. Clicking that link finds the shape named "MC_"
 * plus the node key on the active Excel sheet, scrolls it into view and selects it. The severity
 * text shown is localized, while a fixed key in each severity cell's Tag drives its color.
 */
using System.Drawing;
using System.Windows.Forms;
using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Resources;
using MelvaNia.Ui;

namespace MelvaNia.ExcelAddIn;

internal sealed class CheckErrorsDialog : DialogBase
{
    public CheckErrorsDialog(ModelValidationReport report, DecisionTreeModel model)
    {
        // IsClean is tested first, then IsValid, giving three title forms: no issues, warnings
        // only with their count, or error and warning counts.
        Text = report.IsClean
            ? Strings.Get("Dialog.CheckErrors.Title.NoIssues")
            : report.IsValid
                ? Strings.Format("Dialog.CheckErrors.Title.Warnings", report.Warnings.Count)
                : Strings.Format("Dialog.CheckErrors.Title.ErrorsAndWarnings", report.Errors.Count, report.Warnings.Count);
        Size = new Size(700, 420);
        MinimumSize = new Size(520, 280);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        ShowIcon = false;

        var summary = report.IsClean
            ? Strings.Get("Dialog.CheckErrors.SummaryClean")
            : Strings.Format("Dialog.CheckErrors.SummaryIssues", report.Errors.Count, report.Warnings.Count, report.Info.Count);

        // The summary color follows the same order: green when clean, amber when valid but with
        // issues, red when invalid.
        var summaryLabel = new Label
        {
            Text = summary,
            Dock = DockStyle.Top,
            Height = 28,
            Padding = new Padding(8, 6, 0, 0),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = report.IsValid
                ? (report.IsClean ? Color.FromArgb(40, 120, 40) : Color.FromArgb(180, 120, 0))
                : Color.FromArgb(180, 30, 30),
        };

        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 9F),
            DefaultCellStyle = { WrapMode = DataGridViewTriState.True, Padding = new Padding(4, 2, 4, 2) },
        };

        var colSeverity = new DataGridViewTextBoxColumn
        {
            Name = "Severity",
            HeaderText = Strings.Get("Dialog.CheckErrors.Severity"),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells,
            MinimumWidth = 80,
            SortMode = DataGridViewColumnSortMode.Automatic,
        };
        var colMessage = new DataGridViewTextBoxColumn
        {
            Name = "Message",
            HeaderText = Strings.Get("Dialog.CheckErrors.Message"),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            MinimumWidth = 200,
            SortMode = DataGridViewColumnSortMode.Automatic,
        };
        var colNode = new DataGridViewLinkColumn
        {
            Name = "Node",
            HeaderText = Strings.Get("Dialog.CheckErrors.Node"),
            Width = 160,
            MinimumWidth = 100,
            SortMode = DataGridViewColumnSortMode.Automatic,
        };

        // The event handlers below address columns by index, 0 for severity and 2 for node, so
        // this order must stay as added.
        grid.Columns.AddRange(colSeverity, colMessage, colNode);
        // Set once the column is in the grid: Mono's setters reach for the grid.
        colNode.TrackVisitedState = false;
        colNode.LinkBehavior = LinkBehavior.HoverUnderline;

        // These strings are only shown to the user; coloring never reads them.
        var errorColorText = Strings.Get("Dialog.CheckErrors.SeverityError");
        var warningColorText = Strings.Get("Dialog.CheckErrors.SeverityWarning");
        var infoColorText = Strings.Get("Dialog.CheckErrors.SeverityInfo");

        foreach (var error in report.Errors)
        {
            // The key passed here is stored in the cell Tag and must match a case in the
            // CellFormatting switch.
            AddRow(grid, errorColorText, "Error", error, model);
        }

        foreach (var warning in report.Warnings)
        {
            AddRow(grid, warningColorText, "Warning", warning, model);
        }

        foreach (var info in report.Info)
        {
            AddRow(grid, infoColorText, "Info", info, model);
        }

        grid.CellFormatting += (_, e) =>
        {
            // Negative row indexes, such as the header row's, are skipped so only data cells are
            // recolored.
            if (e.ColumnIndex == 0 && e.RowIndex >= 0)
            {
                var severityTag = grid.Rows[e.RowIndex].Cells[0].Tag as string;
                // Any Tag other than "Error" or "Warning", including "Info" or a missing Tag,
                // falls to the gray-blue default.
                e.CellStyle!.ForeColor = severityTag switch
                {
                    "Error" => Color.FromArgb(180, 30, 30),
                    "Warning" => Color.FromArgb(180, 120, 0),
                    _ => Color.FromArgb(80, 80, 100),
                };
                e.CellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            }
        };

        grid.CellContentClick += (_, e) =>
        {
            if (e.ColumnIndex == 2 && e.RowIndex >= 0)
            {
                // Rows whose message matched no node have no Tag here, so clicking them does
                // nothing.
                var nodeId = grid.Rows[e.RowIndex].Cells[2].Tag as string;
                if (nodeId is not null)
                {
                    NavigateToNode(nodeId);
                }
            }
        };

        var bottomPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 44,
        };

        var closeBtn = new Button
        {
            Text = Strings.Get("Dialog.CheckErrors.Close"),
            Size = new Size(80, 26),
            DialogResult = DialogResult.Cancel,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
        };
        // The button is kept 12 pixels from the panel's right edge on each resize. With a client
        // width of 684, that puts it at x = 684 - 80 - 12 = 592.
        bottomPanel.Resize += (_, _) => closeBtn.Location = new Point(bottomPanel.ClientSize.Width - closeBtn.Width - 12, 8);
        closeBtn.Location = new Point(ClientSize.Width - closeBtn.Width - 12, 8);
        bottomPanel.Controls.Add(closeBtn);
        CancelButton = closeBtn;

        // The grid is added first so docking lays it out last, and its Fill takes only the space
        // left by the label and the bottom panel.
        Controls.Add(grid);
        Controls.Add(summaryLabel);
        Controls.Add(bottomPanel);
    }

    private static void AddRow(DataGridView grid, string severityDisplay, string severityKey, string message, DecisionTreeModel model)
    {
        string? nodeId = null;
        var nodeDisplay = "";

        // The loop stops at the first node whose name or key appears in single quotes inside the
        // message. If several nodes match, the dictionary's enumeration order decides which one is
        // linked.
        foreach (var entry in model.Nodes)
        {
            if (message.Contains($"'{entry.Value.Name}'") || message.Contains($"'{entry.Key}'"))
            {
                nodeId = entry.Key;
                nodeDisplay = entry.Value.Name;
                break;
            }
        }

        var rowIndex = grid.Rows.Add(severityDisplay, message, string.IsNullOrEmpty(nodeDisplay) ? "" : nodeDisplay);
        grid.Rows[rowIndex].Cells[0].Tag = severityKey;
        if (nodeId is not null)
        {
            // The Tag stays null when nothing matched, and the click handler reads that as having
            // no link target.
            grid.Rows[rowIndex].Cells[2].Tag = nodeId;
        }
    }

    private static void NavigateToNode(string nodeId)
    {
        try
        {
            // Excel is reached late-bound through dynamic, so member names are resolved only at
            // run time.
            dynamic app = ExcelDnaUtil.Application!;
            dynamic activeSheet = app.ActiveSheet;
            var targetName = "MC_" + nodeId;

            foreach (dynamic shape in activeSheet.Shapes)
            {
                if (((string)shape.Name) == targetName)
                {
                    dynamic cell = shape.TopLeftCell;
                    cell.Select();
                    // The view is scrolled so the cell sits about three rows down and two columns
                    // in, clamped at 1. For a shape in row 2, the value becomes 1 rather than -1.
                    app.ActiveWindow.ScrollRow = Math.Max(1, (int)cell.Row - 3);
                    app.ActiveWindow.ScrollColumn = Math.Max(1, (int)cell.Column - 2);
                    shape.Select();
                    break;
                }
            }
        }
        catch
        {
        }
    }
}
