/*
 * Keeps the selected UI culture in a static field and applies it to the calling thread's
 * CurrentUICulture. Initialize applies it without notifying anyone, while SetLanguage applies it
 * and then raises LanguageChanged so subscribers can refresh.
 */
using System.Globalization;
using System.Threading;

namespace MelvaNia.Core;

public static class LocalizationManager
{
    public static event System.Action? LanguageChanged;

    public static CultureInfo CurrentCulture => _currentCulture;

    public static void Initialize(string? languageOverride)
    {
        ApplyCulture(languageOverride);
    }

    public static void SetLanguage(string? isoCode)
    {
        ApplyCulture(isoCode);
        LanguageChanged?.Invoke();
    }

    private static void ApplyCulture(string? isoCode)
    {
        // A null, blank or unrecognised code falls back to the thread's current UI culture, so a
        // culture is always assigned.
        var culture = !string.IsNullOrWhiteSpace(isoCode)
            ? TryGetCulture(isoCode)
            : CultureInfo.CurrentUICulture;

        _currentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
    }

    private static CultureInfo TryGetCulture(string isoCode)
    {
        try
        {
            return new CultureInfo(isoCode);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.CurrentUICulture;
        }
    }

    private static CultureInfo _currentCulture = CultureInfo.CurrentUICulture;
}
