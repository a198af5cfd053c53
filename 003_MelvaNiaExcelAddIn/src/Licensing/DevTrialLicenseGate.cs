namespace MelvaNia.ExcelAddIn.Licensing;

/// <summary>
/// Dev/minimal-build gate. Preserves the v2.0.x behaviour (7-day trial
/// counter, watermarks, size caps) for the case where
/// <c>License.dll</c> isn't available — e.g. running from Visual Studio
/// without the MSI-installed dependencies on the bin path.
/// </summary>
public sealed class DevTrialLicenseGate : ILicenseGate
{
    /// <summary>
    /// Fixed values: always a trial with 7 days left that never expires, so the dev build shows
    /// watermarks and size caps.
    /// </summary>
    public bool IsTrial => true;
    public bool IsComplete => false;
    public bool IsExpired => false;
    public int DaysLeft => 7;
    public bool WatermarkRequired => true;
    public bool SizeCapsEnforced => true;
    public string? StatusText => $"Trial — {DaysLeft} day(s) left (dev stub)";
    public bool IsNotActivated => false;
    public bool IsLicenceExpired => false;
    public DateTime LicenceExpirationDate => DateTime.MinValue;

    public void StartActivation()
    {
        try
        {
            // A failure to show the dialog is swallowed so activation can't crash the caller.
            System.Windows.Forms.MessageBox.Show(
                "License.dll is not available in this development build, so the licence manager cannot be launched.\n\n" +
                "Build the MSI installer (which bundles License.dll and LicenseManager.exe) for an end-to-end licensing test.",
                "MelvaNia — License",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
        }
        catch { }
    }
}
