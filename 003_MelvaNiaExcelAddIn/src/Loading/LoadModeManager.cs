using Microsoft.Win32;

namespace MelvaNia.ExcelAddIn.Loading;

/// <summary>
/// Reads and writes the registry entry that determines whether the add-in
/// starts when Excel opens:
///
///     HKEY_CURRENT_USER\Software\Microsoft\Office\{ver}\Excel\Options\OPEN, OPEN1, OPEN2…
///     value  type  REG_SZ   data  "C:\Program Files\...\Integration.xll"
///
/// Startup  → at least one OPEN* entry exists pointing at our XLL.
/// Manual   → no OPEN* entries point at our XLL.
/// </summary>
internal static class LoadModeManager
{
    private const string OptionsSubPath = @"Excel\Options";
    /// <summary>
    /// Tried newest first; EnsureOpenEntry writes under the first version whose Options key opens
    /// or can be created, so with 16.0 first, a machine with no keys at all gets its entry under
    /// 16.0.
    /// </summary>
    static readonly string[] CandidateOfficeVersions = { "16.0", "15.0", "14.0" };

    /// <summary>Startup shortcut file name.</summary>
    const string ShortcutFileName = "MelvaNia.lnk";

    /// <summary>Legacy shortcut name from pre-rename releases (cleaned up on install).</summary>
    const string LegacyShortcutFileName = "MelvaNia (Launch).lnk";

    /// <summary>
    /// Folder under the Start-menu Programs folder that holds the legacy shortcut.
    /// </summary>
    const string ShortcutFolderName = "Lantario Software";

    /// <summary>
    /// Apply the requested mode across the candidate Office versions.
    /// </summary>
    public static void ApplyMode(Core.LoadMode mode, string xllPath)
    {
        // Any failure is logged and rethrown, so callers still see why registration failed.
        try
        {
            switch (mode)
            {
                case Core.LoadMode.Always:
                    EnsureOpenEntry(xllPath);
                    break;
                case Core.LoadMode.Shortcut:
                    RemoveOpenEntry(xllPath);
                    break;
                // WithModelRisk writes the same OPEN entry as Always, so DetectCurrentMode later
                // reports it as Always.
                case Core.LoadMode.WithModelRisk:
                    // Prompt-at-startup still uses the OPEN registry entry
                    // so Excel loads the add-in on next boot. Treat
                    // this as Startup for registration purposes.
                    EnsureOpenEntry(xllPath);
                    break;
            }
            Diagnostics.Log($"LoadModeManager: applied mode={mode}, xll={xllPath}");
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"LoadModeManager.ApplyMode({mode}) failed: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Returns null when the registry can't be read, so callers can tell "unknown" apart from
    /// Manual.
    /// </summary>
    public static Core.LoadMode? DetectCurrentMode(string xllPath)
    {
        try
        {
            // Only the presence of a matching OPEN* value counts; the Add-Ins dialog state is not
            // consulted.
            return FindOpenEntry(xllPath) != null ? Core.LoadMode.Always : Core.LoadMode.Shortcut;
        }
        catch { return null; }
    }

    /// <summary>
    /// Remove the V1 launcher artefacts. Early installers dropped a launcher
    /// (<c>MelvaNia.Launcher.exe</c> / .config / .log / ico / vbs) into
    /// <c>%APPDATA%\MelvaNia\</c> and a legacy Start-menu shortcut;
    /// upgrades from V1 still find the old files on disk.
    /// </summary>
    public static void CleanupLegacyRuntimeArtifacts()
    {
        try
        {
            string roaming    = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string legacyDir  = Path.Combine(roaming, "MelvaNia");

            // Files saved by v1's launcher at install time.
            string[] files =
            {
                Path.Combine(legacyDir, "MelvaNia.Launcher.exe"),
                Path.Combine(legacyDir, "MelvaNia.Launcher.config"),
                Path.Combine(legacyDir, "MelvaNia.Launcher.log"),
                Path.Combine(legacyDir, "MelvaNia.ico"),
                Path.Combine(legacyDir, "MelvaNiaLauncher.vbs"),
            };
            // Each file is tried on its own, so one locked or missing file doesn't stop the rest
            // from being removed.
            foreach (var path in files)
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    // Clearing read-only first, since File.Delete fails on read-only files; if
                    // that fails, the Delete below still gets its try.
                    try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
                    File.Delete(path);
                    Diagnostics.Log($"LoadModeManager.CleanupLegacy: removed {path}");
                }
                catch (Exception ex)
                {
                    Diagnostics.Log($"LoadModeManager.CleanupLegacy: skip {path} — {ex.Message}");
                }
            }

            // Retired startup shortcut from V1 (with space).
            try
            {
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string legacySc = Path.Combine(programs, ShortcutFolderName, LegacyShortcutFileName);
                if (File.Exists(legacySc))
                {
                    File.Delete(legacySc);
                    Diagnostics.Log($"LoadModeManager.CleanupLegacy: removed legacy shortcut {legacySc}");
                }
            }
            catch (Exception ex)
            {
                Diagnostics.Log($"LoadModeManager.CleanupLegacy: legacy shortcut — {ex.Message}");
            }
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"LoadModeManager.CleanupLegacyRuntimeArtifacts: {ex.Message}");
        }
    }

    // ---- Registry helpers ---------------------------------------------------

    /// <summary>Find the registry value name (OPEN, OPEN1, …) that points at our XLL, or null.</summary>
    static string? FindOpenEntry(string xllPath)
    {
        // Every candidate version is searched, so an entry written under any of them is found.
        foreach (var ver in CandidateOfficeVersions)
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\" + ver + @"\" + OptionsSubPath, writable: false);
            if (key == null) continue;
            foreach (var name in key.GetValueNames())
            {
                // Matches OPEN, OPEN1, OPEN2…; other Options values sharing the key are ignored.
                if (!name.StartsWith("OPEN", StringComparison.OrdinalIgnoreCase)) continue;
                // Values are compared after trimming, dropping "/R " and outer quotes, so "/R
                // "C:\a.xll"" matches C:\a.xll. Non-string values never match.
                if (key.GetValue(name) is string raw && NormalizeOpenValue(raw).Equals(xllPath, StringComparison.OrdinalIgnoreCase))
                    return name;
            }
        }
        return null;
    }

    /// <summary>
    /// Write a new OPEN* entry at the first free slot (OPEN, OPEN1, OPEN2…)
    /// under the first Office version whose Options key can be opened or created.
    /// Never touches existing OPEN entries we didn't write.
    /// </summary>
    static void EnsureOpenEntry(string xllPath)
    {
        // Keeps the method idempotent: a repeat call writes no second OPEN entry.
        if (FindOpenEntry(xllPath) != null) return;   // already there

        foreach (var ver in CandidateOfficeVersions)
        {
            string subPath = @"Software\Microsoft\Office\" + ver + @"\" + OptionsSubPath;
            using var key = Registry.CurrentUser.OpenSubKey(subPath, writable: true) ??
                            Registry.CurrentUser.CreateSubKey(subPath, writable: true);
            // CreateSubKey can return null; that version is skipped and the next one tried.
            if (key == null) continue;

            string name = NextOpenName(key);
            // The path is quoted so Excel reads a path containing spaces as one argument.
            string value = "\"" + xllPath + "\"";
            key.SetValue(name, value, RegistryValueKind.String);
            Diagnostics.Log($"LoadModeManager: wrote {name} under {subPath}");
            return; // one install covers whichever Excel version is actually used
        }

        // Reached only when no candidate Options key could be opened or created.
        throw new InvalidOperationException("No Office installation found under HKCU — cannot register the add-in.");
    }

    static void RemoveOpenEntry(string xllPath)
    {
        foreach (var ver in CandidateOfficeVersions)
        {
            string subPath = @"Software\Microsoft\Office\" + ver + @"\" + OptionsSubPath;
            using var key = Registry.CurrentUser.OpenSubKey(subPath, writable: true);
            if (key == null) continue;
            // Every matching entry in every version is deleted, including duplicates, so no stray
            // entry keeps Startup active.
            foreach (var name in key.GetValueNames())
            {
                if (!name.StartsWith("OPEN", StringComparison.OrdinalIgnoreCase)) continue;
                if (key.GetValue(name) is string raw && NormalizeOpenValue(raw).Equals(xllPath, StringComparison.OrdinalIgnoreCase))
                {
                    // throwOnMissingValue false tolerates the value vanishing between enumeration
                    // and delete.
                    key.DeleteValue(name, throwOnMissingValue: false);
                    Diagnostics.Log($"LoadModeManager: removed {name} from {subPath}");
                }
            }
        }

        // Clear any recorded load-failure flag for our XLL so the next
        // session starts from a clean state.
        ClearAddInLoadTimesFlag(xllPath);

        // Also uncheck the add-in in the current session's Add-Ins
        // collection so the Excel Add-Ins dialog matches the new mode.
        TryUncheckSelfInExcelAddInsDialog(xllPath);
    }

    /// <summary>
    /// Walk every add-in in this Excel session and flip Installed to
    /// false on any one whose Name mentions "MelvaNia" or whose
    /// FullName points at our XLL. Best-effort.
    /// </summary>
    static void TryUncheckSelfInExcelAddInsDialog(string xllPath)
    {
        try
        {
            // Only meaningful inside a running Excel session; any failure here is caught below and
            // just logged.
            dynamic? app = ExcelDna.Integration.ExcelDnaUtil.Application;
            dynamic? adds = null;
            // Prefer AddIns2; fall back to AddIns when that fails.
            try { adds = app.AddIns2; }
            catch
            {
                try { adds = app.AddIns; } catch { }
            }
            if (adds == null) { Diagnostics.Log("TryUncheckSelfInExcelAddInsDialog: no AddIns/AddIns2 collection available."); return; }

            string dllName = System.IO.Path.GetFileName(xllPath);
            int count = 0;
            // If Count can't be read it stays 0 and the loop does nothing.
            try { count = (int)adds.Count; } catch { }

            // COM collections are 1-based, so the index runs 1..Count inclusive.
            for (int i = 1; i <= count; i++)
            {
                dynamic? ai = null;
                // Item[i] is tried first, then the default indexer, since either can be what the
                // COM object exposes.
                try { ai = adds.Item[i]; } catch {
                    try { ai = adds[i]; } catch { continue; }
                }
                if (ai == null) continue;

                string connect = "";
                string desc = "";
                try { connect = (string)ai.FullName; } catch { }
                try { desc    = (string)ai.Name; } catch { }

                // Matches on exact path, a Name containing "MelvaNia", or a FullName containing
                // the XLL file name, so a copy of the XLL at another path is also unchecked.
                bool matches =
                    (!string.IsNullOrEmpty(connect) && connect.Equals(xllPath, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(desc)   && desc.IndexOf("MelvaNia", StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrEmpty(connect) && connect.IndexOf(dllName,   StringComparison.OrdinalIgnoreCase) >= 0);

                if (!matches) continue;

                try
                {
                    bool installed = false;
                    // An unreadable Installed is taken as false, so it is only logged, never
                    // written.
                    try { installed = (bool)ai.Installed; } catch { }
                    if (installed)
                    {
                        ai.Installed = false;
                        Diagnostics.Log($"TryUncheckSelfInExcelAddInsDialog: set Installed=false on '{desc}' ({connect}).");
                    }
                    else
                    {
                        Diagnostics.Log($"TryUncheckSelfInExcelAddInsDialog: '{desc}' already Installed=false.");
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics.Log($"TryUncheckSelfInExcelAddInsDialog: setting Installed=false failed: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"TryUncheckSelfInExcelAddInsDialog failed: {ex.Message}");
        }
    }

    /// <summary>Zero the first four bytes of any AddInLoadTimes
    /// value that points at our XLL.</summary>
    static void ClearAddInLoadTimesFlag(string xllPath)
    {
        try
        {
            // File name alone is matched too, since value names may hold a path that differs from
            // xllPath.
            string fileName = System.IO.Path.GetFileName(xllPath);
            foreach (var ver in CandidateOfficeVersions)
            {
                string subPath = $@"Software\Microsoft\Office\{ver}\Excel\AddInLoadTimes";
                using var key = Registry.CurrentUser.OpenSubKey(subPath, writable: true);
                if (key == null) continue;
                foreach (var valueName in key.GetValueNames())
                {
                    if (string.IsNullOrEmpty(valueName)) continue;
                    // A name that is not the exact path must contain both the file name and
                    // "MelvaNia", to avoid touching another add-in with the same file name.
                    bool matches = valueName.Equals(xllPath, StringComparison.OrdinalIgnoreCase) ||
                                   (valueName.IndexOf(fileName, StringComparison.OrdinalIgnoreCase) >= 0 &&
                                    valueName.IndexOf("MelvaNia", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!matches) continue;
                    // Only binary values of at least four bytes are edited; anything else is left
                    // alone.
                    if (key.GetValue(valueName) is not byte[] data || data.Length < 4) continue;
                    // Already zero: skips a needless registry write.
                    if (data[0] == 0 && data[1] == 0 && data[2] == 0 && data[3] == 0) continue;
                    // Copies the data so only the first four bytes change and the rest is written
                    // back unchanged.
                    var updated = new byte[data.Length];
                    System.Buffer.BlockCopy(data, 0, updated, 0, data.Length);
                    updated[0] = 0; updated[1] = 0; updated[2] = 0; updated[3] = 0;
                    key.SetValue(valueName, updated, RegistryValueKind.Binary);
                    Diagnostics.Log($"LoadModeManager: cleared AddInLoadTimes flag for {valueName}");
                }
            }
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"LoadModeManager.ClearAddInLoadTimesFlag: {ex.Message}");
        }
    }

    static string NextOpenName(RegistryKey key)
    {
        // Case-insensitive, matching how registry value names compare, so "open1" counts as taken.
        var existing = new HashSet<string>(key.GetValueNames(), StringComparer.OrdinalIgnoreCase);
        if (!existing.Contains("OPEN")) return "OPEN";
        // Slots run OPEN, OPEN1…OPEN99; if all 100 are taken the method throws instead of
        // overwriting one.
        for (int i = 1; i < 100; i++)
        {
            string n = "OPEN" + i;
            if (!existing.Contains(n)) return n;
        }
        throw new InvalidOperationException("Too many OPEN entries — cannot register.");
    }

    static string NormalizeOpenValue(string raw)
    {
        // Order matters: the "/R " switch comes before the quotes, so it is removed first, then
        // the quotes.
        var s = raw.Trim();
        // Strip a leading /R switch so both forms refer to the same XLL.
        if (s.StartsWith("/R ", StringComparison.OrdinalIgnoreCase))
            s = s.Substring(3).Trim();
        // Length of at least 2 keeps a lone quote character from being stripped to an invalid
        // substring.
        if (s.Length >= 2 && s.StartsWith("\"") && s.EndsWith("\""))
            s = s.Substring(1, s.Length - 2);
        return s;
    }
}
