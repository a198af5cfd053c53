using System;
using System.Diagnostics;

namespace MelvaNia.ExcelAddIn
{
    /// <summary>
    /// Detects another add-in in the same Excel process by module file name only.
    /// </summary>
    internal static class CoLoad
    {
        /// <summary>
        /// Returns true when a ModelRisk XLL (e.g. ModelRisk_64.xll) is already
        /// loaded in the current process, judged by the loaded module names.
        /// </summary>
        public static bool IsModelRiskLoaded()
        {
            try
            {
                // Enumerating modules can throw (for example on access denial); the catch below
                // treats that as "not loaded".
                foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
                {
                    var name = module.ModuleName;
                    if (string.IsNullOrEmpty(name)) continue;
                    // Both prefix and extension are case-insensitive, so "modelrisk_64.XLL"
                    // matches but a ModelRisk DLL does not.
                    if (name.StartsWith("ModelRisk", StringComparison.OrdinalIgnoreCase) &&
                        name.EndsWith(".xll", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics.Log($"CoLoad.IsModelRiskLoaded: module enumeration failed — {ex.Message}");
            }
            return false;
        }
    }
}
