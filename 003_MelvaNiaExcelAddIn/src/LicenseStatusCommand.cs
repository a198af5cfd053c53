using System;
using System.Windows.Forms;
using ExcelDna.Integration;
using MelvaNia.ExcelAddIn.Licensing;
using MelvaNia.Ui;

namespace MelvaNia.ExcelAddIn
{
    /// <summary>
    /// Headless license-status probe.
    /// Returns JSON of the shape: { complete, trial, expired, notActivated, days, status }.
    /// Re-probes Lantario first so a freshly activated licence is picked up.
    /// </summary>
    public sealed class LicenseStatusCommand
    {

        /// <summary>
        /// Runs as a macro and returns a JSON string. On any failure it returns "{}", so callers
        /// must treat missing keys as unknown.
        /// </summary>
        [ExcelCommand(Name = "MC_LicenseStatus_Auto",
            Description = "MelvaNia: Return the current licence status as JSON (headless).")]
        public static string RunLicenseStatusAuto()
        {
            try
            {
                // Force a Lantario re-probe if the adapter supports it (we know the concrete type here).
                if (Licensing.LicenseGate.Current is Licensing.LantarioLicenseAdapter adapter)
                {
                    // A failed refresh is logged but does not abort; the status is then read from
                    // whatever state the gate already holds.
                    try { adapter.Refresh(); }
                    catch (Exception ex) { Diagnostics.LogException(ex, "MC_LicenseStatus_Auto: Refresh"); }
                }

                var json = System.Text.Json.JsonSerializer.Serialize(new
                {
                    complete     = Licensing.LicenseGate.IsComplete,
                    trial        = Licensing.LicenseGate.IsTrial,
                    expired      = Licensing.LicenseGate.IsExpired,
                    notActivated = Licensing.LicenseGate.IsNotActivated,
                    days         = Licensing.LicenseGate.DaysLeft,
                    status       = Licensing.LicenseGate.StatusText,
                });
                Diagnostics.Log("MC_LicenseStatus_Auto: " + json);
                return json;
            }
            catch (Exception ex)
            {
                Diagnostics.Log("MC_LicenseStatus_Auto: " + ex.Message);
                // Keeps the contract of always returning parseable JSON, even when reading the
                // gate throws.
                return "{}";
            }
        }
    }
}
