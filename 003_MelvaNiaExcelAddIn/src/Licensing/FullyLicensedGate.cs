namespace MelvaNia.ExcelAddIn.Licensing;

/// <summary>
/// Gate for a complete, fully licensed build. Every gate predicate resolves
/// to "all features on, no watermarks, no caps".
/// </summary>
public sealed class FullyLicensedGate : ILicenseGate
{
    /// <summary>
    /// DaysLeft is 0 here without meaning expiry; IsExpired is false, so consumers must not read 0
    /// days as expired.
    /// </summary>
    public bool IsTrial => false;
    public bool IsComplete => true;
    public bool IsExpired => false;
    public int DaysLeft => 0;
    public bool WatermarkRequired => false;
    public bool SizeCapsEnforced => false;
    public string? StatusText => null;
    public bool IsNotActivated => false;
    public bool IsLicenceExpired => false;
    public DateTime LicenceExpirationDate => DateTime.MinValue;
    /// <summary>
    /// No-op: a fully licensed build has nothing to activate.
    /// </summary>
    public void StartActivation() { }
}
