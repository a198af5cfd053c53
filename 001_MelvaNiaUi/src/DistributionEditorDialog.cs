/*
 * Lets the user pick one of four distributions, enter one or two parameters, and get an Excel
 * formula that samples it from RAND(), together with the distribution's mean. Each change of type
 * or parameter text reruns Compute through UpdatePreview, which enables OK only for valid input
 * and shows the formula. UpdateLabels sets _hasParam2, which Compute reads to decide whether the
 * second box is parsed, so it has to run before the preview. OK runs Compute again, and ShowEditor
 * returns its result or null.
 */
using System.Globalization;
using MelvaNia.Ui.Resources;

namespace MelvaNia.Ui;

/// <summary>
/// Builds a cell formula that draws from a distribution with Excel's own functions (a fresh
/// sample on each recalculation) and reports the distribution's mean.
/// </summary>
public sealed class DistributionEditorDialog : DialogBase
{
    private readonly ComboBox _distCombo;
    private readonly Label _param1Label, _param2Label;
    private readonly TextBox _param1Box, _param2Box;
    private readonly Label _preview;
    private readonly Button _okButton;
    /// <summary>
    /// False for the one-parameter case (Exponential); the second box is then hidden and not
    /// parsed, so b stays 0.
    /// </summary>
    private bool _hasParam2;

    public DistributionEditorResult? Result { get; private set; }

    public DistributionEditorDialog()
    {
        Text = Strings.Get("Dialog.Distribution.Title");
        HelpPage = "tree/distributions.html";
        ShowIcon = false;
        Font = new Font("Segoe UI", 9f);
        SuspendLayout();

        const int fieldX = 160;
        int y = 16;
        Controls.Add(new Label { Text = Strings.Get("Dialog.Distribution.Type"), Location = new Point(16, y + 3), AutoSize = true });
        _distCombo = new ComboBox { Location = new Point(fieldX, y), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Distribution" };
        // The order must match the switches in Compute and UpdateLabels.
        _distCombo.Items.AddRange([
            Strings.Get("Dialog.Distribution.Normal"), Strings.Get("Dialog.Distribution.Lognormal"),
            Strings.Get("Dialog.Distribution.Uniform"), Strings.Get("Dialog.Distribution.Exponential")]);
        Controls.Add(_distCombo);
        y += 34;

        _param1Label = new Label { Location = new Point(16, y + 3), AutoSize = true };
        // The default texts give an initial Normal preview with mean 100 and standard deviation
        // 10.
        _param1Box = new TextBox { Location = new Point(fieldX, y), Width = 120, Text = "100", AccessibleName = "Parameter 1" };
        y += 30;
        _param2Label = new Label { Location = new Point(16, y + 3), AutoSize = true };
        _param2Box = new TextBox { Location = new Point(fieldX, y), Width = 120, Text = "10", AccessibleName = "Parameter 2" };
        y += 36;
        Controls.AddRange([_param1Label, _param1Box, _param2Label, _param2Box]);

        _preview = new Label { Location = new Point(16, y), Size = new Size(360, 40), ForeColor = Color.FromArgb(80, 80, 90) };
        Controls.Add(_preview);
        y += 48;

        var cancelButton = new Button { Text = Strings.Get("Button.Cancel"), DialogResult = DialogResult.Cancel, Size = new Size(80, 28), Location = new Point(296, y) };
        // OK has no DialogResult of its own, so the dialog closes only when Compute returns a
        // result.
        _okButton = new Button { Text = Strings.Get("Button.OK"), Size = new Size(80, 28), Location = new Point(210, y) };
        _okButton.Click += (_, _) =>
        {
            Result = Compute();
            if (Result != null) DialogResult = DialogResult.OK;
        };
        Controls.AddRange([_okButton, cancelButton]);
        AcceptButton = _okButton;
        CancelButton = cancelButton;
        ClientSize = new Size(392, y + 28 + 12);

        // Labels come first so _hasParam2 fits the new type before Compute parses the boxes.
        _distCombo.SelectedIndexChanged += (_, _) => { UpdateLabels(); UpdatePreview(); };
        _param1Box.TextChanged += (_, _) => UpdatePreview();
        _param2Box.TextChanged += (_, _) => UpdatePreview();
        // Moving the index from -1 to 0 raises SelectedIndexChanged, which fills the labels and
        // the first preview; this works because the handlers are wired above.
        _distCombo.SelectedIndex = 0;
        ResumeLayout();
    }

    private void UpdateLabels()
    {
        (string p1, string? p2) = _distCombo.SelectedIndex switch
        {
            2 => ("Dialog.Distribution.Min", "Dialog.Distribution.Max"),
            3 => ("Dialog.Distribution.Mean", (string?)null),
            _ => ("Dialog.Distribution.Mean", "Dialog.Distribution.StdDev"),
        };
        _param1Label.Text = Strings.Get(p1);
        _param2Label.Text = p2 != null ? Strings.Get(p2) : "";
        // A single assignment keeps the label, the box and the _hasParam2 flag in step.
        _param2Label.Visible = _param2Box.Visible = _hasParam2 = p2 != null;
    }

    private void UpdatePreview()
    {
        var r = Compute();
        _okButton.Enabled = r != null;
        // Compute always builds a formula string, so FormulaResult is not null here.
        _preview.Text = r != null
            ? Strings.Format("Dialog.Distribution.Preview", r.FormulaResult!, r.MeanValue.ToString("G6", CultureInfo.CurrentCulture))
            : Strings.Get("Dialog.Distribution.Invalid");
    }

    /// <summary>The formula and mean for the entered parameters, or null when they are invalid.</summary>
    private DistributionEditorResult? Compute()
    {
        // Input is read in the user's culture (for example "1,5" where the comma is the decimal
        // separator), while the formula text below uses invariant output.
        if (!double.TryParse(_param1Box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double a)) return null;
        double b = 0;
        if (_hasParam2 && !double.TryParse(_param2Box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out b)) return null;
        // Formulas are written in Excel's invariant syntax: '.' decimals and ',' separators.
        static string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        switch (_distCombo.SelectedIndex)
        {
            case 0: // Normal(mean, sd)
                // Needs a positive standard deviation; a=100, b=10 gives "=NORMINV(RAND(),100,10)"
                // with mean 100.
                return b > 0 ? new($"=NORMINV(RAND(),{F(a)},{F(b)})", a) : null;
            case 1: // Lognormal with the given mean and sd of the value itself
                if (a <= 0 || b <= 0) return null;
                // Converts the value's mean and sd into the log-scale parameters: s2 = ln(1 +
                // sd²/mean²), mu = ln(mean) − s2/2, sigma = √s2. For a=100, b=10: s2 ≈ 0.00995, mu
                // ≈ 4.6002, sigma ≈ 0.0998.
                double s2 = Math.Log(1 + b * b / (a * a));
                return new($"=LOGINV(RAND(),{F(Math.Log(a) - s2 / 2)},{F(Math.Sqrt(s2))})", a);
            case 2: // Uniform(min, max)
                // Needs max above min; a=2, b=6 gives "=2+4*RAND()" with mean 4.
                return b > a ? new($"={F(a)}+{F(b - a)}*RAND()", (a + b) / 2) : null;
            case 3: // Exponential(mean)
                // Inverse-CDF sampling: RAND() is in [0,1), so 1−RAND() is in (0,1] and LN never
                // sees zero. For example, a=5 gives "=-5*LN(1-RAND())".
                return a > 0 ? new($"=-{F(a)}*LN(1-RAND())", a) : null;
            default:
                return null;
        }
    }

    /// <summary>Returns the formula and mean of the chosen distribution, or null when cancelled.</summary>
    public static DistributionEditorResult? ShowEditor(IWin32Window? owner = null)
    {
        return DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var dlg = new DistributionEditorDialog();
            // Returns the stored result only on OK; Cancel returns null.
            return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.Result : null;
        });
    }
}
