using System.Windows.Forms;
using ExcelHost;
using Xunit;

namespace MelvaNia.Tests;

/// <summary>
/// One Excel stand-in with the add-in loaded, shared by every job test: the add-in keeps static
/// state, so it is started once, as Excel starts it once.
/// </summary>
public sealed class HostFixture
{
    public Host Host { get; } = new(typeof(MelvaNia.ExcelAddIn.AddIn).Assembly);

    public dynamic App => Host.App;

    public dynamic Sheet => Host.App.ActiveSheet!;

    /// <summary>Runs host commands in order and returns what they printed.</summary>
    public string Run(params string[] lines) => string.Concat(lines.Select(Host.Execute));

    /// <summary>
    /// A new workbook holding one new tree, its sheet active. The focus guard a closed dialog arms
    /// for two seconds is disarmed first: a person takes longer than that to open a workbook.
    /// </summary>
    public string NewTree()
    {
        MelvaNia.Ui.DpiHelper.FocusContext.DisarmExpectedFocus();
        return Run("new", "ribbon MC_DecisionTree");
    }
}

[CollectionDefinition("Excel host", DisableParallelization = true)]
public sealed class ExcelHostCollection : ICollectionFixture<HostFixture>
{
}

/// <summary>Fills and confirms a modal dialog through its controls once it opens.</summary>
internal static class Dialog
{
    public static void OnNext<T>(Action<T> fill) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
            if (form == null) return;
            timer.Stop();
            timer.Dispose();
            fill(form);
        };
        timer.Start();
    }

    public static IEnumerable<TControl> All<TControl>(Control root) where TControl : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is TControl t ? new[] { t } : Array.Empty<TControl>()).Concat(All<TControl>(c)));

    public static TControl Find<TControl>(Control root, Func<TControl, bool>? match = null) where TControl : Control =>
        All<TControl>(root).First(c => match?.Invoke(c) ?? true);

    public static void Click(Control root, string text) =>
        Find<Button>(root, b => b.Text.Replace("&", "") == text).PerformClick();
}
