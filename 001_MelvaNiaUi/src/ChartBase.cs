namespace MelvaNia.Ui;

/// <summary>Base form for pure-presentation chart windows.</summary>
public abstract class ChartBase : Form
{
    protected ChartBase()
    {
        // Centering is done in OnLoad, after DPI scaling has settled the final size.
        StartPosition = FormStartPosition.Manual;
        Size = new Size(800, 600);
        ShowInTaskbar = false;
        ShowIcon = false;
        // Automatic WinForms scaling is turned off so it does not add to the scaling done by
        // ScaleForDpi.
        AutoScaleMode = AutoScaleMode.None; // DpiHelper.ScaleForDpi does the scaling
    }

    /// <summary>Creates a double-buffered chart panel — no flicker on resize or repaint.</summary>
    protected static Panel CreateChartPanel()
    {
        return new DoubleBufferedPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
        };
    }

    private sealed class DoubleBufferedPanel : Panel
    {
        public DoubleBufferedPanel()
        {
            DoubleBuffered = true;
            // ResizeRedraw makes the panel repaint in full on resize. Otherwise only the newly
            // exposed area would be redrawn, and the layout depends on the full size.
            SetStyle(ControlStyles.ResizeRedraw, true);
        }
    }

    /// <summary>Scales for DPI, then centers the final size.</summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Centring has to follow scaling, because scaling can change the size that centring uses.
        DpiHelper.ScaleForDpi(this);
        DpiHelper.CenterOnScreen(this);
    }

    /// <summary>Re-centers once the form is shown.</summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Centring runs again after the window is shown, in case the size changed between load and
        // show.
        DpiHelper.CenterOnScreen(this);
    }
}
