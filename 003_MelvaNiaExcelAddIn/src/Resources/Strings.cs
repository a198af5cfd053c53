using System.Resources;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn.Resources;

/// <summary>
/// Centralized, culture-aware string resources for the add-in.
/// </summary>
public static class Strings
{
    private static readonly ResourceManager s_rm = new ResourceManager(
        "MelvaNia.ExcelAddIn.Resources.Strings", typeof(Strings).Assembly);

    /// <summary>
    /// Gets the localized string for the specified key in the active culture.
    /// </summary>
    public static string Get(string key)
    {
        // A missing resource falls back to the key itself, so an untranslated entry shows its key
        // rather than null.
        return s_rm.GetString(key, LocalizationManager.CurrentCulture) ?? key;
    }

    /// <summary>
    /// Formats a localized string with the specified arguments.
    /// </summary>
    public static string Format(string key, params object[] args)
    {
        return string.Format(Get(key), args);
    }
}
