/*
 * Builds and runs the setup window for a sensitivity analysis of a decision tree model. The user
 * picks a starting node, one-way or two-way analysis, the inputs to vary and the report options.
 * On OK the choices are copied into the result properties and into a state object that can restore
 * the window later. ShowInputDialog constructs the form, shows it non-modally and pumps messages
 * until it closes. Each input row is an InputEntry held in _entries. The list view shows only the
 * entries the starting-node filter allows, but the X/Y flags, OK enablement and the final
 * selection are all computed from _entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using MelvaNia.Core;
using MelvaNia.Ui.Resources;

namespace MelvaNia.Ui
{
    /// <summary>
    /// Input dialog for the sensitivity analysis feature. Single dialog showing model info,
    /// a list of variable inputs with X/Y designations, and analysis options.
    /// </summary>
    public sealed class SensitivityInputDialog : DialogBase
    {
        // ── Dialog layout constants ──────────────────────────────────────────
        private const int RowHeight = 28;           // standard control row height
        /// <summary>
        /// The left margin is also subtracted from the 600-pixel client width, giving clientW =
        /// 576. That value sets the right edge of the button column and of the combos.
        /// </summary>
        private const int LeftMargin = 24;          // left content margin
        private const int SectionLabelHeight = 22;  // section header label height
        private const int SeparatorGap = 0;
        /// <summary>
        /// This gap is used once, between the bottom of the inputs list and the results header.
        /// </summary>
        private const int ContentGap = 8;           // blank gap between sections

        // ── Input entry associating a SensitivityInput with display info ──

        private sealed class InputEntry
        {
            /// <summary>
            /// When the user edits the row, this is replaced by the edited copy. Its NodeId and
            /// ParameterName together form the key used to detect duplicates.
            /// </summary>
            public SensitivityInput Input;
            /// <summary>
            /// The value is captured when the entry is created and is not refreshed later, not even
            /// after an edit.
            /// </summary>
            public double CurrentValue;
            public string Label;
            /// <summary>
            /// The click handler keeps IsX and IsY from both being set on one entry. When it sets
            /// IsY, it clears IsY on every other entry.
            /// </summary>
            public bool IsX;
            public bool IsY;

            public InputEntry(SensitivityInput input, double currentValue, string label)
            {
                Input = input;
                CurrentValue = currentValue;
                Label = label;
                IsX = false;
                IsY = false;
            }
        }

        // ── Internal state ────────────────────────────────────────────────

        private readonly DecisionTreeModel _model;
        private readonly string _sheetName;
        /// <summary>
        /// Index 0 is one-way and index 1 is two-way. Mode checks compare SelectedIndex with 1,
        /// except OnOK, which compares it with 0.
        /// </summary>
        private readonly ComboBox _analysisTypeCombo;
        private readonly Label _modelLabel;
        private readonly ComboBox _modelCombo;
        private readonly Label _startingNodeLabel;
        private readonly ComboBox _startingNodeCombo;
        /// <summary>
        /// Shows a filtered view of _entries, with each item's Tag holding its InputEntry. The five
        /// columns are X, Y, label, current value and variation. RefreshInputListItem and
        /// GetColumnAtX both index them by position.
        /// </summary>
        private readonly ListView _inputsList;
        private readonly Button _addButton;
        private readonly Button _addCellButton;
        private readonly Button _deleteButton;
        private readonly Button _editButton;
        private readonly CheckBox _chkSensitivityGraph;
        private readonly CheckBox _chkStrategyRegion;
        private readonly CheckBox _chkTornado;
        private readonly CheckBox _chkSpider;
        private readonly CheckBox _chkPercentChange;
        private readonly CheckBox _chkDisplayCalc;
        private readonly CheckBox _chkNewWorkbook;
        private readonly Button _okButton;
        private readonly Button _cancelButton;
        /// <summary>
        /// Holds every input the user has added, including inputs hidden by the starting-node
        /// filter. Its order decides which entry keeps X on a switch to two-way, and it sets the
        /// order of SelectedInputs.
        /// </summary>
        private readonly List<InputEntry> _entries = new List<InputEntry>();

        private int _inputsSectionY;

        // Starting node mapping
        private readonly List<(string NodeId, string DisplayName)> _startingNodeEntries = new List<(string NodeId, string DisplayName)>();

        // All potentially available inputs (computed once)
        private readonly List<SensitivityInput> _allAvailableInputs;
        /// <summary>
        /// Every callback below is optional. With no value resolver, the current value of a cell
        /// input defaults to 0.
        /// </summary>
        private readonly Func<string, double> _cellValueResolver;
        /// <summary>
        /// Returns the text before and after a cell. It is used for label hints in the edit dialog
        /// and to replace address-only labels when state is restored.
        /// </summary>
        private readonly Func<string, (string prev, string next)> _adjacentLabelResolver;
        /// <summary>
        /// Called with a callback that receives each newly selected address, and returns a handle
        /// that is disposed to stop monitoring. Without it, the cell picker falls back to a typed
        /// address.
        /// </summary>
        private readonly Func<Action<string>, IDisposable> _selectionMonitor;
        /// <summary>
        /// Invoked before workbook selection begins; any exception it throws is ignored.
        /// </summary>
        private readonly Action _activateSourceWorkbook;
        /// <summary>
        /// Maps a cell address to the tree node and parameter it holds, or returns null when the
        /// cell is not part of the tree.
        /// </summary>
        private readonly Func<string, (string nodeId, string paramName)?> _cellToTreeParamResolver;
        /// <summary>
        /// Returns true when a cell holds a formula; such cells are refused as cell inputs.
        /// </summary>
        private readonly Func<string, bool> _cellHasFormulaChecker;

        // ── Results ──────────────────────────────────────────────────────

        /// <summary>True if the user confirmed the dialog.</summary>
        public bool Confirmed { get; private set; }

        /// <summary>The selected inputs for the analysis. For two-way analysis, contains exactly 2.</summary>
        public List<SensitivityInput> SelectedInputs { get; private set; } = new List<SensitivityInput>();

        /// <summary>The analysis type: "OneWay" or "TwoWay".</summary>
        public string AnalysisType { get; private set; } = "OneWay";

        /// <summary>Output options for the analysis report.</summary>
        public SensitivityOutputOptions OutputOptions { get; private set; } = new SensitivityOutputOptions(true, true, true, true, true, false, false, true);

        /// <summary>Dialog state capturing all user selections for dialog recall.</summary>
        public SensitivityDialogState DialogState { get; private set; }

        /// <summary>The selected starting node ID, or null for the full tree.</summary>
        public string SelectedStartingNodeId { get; private set; }



        // ── Show (static) ───────────────────────────────────────────────

        /// <summary>
        /// Shows the sensitivity analysis input dialog and returns the result.
        /// Returns null if the user cancelled.
        /// </summary>
        public static SensitivityInputDialog ShowInputDialog(
            DecisionTreeModel model,
            string sheetName = null,
            IWin32Window owner = null,
            Func<string, double> cellValueResolver = null,
            Func<string, (string prev, string next)> adjacentLabelResolver = null,
            Func<Action<string>, IDisposable> selectionMonitor = null,
            Func<string, (string nodeId, string paramName)?> cellToTreeParamResolver = null,
            SensitivityDialogState previousState = null,
            Action activateSourceWorkbook = null,
            Func<string, bool> cellHasFormulaChecker = null)
        {
            // Construction and the message loop both run inside DpiHelper's system-aware DPI
            // context. Whatever that call returns is the method's result.
            return DpiHelper.RunInSystemAwareDpiContext(() =>
            {
                using (var dlg = new SensitivityInputDialog(model, sheetName,
                    cellValueResolver, adjacentLabelResolver, selectionMonitor,
                    cellToTreeParamResolver, previousState, activateSourceWorkbook, cellHasFormulaChecker))
                {
                    // Non-modal shows — required for RefEdit mode support from the task pane.
                    bool formClosed = false;
                    // FormClosed fires for OK, Cancel, Escape and the title-bar close alike, so
                    // the loop below ends on any of them.
                    dlg.FormClosed += (_, _) => formClosed = true;
                    dlg.Show(owner);
                    // Show does not block, so this loop pumps messages with DoEvents and sleeps 10
                    // ms per pass until the form closes. The caller gets a blocking call while the
                    // dialog itself stays non-modal.
                    while (!formClosed)
                    {
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }
                    // Confirmed is set only by OnOK, and only when at least one input was
                    // selected. Any other way of closing yields null.
                    return dlg.Confirmed ? dlg : null;
                }
            });
        }



        // ── Constructor ─────────────────────────────────────────────────

        public SensitivityInputDialog(
            DecisionTreeModel model,
            string sheetName = null,
            Func<string, double> cellValueResolver = null,
            Func<string, (string prev, string next)> adjacentLabelResolver = null,
            Func<Action<string>, IDisposable> selectionMonitor = null,
            Func<string, (string nodeId, string paramName)?> cellToTreeParamResolver = null,
            SensitivityDialogState previousState = null,
            Action activateSourceWorkbook = null,
            Func<string, bool> cellHasFormulaChecker = null)
        {
            // Only the model is required; every callback and the previous state may be null.
            _model = model ?? throw new ArgumentNullException(nameof(model));
            _sheetName = sheetName;
            _cellValueResolver = cellValueResolver;
            _adjacentLabelResolver = adjacentLabelResolver;
            _selectionMonitor = selectionMonitor;
            _cellHasFormulaChecker = cellHasFormulaChecker;
            _cellToTreeParamResolver = cellToTreeParamResolver;
            _activateSourceWorkbook = activateSourceWorkbook;
            HelpPage = "analysis/sensitivity-analysis.html";

            Text = Strings.Get("Dialog.Sensitivity.Title");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            ShowInTaskbar = true;  // Show in Windows taskbar when focused, independent of Excel
            // This is the starting size only. The height is recomputed from the final y once
            // layout is done.
            ClientSize = new Size(600, 700);
            MinimumSize = new Size(600, 660);

            var font = new Font("Segoe UI", 9f);
            var boldFont = new Font("Segoe UI", 9f, FontStyle.Bold);
            var sectionFont = new Font("Segoe UI", 10f, FontStyle.Bold);
            Font = font;

            // y is the running top coordinate: each block places its controls at y and then
            // advances it. Reordering blocks therefore moves everything below them.
            int y = 16;
            int clientW = ClientSize.Width - LeftMargin;

            // Model info
            const int FieldLabelX = 24;
            const int FieldComboX = 180;
            // With clientW = 576, the combos span 576 - 180 = 396 pixels, starting at x 180.
            int fieldComboW = clientW - FieldComboX;

            _fieldLabelX = FieldLabelX;
            _fieldComboX = FieldComboX;
            _fieldComboW = fieldComboW;
            _contentWidth = clientW - LeftMargin;

            // Each field label is placed 3 pixels below the top of the combo on the same row.
            _modelLabel = new Label
            {
                Text = Strings.Get("Label.Model"),
                Location = new Point(_fieldLabelX, y + 3),
                AutoSize = true,
                Font = font
            };
            Controls.Add(_modelLabel);

            _modelCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(_fieldComboX, y),
                Width = _fieldComboW,
                Font = font
            };
            // Fills the combo with its single entry, the model name, before the combo is added to
            // the form.
            PopulateModelCombo();
            Controls.Add(_modelCombo);
            y += RowHeight;

            // Starting node combo — stacked below Model
            _startingNodeLabel = new Label
            {
                Text = Strings.Get("Label.StartingNode"),
                Location = new Point(_fieldLabelX, y + 3),
                AutoSize = true,
                Font = font
            };
            Controls.Add(_startingNodeLabel);

            _startingNodeCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(_fieldComboX, y),
                Width = _fieldComboW,
                Font = font
            };
            // SelectedIndex is set inside PopulateStartingNodeCombo before the handler below is
            // attached. No filtering runs here, while _inputsList is still unassigned.
            PopulateStartingNodeCombo();
            _startingNodeCombo.SelectedIndexChanged += (_, _) => OnStartingNodeChanged();
            Controls.Add(_startingNodeCombo);
            y += RowHeight;

            // Analysis type dropdown
            var typeLabel = new Label
            {
                Text = Strings.Get("Dialog.Sensitivity.AnalysisType"),
                Location = new Point(_fieldLabelX, y + 3),
                AutoSize = true,
                Font = font
            };
            Controls.Add(typeLabel);

            _analysisTypeCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(_fieldComboX, y),
                Width = 260,
                Font = font
            };
            _analysisTypeCombo.Items.Add(Strings.Get("Dialog.Sensitivity.OneWay"));
            _analysisTypeCombo.Items.Add(Strings.Get("Dialog.Sensitivity.TwoWay"));
            // Set before the SelectedIndexChanged handler is attached, because
            // OnAnalysisTypeChanged touches checkboxes and the OK button that do not exist yet.
            _analysisTypeCombo.SelectedIndex = 0;
            _analysisTypeCombo.SelectedIndexChanged += (_, _) => OnAnalysisTypeChanged();
            Controls.Add(_analysisTypeCombo);
            y += RowHeight;

            // Description label
            var descLabel = new Label
            {
                Text = Strings.Get("Dialog.Sensitivity.Description"),
                Location = new Point(LeftMargin, y),
                AutoSize = true,
                ForeColor = Color.FromArgb(100, 100, 110),
                Font = font
            };
            Controls.Add(descLabel);
            // The description takes a fixed 36-pixel block rather than a measured height.
            y += 36;

            // ── Inputs section ──
            _inputsSectionY = y;

            // Advances y past the header by RowHeight + 2 = 30 pixels.
            AddSectionHeader(Strings.Get("Dialog.Sensitivity.Inputs"), sectionFont, ref y);

            // Layout: ListView on the left, normal-sized buttons on the right
            const int BtnW = 110;
            const int BtnGap = 8;
            // Worked layout: btnX = 576 - 110 = 466 and listW = 466 - 24 - 8 = 434. The list fills
            // the space to the left of the button column, with an 8-pixel gap.
            int btnX = clientW - BtnW;
            int listW = btnX - LeftMargin - BtnGap;
            int listH = 150; // compact: shows ~5 items without scrolling

            _inputsList = new ListView
            {
                Location = new Point(LeftMargin, y),
                Size = new Size(listW, listH),
                View = View.Details,
                CheckBoxes = false,
                FullRowSelect = true,
                GridLines = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Font = font
            };
            // These widths are provisional. AdjustColumnWidths resizes all five columns on load so
            // they share the list's real width.
            _inputsList.Columns.Add("X", 22);
            _inputsList.Columns.Add("Y", 22);
            _inputsList.Columns.Add(Strings.Get("Dialog.Sensitivity.ColName"), 140);
            _inputsList.Columns.Add(Strings.Get("Dialog.Sensitivity.ColCurrent"), 60);
            _inputsList.Columns.Add(Strings.Get("Dialog.Sensitivity.ColVariation"), 100);

            // A single click toggles the X/Y flags; a double click opens the row's editor.
            _inputsList.MouseClick += OnInputsListMouseClick;
            _inputsList.DoubleClick += (_, _) => EditSelectedInput();
            Controls.Add(_inputsList);

            // Action buttons
            const int BtnH = 24;
            const int BtnGap2 = 4;

            // The four buttons stack at y, y + 28, y + 56 and y + 84, each 24 pixels high with a
            // 4-pixel gap.
            _addButton = new Button
            {
                Text = Strings.Get("Button.Add"),
                Location = new Point(btnX, y),
                Width = BtnW,
                Height = BtnH,
                Font = font
            };
            _addButton.Click += (_, _) => AddNewInput();
            Controls.Add(_addButton);

            _addCellButton = new Button
            {
                Text = Strings.Get("Button.AddCell"),
                Location = new Point(btnX, y + BtnH + BtnGap2),
                Width = BtnW,
                Height = BtnH,
                Font = font
            };
            _addCellButton.Click += (_, _) => AddCellInput();
            Controls.Add(_addCellButton);

            _editButton = new Button
            {
                Text = Strings.Get("Button.Edit"),
                Location = new Point(btnX, y + (BtnH + BtnGap2) * 2),
                Width = BtnW,
                Height = BtnH,
                Font = font
            };
            _editButton.Click += (_, _) => EditSelectedInput();
            Controls.Add(_editButton);

            _deleteButton = new Button
            {
                Text = Strings.Get("Button.Delete"),
                Location = new Point(btnX, y + (BtnH + BtnGap2) * 3),
                Width = BtnW,
                Height = BtnH,
                Font = font
            };
            _deleteButton.Click += (_, _) => DeleteSelectedInput();
            Controls.Add(_deleteButton);

            var tt = new ToolTip { AutoPopDelay = 5000, InitialDelay = 400, ReshowDelay = 200 };
            tt.SetToolTip(_addButton, "Add tree variables to the analysis");
            tt.SetToolTip(_addCellButton, "Add a spreadsheet cell to the analysis");
            tt.SetToolTip(_editButton, "Edit the selected input's settings");
            tt.SetToolTip(_deleteButton, "Remove the selected input from the analysis");
            // Moves y past the 150-pixel list plus ContentGap. The 108-pixel button stack fits
            // inside the list height, so it does not affect y.
            y += listH + ContentGap;

            // ── Results section ──
            AddSectionHeader(Strings.Get("Label.IncludeResults"), sectionFont, ref y);

            // Each checkbox row advances y by 24 pixels, the value of LeftMargin.
            const int CheckHeight = LeftMargin; // checkboxes use default height
            // Tornado, spider and strategy region start checked and the sensitivity graph starts
            // unchecked. RestoreFromState may override all four.
            _chkTornado = new CheckBox
            {
                Text = Strings.Get("Dialog.Sensitivity.TornadoGraph"),
                Checked = true,
                Location = new Point(LeftMargin, y),
                AutoSize = true,
                Font = font
            };
            y += CheckHeight;

            _chkSpider = new CheckBox
            {
                Text = Strings.Get("Dialog.Sensitivity.SpiderGraph"),
                Checked = true,
                Location = new Point(LeftMargin, y),
                AutoSize = true,
                Font = font
            };
            y += CheckHeight;

            _chkStrategyRegion = new CheckBox
            {
                Text = Strings.Get("Dialog.Sensitivity.StrategyRegion"),
                Checked = true,
                Location = new Point(LeftMargin, y),
                AutoSize = true,
                Font = font
            };
            y += CheckHeight;

            _chkSensitivityGraph = new CheckBox
            {
                Text = Strings.Get("Dialog.Sensitivity.SensitivityGraph"),
                Checked = false,
                Location = new Point(LeftMargin, y),
                AutoSize = true,
                Font = font
            };
            // After the last checkbox, y advances by RowHeight instead of CheckHeight, leaving 4
            // extra pixels before the next header.
            Controls.AddRange(new Control[] { _chkTornado, _chkSpider, _chkStrategyRegion, _chkSensitivityGraph });
            y += RowHeight;

            // ── Options section ──
            AddSectionHeader(Strings.Get("Label.Options"), sectionFont, ref y);

            // Percent change and display calculation start unchecked and new workbook starts
            // checked. OnOK stores display calculation inverted, as the suppress-screen-updating
            // option.
            _chkPercentChange = new CheckBox
            {
                Text = Strings.Get("Dialog.Sensitivity.PctChange"),
                Checked = false,
                Location = new Point(LeftMargin, y),
                AutoSize = true,
                Font = font
            };
            y += LeftMargin;

            _chkDisplayCalc = new CheckBox
            {
                Text = Strings.Get("Dialog.Sensitivity.DisplayCalc"),
                Checked = false,
                Location = new Point(LeftMargin, y),
                AutoSize = true,
                Font = font
            };
            y += LeftMargin;

            _chkNewWorkbook = new CheckBox
            {
                Text = Strings.Get("Label.PlaceReportInNewWorkbook"),
                Checked = true,
                Location = new Point(LeftMargin, y),
                AutoSize = true,
                Font = font
            };
            Controls.AddRange(new Control[] { _chkPercentChange, _chkDisplayCalc, _chkNewWorkbook });
            y += 32;

            // OK / Cancel buttons
            _cancelButton = new Button
            {
                Text = Strings.Get("Button.Cancel"),
                Size = new Size(80, RowHeight),
                Font = font,
                UseVisualStyleBackColor = true
            };
            // Right-aligned with a 10-pixel margin: x = 600 - 80 - 10 = 510. OK sits 6 pixels to
            // its left, at 424.
            _cancelButton.Location = new Point(ClientSize.Width - 80 - 10, y);
            _cancelButton.Click += (_, _) => Close();

            _okButton = new Button
            {
                Text = Strings.Get("Button.OK"),
                Size = new Size(80, RowHeight),
                Font = font,
                UseVisualStyleBackColor = true
            };
            _okButton.Location = new Point(_cancelButton.Left - 80 - 6, y);
            // Handlers run in the order they were attached, so OnOK fills the result properties
            // before the second handler closes the form.
            _okButton.Click += OnOK;
            _okButton.Click += (_, _) => Close();
            // Enter triggers OK and Escape triggers Cancel. Cancel only closes the form, which
            // leaves Confirmed false.
            AcceptButton = _okButton;
            CancelButton = _cancelButton;
            Controls.Add(_okButton);
            Controls.Add(_cancelButton);

            // Resizes the height to fit the OK/Cancel row plus a 12-pixel bottom margin; the width
            // stays 600.
            ClientSize = new Size(ClientSize.Width, y + RowHeight + 12);

            // Sensitivity inputs list — lists ALL inputs, filtered by starting node combo
            _allAvailableInputs = SensitivityAnalyzer.GetAllInputs(_model, 0.1, 10);

            // _allAvailableInputs must already be assigned here, because restoring adds list rows
            // and UpdateAddButtonState reads it.
            if (previousState != null)
                RestoreFromState(previousState);

            // Both are recomputed after restoring so the Add and OK buttons reflect any restored
            // entries.
            UpdateAddButtonState();
            UpdateStatus();
        }

        // ── Fields ────────────────────────────────────────────────────────

        private int _fieldLabelX;
        private int _fieldComboX;
        private int _fieldComboW;
        private int _contentWidth;

        #region UI Building

        /// <summary>
        /// Places a bold header at the current y and advances the caller's y by RowHeight + 2. That
        /// is why y is passed by reference.
        /// </summary>
        private void AddSectionHeader(string text, Font sectionFont, ref int y)
        {
            var lbl = new Label
            {
                Text = text,
                Location = new Point(LeftMargin, y),
                AutoSize = true,
                Font = sectionFont,
                ForeColor = Color.FromArgb(50, 50, 60)
            };
            Controls.Add(lbl);
            y += RowHeight + 2;
        }

        private void PopulateModelCombo()
        {
            // The combo always holds exactly one item: the root node's name, or the fallback when
            // RootId has no node.
            _modelCombo.Items.Clear();
            // Show model name from the root node, or a generic fallback
            string name = _model.Nodes.TryGetValue(_model.RootId, out var rn) ? rn.Name : "Decision Tree";
            _modelCombo.Items.Add(name);
            _modelCombo.SelectedIndex = 0;
        }

        private void PopulateStartingNodeCombo()
        {
            // _startingNodeEntries and the combo stay aligned with an offset of one. Combo index 0
            // is the entire model and combo index i is _startingNodeEntries[i - 1].
            // OnStartingNodeChanged, AddNewInput and OnOK all rely on this mapping.
            _startingNodeEntries.Clear();
            _startingNodeCombo.Items.Clear();
            _startingNodeCombo.Items.Add(Strings.Get("Label.EntireModel"));

            var visited = new HashSet<string>(StringComparer.Ordinal);
            // The walk starts at the root, so nodes not reachable from RootId never appear as
            // starting nodes.
            CollectNonTerminalNodes(_model.RootId, visited);

            foreach (var (_, displayName) in _startingNodeEntries)
                _startingNodeCombo.Items.Add(displayName);

            _startingNodeCombo.SelectedIndex = 0;
        }

        private void CollectNonTerminalNodes(string nodeId, HashSet<string> visited)
        {
            // The visited set is checked first, so a node reachable from several parents, or
            // through a cycle, is listed and walked only once.
            if (!visited.Add(nodeId))
                return;

            // An id with no node in the model is skipped, and nothing beyond it is reached from
            // this path.
            if (!_model.Nodes.TryGetValue(nodeId, out var node))
                return;

            // The walk is depth-first pre-order: each node is listed before its children, so the
            // dropdown follows the tree from the root down. Terminal nodes are never listed.
            bool isTerminal = node is TerminalNodeDefinition;
            if (!isTerminal)
            {
                _startingNodeEntries.Add((nodeId, node.Name));
            }

            // Only decision options and chance branches are followed; any other node type ends the
            // walk at that node.
            if (node is DecisionNodeDefinition dn)
            {
                foreach (var option in dn.Options)
                    CollectNonTerminalNodes(option.ChildId, visited);
            }
            else if (node is ChanceNodeDefinition cn)
            {
                foreach (var branch in cn.Branches)
                    CollectNonTerminalNodes(branch.ChildId, visited);
            }
        }

        private void PopulateInputs()
        {
            // Populate all potential inputs
            var allInputs = SensitivityAnalyzer.GetAllInputs(_model, 0.1, 10);

            foreach (var input in allInputs)
            {
                string name = input.NodeId;
                double currentValue = 0;

                if (_model.Nodes.TryGetValue(input.NodeId, out var node))
                {
                    name = node.Name;

                    if (input.ParameterName == "value" && node is TerminalNodeDefinition tn)
                    {
                        currentValue = tn.Value;
                    }
                    else if (input.ParameterName.StartsWith("probability:") && node is ChanceNodeDefinition cn)
                    {
                        string branchName = input.ParameterName.Substring("probability:".Length);
                        var branch = cn.Branches.FirstOrDefault(b => b.Name == branchName);
                        if (branch != null)
                            currentValue = branch.Probability;
                    }
                    else if ((input.ParameterName.StartsWith("value:") || input.ParameterName.StartsWith("cost:")))
                    {
                        int colonIdx = input.ParameterName.IndexOf(':');
                        string branchName = input.ParameterName.Substring(colonIdx + 1);

                        if (node is ChanceNodeDefinition cnValue)
                        {
                            var branch = cnValue.Branches.FirstOrDefault(b => b.Name == branchName);
                            if (branch != null)
                                currentValue = branch.Value;
                        }
                        else if (node is DecisionNodeDefinition dnValue)
                        {
                            var option = dnValue.Options.FirstOrDefault(o => o.Name == branchName);
                            if (option != null)
                                currentValue = option.Value;
                        }
                    }
                }

                string label = FormatVariableLabel(name, input.ParameterName);
                string variation = FormatVariation(input, currentValue);

                var entry = new InputEntry(input, currentValue, label)
                {
                    IsX = true  // Default: select all in ONE_WAY mode
                };
                _entries.Add(entry);
                AddInputListItem(entry);
            }
        }

        /// <summary>
        /// Builds a row whose cells match the five columns and stores the entry in Tag. The item is
        /// returned so AddNewInput can select it.
        /// </summary>
        private ListViewItem AddInputListItem(InputEntry entry)
        {
            var item = new ListViewItem(entry.IsX ? "X" : "")
            {
                Tag = entry
            };
            item.SubItems.Add(entry.IsY ? "Y" : "");
            item.SubItems.Add(entry.Label);
            item.SubItems.Add(FormatCurrentValue(entry.CurrentValue));
            item.SubItems.Add(FormatVariation(entry.Input, entry.CurrentValue));
            _inputsList.Items.Add(item);
            return item;
        }

        // ── Inline editing for X/Y columns ───────────────────────────

        private void OnInputsListMouseClick(object? sender, MouseEventArgs e)
        {
            // Only clicks on a row count; clicks on empty list space are ignored.
            var hitTest = _inputsList.HitTest(e.X, e.Y);
            if (hitTest.Item == null) return;

            // The column is found by summing column widths from the left edge (see GetColumnAtX).
            // Anything beyond the X and Y columns is ignored.
            int subIndex = GetColumnAtX(e.X);
            if (subIndex < 0 || subIndex > 1) return;  // Only X and Y columns are interactive

            var entry = (InputEntry)hitTest.Item.Tag;
            // In one-way mode a click on the Y column changes no flag, but the rows are still
            // refreshed.
            bool isTwoWay = _analysisTypeCombo.SelectedIndex == 1;

            // X toggles freely in both modes, so several rows can hold X in two-way mode.
            // UpdateStatus keeps OK disabled until exactly one X and one Y remain.
            if (subIndex == 0)
            {
                // Toggle X flag
                entry.IsX = !entry.IsX;
                if (entry.IsX && entry.IsY)
                    entry.IsY = false;  // Can't be both
            }
            else if (subIndex == 1 && isTwoWay)
            {
                // Toggle Y flag — set exclusively in two-way mode
                if (!entry.IsY)
                {
                    // Clear Y on all entries, set on this one
                    foreach (var other in _entries)
                        other.IsY = false;
                    // Example: rows A(Y) and B(X), then a click on B's Y cell: A loses Y, and B
                    // gains Y and loses X.
                    entry.IsY = true;
                    if (entry.IsX)
                        entry.IsX = false;
                }
                else
                {
                    // Clicking the row that already holds Y clears it, leaving no Y and OK
                    // disabled in two-way mode.
                    entry.IsY = false;
                }
            }

            // Refresh all list items to reflect changed flags
            foreach (ListViewItem item in _inputsList.Items)
                RefreshInputListItem(item);
            // OK enablement is recomputed after every toggle.
            UpdateStatus();
        }

        private int GetColumnAtX(int x)
        {
            // Example with widths 25, 25, 183, 68 and 129: x = 30 falls in column 1 (Y), and x =
            // 500 lies beyond the 430-pixel total and returns -1.
            int accumulated = 0;
            for (int i = 0; i < _inputsList.Columns.Count; i++)
            {
                accumulated += _inputsList.Columns[i].Width;
                if (x < accumulated) return i;
            }
            return -1;
        }

        // ── Analysis type handling ───────────────────────────────────

        private void OnAnalysisTypeChanged()
        {
            // Switching mode rewrites the flags of every entry, including entries hidden by the
            // starting-node filter.
            bool isTwoWay = _analysisTypeCombo.SelectedIndex == 1;

            // Graphs not available in two-way mode
            _chkSensitivityGraph.Enabled = !isTwoWay;
            // Only Enabled changes here. The Checked values remain, and OnOK still passes them
            // into the output options.
            _chkStrategyRegion.Enabled = !isTwoWay;
            _chkTornado.Enabled = !isTwoWay;
            _chkSpider.Enabled = !isTwoWay;

            // If switching to two-way, limit X to 1
            if (isTwoWay)
            {
                // Keeps the first X in _entries order and clears every other X and every Y.
                // Example: A(X), B(X), C(X) becomes A(X) alone, so OK stays disabled until a Y is
                // chosen.
                bool foundX = false;
                foreach (var entry in _entries)
                {
                    if (entry.IsX && !foundX)
                    {
                        foundX = true;
                    }
                    else
                    {
                        entry.IsX = false;
                    }
                    entry.IsY = false;
                }
            }
            else
            {
                // Switching back to one-way: select all
                foreach (var entry in _entries)
                {
                    // Every entry becomes X, and the earlier selection is discarded.
                    entry.IsX = true;
                    entry.IsY = false;
                }
            }

            // Refresh all items in place (no clear/re-add to avoid listbox gaps)
            foreach (ListViewItem item in _inputsList.Items)
                RefreshInputListItem(item);
            UpdateStatus();
        }

        private void RefreshInputListItem(ListViewItem item)
        {
            // Rows without an InputEntry tag are left unchanged. Sub-item indices 0 to 4 must
            // match the column order set up in the constructor.
            if (!(item.Tag is InputEntry entry)) return;
            item.SubItems[0].Text = entry.IsX ? "X" : "";
            item.SubItems[1].Text = entry.IsY ? "Y" : "";
            item.SubItems[2].Text = entry.Label;
            item.SubItems[3].Text = FormatCurrentValue(entry.CurrentValue);
            item.SubItems[4].Text = FormatVariation(entry.Input, entry.CurrentValue);
        }

        private void OnStartingNodeChanged()
        {
            // Combo index 0, or an index beyond the entries, means the entire model and leaves
            // startingNodeId null.
            string startingNodeId = null;
            int comboIndex = _startingNodeCombo.SelectedIndex;
            if (comboIndex > 0 && comboIndex - 1 < _startingNodeEntries.Count)
                startingNodeId = _startingNodeEntries[comboIndex - 1].NodeId;

            HashSet<string> allowedNodeIds;
            if (startingNodeId != null)
            {
                allowedNodeIds = new HashSet<string>(StringComparer.Ordinal);
                // The subtree includes the starting node itself and its terminal descendants, so
                // their value inputs stay visible.
                CollectSubtreeNodeIds(startingNodeId, allowedNodeIds);
            }
            else
            {
                // With no starting node, every node id in the model is allowed. Cell inputs with
                // an empty NodeId are shown whatever the starting node.
                allowedNodeIds = new HashSet<string>(_model.Nodes.Keys, StringComparer.Ordinal);
            }

            // Rebuild list view to show only filtered entries
            _inputsList.Items.Clear();
            // The list is cleared and rebuilt from _entries. Entries filtered out stay in _entries
            // with their flags, so they still count toward OK and still go into SelectedInputs.
            foreach (var entry in _entries)
            {
                if (allowedNodeIds.Contains(entry.Input.NodeId)
                    || (string.IsNullOrEmpty(entry.Input.NodeId) && !string.IsNullOrEmpty(entry.Input.CellAddress)))
                    AddInputListItem(entry);
            }

            UpdateAddButtonState();
            UpdateStatus();
        }

        #endregion

        /// <summary>Adjust column widths after the form has been shown (needs actual ClientSize).</summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            AdjustColumnWidths();
        }

        private void AdjustColumnWidths()
        {
            // Uses the list's client width. Nothing is resized if the list has no width yet or has
            // fewer than five columns.
            int totalWidth = _inputsList.ClientSize.Width;
            if (totalWidth <= 0 || _inputsList.Columns.Count < 5) return;

            int xW = (int)(totalWidth * 0.06);
            int yW = (int)(totalWidth * 0.06);
            int curW = (int)(totalWidth * 0.16);
            int varW = (int)(totalWidth * 0.30);
            // The label column takes the remainder, so the widths always add up to the client
            // width. Example for 430: 25 + 25 + 68 + 129 = 247, leaving 183 for the label.
            int labelW = totalWidth - xW - yW - curW - varW;

            _inputsList.Columns[0].Width = xW;
            _inputsList.Columns[1].Width = yW;
            _inputsList.Columns[2].Width = labelW;
            _inputsList.Columns[3].Width = curW;
            _inputsList.Columns[4].Width = varW;
        }

        private void UpdateStatus()
        {
            // Flags are counted across all of _entries, not just the visible rows.
            bool isTwoWay = _analysisTypeCombo.SelectedIndex == 1;
            int xCount = 0, yCount = 0;
            foreach (var entry in _entries)
            {
                if (entry.IsX) xCount++;
                if (entry.IsY) yCount++;
            }

            // Enable OK when inputs are selected
            _okButton.Enabled = isTwoWay ? (xCount == 1 && yCount == 1) : (xCount > 0);
        }

        private void DeleteSelectedInput()
        {
            // Acts on the first selected row only.
            if (_inputsList.SelectedItems.Count == 0) return;
            var selected = _inputsList.SelectedItems[0];
            var entry = (InputEntry)selected.Tag;
            // The entry is removed from both _entries and the list. A removed tree input becomes
            // eligible for Add again, hence the Add button refresh.
            _entries.Remove(entry);
            _inputsList.Items.Remove(selected);
            UpdateAddButtonState();
            UpdateStatus();
        }

        private void EditSelectedInput()
        {
            if (_inputsList.SelectedItems.Count == 0) return;
            var selected = _inputsList.SelectedItems[0];
            var entry = (InputEntry)selected.Tag;

            // Build cell hints for the spreadsheet highlight feature
            string[] hints = null;
            // Hints are built only for cell-based inputs. Example: prev "Cost" and next "Total"
            // give [Cost, address, Total]. When next equals prev, it is added only once, at the
            // front.
            if (!string.IsNullOrEmpty(entry.Input.CellAddress))
            {
                var candidates = new List<string> { entry.Input.CellAddress };
                if (_adjacentLabelResolver != null)
                {
                    var (prev, next) = _adjacentLabelResolver(entry.Input.CellAddress);
                    if (prev != null) candidates.Insert(0, prev);
                    if (next != null && next != prev) candidates.Add(next);
                }
                hints = candidates.ToArray();
            }

            // Returns null when the edit is cancelled, in which case the entry is left untouched.
            var edited = SensitivityInputDefinitionDialog.EditInput(
                entry.Input, entry.Label, entry.CurrentValue, this, hints);
            if (edited != null)
            {
                // The edited input replaces the old one. The label changes only if the editor
                // returned one, and CurrentValue is kept.
                entry.Input = edited;
                if (edited.Label != null)
                    entry.Label = edited.Label;
                RefreshInputListItem(selected);
            }
        }

        // ── State recall ────────────────────────────────────────────

        private void RestoreFromState(SensitivityDialogState state)
        {
            // When the saved type is two-way, this fires OnAnalysisTypeChanged. _entries is still
            // empty at that point, so only the graph checkboxes' enablement changes.
            _analysisTypeCombo.SelectedIndex = state.AnalysisType == "TwoWay" ? 1 : 0;

            _chkSensitivityGraph.Checked = state.OutputOptions.IncludeSensitivityGraphs;
            _chkStrategyRegion.Checked = state.OutputOptions.IncludeStrategyRegions;
            _chkTornado.Checked = state.OutputOptions.IncludeTornado;
            _chkSpider.Checked = state.OutputOptions.IncludeSpider;

            _chkPercentChange.Checked = state.OutputOptions.ReportAsPercentChange;
            _chkNewWorkbook.Checked = state.OutputOptions.PlaceReportInNewWorkbook;
            // Display calculation is stored as the inverse of SuppressScreenUpdating.
            _chkDisplayCalc.Checked = !state.OutputOptions.SuppressScreenUpdating;

            foreach (var previousInput in state.Inputs)
            {
                // A label that is only an address, such as "B5" or "$C$12", is replaced by the
                // text before the cell, or by the text after it when there is none. Any other
                // label is kept.
                string label = previousInput.Label;
                // Restore adjacent-cell label for cell-based inputs whose label is an address
                if (!string.IsNullOrEmpty(previousInput.Input.CellAddress)
                    && IsCellAddressLabel(label)
                    && _adjacentLabelResolver != null)
                {
                    var (prev, next) = _adjacentLabelResolver(previousInput.Input.CellAddress);
                    if (prev != null)
                        label = prev;
                    else if (next != null)
                        label = next;
                }

                // Flags are restored exactly as saved, without being checked against the analysis
                // type.
                var entry = new InputEntry(previousInput.Input, previousInput.CurrentValue, label)
                {
                    IsX = previousInput.IsX,
                    IsY = previousInput.IsY
                };
                _entries.Add(entry);
                AddInputListItem(entry);
            }
        }

        private void OnOK(object? sender, EventArgs e)
        {
            // Cleared first so the results reflect only this confirmation.
            SelectedInputs.Clear();
            AnalysisType = _analysisTypeCombo.SelectedIndex == 0 ? "OneWay" : "TwoWay";

            // Starting node from combo
            int comboIndex = _startingNodeCombo.SelectedIndex;
            // Uses the same offset-of-one mapping as the filter, so combo index 0 gives null for
            // the entire model.
            SelectedStartingNodeId = (comboIndex > 0 && comboIndex - 1 < _startingNodeEntries.Count)
                ? _startingNodeEntries[comboIndex - 1].NodeId : null;

            // Checkbox order: sensitivity graph, strategy region, tornado, spider, the fixed
            // data-table flag, percent change, new workbook, then display calculation inverted.
            // Disabled checkboxes still contribute their Checked state.
            OutputOptions = new SensitivityOutputOptions(
                _chkSensitivityGraph.Checked,
                _chkStrategyRegion.Checked,
                _chkTornado.Checked,
                _chkSpider.Checked,
                true,  // data table always included so users can diagnose issues
                _chkPercentChange.Checked,
                _chkNewWorkbook.Checked,
                !_chkDisplayCalc.Checked);

            // Collect X and Y flagged inputs
            bool isTwoWay = AnalysisType == "TwoWay";
            // X inputs are added first, in _entries order, including entries hidden by the
            // starting-node filter.
            foreach (var entry in _entries)
            {
                if (entry.IsX)
                    SelectedInputs.Add(EnsureLabel(entry));
            }
            // Only the first Y is taken. With OK enabled in two-way mode there is exactly one X
            // and one Y, so SelectedInputs is [X, Y] in that order.
            if (isTwoWay)
            {
                foreach (var entry in _entries)
                {
                    if (entry.IsY)
                    {
                        SelectedInputs.Add(EnsureLabel(entry));
                        break;
                    }
                }
            }

            // Stays false when nothing is flagged, and ShowInputDialog then returns null.
            Confirmed = SelectedInputs.Count > 0;

            // Capture dialog state for recall
            var inputEntries = _entries.Select(entry => new SensitivityInputEntry(
                entry.Input, entry.CurrentValue, entry.Label, entry.IsX, entry.IsY)).ToList();
            // The saved state holds every entry with its raw input, label and flags, plus the
            // analysis type and options. The starting node is not part of it.
            DialogState = new SensitivityDialogState(inputEntries, AnalysisType, OutputOptions);
        }

        /// <summary>
        /// Recursively collects all node IDs reachable from the given node (including the node itself).
        /// </summary>
        private void CollectSubtreeNodeIds(string nodeId, HashSet<string> result)
        {
            // The id is added before it is looked up, so an id missing from the model still ends
            // up in the set. The check also stops repeated visits through shared children.
            if (!result.Add(nodeId)) return; // already visited
            if (!_model.Nodes.TryGetValue(nodeId, out var node)) return;

            // Terminal nodes and other node types are added but not descended into.
            if (node is DecisionNodeDefinition dn)
            {
                foreach (var option in dn.Options)
                    CollectSubtreeNodeIds(option.ChildId, result);
            }
            else if (node is ChanceNodeDefinition cn)
            {
                foreach (var branch in cn.Branches)
                    CollectSubtreeNodeIds(branch.ChildId, result);
            }
        }

        // ── Add input (filtered to subtree, multi-select) ────────────

        private void AddNewInput()
        {
            // Inputs are identified by "NodeId|ParameterName". A cell input not mapped to the tree
            // has both parts empty, giving "|", which matches no tree input.
            var alreadyAdded = new HashSet<string>(_entries.Select(e => e.Input.NodeId + "|" + e.Input.ParameterName), StringComparer.Ordinal);

            // Scope additions to the starting node subtree
            HashSet<string> allowedNodeIds = null;
            // With a starting node chosen, only inputs inside its subtree are offered. Index 0
            // leaves allowedNodeIds null, and everything is offered.
            int comboIndex = _startingNodeCombo.SelectedIndex;
            if (comboIndex > 0 && comboIndex - 1 < _startingNodeEntries.Count)
            {
                allowedNodeIds = new HashSet<string>(StringComparer.Ordinal);
                CollectSubtreeNodeIds(_startingNodeEntries[comboIndex - 1].NodeId, allowedNodeIds);
            }

            var availableItems = new List<PickerItem>();
            foreach (var input in _allAvailableInputs)
            {
                string key = input.NodeId + "|" + input.ParameterName;
                if (alreadyAdded.Contains(key)) continue;

                if (allowedNodeIds != null && !allowedNodeIds.Contains(input.NodeId))
                    continue;

                string name = _model.Nodes.TryGetValue(input.NodeId, out var node)
                    ? node.Name : input.NodeId;
                string label = FormatVariableLabel(name, input.ParameterName);
                // The current value is read from the model each time the picker is offered.
                double current = SensitivityAnalyzer.GetCurrentValue(_model, input.NodeId, input.ParameterName);
                availableItems.Add(new PickerItem(input, label, current));
            }

            // The same message appears whether everything was already added or the subtree filter
            // excluded the remaining inputs.
            if (availableItems.Count == 0)
            {
                MessageBox.Show("All available variables have already been added.", "MelvaNia",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var selected = ShowVariablePicker(availableItems);
            // Null or empty means the picker was cancelled.
            if (selected == null || selected.Count == 0) return;

            bool isTwoWay = _analysisTypeCombo.SelectedIndex == 1;
            ListViewItem lastAdded = null;
            foreach (var item in selected)
            {
                // Re-evaluated for each item. In two-way mode only the first added item gets X,
                // and only if no entry had one; in one-way mode every item gets X. Example: adding
                // three items in two-way mode with no existing X gives X, none, none.
                bool alreadyHasX = _entries.Any(e => e.IsX);
                var newEntry = new InputEntry(item.Input, item.CurrentValue, item.Label)
                {
                    IsX = !isTwoWay || !alreadyHasX
                };
                _entries.Add(newEntry);
                lastAdded = AddInputListItem(newEntry);
            }
            UpdateAddButtonState();
            UpdateStatus();

            // If only one was selected, auto-open edit dialog so user can customize
            if (selected.Count == 1 && lastAdded != null)
            {
                // A single addition is selected and opened in the editor. Cancelling that editor
                // keeps the entry as added.
                _inputsList.SelectedItems.Clear();
                lastAdded.Selected = true;
                EditSelectedInput();
            }
        }

        // ─── Multi-select variable picker ──────────────────────────────

        private List<PickerItem> ShowVariablePicker(List<PickerItem> items)
        {
            // Runs a modal form under the system-aware DPI context. Returns the chosen items, or
            // null when cancelled.
            return DpiHelper.RunInSystemAwareDpiContext(() =>
            {
                const int PadX = 12, PadY = 12;
                const int PickerW = 320;
                const int ListH = 260;
                const int SelectAllW = 80;
                int BtnH = RowHeight;
                List<PickerItem> result = null;

                using (var picker = new Form())
                {
                    picker.Text = Strings.Get("Dialog.Sensitivity.SelectVariables");
                    picker.FormBorderStyle = FormBorderStyle.FixedDialog;
                    picker.MaximizeBox = false;
                    picker.MinimizeBox = false;
                    picker.ShowInTaskbar = false;
                    picker.StartPosition = FormStartPosition.Manual;
                    picker.AutoScaleMode = AutoScaleMode.None;

                    // Layout: the list spans y 12 to 272 and the buttons sit at y 282, so the
                    // client area is 344 by 322.
                    int listY = PadY;
                    int btnY = PadY + ListH + 10;

                    // MultiExtended allows Shift and Ctrl selection of several variables. Each
                    // item shows its Label through PickerItem.ToString.
                    var listBox = new ListBox
                    {
                        Location = new Point(PadX, listY),
                        Size = new Size(PickerW, ListH),
                        IntegralHeight = false,
                        SelectionMode = SelectionMode.MultiExtended
                    };
                    foreach (var item in items)
                        listBox.Items.Add(item);

                    var selectAllBtn = new Button
                    {
                        Text = Strings.Get("Dialog.Sensitivity.SelectAll"),
                        Location = new Point(PadX, btnY),
                        Width = SelectAllW,
                        Height = BtnH
                    };
                    // SetSelected raises SelectedIndexChanged, so Select All also enables OK.
                    selectAllBtn.Click += (_, _) =>
                    {
                        for (int i = 0; i < listBox.Items.Count; i++)
                            listBox.SetSelected(i, true);
                    };

                    var okBtn = new Button
                    {
                        Text = "OK",
                        DialogResult = DialogResult.OK,
                        Width = SelectAllW,
                        Height = BtnH,
                        Enabled = false
                    };
                    // OK sits at x 12 + 320 - 160 - 8 = 164 and Cancel at 252, both right-aligned
                    // to the list.
                    okBtn.Location = new Point(PadX + PickerW - SelectAllW * 2 - 8, btnY);

                    var cancelBtn = new Button
                    {
                        Text = Strings.Get("Button.Cancel"),
                        DialogResult = DialogResult.Cancel,
                        Width = SelectAllW,
                        Height = BtnH,
                    };
                    cancelBtn.Location = new Point(PadX + PickerW - SelectAllW, btnY);

                    listBox.SelectedIndexChanged += (_, _) => okBtn.Enabled = listBox.SelectedItems.Count > 0;
                    // Double-clicking with a selection accepts it directly, as if OK were pressed.
                    listBox.DoubleClick += (_, _) =>
                    {
                        if (listBox.SelectedItems.Count > 0)
                        {
                            result = listBox.SelectedItems.Cast<PickerItem>().ToList();
                            picker.DialogResult = DialogResult.OK;
                            picker.Close();
                        }
                    };

                    picker.AcceptButton = okBtn;
                    picker.CancelButton = cancelBtn;

                    picker.Controls.AddRange(new Control[] { listBox, selectAllBtn, okBtn, cancelBtn });
                    picker.ClientSize = new Size(PadX + PickerW + PadX, btnY + BtnH + PadY);

                    // Scaled after layout with AutoScaleMode off, so DpiHelper alone adjusts the
                    // pixel sizes; the form is then centered.
                    DpiHelper.ScaleForDpi(picker);
                    DpiHelper.CenterOnScreen(picker);

                    // The result is read again from the list, which also covers the double-click
                    // path.
                    if (picker.ShowDialog(this) == DialogResult.OK && listBox.SelectedItems.Count > 0)
                        result = listBox.SelectedItems.Cast<PickerItem>().ToList();

                    return result;
                }
            });
        }

        /// <summary>
        /// Pairs an input with its display label and model value for the picker; ToString supplies
        /// the list text.
        /// </summary>
        private sealed class PickerItem
        {
            public readonly SensitivityInput Input;
            public readonly string Label;
            public readonly double CurrentValue;

            public PickerItem(SensitivityInput input, string label, double currentValue)
            {
                Input = input;
                Label = label;
                CurrentValue = currentValue;
            }

            public override string ToString() => Label;
        }

        // ── Add cell input (external spreadsheet cell variation) ───────────

        /// <summary>
        /// Adds a spreadsheet cell as a varied input, allowing users to run sensitivity
        /// analysis on arbitrary cells outside the decision tree.
        /// </summary>
        private void AddCellInput()
        {
            // Null means the user cancelled the cell picker.
            string cellAddress = ShowCellReferenceDialog();
            if (cellAddress == null) return;

            // Auto-map to tree parameter if the cell is already in the tree
            var treeParam = _cellToTreeParamResolver?.Invoke(cellAddress);
            // Without a resolver, or for a cell outside the tree, the input gets an empty node and
            // parameter, which makes it a pure cell input.
            string nodeId = treeParam?.nodeId ?? "";
            string paramName = treeParam?.paramName ?? "";

            // Reject node name cells — they can't be varied or persisted
            if (paramName == "name")
            {
                MessageBox.Show(
                    "Cell " + cellAddress + " is a node name cell, not a parameter.\nSelect a value, probability, or branch value cell instead.",
                    "MelvaNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Reject formula cells — they cannot be varied
            if (_cellHasFormulaChecker != null)
            {
                // Any exception from the checker is swallowed, and the cell is accepted.
                try
                {
                    if (_cellHasFormulaChecker(cellAddress))
                    {
                        MessageBox.Show(
                            "Cell " + cellAddress + " contains a formula and cannot be varied.\n" +
                            "Sensitivity analysis can only vary cells with constant values.\n" +
                            "Select a cell that contains a number, not a formula.",
                            "MelvaNia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
                catch { /* formula check failed — proceed without validation */ }
            }

            // Check for duplicate — if mapped to tree param, check node+param; otherwise check cell address
            bool alreadyExists;
            // Tree-mapped cells are compared by node and parameter, so a tree variable already
            // added through Add is refused. Other cells are compared by address ignoring case, so
            // "b5" matches "B5".
            if (!string.IsNullOrEmpty(nodeId))
                alreadyExists = _entries.Any(e => e.Input.NodeId == nodeId && e.Input.ParameterName == paramName);
            else
                alreadyExists = _entries.Any(e => string.Equals(e.Input.CellAddress, cellAddress, StringComparison.OrdinalIgnoreCase));

            if (alreadyExists)
            {
                MessageBox.Show("Cell " + cellAddress + " has already been added.", "MelvaNia",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Defaults are -25% to +25% in 11 steps, shown as "-25% to +25% (11 steps)". The label
            // is left null so the editor, or the fallback below, decides it.
            var sensitivityInput = new SensitivityInput(
                NodeId: nodeId,
                ParameterName: paramName,
                MinValue: -25,
                MaxValue: 25,
                Steps: 11,
                Method: VariationMethod.PercentChange,
                Label: null,
                CellAddress: cellAddress
            );

            // Zero when no value resolver was supplied.
            double currentValue = _cellValueResolver?.Invoke(cellAddress) ?? 0;

            // Build candidate hints: adjacent cell(s) for highlight in the split label editor
            var hints = new List<string> { cellAddress };
            if (_adjacentLabelResolver != null)
            {
                // Hint order is previous text, address, next text, then "prev / next" when both
                // exist and differ. Example: "Price" and "USD" give [Price, address, USD, Price /
                // USD].
                var (prev, next) = _adjacentLabelResolver(cellAddress);
                if (prev != null) hints.Insert(0, prev);
                if (next != null && next != prev) hints.Add(next);
                // Also add the raw combined string
                if (prev != null && next != null && next != prev)
                    hints.Add(prev + " / " + next);
            }

            var editedInput = SensitivityInputDefinitionDialog.EditInput(
                sensitivityInput, cellAddress, currentValue, this,
                hints.ToArray());
            // Cancelling the editor adds nothing.
            if (editedInput == null) return;

            // Falls back to the address when the editor leaves the label null.
            string label = editedInput.Label ?? cellAddress;
            bool isTwoWay = _analysisTypeCombo.SelectedIndex == 1;
            bool hasAnyX = _entries.Any(e => e.IsX);
            // Same X rule as AddNewInput: X in one-way mode, and in two-way mode only when no
            // entry has X yet.
            var newEntry = new InputEntry(editedInput, currentValue, label)
            {
                IsX = !isTwoWay || !hasAnyX
            };
            _entries.Add(newEntry);
            AddInputListItem(newEntry);
            UpdateAddButtonState();
            UpdateStatus();
        }

        // ─── Cell reference picker ──────────────────────────────────────

        /// <summary>
        /// Shows a cell reference picker. Uses RefEdit-style approach when SelectionMonitor
        /// is available (user selects in workbook, then clicks OK); otherwise falls back
        /// to typing the cell address manually.
        /// </summary>
        private string ShowCellReferenceDialog()
        {
            // Without a selection monitor, the typed-address fallback is used.
            if (_selectionMonitor == null)
                return ShowCellReferenceDialogFallback();

            return ShowRefEditPicker(Strings.Get("Dialog.Sensitivity.SelectCellToVary"));
        }

        /// <summary>
        /// Cell picker with a multi-line instruction. Reusable for any RefEdit-style pick.
        /// </summary>
        private string ShowRefEditPicker(string instructionText)
        {
            // Runs a non-modal, topmost picker while this dialog is hidden, so the user can select
            // a cell in the workbook. Returns the chosen address, or null, once the picker closes.
            string result = null;
            bool formClosed = false;
            // Captured before Hide, so the picker is centered on the screen this dialog was on.
            var screen = Screen.FromControl(this);

            var refEdit = new Form
            {
                Text = "MelvaNia",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = true,
                TopMost = true,
                ShowIcon = false,
                StartPosition = FormStartPosition.Manual,
                AutoScaleMode = AutoScaleMode.None
            };
            var font = new Font("Segoe UI", 9f);
            refEdit.Font = font;

            const int PadX = 12, PadY = 12;
            const int ControlW = 260, BtnW = 75, BtnH = 26;
            var instructionLabel = new Label
            {
                Text = instructionText,
                Location = new Point(PadX, PadY),
                AutoSize = true,
                Font = font
            };
            int textBoxY = PadY + 20;
            var textBox = new TextBox
            {
                Location = new Point(PadX, textBoxY),
                Width = ControlW,
                Font = font
            };
            int okBtnY = textBoxY + RowHeight;
            var okBtn = new Button
            {
                Text = "OK",
                Width = BtnW,
                Height = BtnH,
                Location = new Point(PadX + ControlW - BtnW * 2 - 8, okBtnY),
                Enabled = false
            };
            okBtn.Click += (_, _) =>
            {
                // Strip leading '=' added to the displayed address
                string addr = textBox.Text.Trim();
                // The displayed text carries a leading "=", e.g. "=B5", which is removed to give
                // "B5". Blank text leaves the result null.
                if (addr.StartsWith("=")) addr = addr.Substring(1).Trim();
                if (!string.IsNullOrWhiteSpace(addr))
                    result = addr;
                refEdit.Close();
            };
            var cancelBtn = new Button
            {
                Text = Strings.Get("Button.Cancel"),
                Width = BtnW,
                Height = BtnH,
                Location = new Point(PadX + ControlW - BtnW, okBtnY)
            };
            cancelBtn.Click += (_, _) =>
            {
                result = null;
                refEdit.Close();
            };

            // OK is enabled only while the box holds non-blank text, whether typed or filled in by
            // the monitor.
            textBox.TextChanged += (_, _) => okBtn.Enabled = !string.IsNullOrWhiteSpace(textBox.Text);

            refEdit.KeyPreview = true;
            // KeyPreview lets the form see Escape and Enter before the text box. Enter accepts
            // only while OK is enabled, and strips "=" the same way the OK button does.
            refEdit.KeyDown += (_, args) =>
            {
                if (args.KeyCode == Keys.Escape) { result = null; refEdit.Close(); args.Handled = true; }
                else if (args.KeyCode == Keys.Enter && okBtn.Enabled)
                {
                    string addr = textBox.Text.Trim();
                    if (addr.StartsWith("=")) addr = addr.Substring(1).Trim();
                    if (!string.IsNullOrWhiteSpace(addr)) result = addr;
                    refEdit.Close(); args.Handled = true;
                }
            };

            refEdit.Controls.AddRange(new Control[] { instructionLabel, textBox, okBtn, cancelBtn });
            refEdit.ClientSize = new Size(PadX + ControlW + PadX, okBtnY + BtnH + PadY);

            refEdit.AutoScaleMode = AutoScaleMode.None;
            // Scaling is deferred to Load, which runs during Show before the picker is positioned.
            refEdit.Load += (_, _) => DpiHelper.ScaleForDpi(refEdit);

            // Hide this dialog so the workbook is free for selection.
            Hide();
            // This dialog is hidden before the source workbook is activated; the finally block
            // shows it again.
            try { _activateSourceWorkbook?.Invoke(); }
            catch { }

            // The callback may arrive off the UI thread, so the text box is updated through
            // BeginInvoke when required. Updates after the picker closes or is disposed are
            // dropped.
            var monitorHandle = _selectionMonitor!(address =>
            {
                if (refEdit.IsDisposed || formClosed) return;
                string display = "=" + address;
                if (refEdit.InvokeRequired)
                    refEdit.BeginInvoke(new Action(() => textBox.Text = display));
                else
                    textBox.Text = display;
            });

            // The loop below waits on this flag; Escape, OK, Cancel and the title-bar close all
            // set it.
            refEdit.FormClosed += (_, _) => formClosed = true;

            try
            {
                refEdit.Show();
                // Centered in the working area after Show, once Load has scaled the form. Each
                // offset is kept at zero or more, so the top-left corner stays inside the working
                // area.
                var wa = screen.WorkingArea;
                refEdit.Location = new Point(
                    wa.Left + Math.Max(0, (wa.Width - refEdit.Width) / 2),
                    wa.Top + Math.Max(0, (wa.Height - refEdit.Height) / 2));
                refEdit.BringToFront();
                refEdit.Activate();
                // Same DoEvents loop as ShowInputDialog, blocking this method while the picker
                // stays non-modal.
                while (!formClosed)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
            }
            finally
            {
                // Stops monitoring, disposes the picker and brings this dialog back, even if the
                // loop throws.
                monitorHandle?.Dispose();
                refEdit.Dispose();
                Show();
                Activate();
            }

            return result;
        }

        /// <summary>
        /// Fallback picker: user manually types the cell address into a text box.
        /// Used when SelectionMonitor is not available.
        /// </summary>
        private string ShowCellReferenceDialogFallback()
        {
            // Modal text-box picker. The typed text is trimmed and returned without the "="
            // stripping the workbook picker does, or null when cancelled or blank.
            return DpiHelper.RunInSystemAwareDpiContext(() =>
            {
                string result = null;
                using (var picker = new Form())
                {
                    picker.Text = "MelvaNia - Select Cell";
                    picker.FormBorderStyle = FormBorderStyle.FixedDialog;
                    picker.MaximizeBox = false;
                    picker.MinimizeBox = false;
                    picker.ShowInTaskbar = false;
                    picker.StartPosition = FormStartPosition.Manual;
                    picker.AutoScaleMode = AutoScaleMode.None;

                    var font = new Font("Segoe UI", 8.25f);
                    picker.Font = font;

                    // Layout: label at y 15, box at x 92 and y 12, buttons at y 42. OK sits at x
                    // 134 and Cancel at 217, in a client area of 304 by 80.
                    const int PadX = 12;
                    const int LabelY = PadX + 3;
                    const int TextBoxW = 200;
                    const int BtnY = PadX + 30;
                    const int BtnW = 75, BtnH = 26;

                    var label = new Label
                    {
                        Text = "Cell to vary:",
                        Location = new Point(PadX, LabelY),
                        AutoSize = true,
                        Font = font
                    };
                    var textBox = new TextBox
                    {
                        Location = new Point(PadX + 80, PadX),
                        Width = TextBoxW,
                        Font = font
                    };
                    var okBtn = new Button
                    {
                        Text = "OK",
                        DialogResult = DialogResult.OK,
                        Width = BtnW,
                        Height = BtnH,
                        Location = new Point(PadX + 80 + TextBoxW - BtnW * 2 - 8, BtnY),
                        Enabled = false
                    };
                    var cancelBtn = new Button
                    {
                        Text = Strings.Get("Button.Cancel"),
                        DialogResult = DialogResult.Cancel,
                        Width = BtnW,
                        Height = BtnH,
                        Location = new Point(PadX + 80 + TextBoxW - BtnW, BtnY)
                    };

                    textBox.TextChanged += (_, _) => okBtn.Enabled = !string.IsNullOrWhiteSpace(textBox.Text);

                    picker.AcceptButton = okBtn;
                    picker.CancelButton = cancelBtn;
                    picker.Controls.AddRange(new Control[] { label, textBox, okBtn, cancelBtn });
                    picker.ClientSize = new Size(PadX + 80 + TextBoxW + PadX, BtnY + BtnH + PadX);

                    DpiHelper.ScaleForDpi(picker);
                    DpiHelper.CenterOnScreen(picker);

                    if (picker.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(textBox.Text))
                        result = textBox.Text.Trim();

                    return result;
                }
            });
        }

        /// <summary>
        /// Lets the user pick the starting node by selecting a tree cell in the workbook,
        /// using the same RefEdit-style picker, then selects that node in the dropdown.
        /// </summary>
        private void PickStartingNodeFromSheet()
        {
            // Cell-picker plumbing is required; otherwise we can only show the dropdown path.
            if (_selectionMonitor == null || _cellToTreeParamResolver == null)
            {
                MessageBox.Show(
                    "Cell picker is not available.\nUse the dropdown to select a starting node.",
                    "MelvaNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Reuse the same RefEdit-style picker as the "Add cell" flow.
            string cellAddress = ShowRefEditPicker("Select a node in the tree.");
            if (cellAddress == null) return;

            // Map cell → tree node
            var treeParam = _cellToTreeParamResolver(cellAddress);
            string nodeId = treeParam?.nodeId;
            if (nodeId == null)
            {
                MessageBox.Show(
                    "The selected cell is not part of the decision tree.\n" +
                    "Please click on a tree node cell.",
                    "MelvaNia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Find matching entry in the dropdown and select it
            int entryIdx = _startingNodeEntries.FindIndex(e => e.NodeId == nodeId);
            if (entryIdx >= 0)
            {
                _startingNodeCombo.SelectedIndex = entryIdx + 1; // +1 for "Entire Model" at index 0
                return;
            }

            // Node exists in tree but isn't a decision or chance node.
            string nodeName = _model.Nodes.TryGetValue(nodeId, out var node) ? node.Name : nodeId;
            MessageBox.Show(
                $"Node '{nodeName}' cannot be used as a starting node.\n" +
                "Starting nodes must be decision or chance nodes.",
                "MelvaNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void UpdateAddButtonState()
        {
            // The Add button stays enabled while at least one precomputed tree input is not yet in
            // _entries, using the same "NodeId|ParameterName" key as AddNewInput. Unlike
            // AddNewInput, it ignores the starting-node subtree.
            var alreadyAdded = new HashSet<string>(
                _entries.Select(e => e.Input.NodeId + "|" + e.Input.ParameterName),
                StringComparer.Ordinal);

            _addButton.Enabled = _allAvailableInputs.Any(input =>
                !alreadyAdded.Contains(input.NodeId + "|" + input.ParameterName));
        }

        /// <summary>
        /// Format current value for display, with scientific notation for very small values.
        /// </summary>
        private static string FormatCurrentValue(double value)
        {
            // Scientific notation for non-zero values < 0.0001
            if (Math.Abs(value) < 0.0001 && value != 0)
                return value.ToString("E2");
            else
                return value.ToString("G6");
        }

        /// <summary>
        /// Format the variation range for display. For percent method, shows "+X% to -Y% (N steps)".
        /// For others, shows "MinStr to MaxStr (N steps)".
        /// </summary>
        private static string FormatVariation(SensitivityInput input, double currentValue)
        {
            // Percent ranges use a sign-aware format: -25 gives "-25%", 12.5 gives "+12.5%" and 0
            // gives "0%".
            if (input.Method == VariationMethod.PercentChange)
            {
                string minStr = $"{input.MinValue:+0.#;-0.#;0}%";
                string maxStr = $"{input.MaxValue:+0.#;-0.#;0}%";
                return $"{minStr} to {maxStr} ({input.Steps} steps)";
            }
            else if (input.Method == VariationMethod.ActualChange)
            {
                // Actual changes get "+" only when positive, with up to four significant digits: 5
                // gives "+5" and -2.5 gives "-2.5".
                string minStr = (input.MinValue > 0 ? "+" : "") + input.MinValue.ToString("G4");
                string maxStr = (input.MaxValue > 0 ? "+" : "") + input.MaxValue.ToString("G4");
                return $"{minStr} to {maxStr} ({input.Steps} steps)";
            }
            else
            {
                // Other methods show absolute bounds through FormatCurrentValue: G6 normally, and
                // E2 for non-zero magnitudes below 0.0001. For example, 1234.5678 gives "1234.57"
                // and 0.00005 gives "5.00E-005".
                string minStr = FormatCurrentValue(input.MinValue);
                string maxStr = FormatCurrentValue(input.MaxValue);
                return $"{minStr} to {maxStr} ({input.Steps} steps)";
            }
        }

        /// <summary>
        /// Format the variable name with parameter type suffix: "Name (Value)", "Name / Branch (Value)",
        /// "Name / Branch (Probability)".
        /// </summary>
        internal static string FormatVariableLabel(string nodeName, string parameterName)
        {
            // Examples: "value" gives "Launch (Value)", "probability:High" gives "Market / High
            // (Probability)" and "cost:Build" gives "Market / Build (Value)". An unknown prefix
            // such as "foo:bar" gives "Market / foo:bar".
            if (parameterName == "value")
                return nodeName + " (Value)";

            // Splits at the first colon, so a branch name that itself contains colons is kept
            // whole.
            int colonIdx = parameterName.IndexOf(':');
            if (colonIdx >= 0)
            {
                string paramType = parameterName.Substring(0, colonIdx);
                string branchName = parameterName.Substring(colonIdx + 1);
                string typeLabel = paramType switch
                {
                    "probability" => "Probability",
                    "value" or "cost" => "Value",
                    _ => null
                };
                if (typeLabel == null)
                    return nodeName + " / " + parameterName;
                return nodeName + " / " + branchName + " (" + typeLabel + ")";
            }

            return nodeName + " / " + parameterName;
        }

        /// <summary>Copy the entry's label onto its input when the label is not blank.</summary>
        private static SensitivityInput EnsureLabel(InputEntry entry)
        {
            // Returns a record copy with the label set; a blank label returns the input unchanged.
            // Only OnOK uses this, so labels reach SelectedInputs, while the saved state keeps
            // input and label apart.
            if (!string.IsNullOrWhiteSpace(entry.Label))
                return entry.Input with { Label = entry.Label };
            return entry.Input;
        }

        /// <summary>Returns true if the string looks like a cell address (e.g., "B5", "$C$12").</summary>
        private static bool IsCellAddressLabel(string s)
        {
            // Matches one to three uppercase letters followed by digits, with an optional "$"
            // before each part. "B5", "AB12" and "$C$12" match; "b5", "Sheet1!B5" and "B5:C6" do
            // not.
            return s != null && System.Text.RegularExpressions.Regex.IsMatch(s, @"^\$?[A-Z]{1,3}\$?\d+$");
        }
    }
}
