/*
 * Builds a modal dialog where the user defines an imperfect test on one chance node of a decision
 * tree and returns the test as a TestSpecification with its likelihood matrix, cost and report
 * option. The constructor lays out the controls, walks the tree from its root to list the chance
 * nodes that have at least two branches, and selects the first one. Changing the node or the
 * signal count rebuilds the likelihood grid, with one row per branch and one column per signal,
 * and then resizes the form to fit it. The OK button parses and checks every cell and the cost,
 * and sets Result before closing. ShowEVIIDialog returns that Result only when OK succeeded.
 */
using System.ComponentModel;
using System.Globalization;
using MelvaNia.Core;
using MelvaNia.Ui.Resources;

namespace MelvaNia.Ui.Dialogs;

/// <summary>
/// Dialog for the Expected Value of Information of a Test (EVII).
/// The user specifies a test on a chance node and its likelihood matrix.
/// </summary>
public sealed class EVIIDialog : Form
{
    /// <summary>
    /// The _chanceNodes list and the combo's items are added in pairs in FindChanceNodes, so a
    /// combo index can be used directly as an index into _chanceNodes.
    /// </summary>
    private readonly TextBox _testNameTextBox = new();
    private readonly ComboBox _chanceNodeCombo = new();
    private readonly NumericUpDown _signalCountUpDown = new();
    private readonly TextBox _testCostTextBox = new();
    private readonly DataGridView _likelihoodGrid = new();
    private readonly CheckBox _chkNewWorkbook = new();
    private readonly Label _statusLabel = new();
    private readonly List<ChanceNodeInfo> _chanceNodes = new();

    /// <summary>
    /// This stays null unless OnCompute got all the way through, and ShowEVIIDialog also checks
    /// _accepted before returning it.
    /// </summary>
    public EVIIDialogResult? Result { get; private set; }

    private readonly DecisionTreeModel _model;
    private bool _accepted;
    /// <summary>
    /// This is false until OnLoad has run DpiHelper.ScaleForDpi. Until then ResizeFormToGrid uses a
    /// scale of 1 so that positions are not scaled twice.
    /// </summary>
    private bool _dpiScaled;

    // Layout constants (unscaled, in logical pixels).
    private const int LabelX = 24;
    private const int ControlX = 180;
    private const int RightMargin = 24;
    private const int FormW = 600;
    /// <summary>
    /// 600 - 180 - 24 = 396 logical pixels for the width of the input controls.
    /// </summary>
    private const int ControlW = FormW - ControlX - RightMargin;
    private const int BtnW = 80;
    private const int BtnH = 28;
    private const int BtnGap = 6;
    private const int BottomMargin = 12;
    private const int SectionGap = 20;
    private const int HeaderToControl = 8;
    private const int CheckboxGap = 6;
    private const int TopPadding = 16;

    public EVIIDialog(DecisionTreeModel model, bool defaultNewWorkbook = true)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));

        // Automatic scaling is turned off, and scaling is done by DpiHelper in OnLoad and by the
        // gs helper in ResizeFormToGrid.
        AutoScaleMode = AutoScaleMode.None;
        Text = Strings.Get("Dialog.EVII.Title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.Manual;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(FormW, 520);
        BackColor = Color.FromArgb(248, 248, 250);

        HelpButton = true;
        HelpButtonClicked += (_, args) =>
        {
            // Cancelling the event stops WinForms from entering its question-mark cursor mode, so
            // the title-bar button opens the help page directly.
            args.Cancel = true;
            Common.HelpLauncher.Open("analysis/evii.html");
        };
        Common.HelpLinkHelper.AttachTo(this, "analysis/evii.html");

        HandleCreated += (_, _) => DpiHelper.SetExcelAsOwner(this);

        // KeyPreview lets the form see F1 before the focused control does, so help opens from any
        // field.
        KeyPreview = true;
        KeyDown += (_, args) =>
        {
            if (args.KeyCode == Keys.F1)
            {
                args.Handled = true;
                Common.HelpLauncher.Open("analysis/evii.html");
            }
        };

        // BuildLayout has to run first because it hooks SelectedIndexChanged and creates the
        // buttons. Setting SelectedIndex below then fires OnChanceNodeChanged, which builds the
        // first grid at unscaled size.
        BuildLayout(defaultNewWorkbook);
        PopulateChanceNodes();

        // When no chance node qualifies, the combo holds only a placeholder and nothing is
        // selected, so no grid is built and OK reports that a target must be chosen.
        if (_chanceNodes.Count > 0)
            _chanceNodeCombo.SelectedIndex = 0;
    }

    private void BuildLayout(bool defaultNewWorkbook)
    {
        _defaultNewWorkbook = defaultNewWorkbook;

        int y = TopPadding;

        // Model (read-only display)
        AddLabel(Strings.Get("Label.Model"), LabelX, y + 3);
        var modelDisplay = new ComboBox
        {
            Location = new Point(ControlX, y),
            Size = new Size(ControlW, 24),
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "Model"
        };
        // The model combo is a one-item drop-down list showing the root node's name. The fallback
        // text is used when the root id is not in Nodes.
        string modelName = _model.Nodes.TryGetValue(_model.RootId, out var rootDef)
            ? rootDef.Name
            : "Decision Tree";
        modelDisplay.Items.Add(modelName);
        modelDisplay.SelectedIndex = 0;
        Controls.Add(modelDisplay);
        y += 30;

        // Description
        Controls.Add(new Label
        {
            Text = Strings.Get("Dialog.EVII.Description"),
            Location = new Point(LabelX, y),
            Size = new Size(552, 50),
            ForeColor = Color.FromArgb(100, 100, 110),
        });
        y += 54;

        // Test Settings
        AddSectionLabel(Strings.Get("Dialog.EVII.TestSettings"), LabelX, y);
        y += 28;

        AddLabel(Strings.Get("Dialog.EVII.TestName"), LabelX, y + 3);
        _testNameTextBox.SetBounds(ControlX, y, ControlW, 23);
        _testNameTextBox.Text = "Test";
        _testNameTextBox.AccessibleName = "Test Name";
        Controls.Add(_testNameTextBox);
        y += 28;

        AddLabel(Strings.Get("Dialog.EVII.TargetEvent"), LabelX, y + 3);
        _chanceNodeCombo.SetBounds(ControlX, y, ControlW, 23);
        _chanceNodeCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        _chanceNodeCombo.AccessibleName = "Target Chance Node";
        _chanceNodeCombo.SelectedIndexChanged += OnChanceNodeChanged;
        Controls.Add(_chanceNodeCombo);
        y += 28;

        AddLabel(Strings.Get("Dialog.EVII.Signals"), LabelX, y + 3);
        // The range 2 to 5 matches the five default signal names in RebuildGrid, so every column
        // gets a named header.
        _signalCountUpDown.SetBounds(ControlX, y, 55, 23);
        _signalCountUpDown.Minimum = 2;
        _signalCountUpDown.Maximum = 5;
        _signalCountUpDown.Value = 2;
        _signalCountUpDown.AccessibleName = "Number of Signals";
        _signalCountUpDown.ValueChanged += OnSignalCountChanged;
        Controls.Add(_signalCountUpDown);

        AddLabel(Strings.Get("Dialog.EVII.TestCost"), 270, y + 3);
        _testCostTextBox.SetBounds(340, y, 236, 23);
        _testCostTextBox.Text = "0";
        _testCostTextBox.AccessibleName = "Test Cost";
        Controls.Add(_testCostTextBox);
        y += 34;

        // Likelihood Matrix
        AddSectionLabel(Strings.Get("Dialog.EVII.LikelihoodMatrix"), LabelX, y);
        y += SectionGap;

        // Hint below section header.
        Controls.Add(new Label
        {
            Text = Strings.Get("Dialog.EVII.LikelihoodHint"),
            Location = new Point(LabelX, y),
            Size = new Size(552, 18),
            ForeColor = Color.FromArgb(120, 120, 130),
        });
        y += 22;

        int gridW = 552;
        _likelihoodGrid.SetBounds(LabelX, y, gridW, 80);
        _likelihoodGrid.AllowUserToAddRows = false;
        _likelihoodGrid.AllowUserToDeleteRows = false;
        _likelihoodGrid.AllowUserToResizeRows = false;
        _likelihoodGrid.RowHeadersVisible = true;
        _likelihoodGrid.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
        _likelihoodGrid.RowHeadersDefaultCellStyle.Padding = new Padding(4, 0, 8, 0);
        _likelihoodGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        _likelihoodGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        // Stored doubles are shown with four decimals, which matches the Math.Round(..., 4) used
        // when values are written into the grid.
        _likelihoodGrid.DefaultCellStyle.Format = "0.0000";
        _likelihoodGrid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _likelihoodGrid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _likelihoodGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Scroll bars are off because ResizeFormToGrid sets the grid height to fit the header and
        // all of its rows.
        _likelihoodGrid.ScrollBars = ScrollBars.None;
        _likelihoodGrid.CellValidating += OnCellValidating;
        _likelihoodGrid.ColumnHeaderMouseDoubleClick += OnColumnHeaderDoubleClick;
        Controls.Add(_likelihoodGrid);
        // y will be recomputed in ResizeFormToGrid.

        // New workbook checkbox (created here, positioned in ResizeFormToGrid).
        _chkNewWorkbook.Text = Strings.Get("Label.PlaceReportInNewWorkbook");
        _chkNewWorkbook.Checked = defaultNewWorkbook;
        _chkNewWorkbook.AutoSize = true;
        _chkNewWorkbook.AccessibleName = "Place Report in New Workbook";
        Controls.Add(_chkNewWorkbook);

        // Status label + buttons (positioned in ResizeFormToGrid).
        _statusLabel.Size = new Size(220, SectionGap);
        _statusLabel.ForeColor = Color.FromArgb(100, 100, 110);
        Controls.Add(_statusLabel);

        _cancelBtn = new Button
        {
            Text = Strings.Get("Button.Cancel"),
            DialogResult = DialogResult.Cancel,
            Size = new Size(BtnW, BtnH),
            FlatStyle = FlatStyle.System,
        };

        _okBtn = new Button
        {
            Text = Strings.Get("Button.OK"),
            Size = new Size(BtnW, BtnH),
            FlatStyle = FlatStyle.System,
        };
        _okBtn.Click += OnCompute;

        Controls.Add(_okBtn);
        Controls.Add(_cancelBtn);

        AcceptButton = _okBtn;
        CancelButton = _cancelBtn;
    }

    /// <summary>
    /// Recomputes form/grid geometry from the likelihood grid row count.
    /// Called after the grid is rebuilt and after OnLoad so _dpiScaled is known.
    /// </summary>
    private void ResizeFormToGrid()
    {
        // With no rows there is nothing to size. This happens when no target is selected.
        if (_likelihoodGrid.Rows.Count == 0)
            return;

        // gs multiplies by the scale and truncates toward zero. For example, gs(20) at a scale of
        // 1.5 gives 30.
        float dpi = _dpiScaled ? DpiHelper.GetDpiScale() : 1.0f;

        int gs(int px) => (int)(px * dpi);

        // Grid height: header + rows + margins.
        int gridH = _likelihoodGrid.ColumnHeadersHeight + 2;
        for (int r = 0; r < _likelihoodGrid.Rows.Count; r++)
            gridH += _likelihoodGrid.Rows[r].Height;
        gridH = Math.Max(gridH, gs(60));
        _likelihoodGrid.Height = gridH;

        // Position Options section below grid.
        int y2 = _likelihoodGrid.Bottom + gs(SectionGap);
        // The Options header is created lazily on the first resize and moved on later calls, so
        // repeated rebuilds do not add duplicate labels.
        if (_optionsSectionLabel == null)
        {
            _optionsSectionLabel = new Label
            {
                Text = Strings.Get("Label.Options"),
                AutoSize = true,
                Font = new Font("Segoe UI", 10f * dpi, FontStyle.Bold),
                ForeColor = Color.FromArgb(50, 50, 60),
            };
            Controls.Add(_optionsSectionLabel);
        }
        _optionsSectionLabel.Location = new Point(gs(LabelX), y2);
        y2 += gs(SectionGap) + gs(HeaderToControl);

        _chkNewWorkbook.Location = new Point(gs(LabelX), y2);
        y2 += gs(26);

        y2 += gs(SectionGap);

        _statusLabel.Location = new Point(gs(LabelX), y2 + gs(6));

        _cancelBtn.Size = new Size(gs(BtnW), gs(BtnH));
        _okBtn.Size = new Size(gs(BtnW), gs(BtnH));
        // The buttons are right-aligned. At a scale of 1 and a client width of 600, Cancel sits at
        // x = 600 - 80 - 10 = 510 and OK at 510 - 80 - 6 = 424.
        _cancelBtn.Location = new Point(ClientSize.Width - gs(BtnW) - gs(10), y2);
        _okBtn.Location = new Point(_cancelBtn.Left - gs(BtnW) - gs(BtnGap), y2);

        // The client height follows the content: the button row plus the button height plus the
        // bottom margin. The width is kept.
        ClientSize = new Size(ClientSize.Width, y2 + gs(BtnH) + gs(BottomMargin));
    }

    private void AddLabel(string text, int x, int y)
    {
        Controls.Add(new Label { Text = text, Location = new Point(x, y), AutoSize = true });
    }

    private void AddSectionLabel(string text, int x, int y)
    {
        Controls.Add(new Label
        {
            Text = text,
            Location = new Point(x, y),
            AutoSize = true,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = Color.FromArgb(50, 50, 60),
        });
    }

    private void PopulateChanceNodes()
    {
        _chanceNodes.Clear();
        _chanceNodeCombo.Items.Clear();

        // The visited set uses node ids, so a node reachable through several branches is listed
        // and searched only once, and a cycle cannot recurse forever.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        if (_model.Nodes.TryGetValue(_model.RootId, out var rootDef))
            FindChanceNodes(rootDef, "", visited);

        // The placeholder item is added after the search, only when nothing was found, so it never
        // shifts the index alignment with _chanceNodes.
        if (_chanceNodes.Count == 0)
            _chanceNodeCombo.Items.Add(Strings.Get("Dialog.EVII.NoChanceNodes"));
    }

    private void FindChanceNodes(NodeDefinition def, string path, HashSet<string> visited)
    {
        // HashSet.Add returns false for an id that has already been seen, which ends this path of
        // the search.
        if (!visited.Add(def.Id))
            return;

        switch (def)
        {
            case ChanceNodeDefinition chance:
                // A chance node with fewer than two branches is not offered as a target, because a
                // test needs at least two states to tell apart. Its children are still searched in
                // the else branch.
                if (chance.Branches.Count >= 2)
                {
                    string[] branchNames = chance.Branches.Select(b => b.Name).ToArray();
                    // The path records the branch and option names taken from the root. The root
                    // itself has an empty path and is shown as "(root)".
                    string displayPath = string.IsNullOrEmpty(path) ? "(root)" : path;
                    _chanceNodes.Add(new ChanceNodeInfo(displayPath, chance.Id, chance.Name, branchNames));
                    _chanceNodeCombo.Items.Add(chance.Name + "  (" + displayPath + ")");
                    foreach (var branch in chance.Branches)
                    {
                        if (_model.Nodes.TryGetValue(branch.ChildId, out var child))
                        {
                            string childPath = path + " > " + branch.Name;
                            // TrimStart removes the leading " > " when the parent path is empty.
                            // For example, "" + " > " + "Yes" becomes "Yes". It would also strip
                            // spaces or '>' at the start of a first-level branch name.
                            FindChanceNodes(child, childPath.TrimStart(' ', '>'), visited);
                        }
                    }
                }
                else
                {
                    foreach (var branch in chance.Branches)
                    {
                        if (_model.Nodes.TryGetValue(branch.ChildId, out var child))
                        {
                            string childPath = path + " > " + branch.Name;
                            FindChanceNodes(child, childPath.TrimStart(' ', '>'), visited);
                        }
                    }
                }
                break;

            // Only chance and decision nodes are searched further. Any other node type ends the
            // search along that path.
            case DecisionNodeDefinition decision:
                foreach (var option in decision.Options)
                {
                    if (_model.Nodes.TryGetValue(option.ChildId, out var child))
                    {
                        string childPath = path + " > " + option.Name;
                        FindChanceNodes(child, childPath.TrimStart(' ', '>'), visited);
                    }
                }
                break;
        }
    }

    private void OnChanceNodeChanged(object? sender, EventArgs e)
    {
        // Indexes past _chanceNodes.Count belong to the placeholder item and are ignored.
        if (_chanceNodeCombo.SelectedIndex >= 0 && _chanceNodeCombo.SelectedIndex < _chanceNodes.Count)
        {
            RebuildGrid();
        }
    }

    private void OnSignalCountChanged(object? sender, EventArgs e)
    {
        // The selected node is checked inside RebuildGrid, so a change in signal count with no
        // valid target does nothing.
        RebuildGrid();
    }

    private void RebuildGrid()
    {
        if (_chanceNodeCombo.SelectedIndex < 0 || _chanceNodeCombo.SelectedIndex >= _chanceNodes.Count)
            return;

        var selected = _chanceNodes[_chanceNodeCombo.SelectedIndex];
        int signals = (int)_signalCountUpDown.Value;

        // Clearing the columns also resets any signal names the user typed through
        // OnColumnHeaderDoubleClick.
        _likelihoodGrid.Columns.Clear();
        _likelihoodGrid.Rows.Clear();

        // Signal columns with better default names.
        string[] defaultSignalNames = { "Positive", "Negative", "Neutral", "Signal 4", "Signal 5" };
        for (int c = 0; c < signals; c++)
        {
            _likelihoodGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = $"Signal{c}",
                HeaderText = c < defaultSignalNames.Length ? defaultSignalNames[c] : $"Signal {c + 1}",
                MinimumWidth = 80,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
        }

        // Rows = branches.
        for (int r = 0; r < selected.BranchNames.Length; r++)
        {
            int rowIdx = _likelihoodGrid.Rows.Add();
            _likelihoodGrid.Rows[rowIdx].HeaderCell.Value = selected.BranchNames[r];

            for (int c = 0; c < signals; c++)
            {
                // Sensible defaults: first signal positive for first branches, etc.
                double defaultVal;
                // When there are as many signals as branches, each row gets 0.8 on its own signal
                // and shares 0.2 among the others. With 3 branches and 3 signals that is 0.8, 0.1,
                // 0.1. Otherwise each cell is 1/signals, for example 0.3333 across 3 signals.
                // Either way each row sums to 1 within the 0.01 tolerance in OnCompute.
                if (signals == selected.BranchNames.Length && r == c)
                    defaultVal = 0.8;
                else if (signals == selected.BranchNames.Length)
                    defaultVal = 0.2 / (signals - 1);
                else
                    defaultVal = 1.0 / signals;
                _likelihoodGrid[c, rowIdx].Value = Math.Round(defaultVal, 4);
            }
        }

        ResizeFormToGrid();
    }

    private void OnColumnHeaderDoubleClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        // A negative index means the row-header column was double-clicked.
        if (e.ColumnIndex < 0)
            return;

        var column = _likelihoodGrid.Columns[e.ColumnIndex];
        string current = column.HeaderText;

        using var nameForm = new Form
        {
            Text = Strings.Get("Dialog.EVII.SignalName"),
            ClientSize = new Size(260, 80),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
        };
        var nameBox = new TextBox { Text = current, Left = 12, Top = 12, Width = 230 };
        var okBtn = new Button { Text = Strings.Get("Button.OK"), Left = 170, Top = 44, Width = 72, DialogResult = DialogResult.OK };
        nameForm.Controls.AddRange(new Control[] { nameBox, okBtn });
        nameForm.AcceptButton = okBtn;

        // If the small form is closed another way, or the text is blank, the header keeps its old
        // name. OnCompute reads the headers, so a rename becomes that signal's name in the
        // TestSpecification.
        if (nameForm.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(nameBox.Text))
        {
            column.HeaderText = nameBox.Text.Trim();
        }
    }

    /// <summary>
    /// Rejects any edit that does not parse as an invariant- or current-culture number in [0, 1]; cancelling
    /// keeps the cell in edit mode until a valid value is typed, and the row's ErrorText shows why.
    /// </summary>
    private void OnCellValidating(object? sender, DataGridViewCellValidatingEventArgs e)
    {
        if (!TryParseLikelihood(e.FormattedValue, out double val) ||
            val < 0 || val > 1)
        {
            e.Cancel = true;
            // ErrorText is set on the row rather than on the cell, so the error icon appears in
            // the row header.
            _likelihoodGrid.Rows[e.RowIndex].ErrorText = Strings.Get("Dialog.EVII.CellValidation");
        }
        else
        {
            _likelihoodGrid.Rows[e.RowIndex].ErrorText = "";
        }
    }

    private static bool TryParseLikelihood(object? value, out double val)
    {
        // Values written by RebuildGrid and by normalization are stored as doubles and skip
        // parsing. Edited cells arrive as text.
        if (value is double d)
        {
            val = d;
            return true;
        }
        string? text = value?.ToString();
        // The invariant culture is tried first. Because NumberStyles.Float does not allow
        // thousands separators, "0,5" fails there and is then read as 0.5 under a culture that
        // uses a comma for decimals. A null value gives null text, which fails both parses.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out val) ||
               double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out val);
    }

    private void OnCompute(object? sender, EventArgs e)
    {
        if (_chanceNodeCombo.SelectedIndex < 0 || _chanceNodeCombo.SelectedIndex >= _chanceNodes.Count)
        {
            _statusLabel.Text = Strings.Get("Dialog.EVII.SelectTarget");
            return;
        }

        var selected = _chanceNodes[_chanceNodeCombo.SelectedIndex];
        int signals = (int)_signalCountUpDown.Value;

        // The column count always equals the signal count, because RebuildGrid built the columns
        // from the same up-down value.
        string[] signalNames = new string[signals];
        for (int c = 0; c < signals; c++)
            signalNames[c] = _likelihoodGrid.Columns[c].HeaderText;

        var likelihoods = new double[selected.BranchNames.Length, signals];
        for (int r = 0; r < selected.BranchNames.Length; r++)
        {
            double rowSum = 0;
            for (int c = 0; c < signals; c++)
            {
                // Reads the stored cell Value rather than the displayed text, with the same
                // parsing as OnCellValidating used for the edit.
                if (!TryParseLikelihood(_likelihoodGrid[c, r].Value, out double val))
                {
                    _statusLabel.Text = $"Invalid value at row {r + 1}, column {c + 1}.";
                    return;
                }
                likelihoods[r, c] = val;
                rowSum += val;
            }
            // A row is accepted when its sum is within 0.01 of 1. Yes divides every cell by the
            // sum and writes the rounded values back to the grid. For example, a row of 0.5 and
            // 0.6 sums to 1.1 and becomes 0.4545 and 0.5455. No keeps the raw values and leaves
            // them for test.Validate. Cancel stops here without closing the dialog.
            if (Math.Abs(rowSum - 1.0) > 0.01)
            {
                var result = MessageBox.Show(
                    $"Row '{selected.BranchNames[r]}' sums to {rowSum:F4} instead of 1.0.\n\nNormalize automatically?",
                    Text,
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Warning);
                if (result == DialogResult.Yes)
                {
                    for (int c = 0; c < signals; c++)
                    {
                        likelihoods[r, c] /= rowSum;
                        _likelihoodGrid[c, r].Value = Math.Round(likelihoods[r, c], 4);
                    }
                }
                else if (result == DialogResult.Cancel)
                {
                    return;
                }
            }
        }

        // The cost is parsed only with the invariant culture. Thousands separators are allowed, so
        // "1,000" gives 1000. Negative costs are rejected, and zero is allowed.
        if (!double.TryParse(_testCostTextBox.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double cost) ||
            cost < 0)
        {
            _statusLabel.Text = Strings.Get("Dialog.EVII.InvalidCost");
            return;
        }

        var test = new TestSpecification(
            string.IsNullOrWhiteSpace(_testNameTextBox.Text) ? "Test" : _testNameTextBox.Text.Trim(),
            selected.BranchNames,
            signalNames,
            likelihoods,
            cost);

        // An ArgumentException from Validate is shown in the status label and the dialog stays
        // open for corrections. Any other exception type is not caught here.
        try
        {
            test.Validate();
        }
        catch (ArgumentException ex)
        {
            _statusLabel.Text = ex.Message;
            return;
        }

        // The result stores the chance node's name, not its id, together with whether the report
        // should go to a new workbook.
        Result = new EVIIDialogResult(test, selected.ChanceNodeName, _chkNewWorkbook.Checked);
        _accepted = true;
        // The OK button has no DialogResult, so Close is the only way this path ends the dialog.
        // Cancel and the window's close box leave _accepted false.
        Close();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // After DpiHelper.ScaleForDpi, _dpiScaled is set so that the following ResizeFormToGrid
        // applies the same scale to the parts it lays out itself.
        DpiHelper.ScaleForDpi(this);
        _dpiScaled = true;
        ResizeFormToGrid();
        DpiHelper.CenterOnScreen(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Centering again once the form is shown accounts for any size change made after OnLoad.
        DpiHelper.CenterOnScreen(this);
    }

    public static EVIIDialogResult? ShowEVIIDialog(
        DecisionTreeModel model, bool defaultNewWorkbook = true)
    {
        // The dialog is created, shown modally and disposed inside the delegate, and the
        // delegate's value is returned. It is null unless OnCompute accepted the input.
        return DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var dialog = new EVIIDialog(model, defaultNewWorkbook);
            dialog.ShowDialog();
            return dialog._accepted ? dialog.Result : null;
        });
    }

    private Label? _optionsSectionLabel;
    private bool _defaultNewWorkbook;
    private Button? _okBtn;
    private Button? _cancelBtn;

    /// <summary>
    /// Path is used only for the combo text. BranchNames sets the rows of the likelihood matrix in
    /// order, and ChanceNodeName is passed on in the result.
    /// </summary>
    private sealed record ChanceNodeInfo(
        string Path, string ChanceNodeId, string ChanceNodeName, string[] BranchNames);
}
