using System;
using System.IO;
using System.Text.Json;
using MelvaNia.Core;

#nullable enable

namespace MelvaNia.ExcelAddIn
{
    /// <summary>
    /// Persists Application Settings to
    /// %APPDATA%\MelvaNia\appsettings.json and exposes the current settings,
    /// including report cell colours as COLORREF values.
    /// </summary>
    internal static class AppSettingsStore
    {
        private static readonly string SettingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MelvaNia");

        private static readonly string SettingsPath = Path.Combine(
            SettingsDir, "appsettings.json");

        /// <summary>
        /// Camel-case names must match on both read and write; changing the policy would make
        /// existing files load as defaults for renamed properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions =
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

        public static AppSettings Current { get; private set; } = new AppSettings();

        /// <summary>
        /// Loads settings from disk, or leaves factory defaults when no
        /// settings file exists or it cannot be read.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    // JSON literal "null" deserializes to null; the check below keeps that from
                    // replacing Current.
                    var loaded = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
                    if (loaded != null)
                    {
                        Current = loaded;
                        Diagnostics.Log("AppSettingsStore: Loaded settings from disk.");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics.Log($"AppSettingsStore.Load failed: {ex.Message}");
            }

            // Reached when the file is absent, deserializes to null, or reading throws, so Current
            // is never left null.
            Current = new AppSettings();
            Diagnostics.Log("AppSettingsStore: Using factory defaults.");
        }

        public static void Save()
        {
            // Failures are only logged, so in-memory settings stay applied even when disk
            // persistence fails.
            try
            {
                // CreateDirectory is a no-op when the folder exists; it is needed on first save,
                // before %APPDATA%\MelvaNia has been made.
                Directory.CreateDirectory(SettingsDir);
                var json = JsonSerializer.Serialize(Current, JsonOptions);
                File.WriteAllText(SettingsPath, json);
                Diagnostics.Log("AppSettingsStore: Settings saved to disk.");
            }
            catch (Exception ex)
            {
                Diagnostics.Log($"AppSettingsStore.Save failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Installs new settings as the active set and persists them.
        /// </summary>
        public static void Apply(AppSettings settings)
        {
            // A null argument installs factory defaults rather than a null Current.
            Current = settings ?? new AppSettings();
            Save();
        }

        /// <summary>Current report title colour as a COLORREF (BGR), or fallback.</summary>
        public static int ReportTitleBgr =>
            ToBgr(Current.ReportTitleBackground, 0x00F0E4D6); // default #D6E4F0

        /// <summary>Current report header colour as a COLORREF (BGR), or fallback.</summary>
        public static int ReportHeaderBgr =>
            ToBgr(Current.ReportHeaderBackground, 0x00C47244); // default #4472C4

        /// <summary>Current report table colour as a COLORREF (BGR), or fallback.</summary>
        public static int ReportTableBgr =>
            ToBgr(Current.ReportTableBackground, 0x00F2F2F2); // default #F2F2F2

        /// <summary>
        /// Converts an HTML colour string to a COLORREF, which packs red in the low byte and blue
        /// in the high byte. For example, "#4472C4" (R=0x44, G=0x72, B=0xC4) gives 0x00C47244. A
        /// null hex becomes "", and any string FromHtml rejects returns the fallback instead of
        /// throwing.
        /// </summary>
        private static int ToBgr(string? hex, int fallback)
        {
            try
            {
                var c = System.Drawing.ColorTranslator.FromHtml(hex ?? "");
                return (c.B << 16) | (c.G << 8) | c.R;
            }
            catch
            {
                return fallback;
            }
        }
    }
}
