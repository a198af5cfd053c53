using System;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;

namespace MelvaNia.ExcelAddIn;

public sealed partial class TreeRibbon : ExcelRibbon
{
    // ── Excel formula/activate helpers ─────────────────────────────────────────────

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>True if the named cell contains a formula.</summary>
    internal static bool CellHasFormula(string cellAddress)
    {
        try
        {
            dynamic app = ExcelDnaUtil.Application;
            dynamic cell = app.Range[cellAddress];
            // A merged or mixed range can return null instead of a bool, so the comparison with
            // true treats that as false.
            return cell.HasFormula == true;
        }
        catch { return false; }
    }

    /// <summary>Captures the current workbook and returns a callback that re-activates it and returns focus to Excel.</summary>
    internal static Action CreateActivateWorkbookCallback()
    {
        try
        {
            dynamic app = ExcelDnaUtil.Application;
            dynamic wb = app.ActiveWorkbook;
            if (wb is null) return () => { };
            // Only the name is kept, not the COM object. If the workbook is closed or renamed
            // later, the callback fails silently.
            string wbName = (string)wb.Name;
            IntPtr xlHwnd = IntPtr.Zero;
            // Hwnd is read as a 32-bit int and widened. If it cannot be read, the callback only
            // activates the workbook and does not bring Excel to the foreground.
            try { xlHwnd = new IntPtr((int)app.Hwnd); } catch { }
            return () =>
            {
                try
                {
                    dynamic a = ExcelDnaUtil.Application;
                    a.Workbooks[wbName].Activate();
                    if (xlHwnd != IntPtr.Zero)
                        SetForegroundWindow(xlHwnd);
                }
                catch { }
            };
        }
        catch { return () => { }; }
    }

    /// <summary>Polls the active selection every 200 ms and fires <paramref name="onSelectionChanged"/>
    /// when the address changes. Returns an <see cref="IDisposable"/> that stops the timer.</summary>
    internal static IDisposable StartSelectionMonitor(Action<string> onSelectionChanged)
    {
        string? lastAddress = null;
        // A Windows Forms timer raises Tick on the thread that created it, so the COM calls and
        // the callback run on that thread, not on a pool thread.
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                if (app is null) return;
                dynamic sel = app.Selection;
                string? address = null;
                try { address = (string)sel.Address; } catch
                {
                    // Selection without an address (e.g. a shape): use its top-left cell
                    try
                    {
                        dynamic cell = sel.TopLeftCell;
                        address = cell is not null ? (string)cell.Address : null;
                    }
                    catch { }
                }
                // A null address is skipped without resetting lastAddress, so returning to the
                // previous cell after a non-addressable selection does not fire again.
                if (address != null && address != lastAddress)
                {
                    lastAddress = address;
                    onSelectionChanged(address);
                }
            }
            catch { }
        };
        timer.Start();
        return new SelectionMonitorHandle(timer);
    }

    /// <summary>Reads the current sheet selection and returns an absolute reference string (e.g. "=SheetName!$A$1"), or null if unavailable.</summary>
    internal static string? GetSelectedCellRef()
    {
        try
        {
            dynamic app = ExcelDnaUtil.Application;
            dynamic sel = app.Selection;
            // For a multi-cell selection only the top-left cell is used.
            dynamic cell = sel.Cells[1, 1];
            string addr = cell.Address;
            string sheetName = cell.Worksheet.Name;
            // Sheet names containing a space or apostrophe are wrapped in single quotes with each
            // apostrophe doubled, so "Bob's Data" becomes 'Bob''s Data'. Other characters are not
            // checked.
            string sheetEsc = sheetName.Contains(" ") || sheetName.Contains("'")
                ? "'" + sheetName.Replace("'", "''") + "'"
                : sheetName;
            return "=" + sheetEsc + "!" + addr;
        }
        catch { return null; }
    }

    /// <summary>Evaluates an Excel cell or named range using the Excel application's Evaluate method.</summary>
    internal static string? EvaluateRefToText(string reference)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(reference)) return null;
            dynamic app = ExcelDnaUtil.Application;
            // A leading "=" is stripped because Evaluate takes the expression without it, so the
            // output of GetSelectedCellRef can be passed straight in.
            string formula = reference.StartsWith("=") ? reference[1..] : reference;
            object? value = app.Evaluate(formula);
            return ExcelHelper.ScalarTextFromEvaluate(value);
        }
        catch { return null; }
    }
}
