/*
 * Collects the options for a force-to-outcome analysis in a modal dialog and returns them as a
 * ForceToOutcomeOptions, or null when the dialog is not accepted. Show builds the dialog inside a
 * system-aware DPI context, shows it modally and reads Result only if the OK handler set
 * _accepted. The constructor stacks controls top to bottom with a running y offset, then sizes the
 * client area from the final offset. Choosing a strategy fills the EV box with that strategy's
 * rounded EV, while the "any" entry clears the box and locks the optimality checkbox on. On OK the
 * input is validated, and a failed check keeps the form open.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using MelvaNia.Ui.Resources;
using System.Collections.Generic;
using MelvaNia.Core;

namespace MelvaNia.Ui
{
    public sealed class ForceToOutcomeDialog : DialogBase
    {
        private readonly ComboBox _cboStrategy;
        private readonly TextBox _txtEvThreshold;
        private readonly CheckBox _chkMustBeOptimal;
        private readonly ComboBox _cboMaxParams;
        private readonly CheckBox _chkNewWorkbook;
        private readonly Button _okButton;
        private readonly Button _cancelButton;
        /// <summary>
        /// Combo index i (from 1) maps to entry i - 1 here, because the combo's index 0 is the
        /// added "any strategy" item.
        /// </summary>
        private readonly List<(string Name, double Ev)> _strategies;

        /// <summary>
        /// Set only at the end of a successful OnOkClick; Show checks this rather than ShowDialog's
        /// return value, so closing by Cancel, Esc or the title bar yields null.
        /// </summary>
        private bool _accepted;
        public ForceToOutcomeOptions Result { get; private set; }

        private ForceToOutcomeDialog(DecisionTreeModel model, List<(string, double)> strategies, bool defaultNewWorkbook)
        {
            _strategies = strategies;

            Text = Strings.Get("Dialog.ForceOutcome.Title");
            ShowIcon = false;
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.FromArgb(248, 248, 250);
            HelpPage = "analysis/force-to-outcome.html";

            SuspendLayout();

            // The width must be final here because the Cancel button's x position is computed from
            // ClientSize.Width; only the height is replaced at the end.
            ClientSize = new Size(480, 100); // temporary height, corrected later

            int y = 16;
            int ctrlX = 130;
            int ctrlW = 334;

            // Model name
            Controls.Add(new Label
            {
                Text = Strings.Get("Label.Model"),
                Location = new Point(16, y + 3),
                AutoSize = true,
            });
            var cboModel = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(ctrlX, y),
                Width = ctrlW,
            };
            // Falls back to a fixed name when RootId has no entry in Nodes; the combo holds just
            // this one item.
            string modelName = model.Nodes.TryGetValue(model.RootId, out var rootNode) ? rootNode.Name : "Decision Tree";
            cboModel.Items.Add(modelName);
            cboModel.SelectedIndex = 0;
            Controls.Add(cboModel);
            y += 30;

            // Description
            Controls.Add(new Label
            {
                Text = Strings.Get("Dialog.ForceOutcome.Description"),
                Location = new Point(16, y),
                AutoSize = true,
                ForeColor = Color.FromArgb(100, 100, 110),
            });
            y += 40;

            // ── Target section ──
            AddSectionLabel(Strings.Get("Dialog.ForceOutcome.Target"), 16, y);
            y += 26;

            // Strategy row
            Controls.Add(new Label { Text = Strings.Get("Dialog.ForceOutcome.Strategy"), Location = new Point(16, y + 3), AutoSize = true });
            _cboStrategy = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(ctrlX, y),
                Width = ctrlW,
            };
            _cboStrategy.Items.Add(Strings.Get("Dialog.ForceOutcome.AnyStrategy"));
            foreach (var s in strategies)
                _cboStrategy.Items.Add(s.Item1);
            // With two or more strategies the first real strategy (strategies[0]) is preselected;
            // with zero or one, "any" at index 0 is selected.
            _cboStrategy.SelectedIndex = strategies.Count > 1 ? 1 : 0;
            _cboStrategy.SelectedIndexChanged += OnStrategyChanged;
            Controls.Add(_cboStrategy);
            y += 30;

            // EV threshold row
            Controls.Add(new Label { Text = Strings.Get("Dialog.ForceOutcome.EvThreshold"), Location = new Point(16, y + 3), AutoSize = true });
            _txtEvThreshold = new TextBox
            {
                Location = new Point(ctrlX, y),
                Width = ctrlW,
            };
            Controls.Add(_txtEvThreshold);
            y += 30;

            // Must be optimal
            _chkMustBeOptimal = new CheckBox
            {
                Text = Strings.Get("Dialog.ForceOutcome.MustBeOptimal"),
                Location = new Point(30, y),
                AutoSize = true,
                Checked = true,
            };
            // The checkbox must exist before OnStrategyChanged is invoked just below, since the
            // handler reads and writes it; the handler was attached after SelectedIndex was set,
            // so that explicit call is what first seeds the EV box.
            Controls.Add(_chkMustBeOptimal);
            y += 30;

            // Wire up strategy → EV default
            OnStrategyChanged(this, EventArgs.Empty);

            // ── Recipe section ──
            AddSectionLabel(Strings.Get("Dialog.ForceOutcome.RecipeSettings"), 16, y);
            y += 26;

            // Max params per recipe
            Controls.Add(new Label { Text = Strings.Get("Dialog.ForceOutcome.MaxParams"), Location = new Point(16, y), AutoSize = true });
            _cboMaxParams = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(ctrlX, y),
                Width = 60,
            };
            _cboMaxParams.Items.AddRange(new object[] { "1", "2", "3", "4", "5" });
            // The items are strings, so OnOkClick parses the selected item back to an int.
            _cboMaxParams.SelectedIndex = 2; // default 3
            Controls.Add(_cboMaxParams);
            y += 40;

            // ── Options ──
            AddSectionLabel(Strings.Get("Label.Options"), 16, y);
            y += 26;

            _chkNewWorkbook = new CheckBox
            {
                Text = Strings.Get("Label.PlaceReportInNewWorkbook"),
                Location = new Point(30, y),
                AutoSize = true,
                Checked = defaultNewWorkbook,
            };
            Controls.Add(_chkNewWorkbook);
            y += 34;

            // ── Buttons ──
            _cancelButton = new Button
            {
                Text = Strings.Get("Button.Cancel"),
                Size = new Size(80, 28),
                FlatStyle = FlatStyle.System,
                DialogResult = DialogResult.Cancel,
            };
            // Right-aligned with a 10 px margin: 480 - 80 - 10 = 390, and OK then sits at 390 - 80
            // - 6 = 304.
            _cancelButton.Location = new Point(ClientSize.Width - 80 - 10, y);
            Controls.Add(_cancelButton);

            _okButton = new Button
            {
                Text = Strings.Get("Button.OK"),
                Size = new Size(80, 28),
                FlatStyle = FlatStyle.System,
                DialogResult = DialogResult.OK,
            };
            _okButton.Location = new Point(_cancelButton.Left - 80 - 6, y);
            _okButton.Click += OnOkClick;
            Controls.Add(_okButton);

            AcceptButton = _okButton;
            CancelButton = _cancelButton;
            // Final height is the last row's y plus the 28 px button height and a 12 px bottom
            // margin.
            ClientSize = new Size(480, y + 28 + 12);

            ResumeLayout();
        }

        /// <summary>
        /// Draws a bold section heading at the given position; it does not advance y, so callers
        /// add the spacing themselves.
        /// </summary>
        private void AddSectionLabel(string text, int x, int y)
        {
            Controls.Add(new Label
            {
                Text = text,
                Location = new Point(x, y),
                AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(50, 50, 60),
            });
        }

        private void OnStrategyChanged(object sender, EventArgs e)
        {
            // Index 0 is always the "any strategy" item added first in the constructor.
            bool isAny = _cboStrategy.SelectedIndex == 0;
            _chkMustBeOptimal.Enabled = !isAny;
            if (isAny)
                _chkMustBeOptimal.Checked = true; // irrelevant when any strategy is acceptable
            // The bound check keeps a selection past the list end from indexing _strategies; that
            // case falls to the empty text.
            if (!isAny && _cboStrategy.SelectedIndex - 1 < _strategies.Count)
            {
                // _strategies index = SelectedIndex - 1 (offset by "Any" entry)
                double ev = _strategies[_cboStrategy.SelectedIndex - 1].Ev;
                // Rounded to two decimals and written with the invariant culture, e.g. 12.3456
                // becomes "12.35", so OnOkClick's invariant parse reads it back regardless of the
                // UI culture.
                _txtEvThreshold.Text = Math.Round(ev, 2).ToString("G", System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                _txtEvThreshold.Text = "";
            }
        }

        private void OnOkClick(object sender, EventArgs e)
        {
            bool isAny = _cboStrategy.SelectedIndex == 0;
            string evText = _txtEvThreshold.Text.Trim();

            // When any strategy is acceptable, require EV threshold
            if (isAny && string.IsNullOrEmpty(evText))
            {
                // With "any" selected there is no strategy to aim at, so an EV threshold is the
                // only target and must be given.
                MessageBox.Show(Strings.Get("Dialog.ForceOutcome.SelectTarget"),
                    Strings.Get("Dialog.ForceOutcome.Title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The button has already set the form's result to OK before Click runs; resetting
                // it to None here keeps the modal dialog open for correction.
                DialogResult = DialogResult.None;
                return;
            }

            double? evThreshold = null;
            // An empty box with a specific strategy selected leaves the threshold null.
            if (!string.IsNullOrEmpty(evText))
            {
                // Parsing uses the invariant culture, so "1,234.5" and "1e3" are accepted while a
                // comma decimal such as "12,5" is read as a thousands separator.
                if (!double.TryParse(evText,
                                     System.Globalization.NumberStyles.AllowDecimalPoint
                                     | System.Globalization.NumberStyles.AllowLeadingSign
                                     | System.Globalization.NumberStyles.AllowThousands
                                     | System.Globalization.NumberStyles.AllowExponent
                                     | System.Globalization.NumberStyles.AllowLeadingWhite
                                     | System.Globalization.NumberStyles.AllowTrailingWhite,
                                     System.Globalization.CultureInfo.InvariantCulture,
                                     out double parsed))
                {
                    MessageBox.Show(Strings.Get("Dialog.ForceOutcome.InvalidEV"),
                        Strings.Get("Dialog.ForceOutcome.Title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    DialogResult = DialogResult.None;
                    return;
                }
                evThreshold = parsed;
            }

            // A null name means any strategy is acceptable; otherwise the name comes from the same
            // index offset used in OnStrategyChanged.
            string targetStrategy = isAny ? null : _strategies[_cboStrategy.SelectedIndex - 1].Name;
            // The DropDownList style limits the selection to "1" through "5", so this parse cannot
            // fail.
            var maxParams = int.Parse((string)_cboMaxParams.SelectedItem, System.Globalization.CultureInfo.InvariantCulture);

            Result = new ForceToOutcomeOptions
            {
                TargetStrategyName = targetStrategy,
                EvThreshold = evThreshold,
                MustBeOptimal = _chkMustBeOptimal.Checked,
                MaxParamsPerRecipe = maxParams,
                NewWorkbook = _chkNewWorkbook.Checked,
            };
            // Set last, so a Result is exposed to Show only after every check has passed.
            _accepted = true;
        }

        /// <summary>
        /// Returns null when the user cancels or closes the dialog; defaultNewWorkbook only seeds
        /// the checkbox.
        /// </summary>
        public static ForceToOutcomeOptions Show(DecisionTreeModel model, List<(string Name, double Ev)> strategies, bool defaultNewWorkbook = true)
        {
            return DpiHelper.RunInSystemAwareDpiContext(() =>
            {
                // The dialog is disposed on leaving the lambda, after Result has been read from
                // it.
                using var dlg = new ForceToOutcomeDialog(model, strategies, defaultNewWorkbook);
                dlg.ShowDialog();
                return dlg._accepted ? dlg.Result : null;
            });
        }
    }
}
