using System.Resources;

namespace MelvaNia.Core.Resources;

/// <summary>
/// Strongly-typed accessor for Core-layer localized strings.
/// Strings resolve against the application's current culture rather than the
/// OS UI culture; falls back to the key name if no translation is found.
/// </summary>
internal static class Strings
{
    private static readonly ResourceManager s_rm =
        new("MelvaNia.Core.Resources.Strings", typeof(Strings).Assembly);

    public static ResourceManager ResourceManager => s_rm;

    public static string Get(string key) => s_rm.GetString(key, LocalizationManager.CurrentCulture) ?? key;

    public static string Format(string key, params object[] args) => string.Format(Get(key), args);
}
