using System.Windows.Forms;
using MelvaNia.ExcelAddIn.Resources;
using MelvaNia.ExcelAddIn.Welcome;

namespace MelvaNia.ExcelAddIn.Licensing;

/// <summary>
/// The add-in's single view of the licence state. AutoOpen installs the gate;
/// until then the dev-trial gate answers, so trial limits hold from the start.
/// </summary>
public static class LicenseGate
{
    private static volatile ILicenseGate s_current = new DevTrialLicenseGate();

    public static ILicenseGate Current => s_current;

    public static void SetGate(ILicenseGate gate) => s_current = gate;

    public static bool IsTrial => Current.IsTrial;
    public static bool IsComplete => Current.IsComplete;
    public static bool IsExpired => Current.IsExpired;
    public static bool IsNotActivated => Current.IsNotActivated;
    public static int DaysLeft => Current.DaysLeft;
    public static string? StatusText => Current.StatusText;
    public static bool WatermarkRequired => Current.WatermarkRequired;
    public static bool SizeCapsEnforced => Current.SizeCapsEnforced;

    /// <summary>
    /// True when the add-in may be used. An expired licence shows the expired
    /// dialog and refuses; a licence that is not activated shows the activation
    /// prompt and refuses unless the prompt activated it.
    /// </summary>
    public static bool RequireUsable(IWin32Window? owner)
    {
        var gate = Current;
        if (gate.IsExpired)
        {
            ExpiredDialog.Show(owner,
                gate.IsLicenceExpired ? ExpiredDialog.Mode.LicenceExpired : ExpiredDialog.Mode.SubscriptionExpired,
                gate.LicenceExpirationDate, 0);
            return false;
        }
        if (gate.IsNotActivated)
        {
            TrialActivationDialog.Show(owner);
            return !Current.IsNotActivated;
        }
        return true;
    }

    /// <summary>
    /// Trial codes are redeemed only by the licence back end, which this build
    /// does not have, so every code is refused with the reason in <paramref name="error"/>.
    /// </summary>
    public static bool RedeemTrialCode(string code, out string? error)
    {
        Diagnostics.Log("LicenseGate.RedeemTrialCode: refused — no licence back end.");
        error = Strings.Get("License.Redeem.Unavailable");
        return false;
    }
}
