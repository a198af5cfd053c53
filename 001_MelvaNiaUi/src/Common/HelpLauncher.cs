using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace MelvaNia.Ui.Common;

/// <summary>
/// Launcher for the bundled HTML documentation.
/// 
/// The docs root holds an <c>index.html</c> at the top level and
/// language-specific subfolders with the same structure.
/// 
/// Call <see cref="SetDocsRoot"/> once at startup with the install path.
/// If never called, the launcher falls back to a <c>docs</c> folder next
/// to the executing assembly.
/// </summary>
public static class HelpLauncher
{
    private static string? _docsRoot;
    private static string? _currentLanguage;

    /// <summary>
    /// Override the path to the docs root (the folder containing
    /// <c>index.html</c> at the top level and per-language subfolders).
    /// </summary>
    public static void SetDocsRoot(string? path)
    {
        _docsRoot = path;
    }

    /// <summary>
    /// Set the preferred language for docs (e.g., "pl" for Polish, "en" for English).
    /// </summary>
    public static void SetLanguage(string? languageCode)
    {
        _currentLanguage = languageCode;
    }

    /// <summary>
    /// Launch the user's default browser on the given page.
    /// 
    /// <paramref name="page"/> may be relative to the active docs root
    /// (e.g. <c>"manual/quick-start-decision-tree.html"</c>). Pass null or
    /// empty to open the language index page.
    /// 
    /// Language-specific docs are served from <c>{docsRoot}/{lang}/{page}</c>.
    /// If the file doesn't exist in the language folder, falls back to
    /// the language root folder and then to English as a last resort.
    /// </summary>
    public static void Open(string? page = null)
    {
        string baseRoot = _docsRoot ?? FindDocsRoot();
        string languageRoot = GetLanguageRoot(baseRoot);

        // A blank or whitespace-only page opens the index; otherwise the page is joined onto the
        // language root as given.
        string target = string.IsNullOrWhiteSpace(page)
            ? Path.Combine(languageRoot, "index.html")
            : Path.Combine(languageRoot, page);

        // A missing page first falls back to the index of the same language folder before English
        // is tried.
        if (!File.Exists(target))
        {
            target = Path.Combine(languageRoot, "index.html");
        }

        // If language-specific docs not found, try English as fallback
        if (!File.Exists(target) && languageRoot != baseRoot)
        {
            target = string.IsNullOrWhiteSpace(page)
                ? Path.Combine(baseRoot, "index.html")
                : Path.Combine(baseRoot, page);
            if (!File.Exists(target))
            {
                target = Path.Combine(baseRoot, "index.html");
            }
        }

        // Nothing is launched when no candidate exists, so a missing docs folder fails silently.
        if (!File.Exists(target))
        {
            return;
        }

        try
        {
            // A file URI lets the shell hand the page to the default browser instead of an editor
            // registered for the path. Mono's shell execute does not hand a URI on, so there the
            // desktop's opener, xdg-open, is started with it.
            var fileUrl = new Uri(target).AbsoluteUri;
            Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
                ? new ProcessStartInfo("xdg-open", fileUrl) { UseShellExecute = false }
                : new ProcessStartInfo(fileUrl) { UseShellExecute = true });
        }
        catch
        {
            // Swallow — opening a browser is best-effort.
        }
    }

    /// <summary>
    /// Get the language-specific docs root, falling back to base root if not found.
    /// Language-specific docs are in {baseRoot}/{lang}/
    /// </summary>
    private static string GetLanguageRoot(string baseRoot)
    {
        // Default to English if no language set
        if (string.IsNullOrEmpty(_currentLanguage) || _currentLanguage == "en")
        {
            // A null, empty or "en" language reads straight from the base root, so English has no
            // subfolder of its own.
            return baseRoot;
        }

        var langDir = Path.Combine(baseRoot, _currentLanguage);
        // An unknown language code with no folder on disk quietly maps to English.
        if (Directory.Exists(langDir))
        {
            return langDir;
        }

        // Language directory doesn't exist, fall back to English
        return baseRoot;
    }

    /// <summary>
    /// Default docs location: a <c>docs</c> folder next to the executing
    /// assembly. Used when <see cref="SetDocsRoot"/> hasn't been called.
    /// </summary>
    private static string FindDocsRoot()
    {
        var exePath = Assembly.GetExecutingAssembly().Location;
        // An empty directory yields a relative "docs" path, resolved against the current working
        // directory.
        var dir = Path.GetDirectoryName(exePath) ?? "";
        return Path.Combine(dir, "docs");
    }
}
