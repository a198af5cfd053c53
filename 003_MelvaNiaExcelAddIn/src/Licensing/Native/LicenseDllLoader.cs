using System.IO;
using System.Runtime.InteropServices;

namespace MelvaNia.ExcelAddIn.Licensing.Native;

/// <summary>
/// Loads License.dll from the add-in's own folder before anything binds to it,
/// because Excel's process folder is not on the DLL search path.
/// </summary>
internal static class LicenseDllLoader
{
    internal static string DllPath =>
        Path.Combine(Path.GetDirectoryName(typeof(LicenseDllLoader).Assembly.Location) ?? "", "License.dll");

    /// <summary>Throws <see cref="DllNotFoundException"/> when License.dll is not beside the add-in.</summary>
    public static void Preload()
    {
        var path = DllPath;
        if (!File.Exists(path))
            throw new DllNotFoundException("License.dll not found beside the add-in: " + path);
        if (LoadLibrary(path) == IntPtr.Zero)
            throw new DllNotFoundException($"License.dll could not be loaded (error {Marshal.GetLastWin32Error()}): {path}");
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibrary(string path);
}
