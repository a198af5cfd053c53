using System.Runtime.InteropServices;

namespace MelvaNia.Ui;

/// <summary>
/// DPI, owner-window and focus helpers shared by the add-in's dialogs. Every Windows call is best
/// effort: where it is missing (older Windows, or Mono) the helper does the plain thing instead.
/// </summary>
public static class DpiHelper
{
    private static readonly IntPtr DPI_AWARENESS_CONTEXT_SYSTEM_AWARE = new IntPtr(-2);
    private const int GWL_HWNDPARENT = -8;

    [DllImport("user32.dll")]
    private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr dpiContext);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr newLong);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int newLong);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>Excel's main window, captured by the add-in at AutoOpen; zero until then.</summary>
    public static IntPtr ExcelWindowHandle { get; set; }

    /// <summary>Excel's main window as a dialog owner, or null while its handle is unknown.</summary>
    public static IWin32Window? ExcelOwner =>
        ExcelWindowHandle == IntPtr.Zero ? null : new WindowHandle(ExcelWindowHandle);

    /// <summary>Diagnostics log installed by the add-in; null logs nothing.</summary>
    public static Action<string>? DiagSink { get; set; }

    /// <summary>Runs the action with the thread in system-aware DPI mode, then restores the prior mode.</summary>
    public static void RunInSystemAwareDpiContext(Action action) =>
        RunInSystemAwareDpiContext<object?>(() => { action(); return null; });

    /// <summary>Runs the function with the thread in system-aware DPI mode and returns its result.</summary>
    public static T RunInSystemAwareDpiContext<T>(Func<T> func)
    {
        var prior = IntPtr.Zero;
        // Without the call (Mono, Windows before 10 1607) the function runs in the thread's own mode.
        try { prior = SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_SYSTEM_AWARE); }
        catch (Exception ex) { DiagSink?.Invoke("DpiHelper: no DPI context: " + ex.Message); }
        try
        {
            return func();
        }
        finally
        {
            if (prior != IntPtr.Zero)
            {
                try { SetThreadDpiAwarenessContext(prior); }
                catch { }
            }
        }
    }

    /// <summary>Screen DPI over the 96-DPI design size (1.0 at 100 %).</summary>
    public static float GetDpiScale()
    {
        try
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return g.DpiX / 96f;
        }
        catch { return 1f; }
    }

    /// <summary>
    /// Scales a control laid out in 96-DPI pixels, and its children, to the DPI it is shown at.
    /// </summary>
    public static void ScaleForDpi(Control control)
    {
        float scale;
        using (var g = control.CreateGraphics())
            scale = g.DpiX / 96f;
        if (Math.Abs(scale - 1f) < 0.01f) return;
        control.Scale(new SizeF(scale, scale));
    }

    /// <summary>Centres the form on the working area of the screen it is on.</summary>
    public static void CenterOnScreen(Form form)
    {
        var wa = Screen.FromControl(form).WorkingArea;
        form.Location = new Point(
            wa.Left + Math.Max(0, (wa.Width - form.Width) / 2),
            wa.Top + Math.Max(0, (wa.Height - form.Height) / 2));
    }

    /// <summary>Makes Excel's main window the owner of the form's window, so it stays above Excel.</summary>
    public static void SetExcelAsOwner(Form form)
    {
        if (ExcelWindowHandle == IntPtr.Zero || form.Owner != null) return;
        try
        {
            if (IntPtr.Size == 8)
                SetWindowLongPtr64(form.Handle, GWL_HWNDPARENT, ExcelWindowHandle);
            else
                SetWindowLong32(form.Handle, GWL_HWNDPARENT, ExcelWindowHandle.ToInt32());
        }
        catch (Exception ex) { DiagSink?.Invoke("DpiHelper.SetExcelAsOwner: " + ex.Message); }
    }

    /// <summary>Brings Excel's main window to the foreground.</summary>
    public static void ActivateExcel()
    {
        if (ExcelWindowHandle == IntPtr.Zero) return;
        try { SetForegroundWindow(ExcelWindowHandle); }
        catch (Exception ex) { DiagSink?.Invoke("DpiHelper.ActivateExcel: " + ex.Message); }
    }

    internal sealed class WindowHandle(IntPtr handle) : IWin32Window
    {
        public IntPtr Handle { get; } = handle;
    }

    /// <summary>
    /// Remembers which workbook and sheet had the focus when a dialog opened and puts it back when
    /// the dialog closes. The tokens and the Excel calls come from the add-in's callbacks.
    /// </summary>
    public static class FocusContext
    {
        private static object? s_expected;
        private static DateTime s_expectedUntil;

        /// <summary>Returns a token naming the current focus, or null.</summary>
        public static Func<object?>? CaptureCallback { get; set; }

        /// <summary>Gives the focus back to what a token names.</summary>
        public static Action<object>? RestoreCallback { get; set; }

        /// <summary>Runs an action later, on Excel's main thread.</summary>
        public static Action<Action>? QueueAsMacro { get; set; }

        public static object? Capture()
        {
            try { return CaptureCallback?.Invoke(); }
            catch (Exception ex) { DiagSink?.Invoke("FocusContext.Capture: " + ex.Message); return null; }
        }

        public static void Restore(object? token)
        {
            if (token == null) return;
            try { RestoreCallback?.Invoke(token); }
            catch (Exception ex) { DiagSink?.Invoke("FocusContext.Restore: " + ex.Message); }
        }

        /// <summary>Restores again once Excel is idle, after the closing dialog has gone.</summary>
        public static void RestoreDeferred(object? token)
        {
            if (token == null || QueueAsMacro == null) return;
            try { QueueAsMacro(() => Restore(token)); }
            catch (Exception ex) { DiagSink?.Invoke("FocusContext.RestoreDeferred: " + ex.Message); }
        }

        /// <summary>Expects the token's focus for the given time; PeekExpectedFocus returns it until then.</summary>
        public static void ArmExpectedFocus(object? token, TimeSpan duration)
        {
            s_expected = token;
            s_expectedUntil = DateTime.UtcNow + duration;
        }

        public static object? PeekExpectedFocus()
        {
            if (s_expected != null && DateTime.UtcNow > s_expectedUntil) s_expected = null;
            return s_expected;
        }

        public static void DisarmExpectedFocus() => s_expected = null;
    }
}
