using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using ExcelDna.Integration;

namespace MelvaNia.ExcelAddIn
{
    /// <summary>
    /// Hilfsklasse zum Debuggen waehrend der Entwicklung:
    /// - Schreibt Diagnose-Infos in eine Logdatei im %TEMP%-Ordner.
    /// - Loggt die Host-Excel-Instanz (Name, Version, Build, Installationspfad, Visible, FullScreen, ActiveWorkbook).
    /// - Loggt Laenge, SHA-256 und Vorschau des Ribbon-XML-Strings.
    /// - Best-effort XML-Wohlgeformtheits-Pruefung (kein Schemaabgleich - das macht Excel selbst).
    /// Ziel: waehrend des Testens alle relevanten Infos auf einen Blick haben.
    /// </summary>
    internal static class Diagnostics
    {
        /// <summary>
        /// Serializes appends from concurrent callers so lines from different threads do not
        /// interleave or collide on the file.
        /// </summary>
        private static readonly object _gate = new object();

        /// <summary>
        /// Maximum size of MelvaNia.ExcelAddIn.log (bytes). If the previous
        /// session left a log larger than this, it is rotated to *.log.old
        /// so every call site of <see cref="Log"/> benefits without further changes.
        /// </summary>
        private const long MaxLogBytes = 10L * 1024 * 1024;

        /// <summary>
        /// Log-Pfad - ein einziges Property, ueber das ALLE Log-/Backup-Schreibvorgaenge
        /// der Datei (Log, RotateLogIfTooLarge) gehen. Verhindert, dass Pfad-Logik mehrfach
        /// dupliziert wird. GetTempPath ist auf Windows schnell,
        /// daher kein Caching noetig.
        /// </summary>
        private static string LogPath => Path.Combine(Path.GetTempPath(), "MelvaNia.ExcelAddIn.log");

        /// <summary>
        /// Inspects the log file size and, if it exceeds <see cref="MaxLogBytes"/>, moves it to
        /// <c>MelvaNia.ExcelAddIn.log.old</c> (overwriting any prior .old backup) and
        /// starts fresh. Best-effort: any IO failure is swallowed rather than crashing startup.
        /// </summary>
        public static void RotateLogIfTooLarge()
        {
            // Runs without taking _gate, so it should be called before other threads start
            // logging.
            try
            {
                var path = LogPath;
                if (!File.Exists(path)) return;
                var length = new FileInfo(path).Length;
                // A log of exactly MaxLogBytes is kept; only a larger one is rotated.
                if (length <= MaxLogBytes) return;
                var backup = path + ".old";
                try
                {
                    // File.Move throws if the target exists, so the old backup has to go first.
                    if (File.Exists(backup)) File.Delete(backup);
                }
                catch
                {
                    // Best-effort - a locked .old backup file shouldn't block rotation.
                }
                try
                {
                    File.Move(path, backup);
                }
                catch
                {
                    // If the move fails, the oversized log is truncated in place below.
                }

                // If the log file is still there (move failed), empty it so logging
                // starts fresh instead of growing further.
                if (File.Exists(path))
                {
                    // Truncation is the fallback when the move failed, for example because another
                    // process holds the file.
                    try { File.WriteAllText(path, ""); } catch { }
                }

                // The reported size is whole megabytes rounded down, so an 11.5 MB log is reported
                // as 11 MB.
                File.AppendAllText(
                    path,
                    $"[{DateTime.Now:O}] Diagnostics.RotateLogIfTooLarge: " +
                    $"previous log rotated to .old ({length / 1024 / 1024} MB).{Environment.NewLine}");
            }
            catch
            {
                // Best-effort - never crash startup on a log-rotation hiccup.
            }
        }

        /// <summary>
        /// Each call appends one timestamped line in round-trip ("O") format; failures are dropped
        /// silently.
        /// </summary>
        public static void Log(string message)
        {
            try
            {
                lock (_gate)
                {
                    File.AppendAllText(
                        LogPath,
                        $"[{DateTime.Now:O}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // Warum: Logging darf das Add-In niemals wegen Dateisystem-Problemen stoeren.
            }
        }

        /// <summary>
        /// Loggt eine Ausnahme mit Kontextnachricht - inkl. der vollstaendigen
        /// Exception-Details (ToString).
        /// </summary>
        public static void LogException(Exception ex, string context)
        {
            Log($"{context}: {ex}");
        }

        /// <summary>
        /// Logs the host Excel instance: Name, Version, Build, install path,
        /// visibility, FullScreen, and the active workbook name. Purely diagnostic,
        /// best-effort (never throws).
        /// </summary>
        public static void LogExcelHostDiagnostics(string context)
        {
            try
            {
                // Application is a late-bound COM object, so every member access below is resolved
                // at run time and may throw.
                dynamic? app = ExcelDnaUtil.Application;
                if (app is null)
                {
                    Log(context + ": ExcelDnaUtil.Application is null.");
                    return;
                }

                // Each property is read in its own try so one failing COM call still leaves the
                // others in the output.
                string? name = null, version = null, build = null, path = null;
                bool? visible = null, fullScreen = null;
                string? wbName = null;

                try { name = app.Name; } catch { }
                try { version = app.Version; } catch { }
                try { build = app.Build; } catch { }
                try { path = app.Path; } catch { }
                try { visible = app.Visible; } catch { }
                try { fullScreen = app.DisplayFullScreen; } catch { }
                try
                {
                    dynamic? wb = app.ActiveWorkbook;
                    // ActiveWorkbook is null when no workbook is open, which is logged as
                    // "(none)".
                    if (wb != null) wbName = wb.Name;
                }
                catch { }

                // Doubled braces emit literal braces around the field list; "?" marks a value that
                // could not be read.
                Log($"{context}: Host={{Name={name ?? "?"}, Version={version ?? "?"}, Build={build ?? "?"}, " +
                    $"Path={path ?? "?"}, Visible={visible?.ToString() ?? "?"}, FullScreen={fullScreen?.ToString() ?? "?"}, ActiveWorkbook={wbName ?? "(none)"}}}");
            }
            catch (Exception ex)
            {
                LogException(ex, context + ": LogExcelHostDiagnostics failed");
            }
        }

        /// <summary>
        /// Loggt Laenge, SHA-256 und Vorschau des Ribbon-XML. Der SHA-256 hilft bei
        /// der Gegenprobe, ob das von Excel im customUI.xml-Part gespeicherte XML
        /// identisch zu diesem String ist (haeufige Fehlerquelle bei kopierten
        /// Smart-Quotes oder abgeschnittenen XML-Prologen).
        /// Purely diagnostic, best-effort.
        /// </summary>
        public static void LogRibbonXmlDiagnostics(string xml)
        {
            try
            {
                // A null argument is treated as empty, and the hash and length refer to the
                // trimmed text, not the raw input.
                var trimmed = (xml ?? string.Empty).Trim();
                var len = trimmed.Length;
                // The preview is capped at 400 characters so one log line stays short for large
                // ribbon markup.
                var previewLen = Math.Min(len, 400);
                var preview = len == 0
                    ? "(empty)"
                    : trimmed.Substring(0, previewLen);

                // SHA-256 via .NET - kein Package-Install noetig.
                var sha256 = ComputeSha256Hex(trimmed);
                // Line breaks are escaped so the preview stays on a single log line.
                Log($"Ribbon XML: len={len}, sha256={sha256}, preview={SanitizeForSingleLine(preview)}");
            }
            catch (Exception ex)
            {
                LogException(ex, "LogRibbonXmlDiagnostics failed");
            }
        }

        /// <summary>
        /// Prueft, ob das Ribbon-XML wohlgeformt ist (Element-Prolog, passende Tags).
        /// Keine Schemaabgleich - Excel validiert gegen customUI.xsd selbst und
        /// meldet Schema-Fehler dort. Diese Pruefung faengt die haeufigsten
        /// Abschneidungen und kopierte Smart-Quote-Zeichen in der Praxis ab.
        /// </summary>
        public static void TryValidateRibbonXml(string xml)
        {
            try
            {
                // Only well-formedness is checked; with no schemas attached, the reader never
                // validates against customUI.xsd.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    // Explizit auf "kein XML-Resolver" festhalten, damit ein
                    // spaeterer .NET-Versionswechsel mit anderem Default oder ein versehentlich
                    // uebergebener Resolver nicht stillschweigend XXE-Faehigkeit oeffnet.
                    XmlResolver = null,
                    IgnoreComments = true,
                    IgnoreWhitespace = true
                };
                // A null argument makes StringReader throw, which is logged as a validation
                // failure.
                using var stringReader = new StringReader(xml);
                using var reader = XmlReader.Create(stringReader, settings);
                // Reading to the end is required, since a mismatched or unclosed tag is reported
                // only when the reader reaches it.
                while (reader.Read())
                {
                    // nur vorlesen, validieren reicht zum Ermitteln der Wohlgeformtheit
                }
                Log("Ribbon XML validation: OK (well-formed XML).");
            }
            catch (Exception ex)
            {
                LogException(ex, "Ribbon XML validation FAILED");
            }
        }

        private static string ComputeSha256Hex(string input)
        {
            try
            {
                using var sha = SHA256.Create();
                // Hashing the UTF-8 bytes means the result matches a UTF-8 file holding the same
                // trimmed text.
                var bytes = Encoding.UTF8.GetBytes(input);
                var hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    // Lowercase two-digit hex gives a fixed 64-character string for the 32-byte
                    // hash.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
            catch
            {
                // Returns a marker instead of throwing so the surrounding log line is still
                // written.
                return "(sha256-unavailable)";
            }
        }

        private static string SanitizeForSingleLine(string s)
        {
            return s.Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
