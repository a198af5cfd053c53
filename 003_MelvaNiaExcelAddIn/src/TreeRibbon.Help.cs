using System.Windows.Forms;
using ExcelDna.Integration.CustomUI;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Licensing;
using MelvaNia.ExcelAddIn.Resources;
using MelvaNia.Ui.Common;

namespace MelvaNia.ExcelAddIn;

public sealed partial class TreeRibbon : ExcelRibbon
{
    // The help-menu callbacks below skip CheckExpired, as OnDocumentation does, so they stay
    // reachable after expiry.

    /// <summary>The only example the add-in holds is the Oil tree, so the navigator just confirms it.</summary>
    private static void OpenExampleNavigator()
    {
        if (MessageBox.Show(Strings.Get("Msg.ExampleModels.CreateOil"), Strings.Get("Msg.Title.ExampleModels"),
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            Functions.MC_CreateOilTree();
    }

    public void OnLicense(IRibbonControl control) => LicenseGate.Current.StartActivation();

    public void OnAbout(IRibbonControl control)
    {
        MessageBox.Show(
            Strings.Format("Msg.AboutFormat", MelvaNiaVersion.FormatVersionDisplay(MelvaNiaVersion.SemVer), LicenseGate.StatusText ?? ""),
            Strings.Get("Msg.Title.About"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    public void OnSupportTicket(IRibbonControl control) => HelpLauncher.Open("support/ticket.html");

    public void OnCheckForUpdates(IRibbonControl control) => HelpLauncher.Open("support/updates.html");
}
