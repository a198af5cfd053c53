namespace MelvaNia.ExcelAddIn.Licensing;

/// <summary>
/// Abstraction over the licensing implementations we ship:
///   1. <c>License.dll</c> present — license predicates delegate to
///      <c>Lantario.Software.MelvaNia.License.LicenseManager</c>.
///   2. <c>License.dll</c> absent — minimal build (developer dev runs).
///      <see cref="DevTrialLicenseGate"/> preserves the v2.0.x trial
///      counter / watermark / size-cap logic without any real verification.
///
/// Consumers (ribbon callbacks, watermark / size-cap enforcement) only ever
/// read the properties on this interface — never touching License.dll types
/// directly. So the dev build still links + runs cleanly without the
/// licensing assemblies present.
/// </summary>
public interface ILicenseGate
{
    /// <summary>
    /// Implementations return fixed or derived state; consumers only read these and never touch
    /// License.dll types.
    /// </summary>
    bool IsTrial { get; }
    bool IsComplete { get; }
    bool IsExpired { get; }
    int DaysLeft { get; }
    bool WatermarkRequired { get; }
    bool SizeCapsEnforced { get; }

    /// <summary>Short status string for the ribbon "About" panel.</summary>
    string? StatusText { get; }

    /// <summary>Launch the activation UI (dev stub shows a "not available"
    /// MessageBox).</summary>
    void StartActivation();

    /// <summary>
    /// True when the licence state is inactive and a fresh activation code
    /// is needed to keep using MelvaNia.
    /// </summary>
    bool IsNotActivated { get; }

    /// <summary>
    /// True when the current licence has expired.
    /// </summary>
    bool IsLicenceExpired { get; }

    /// <summary>
    /// When the current licence state expires. <see cref="DateTime.MinValue"/>
    /// means no expiration metadata is available.
    /// </summary>
    DateTime LicenceExpirationDate { get; }
}
