using System.Reflection;
using System.Threading.Tasks;

namespace MelvaNia.ExcelAddIn.Licensing;

/// <summary>
/// Gate over <c>Lantario.Software.MelvaNia.License.LicenseManager</c> in License.dll.
/// The assembly is bound late, by reflection from the add-in's folder, so the add-in
/// builds and loads without it; when it is absent the constructor throws
/// <see cref="DllNotFoundException"/> and AutoOpen installs the dev-trial gate.
/// Each predicate reads the manager's property of the same name; until
/// <see cref="IsInitialized"/> the adapter answers as a trial.
/// </summary>
public sealed class LantarioLicenseAdapter : ILicenseGate, IDisposable
{
    private const string ManagerTypeName = "Lantario.Software.MelvaNia.License.LicenseManager";

    private readonly Type _managerType;
    private object? _manager;
    private volatile bool _initialized;
    private volatile bool _disposed;

    public LantarioLicenseAdapter()
    {
        var path = Native.LicenseDllLoader.DllPath;
        if (!File.Exists(path))
            throw new DllNotFoundException("License.dll not found beside the add-in: " + path);
        _managerType = Assembly.LoadFrom(path).GetType(ManagerTypeName, throwOnError: true)!;
    }

    public bool IsInitialized => _initialized;
    public bool IsDisposed => _disposed;

    /// <summary>
    /// Creates and initialises the licence manager off the calling thread. A failure
    /// goes to <paramref name="onFailure"/> and leaves the adapter uninitialised.
    /// </summary>
    public void RunInitializeOnBackground(Action<Exception>? onFailure)
    {
        Task.Run(() =>
        {
            try
            {
                _manager = Activator.CreateInstance(_managerType);
                Invoke("Initialize");
                _initialized = true;
            }
            catch (Exception ex)
            {
                onFailure?.Invoke(ex is TargetInvocationException { InnerException: { } inner } ? inner : ex);
            }
        });
    }

    /// <summary>Asks the licence manager to re-read the licence state.</summary>
    public void Refresh() => Invoke("Refresh");

    public bool IsTrial => Read("IsTrial", true);
    public bool IsComplete => Read("IsComplete", false);
    public bool IsExpired => Read("IsExpired", false);
    public bool IsNotActivated => Read("IsNotActivated", false);
    public bool IsLicenceExpired => Read("IsLicenceExpired", false);
    public int DaysLeft => Read("DaysLeft", 0);
    public DateTime ExpirationDate => Read("ExpirationDate", DateTime.MinValue);
    public DateTime LicenceExpirationDate => ExpirationDate;
    public bool WatermarkRequired => !IsComplete;
    public bool SizeCapsEnforced => !IsComplete;

    public string? StatusText =>
        IsExpired ? "Licence expired"
        : IsNotActivated ? "Not activated"
        : IsComplete ? "Licensed"
        : $"Trial — {DaysLeft} day(s) left";

    public void StartActivation() => Invoke("StartActivation");

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        (_manager as IDisposable)?.Dispose();
        _manager = null;
    }

    private T Read<T>(string property, T fallback)
    {
        var manager = _manager;
        if (!_initialized || _disposed || manager is null) return fallback;
        return _managerType.GetProperty(property)?.GetValue(manager) is T value ? value : fallback;
    }

    private void Invoke(string method)
    {
        var manager = _manager;
        if (manager is null) return;
        _managerType.GetMethod(method, Type.EmptyTypes)?.Invoke(manager, null);
    }
}
