/*
 * Produces version strings for the engine and holds user preferences for analysis, display and
 * general behaviour. MelvaNiaVersion resolves the version once, when the type is first used: first
 * from the assembly's informational version attribute, then from the assembly version, and finally
 * the literal "0.0.0". BaseSemVer is then derived from SemVer. AppSettings is a plain property bag
 * whose analysis defaults and three display flags are copied into a ModelSettings by
 * ApplyToModelSettings. Colours, path weights and the general options are not touched by that
 * copy.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelvaNia.Core;


public static class MelvaNiaVersion
{
    /// <summary>Engine identifier.</summary>
    public const string Engine = "MelvaNia.Core";

    public static bool IsBeta => false;

    /// <summary>
    /// Formats a four-component version for UI display.
    /// "1.0.20.5" → "1.0.20. Build 5".
    /// </summary>
    public static string FormatVersionDisplay(string semver)
    {
        // Null, empty or whitespace input gives an empty string rather than an exception.
        if (string.IsNullOrWhiteSpace(semver)) return string.Empty;
        var parts = semver.Split('.');
        // All of the first four dot-separated parts must parse as integers, so "1.0.20-beta.5"
        // fails and is returned unchanged. With five or more numeric parts, "1.2.3.4.5" becomes
        // "1.2.3. Build 4" and the fifth part is dropped.
        if (parts.Length >= 4 && int.TryParse(parts[0], out _) && int.TryParse(parts[1], out _)
            && int.TryParse(parts[2], out _) && int.TryParse(parts[3], out _))
            return $"{parts[0]}.{parts[1]}.{parts[2]}. Build {parts[3]}";
        return semver;
    }

    static string ResolveSemVer()
    {
        try
        {
            var attr = typeof(MelvaNiaVersion).Assembly
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
            if (attr is not null && !string.IsNullOrWhiteSpace(attr.InformationalVersion))
            {
                var v = attr.InformationalVersion;
                // Build metadata after '+' is cut off, so "1.2.3+abc" yields "1.2.3". A prerelease
                // suffix such as "-beta" is kept here.
                var plus = v.IndexOf('+');
                return plus < 0 ? v : v[..plus];
            }
        }
        catch
        {
        }

        try
        {
            var a = typeof(MelvaNiaVersion).Assembly.GetName();
            if (a.Version is { } v)
                return $"{v.Major}.{v.Minor}.{v.Build}";
        }
        catch
        {
        }

        // Reached when both lookups throw or find nothing, since each catch swallows its
        // exception.
        return "0.0.0";
    }

    /// <summary>
    /// This reads SemVer, so the BaseSemVer property must stay declared after SemVer. Static
    /// initializers run in textual order, and SemVer would otherwise still be null when this runs.
    /// </summary>
    static string ResolveBaseSemVer()
    {
        var v = SemVer;
        // Anything after the first '-' or '+' is removed, so "1.2.3-beta" becomes "1.2.3".
        var dash = v.IndexOfAny(['-', '+']);
        if (dash >= 0) v = v[..dash];
        var parts = v.Split('.');
        if (parts.Length >= 4 && int.TryParse(parts[0], out _) && int.TryParse(parts[1], out _)
            && int.TryParse(parts[2], out _) && int.TryParse(parts[3], out _))
            v = $"{parts[0]}.{parts[1]}.{parts[2]}";
        return v;
    }

    /// <summary>Full SemVer from the assembly metadata.</summary>
    public static string SemVer { get; } = ResolveSemVer();

    /// <summary>Major.Minor.Build only (3 components).</summary>
    public static string BaseSemVer { get; } = ResolveBaseSemVer();
}

public sealed class AppSettings
{
    // Default analysis settings
    public bool DefaultMaximize { get; set; } = true;
    /// <summary>
    /// Has no initializer, so it starts at the enum's zero value.
    /// </summary>
    public CalculationMethod DefaultCalculationMethod { get; set; }
    public ChanceProbabilityMode DefaultChanceProbabilities { get; set; } = ChanceProbabilityMode.AutoNormalize;
    public double DefaultProbabilityTolerance { get; set; } = 0.001;
    public bool DefaultUseUtilityFunction { get; set; } = false;

    // Display settings
    public string DecisionNodeColor { get; set; } = "#0F6E56";
    public string ChanceNodeColor { get; set; } = "#D85A30";
    public string TerminalNodeColor { get; set; } = "#378ADD";

    public string OptimalPathColor { get; set; } = "#0F6E56"; // green
    public string NonOptimalPathColor { get; set; } = "#B4B2A9"; // grey

    public string ReportTitleBackground { get; set; } = "#D6E4F0"; // ice blue

    public string ReportHeaderBackground { get; set; } = "#4472C4"; // dark blue

    public string ReportTableBackground { get; set; } = "#F2F2F2"; // light grey

    public double OptimalPathWeight { get; set; } = 2.5;
    public double NonOptimalPathWeight { get; set; } = 1;

    public bool PlaceReportsInNewWorkbook { get; set; } = true;

    public bool ShowExpectedValues { get; set; } = true;
    public bool ShowOptimalLabels { get; set; } = true;
    public bool ShowRollbackValues { get; set; } = true;

    // General
    public string? Language { get; set; } = null;
    public LoadMode LoadMode { get; set; } = LoadMode.Shortcut;
    public string? SkippedUpdateVersion { get; set; }

    /// <summary>Last date (yyyy-MM-dd) the expiry warning was shown.</summary>
    public string? LastExpiryWarningDate { get; set; }

    /// <summary>User chose "don't show welcome message" during trial.</summary>
    public bool DontShowTrialWelcome { get; set; }

    /// <summary>
    /// Returns a fresh instance on every access, so changing the returned object never affects
    /// later defaults.
    /// </summary>
    public static AppSettings Default => new();

    public void ApplyToModelSettings(ModelSettings ms)
    {
        ms.Maximize = DefaultMaximize;
        ms.CalculationMethod = DefaultCalculationMethod;
        ms.ChanceProbabilities = DefaultChanceProbabilities;
        ms.ProbabilityTolerance = DefaultProbabilityTolerance;

        // When enabled, an existing utility configuration on the model is kept and a new default
        // one is created only if none exists. When disabled, any configuration is cleared.
        if (DefaultUseUtilityFunction)
            ms.UtilityConfig ??= new UtilityFunctionConfig();
        else
            ms.UtilityConfig = null;

        // Only these three display flags are copied. Colours, path weights and report placement
        // stay in AppSettings.
        ms.Display.ShowExpectedValues = ShowExpectedValues;
        ms.Display.ShowOptimalLabels = ShowOptimalLabels;
        ms.Display.ShowRollbackValues = ShowRollbackValues;
    }
}
