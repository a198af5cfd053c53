using System.Resources;
using MelvaNia.Core;

namespace MelvaNia.Ui.Resources;

/// <summary>
/// Centralized, culture-aware string resources for the Ui project.
/// </summary>
public static class Strings
{
    private static readonly ResourceManager s_rm = new ResourceManager(
        "MelvaNia.Ui.Resources.Strings", typeof(Strings).Assembly);

    /// <summary>Gets the <see cref="ResourceManager"/> for this resource set.</summary>
    public static ResourceManager ResourceManager => s_rm;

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
        // string.Format throws FormatException if a localized pattern references more arguments
        // than are passed in.
        return string.Format(Get(key), args);
    }
}
