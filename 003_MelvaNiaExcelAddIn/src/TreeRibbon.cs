/*
 * Builds the Excel ribbon for the add-in through Excel-DNA and answers its callbacks. Excel first
 * calls GetCustomUI for the XML, full or minimal, then OnRibbonLoad, which stores the IRibbonUI
 * and wires model-change and language-change events to InvalidateRibbon. Each invalidation makes
 * Excel re-query the get* callbacks for labels, supertips, enabled state and images. Click
 * handlers first pass the licence gate, then act on the TreeInteractionManager singleton's active
 * model or on the tree JSON stored in the active workbook. Icons come from embedded PNGs or are
 * drawn with GDI+ at 16 or 32 pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Resources;
using MelvaNia.Ui;
using MelvaNia.Ui.Common;

namespace MelvaNia.ExcelAddIn
{
    public sealed partial class TreeRibbon : ExcelRibbon
    {
        /// <summary>
        /// Null until Excel calls OnRibbonLoad; every Invalidate call goes through ?. so refresh
        /// requests before loading, or after a null load, do nothing.
        /// </summary>
        private IRibbonUI _ribbonUi;
        /// <summary>
        /// Single-button ribbon that keeps the same tab id and callback names (OnRibbonLoad,
        /// GetLabel, GetTabVisible, OnAbout) as the full ribbon, so it loads against the same
        /// callback methods.
        /// </summary>
        private const string MinimalRibbonXml = @"
<customUI xmlns='http://schemas.microsoft.com/office/2006/01/customui' onLoad='OnRibbonLoad'>
  <ribbon>
    <tabs>
      <tab id='MC_Tab' getLabel='GetLabel' getVisible='GetTabVisible'>
        <group id='MC_Group' getLabel='GetLabel'>
          <button id='MC_About' getLabel='GetLabel' size='large' imageMso='Info' onAction='OnAbout' getSupertip='GetSupertip' />
        </group>
      </tab>
    </tabs>
  </ribbon>
</customUI>";

        /// <summary>
        /// Excel resolves each callback attribute value (onAction, getLabel, getEnabled, getImage
        /// and so on) by name against public methods, so renaming a method requires changing the
        /// matching attribute here. The getEnabled results are cached by Excel until Invalidate is
        /// called.
        /// </summary>
        private const string RibbonXml = @"
<customUI xmlns='http://schemas.microsoft.com/office/2006/01/customui' onLoad='OnRibbonLoad'>
  <ribbon>
    <tabs>
      <tab id='MC_Tab' getLabel='GetLabel' getVisible='GetTabVisible'>

        <group id='MC_GroupCreateNew' getLabel='GetLabel'>
          <button id='MC_DecisionTree' getLabel='GetLabel' size='large' getImage='GetDecisionTreeIcon' onAction='OnNewTree' getSupertip='GetSupertip' />
        </group>

        <group id='MC_GroupEdit' getLabel='GetLabel'>
          <button id='MC_Undo' getLabel='GetLabel' size='large' imageMso='Undo' onAction='OnUndo' getEnabled='GetUndoEnabled' getSupertip='GetSupertip' />
          <button id='MC_Redo' getLabel='GetLabel' size='large' imageMso='Redo' onAction='OnRedo' getEnabled='GetRedoEnabled' getSupertip='GetSupertip' />
          <separator id='MC_SepEdit1' />
          <button id='MC_RenderTree' getLabel='GetLabel' size='large' imageMso='RecurrenceEdit' onAction='OnRenderTree' getEnabled='GetTreeEnabled' getSupertip='GetSupertip' />
          <separator id='MC_SepEdit2' />
          <button id='MC_AppendTree' getLabel='GetLabel' size='large' getImage='GetAppendTreeIcon' onAction='OnAppendTree' getEnabled='GetTreeEnabled' getSupertip='GetSupertip' />
        </group>

        <group id='MC_GroupAnalysis' getLabel='GetLabel'>
          <menu id='MC_DecisionAnalysis' getLabel='GetLabel' size='large' imageMso='ChartPlacement' getEnabled='GetTreeEnabled'>
            <button id='MC_RiskProfileBtn' getLabel='GetLabel' imageMso='ProjectStatistics' onAction='OnRiskProfile' getSupertip='GetSupertip' />
            <button id='MC_PolicySuggestionBtn' getLabel='GetLabel' imageMso='ViewsPivotChartView' onAction='OnPolicySuggestion' getSupertip='GetSupertip' />
            <menuSeparator id='MC_SepAnalysis1' />
            <button id='MC_StrategyTableBtn' getLabel='GetLabel' imageMso='TableInsertExcel' onAction='OnStrategyTable' getSupertip='GetSupertip' />
            <menuSeparator id='MC_SepAnalysis2' />
            <button id='MC_EVIIBtn' getLabel='GetLabel' imageMso='Info' onAction='OnEVII' getSupertip='GetSupertip' />
            <menuSeparator id='MC_SepAnalysis3' />
            <button id='MC_McdaReportBtn' getLabel='GetLabel' imageMso='ChartRadarChart' onAction='OnMcdaReport' getSupertip='GetSupertip' />
            <button id='MC_McdaBreakdownBtn' getLabel='GetLabel' imageMso='ViewsDatasheetView' onAction='OnMcdaBreakdown' getSupertip='GetSupertip' />
            <menuSeparator id='MC_SepAnalysis4' />
            <button id='MC_RobustnessBtn' getLabel='GetLabel' imageMso='QueryDelete' onAction='OnRobustness' getSupertip='GetSupertip' />
            <menuSeparator id='MC_SepAnalysis5' />
            <button id='MC_DecisionBriefBtn' getLabel='GetLabel' imageMso='PageLayoutTemplatesGallery' onAction='OnDecisionBrief' getSupertip='GetSupertip' />
            <menuSeparator id='MC_SepAnalysis6' />
            <button id='MC_ForceOutcomeBtn' getLabel='GetLabel' imageMso='DiagramRotateLeft' onAction='OnForceToOutcome' getSupertip='GetSupertip' />
          </menu>
          <button id='MC_SensAnalysis' getLabel='GetLabel' size='large' getImage='GetSensitivityIcon' onAction='OnSensitivityAnalysis' getEnabled='GetTreeEnabled' getSupertip='GetSupertip' />
        </group>

        <group id='MC_GroupTools' getLabel='GetLabel'>
          <button id='MC_Find' getLabel='GetLabel' size='large' imageMso='FindDialog' onAction='OnFind' getEnabled='GetTreeEnabled' getSupertip='GetSupertip' />
          <button id='MC_Settings' getLabel='GetLabel' size='large' imageMso='AddInManager' onAction='OnSettings' getEnabled='GetTreeEnabled' getSupertip='GetSupertip' />
          <menu id='MC_Utilities' getLabel='GetLabel' size='large' imageMso='ControlsGalleryClassic'>
            <button id='MC_Statistics' getLabel='GetLabel' imageMso='PropertiesForm' onAction='OnStatistics' getSupertip='GetSupertip' />
            <button id='MC_CheckErrors' getLabel='GetLabel' imageMso='PwaRisks' onAction='OnCheckErrors' getSupertip='GetSupertip' />
            <menuSeparator id='MC_SepUtil1' />
            <button id='MC_AppSettings' getLabel='GetLabel' imageMso='SetAsDefault' onAction='OnAppSettings' getSupertip='GetSupertip' />
            <menuSeparator id='MC_SepUtil2' />
            <button id='MC_ShowJson' getLabel='GetLabel' imageMso='ExportXmlFile' onAction='OnShowJson' getSupertip='GetSupertip' />
            <button id='MC_ImportJson' getLabel='GetLabel' imageMso='ImportXmlFile' onAction='OnImportJson' getSupertip='GetSupertip' />
            <button id='MC_ImportPrecisionTree' getLabel='GetLabel' imageMso='ImportWorkbook' onAction='OnImportPrecisionTree' getSupertip='GetSupertip' />
          </menu>
        </group>

        <group id='MC_GroupHelp' getLabel='GetLabel'>
          <menu id='MC_HelpMenu' getLabel='GetLabel' size='large' imageMso='Help'>
            <button id='MC_Welcome' getLabel='GetLabel' imageMso='HappyFace' onAction='OnWelcome' getSupertip='GetSupertip' />
            <menuSeparator id='MC_SepHelp0' />
            <button id='MC_Documentation' getLabel='GetLabel' imageMso='TentativeAcceptInvitation' onAction='OnDocumentation' getSupertip='GetSupertip' />
            <button id='MC_ExampleModels' getLabel='GetLabel' imageMso='FileSaveAsExcelXlsx' onAction='OnExampleModels' getSupertip='GetSupertip' />
            <button id='MC_SupportTicket' getLabel='GetLabel' imageMso='ReviewNewComment' onAction='OnSupportTicket' getSupertip='GetSupertip' />
            <menuSeparator id='MC_SepHelp1' />
            <button id='MC_License' getLabel='GetLabel' imageMso='KeyTip' onAction='OnLicense' getSupertip='GetSupertip' />
            <button id='MC_CheckUpdates' getLabel='GetLabel' imageMso='RefreshStatus' onAction='OnCheckForUpdates' getSupertip='GetSupertip' />
            <menuSeparator id='MC_SepHelp2' />
            <button id='MC_About' getLabel='GetLabel' imageMso='Info' onAction='OnAbout' getSupertip='GetSupertip' />
          </menu>
        </group>

      </tab>
    </tabs>
  </ribbon>
</customUI>";

        /// <summary>
        /// Ribbon that last received OnRibbonLoad; InvalidateInstance reads it so static code with
        /// no ribbon reference can request a refresh.
        /// </summary>
        private static TreeRibbon _instance;

        /// <summary>
        /// Win32 call that switches the calling thread's DPI awareness and returns the previous
        /// context, or zero on failure; SetLastError lets Marshal.GetLastWin32Error report why.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr dpiContext);

        /// <summary>
        /// Win32 call returning the system DPI, where 96 corresponds to 100% scaling.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetDpiForSystem();

        /// <summary>
        /// Licence gate. Returns true when the add-in may not be used; the caller
        /// then abandons its workflow.
        /// </summary>
        private static bool CheckExpired()
        {
            // RequireUsable reports usability, so the result is negated: true here means the
            // caller must stop before doing any work.
            return !MelvaNia.ExcelAddIn.Licensing.LicenseGate.RequireUsable(null);
        }

        // ------------------------------------------------------------------
        // IRibbonExtensibility implementation (returns the ribbon XML)
        // ------------------------------------------------------------------

        public override string GetCustomUI(string ribbonID)
        {
            try
            {
                // Logged before anything else so a failing ribbon load still leaves a trace of the
                // requested ribbon id.
                Diagnostics.Log($"GetCustomUI called. ribbonID={ribbonID}");

                // Minimal ribbon for diagnosing Excel ribbon validation errors.
                // Enabled by either the env var MC_RIBBON_MINIMAL=1 or the marker
                // file %TEMP%\MC.RIBBON.MINIMAL, read on every call.
                // A failed env or file read must not break ribbon loading.
                string envMinimalRaw = null;
                // An exception while reading the variable is swallowed and leaves the value null,
                // which does not equal "1" and so selects the full ribbon.
                try { envMinimalRaw = Environment.GetEnvironmentVariable("MC_RIBBON_MINIMAL"); } catch { }
                // Only the exact text "1" turns minimal mode on; "true", "yes" or " 1" with spaces
                // do not.
                var envMinimalSet = string.Equals(envMinimalRaw, "1", StringComparison.OrdinalIgnoreCase);
                var minimalFilePath = (string)null;
                var minimalFileExists = false;
                try
                {
                    // If the temp path cannot be resolved, the catch leaves the path null and the
                    // flag false, and the log line prints "(n/a)".
                    minimalFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MC.RIBBON.MINIMAL");
                    minimalFileExists = System.IO.File.Exists(minimalFilePath);
                }
                catch { }
                // Both inputs and the process id go into the log, so output from several Excel
                // processes sharing a log can be told apart.
                Diagnostics.Log("GetCustomUI: MC_RIBBON_MINIMAL env='" + (envMinimalRaw ?? "(null)") + "', "
                    + "minimalFile='" + (minimalFilePath ?? "(n/a)") + "', minimalFileExists=" + minimalFileExists
                    + " (pid=" + Environment.ProcessId + ").");

                // Either source is enough: with the variable unset but the marker file present,
                // the minimal ribbon is returned.
                var useMinimal = envMinimalSet || minimalFileExists;
                // Trim strips the newline that starts each verbatim string, so the returned text
                // begins directly with the customUI element.
                var xml = useMinimal ? MinimalRibbonXml.Trim() : RibbonXml.Trim();
                Diagnostics.Log("GetCustomUI: returning " + (useMinimal ? "MINIMAL" : "FULL") + " ribbon XML.");

                // Diagnostics run on the exact string handed to Excel, after trimming, so logged
                // content matches what Excel validates.
                Diagnostics.LogRibbonXmlDiagnostics(xml);
                Diagnostics.TryValidateRibbonXml(xml);

                return xml;
            }
            catch (Exception ex)
            {
                Diagnostics.LogException(ex, "GetCustomUI failed");
                // The exception is logged, then rethrown with its original stack, so the failure
                // still reaches Excel-DNA.
                throw;
            }
        }

        // ------------------------------------------------------------------
        // Ribbon lifecycle
        // ------------------------------------------------------------------

        public void OnRibbonLoad(IRibbonUI ribbonUi)
        {
            try
            {
                Diagnostics.Log($"OnRibbonLoad called. ribbonUi is {(ribbonUi == null ? "null" : "non-null")} "
                    + $"(type={ribbonUi?.GetType().FullName ?? "N/A"}, pid={Environment.ProcessId}).");

                // Both are stored before the null check, so a null IRibbonUI also replaces any
                // earlier one and refreshes become no-ops.
                _ribbonUi = ribbonUi;
                _instance = this;

                if (ribbonUi == null)
                {
                    Diagnostics.Log("WARNING: OnRibbonLoad received a null IRibbonUI instance. Ribbon invalidation will not be available.");
                }
                else
                {
                    Diagnostics.Log("OnRibbonLoad: IRibbonUI instance stored successfully.");
                }

                // Plain assignment replaces any earlier model-change callback, so only this ribbon
                // is refreshed when the tree model changes.
                TreeInteractionManager.Instance.OnModelChanged = InvalidateRibbon;

                // Labels and supertips come from Strings per control id, so a language switch
                // needs a full invalidation to redraw them.
                LocalizationManager.LanguageChanged += InvalidateRibbon;

                // The docs folder sits next to the add-in assembly; if GetDirectoryName returns
                // null, the empty fallback makes the root the relative path "docs".
                HelpLauncher.SetDocsRoot(
                    Path.Combine(
                        Path.GetDirectoryName(typeof(TreeRibbon).Assembly.Location) ?? "",
                        "docs"));
                // Help pages open in the language saved in the app settings.
                HelpLauncher.SetLanguage(AppSettingsStore.Current.Language);

                Diagnostics.LogExcelHostDiagnostics("OnRibbonLoad");
                Diagnostics.Log("OnRibbonLoad completed successfully (Excel accepted customUI and created ribbon instance).");
            }
            catch (Exception ex)
            {
                // Failures are logged but not rethrown; Excel keeps the ribbon, yet any step after
                // the failing one, such as the event hooks, is left undone.
                Diagnostics.LogException(ex, "OnRibbonLoad failed");
            }
        }

        // ------------------------------------------------------------------
        // Dynamic control properties
        // ------------------------------------------------------------------

        public string GetLabel(IRibbonControl control)
        {
            // The resource key is built from the control id, e.g. "MC_Undo" looks up
            // "Ribbon.Label.MC_Undo". If the lookup throws, the raw id is shown as the label.
            try { return Strings.Get("Ribbon.Label." + control.Id); }
            catch { return control.Id; }
        }
        public string GetSupertip(IRibbonControl control)
        {
            // A failed lookup gives an empty supertip instead of an exception reaching Excel.
            try { return Strings.Get("Ribbon.Supertip." + control.Id); }
            catch { return ""; }
        }

        /// <summary>
        /// Used by every tree-dependent control; enabled only when the active workbook holds
        /// non-blank tree JSON. Any exception, for example with no workbook open, disables the
        /// control.
        /// </summary>
        public bool GetTreeEnabled(IRibbonControl control)
        {
            try { return !string.IsNullOrWhiteSpace(TreeJsonStore.TryLoadFromActiveWorkbook()); }
            catch { return false; }
        }

        public bool GetUndoEnabled(IRibbonControl control)
        {
            // Both undo and redo require an active model, so a workbook with history but no loaded
            // model shows the buttons disabled.
            try { return TreeInteractionManager.Instance.ActiveModel != null && TreeInteractionManager.Instance.UndoManager.CanUndo; }
            catch { return false; }
        }
        public bool GetRedoEnabled(IRibbonControl control)
        {
            try { return TreeInteractionManager.Instance.ActiveModel != null && TreeInteractionManager.Instance.UndoManager.CanRedo; }
            catch { return false; }
        }

        /// <summary>
        /// Exceptions from the COM Invalidate call are swallowed so a failed refresh never
        /// interrupts the caller's work.
        /// </summary>
        private void InvalidateRibbon()
        {
            try { _ribbonUi?.Invalidate(); }
            catch { }
        }

        /// <summary>
        /// Static refresh through the last loaded ribbon; it does nothing if no ribbon has loaded.
        /// </summary>
        internal static void InvalidateInstance()
        {
            try { _instance?._ribbonUi?.Invalidate(); }
            catch { }
        }

        /// <summary>Called by Excel when the ribbon tab needs to know whether to show.
        /// The tab is hidden while the add-in suppresses its ribbon.</summary>
        public bool GetTabVisible(IRibbonControl control) => !AddIn.SuppressRibbon;

        // ------------------------------------------------------------------
        // Icon generation
        // ------------------------------------------------------------------

        private static Bitmap MakeIcon(int size, Action<Graphics> draw)
        {
            // The 32-bit ARGB format keeps an alpha channel, so the transparent clear below leaves
            // the unpainted background see-through on the ribbon.
            var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                // The canvas is cleared to transparent before the drawing delegate runs, so each
                // icon only paints its foreground.
                g.Clear(Color.Transparent);
                draw(g);
                // Returning inside the using block disposes the Graphics but not the bitmap, which
                // passes to the caller.
                return bmp;
            }
        }

        // Embedded PNG icons.
        public Bitmap GetDecisionTreeIcon(IRibbonControl control) => LoadEmbeddedIcon("decision_tree_64.png");
        /// <summary>
        /// Both tree icons load 64-pixel PNGs from the assembly's manifest resources rather than
        /// being drawn.
        /// </summary>
        public Bitmap GetAppendTreeIcon(IRibbonControl control) => LoadEmbeddedIcon("append_tree_64.png");

        private static Bitmap LoadEmbeddedIcon(string resourceName)
        {
            var assembly = typeof(TreeRibbon).Assembly;
            // Matching is by suffix, case-insensitive, and takes the first hit: any manifest name
            // ending in ".decision_tree_64.png" matches, whatever namespace prefix precedes it.
            var fullName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("." + resourceName, StringComparison.OrdinalIgnoreCase));
            if (fullName == null)
            {
                // A missing resource gives a blank 32×32 bitmap rather than an exception, so the
                // button still renders without an image.
                Diagnostics.Log($"WARNING: Embedded resource '{resourceName}' not found. Returning empty 32×32 bitmap.");
                return new Bitmap(32, 32);
            }

            // The stream is disposed as soon as the Bitmap constructor returns.
            using (var stream = assembly.GetManifestResourceStream(fullName))
                return new Bitmap(stream);
        }

        /// <summary>
        /// Seven bars, 2 pixels wide at x = 1 + 2i, rise from y = 13 to form a symmetric peak, with
        /// an axis line just below at y = 14. For i = 3, the bar spans x 7–8 with height 12, from y
        /// 1 to 13. Anti-aliasing is turned off so bar edges stay on whole pixels.
        /// </summary>
        public Bitmap GetRiskProfileIcon(IRibbonControl control) => MakeIcon(16, g =>
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            using (var brush = new SolidBrush(Color.FromArgb(78, 121, 167)))
            {
                var heights = new[] { 2, 5, 9, 12, 9, 5, 2 };
                for (var i = 0; i < 7; i++) g.FillRectangle(brush, 1 + i * 2, 13 - heights[i], 2, heights[i]);
                using var axis = new Pen(Color.FromArgb(80, 80, 90), 1);
                g.DrawLine(axis, 0, 14, 16, 14);
            }
        });

        /// <summary>
        /// An outlined box with a filled tab on top holds two check marks and two grey lines.
        /// Anti-aliasing is enabled only for the diagonal check strokes and turned off again for
        /// the straight lines.
        /// </summary>
        public Bitmap GetPolicySuggestionIcon(IRibbonControl control) => MakeIcon(16, g =>
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            var dark = Color.FromArgb(43, 87, 154);
            var green = Color.FromArgb(34, 139, 34);
            using (var pen = new Pen(dark, 1))
            using (var line = new Pen(green, 1.6f))
            {
                g.DrawRectangle(pen, 2, 3, 11, 11);
                using (var brush = new SolidBrush(dark)) g.FillRectangle(brush, 5, 1, 5, 3);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.DrawLine(line, 4, 7, 5.5f, 8.5f);
                g.DrawLine(line, 5.5f, 8.5f, 8, 6);
                g.DrawLine(line, 4, 11, 5.5f, 12.5f);
                g.DrawLine(line, 5.5f, 12.5f, 8, 10);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                using var box = new Pen(Color.FromArgb(140, 140, 160), 1);
                g.DrawLine(box, 9, 7, 12, 7);
                g.DrawLine(box, 9, 11, 12, 11);
            }
        });

        /// <summary>
        /// A 13×13 grid split by two horizontal lines and one vertical line; the top row is filled
        /// with the same blue at alpha 80, so the header row reads as shaded.
        /// </summary>
        public Bitmap GetStrategyTableIcon(IRibbonControl control) => MakeIcon(16, g =>
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            var color = Color.FromArgb(78, 121, 167);
            using (var pen = new Pen(color, 1))
            {
                g.DrawRectangle(pen, 1, 1, 13, 13);
                g.DrawLine(pen, 1, 5, 14, 5);
                g.DrawLine(pen, 1, 9, 14, 9);
                g.DrawLine(pen, 6, 1, 6, 14);
                using var fill = new SolidBrush(Color.FromArgb(80, color));
                g.FillRectangle(fill, 2, 2, 12, 3);
            }
        });

        /// <summary>
        /// Loaded from an embedded PNG, like the tree icons.
        /// </summary>
        public Bitmap GetSensitivityIcon(IRibbonControl control) => LoadEmbeddedIcon("sensitivity_64.png");
        /// <summary>
        /// Drawn at 32 pixels with a 3-pixel pen and round caps: a diagonal stroke ending in an
        /// open arc.
        /// </summary>
        public Bitmap GetUtilitiesIcon(IRibbonControl control) => MakeIcon(32, g =>
        {
            using var pen = new Pen(Color.FromArgb(85, 85, 96), 3) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            g.DrawLine(pen, 8, 24, 22, 10);
            g.DrawArc(pen, 17, 3, 12, 12, 200, 250);
        });

        /// <summary>
        /// Four bars, 3 pixels wide at x = 1 + 4i, stand on the axis at y = 14. For i = 1, the bar
        /// starts at x 5, has height 11 and reaches up to y 3.
        /// </summary>
        public Bitmap GetStatisticsMenuIcon(IRibbonControl control) => MakeIcon(16, g =>
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            var cols = new[]
            {
                Color.FromArgb(78, 121, 167), Color.FromArgb(89, 161, 79),
                Color.FromArgb(242, 142, 43), Color.FromArgb(225, 87, 89)
            };
            var heights = new[] { 7, 11, 9, 5 };
            using var axis = new Pen(Color.FromArgb(80, 80, 90), 1);
            g.DrawLine(axis, 0, 14, 16, 14);
            for (var i = 0; i < 4; i++)
            {
                using var brush = new SolidBrush(cols[i]);
                g.FillRectangle(brush, 1 + i * 4, 14 - heights[i], 3, heights[i]);
            }
        });

        /// <summary>
        /// A filled warning triangle with a darker outline, and an exclamation mark made of a 2×5
        /// bar and a 2×2 dot.
        /// </summary>
        public Bitmap GetCheckErrorsIcon(IRibbonControl control) => MakeIcon(16, g =>
        {
            var warn = new[] { new PointF(8, 1), new PointF(15, 14), new PointF(1, 14) };
            using var fill = new SolidBrush(Color.FromArgb(255, 204, 2));
            g.FillPolygon(fill, warn);
            using var pen = new Pen(Color.FromArgb(176, 134, 0), 1.2f);
            g.DrawPolygon(pen, warn);
            using var bang = new SolidBrush(Color.FromArgb(112, 53, 0));
            g.FillRectangle(bang, 7, 5, 2, 5);
            g.FillRectangle(bang, 7, 11, 2, 2);
        });

        /// <summary>
        /// Braces in bold Consolas, offset up and to the left so the 12-point glyphs fit in the
        /// 16-pixel square.
        /// </summary>
        public Bitmap GetShowJsonIcon(IRibbonControl control) => MakeIcon(16, g =>
        {
            using var font = new Font("Consolas", 12, FontStyle.Bold);
            using var brush = new SolidBrush(Color.FromArgb(78, 121, 167));
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.DrawString("{}", font, brush, -2, -1);
        });

        // ------------------------------------------------------------------
        // Ribbon callbacks
        // ------------------------------------------------------------------

        public void OnUndo(IRibbonControl control)
        {
            // The licence gate runs before the try, so a blocked user gets no undo and no error
            // dialog from this handler.
            if (CheckExpired()) return;
            try
            {
                var mgr = TreeInteractionManager.Instance;
                // With no loaded model there is nothing to undo, and the handler returns silently.
                if (mgr.ActiveModel == null) return;
                // The current state is serialized before anything changes and given to Undo, which
                // returns the prior snapshot, or null when there is no history.
                var currentJson = mgr.ActiveModel.ToJson();
                var prevJson = mgr.UndoManager.Undo(currentJson);
                if (prevJson == null) { TrySetStatusBar(Strings.Get("Status.UndoNothing")); return; }
                // The snapshot is rebuilt as a new model and made active, then the tree is redrawn
                // and the ribbon invalidated so undo and redo enablement is recomputed.
                var previousModel = DecisionTreeModel.FromJson(prevJson);
                mgr.SetActiveModel(previousModel, true);
                mgr.ReRenderActiveTree(true);
                InvalidateRibbon();
                TrySetStatusBar(Strings.Get("Status.UndoSuccess"));
            }
            catch (Exception ex) { MessageBox.Show($"Undo failed: {ex.Message}", "MelvaNia", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        public void OnRedo(IRibbonControl control)
        {
            // Mirrors OnUndo: the current JSON goes to Redo, and a null result means there is
            // nothing to redo.
            if (CheckExpired()) return;
            try
            {
                var mgr = TreeInteractionManager.Instance;
                if (mgr.ActiveModel == null) return;
                var currentJson = mgr.ActiveModel.ToJson();
                var nextJson = mgr.UndoManager.Redo(currentJson);
                if (nextJson == null) { TrySetStatusBar(Strings.Get("Status.RedoNothing")); return; }
                var nextModel = DecisionTreeModel.FromJson(nextJson);
                mgr.SetActiveModel(nextModel, true);
                mgr.ReRenderActiveTree(true);
                InvalidateRibbon();
                TrySetStatusBar(Strings.Get("Status.RedoSuccess"));
            }
            catch (Exception ex) { MessageBox.Show($"Redo failed: {ex.Message}", "MelvaNia", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        public void OnNewTree(IRibbonControl control)
        {
            if (CheckExpired()) return;
            // The command runs in its own try so that any failure is shown to the user.
            try { new NewTreeCommand().Execute(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "MelvaNia — New Tree"); }
            // The ribbon is invalidated even after a failure, so tree-dependent buttons pick up
            // whether a tree now exists in the workbook.
            InvalidateRibbon();
        }

        public void OnCheckErrors(IRibbonControl control)
        {
            if (CheckExpired()) return;
            // No invalidation follows, since the error check reads the model and enablement does
            // not depend on its result.
            try { new ModelErrorsCommand().Execute(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "MelvaNia — Check for Errors"); }
        }

        public void OnShowJson(IRibbonControl control)
        {
            if (CheckExpired()) return;
            // The placeholder text is used when no tree is stored, and it is both copied and
            // displayed.
            var json = TreeJsonStore.TryLoadFromActiveWorkbook() ?? "(no MelvaNia tree in this workbook)";
            // Clipboard errors, such as the clipboard being held by another process, are ignored
            // so the dialog still opens.
            try { Clipboard.SetText(json); } catch { }
            TrySetStatusBar(Strings.Get("Status.JsonCopied"));

            // The dialog is built and shown inside a system-aware DPI context, so its pixel sizes
            // are scaled by DpiHelper.ScaleForDpi below rather than by Windows.
            MelvaNia.Ui.DpiHelper.RunInSystemAwareDpiContext(() =>
            {
                // Sizes are in unscaled pixels and are scaled later by ScaleForDpi. Manual start
                // position avoids WinForms placement because the Shown handler centres the form.
                using var dlg = new Form
                {
                    Text = "MelvaNia — Decision Tree JSON",
                    Size = new Size(700, 500),
                    MinimumSize = new Size(400, 300),
                    StartPosition = FormStartPosition.Manual,
                    ShowInTaskbar = false,
                    ShowIcon = false,
                    HelpButton = true,
                    MaximizeBox = false,
                    MinimizeBox = false,
                    KeyPreview = true
                };
                // Excel becomes the owner once the window handle exists, since an owner cannot be
                // set without one.
                dlg.HandleCreated += (_, _) =>
                    MelvaNia.Ui.DpiHelper.SetExcelAsOwner(dlg);
                // Centring happens when the form is shown, after DPI scaling has fixed its final
                // size.
                dlg.Shown += (_, _) =>
                    DpiHelper.CenterOnScreen(dlg);
                dlg.HelpButtonClicked += (_, args) =>
                {
                    // Cancelling the click stops WinForms from entering its question-mark cursor
                    // mode; the help page opens instead.
                    args.Cancel = true;
                    MelvaNia.Ui.Common.HelpLauncher.Open("import-export/json-export-import.html");
                };
                dlg.KeyDown += (_, args) =>
                {
                    // KeyPreview is set, so F1 reaches the form even while the text box has focus;
                    // Handled stops the key from being processed further.
                    if (args.KeyCode == Keys.F1)
                    {
                        args.Handled = true;
                        MelvaNia.Ui.Common.HelpLauncher.Open("import-export/json-export-import.html");
                    }
                };
                MelvaNia.Ui.Common.HelpLinkHelper.AttachTo(dlg, "import-export/json-export-import.html");

                var bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 44 };
                var closeBtn = new Button
                {
                    Text = "Close", Size = new Size(80, 28),
                    DialogResult = DialogResult.Cancel,
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right
                };
                // Keeps the button 12 pixels from the panel's right edge after any resize; with
                // panel client width W, its x is W − 80 − 12.
                bottomPanel.Resize += (_, _) => closeBtn.Location = new Point(bottomPanel.ClientSize.Width - closeBtn.Width - 12, 8);
                // Initial placement uses the dialog's client width, because the panel has not been
                // docked and sized yet.
                closeBtn.Location = new Point(dlg.ClientSize.Width - closeBtn.Width - 12, 8);
                bottomPanel.Controls.Add(closeBtn);
                // As CancelButton, Escape closes the dialog with DialogResult.Cancel, the same
                // result as clicking Close.
                dlg.CancelButton = closeBtn;

                // Read-only, with no wrapping and both scrollbars, so long JSON lines scroll
                // horizontally instead of breaking.
                var tb = new TextBox
                {
                    Multiline = true, ReadOnly = true,
                    ScrollBars = ScrollBars.Both, WordWrap = false,
                    Dock = DockStyle.Fill,
                    Font = new Font("Consolas", 9.5f),
                    BackColor = Color.White,
                    Text = json
                };
                // WinForms docks the controls added last first, so the panel takes the bottom 44
                // pixels and the text box fills the rest.
                dlg.Controls.Add(tb);
                dlg.Controls.Add(bottomPanel);
                // Automatic scaling is turned off so that DpiHelper.ScaleForDpi is the only thing that
                // scales the form, and sizes are not scaled twice.
                dlg.AutoScaleMode = AutoScaleMode.None;
                MelvaNia.Ui.DpiHelper.ScaleForDpi(dlg);
                // Shown modally; the using declaration disposes the form and its controls once the
                // dialog closes.
                dlg.ShowDialog();
            });
        }

    }
}
