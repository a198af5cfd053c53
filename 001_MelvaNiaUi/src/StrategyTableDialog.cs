/*
 * Asks whether a strategy-table report should go to a new workbook, and shows the model name in a
 * one-item drop-down. The constructor lays out controls along a running y cursor and sizes the
 * window to fit them. OnLoad scales the form for DPI and centres it, and OnShown centres it again.
 * ShowStrategyTableDialog shows the form inside a DPI-context call and disposes it. It returns a
 * result holding the check-box state only when OK was clicked, otherwise null. The title-bar help
 * button and F1 open the same help page.
 */
using MelvaNia.Ui.Common;
using MelvaNia.Ui.Resources;

namespace MelvaNia.Ui;

/// <summary>
/// Carries the check-box state out of ShowStrategyTableDialog, after the dialog itself has been
/// disposed.
/// </summary>
public sealed class StrategyTableDialogResult
{
    public bool PlaceInNewWorkbook { get; }

    public StrategyTableDialogResult(bool placeInNewWorkbook)
    {
        PlaceInNewWorkbook = placeInNewWorkbook;
    }
}

public sealed class StrategyTableDialog : Form
{
    private readonly ComboBox _modelCombo;
    private readonly CheckBox _chkNewWorkbook;

    public bool Accepted { get; private set; }

    public StrategyTableDialog(string modelName, bool defaultNewWorkbook)
    {
        // Automatic scaling is off; sizing for DPI is done instead by DpiHelper.ScaleForDpi in
        // OnLoad.
        AutoScaleMode = AutoScaleMode.None;
        Text = Strings.Get("Dialog.StrategyTable.Title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.Manual;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        HelpButton = true;
        // Setting Cancel to true stops the default help-cursor mode, so the click only opens the
        // page.
        HelpButtonClicked += (_, args) => { args.Cancel = true; HelpLauncher.Open("analysis/strategy-table.html"); };
        HelpLinkHelper.AttachTo(this, "analysis/strategy-table.html");
        HandleCreated += (_, _) => DpiHelper.SetExcelAsOwner(this);
        // KeyPreview lets the form see F1 before the focused control does; Handled stops the key
        // from going any further.
        KeyPreview = true;
        KeyDown += (_, args) =>
        {
            if (args.KeyCode == Keys.F1)
            {
                args.Handled = true;
                HelpLauncher.Open("analysis/strategy-table.html");
            }
        };

        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(480, 200);
        BackColor = Color.FromArgb(248, 248, 250);

        int y = 16;

        AddLabel(Strings.Get("Label.Model"), 24, y + 3);
        _modelCombo = new ComboBox
        {
            Location = new Point(180, y),
            Width = ClientSize.Width - 180 - 24,
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "Model",
        };
        // The list has one item, so the selection is fixed at index 0; the combo's value is never
        // read back.
        _modelCombo.Items.Add(modelName);
        _modelCombo.SelectedIndex = 0;
        Controls.Add(_modelCombo);
        y += _modelCombo.Height + 4;

        // Description
        var desc = new Label
        {
            Text = Strings.Get("Dialog.StrategyTable.Description"),
            Location = new Point(24, y),
            AutoSize = true,
            ForeColor = Color.FromArgb(100, 100, 110),
        };
        Controls.Add(desc);
        // The next section starts 20 px below the description's measured preferred height.
        y += desc.GetPreferredSize(Size.Empty).Height + 20;

        AddSectionLabel(Strings.Get("Label.Options"), 24, y);
        y += 22;

        _chkNewWorkbook = new CheckBox
        {
            Text = Strings.Get("Label.PlaceReportInNewWorkbook"),
            Checked = defaultNewWorkbook,
            Location = new Point(24, y),
            AutoSize = true,
            AccessibleName = "Place Report in New Workbook",
        };
        Controls.Add(_chkNewWorkbook);
        // Cancel's x is 480 - 80 - 10 = 390, and OK's x is 390 - 80 - 6 = 304.
        y += _chkNewWorkbook.Height + 20;

        // Buttons
        var btnCancel = new Button { Text = Strings.Get("Button.Cancel"), DialogResult = DialogResult.Cancel, Size = new Size(80, 28), FlatStyle = FlatStyle.System };
        btnCancel.Location = new Point(ClientSize.Width - 80 - 10, y);
        var btnOk = new Button { Text = Strings.Get("Button.OK"), Size = new Size(80, 28), FlatStyle = FlatStyle.System };
        btnOk.Location = new Point(btnCancel.Left - 80 - 6, y);
        btnOk.Click += OnOk;
        Controls.Add(btnOk);
        Controls.Add(btnCancel);
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        // The height is recomputed to the button row's bottom (y + 28) plus a 12 px margin.
        ClientSize = new Size(ClientSize.Width, y + 28 + 12);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        DpiHelper.ScaleForDpi(this);
        // Centring runs here after scaling, and again in OnShown once the form is visible.
        DpiHelper.CenterOnScreen(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        DpiHelper.CenterOnScreen(this);
    }

    private void OnOk(object? sender, EventArgs e)
    {
        // Accepted separates OK from Cancel or close; the Cancel button closes the form only
        // through its DialogResult.
        Accepted = true;
        Close();
    }

    /// <summary>
    /// Read after ShowDialog returns and before the using statement disposes the dialog.
    /// </summary>
    public bool PlaceInNewWorkbook => _chkNewWorkbook.Checked;

    public static StrategyTableDialogResult? ShowStrategyTableDialog(string modelName, bool defaultNewWorkbook)
    {
        return DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var dlg = new StrategyTableDialog(modelName, defaultNewWorkbook);
            dlg.ShowDialog();
            return dlg.Accepted ? new StrategyTableDialogResult(dlg.PlaceInNewWorkbook) : null;
        });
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
}
