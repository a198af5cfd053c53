using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Loading;
using MelvaNia.ExcelAddIn.Licensing;
using MelvaNia.ExcelAddIn.Resources;
using MelvaNia.ExcelAddIn.Welcome;

namespace MelvaNia.ExcelAddIn
{
    /// <summary>
    /// Excel-DNA entry point for the add-in. AutoOpen wires up licensing, localisation, focus
    /// callbacks and workbook events. AutoClose undoes the parts that must not outlive Excel.
    /// </summary>
    public sealed class AddIn : IExcelAddIn
    {
        public static bool SuppressRibbon { get; internal set; } = false;

        /// <summary>
        /// LantarioLicenseAdapter instance created in AutoOpen and disposed in AutoClose
        /// so the license DLL is closed cleanly before Excel teardown.
        /// </summary>
        private MelvaNia.ExcelAddIn.Licensing.LantarioLicenseAdapter? _licenseAdapter;

        /// <summary>
        /// Tracks the name of the workbook that was last active so that
        /// workbook-activate events for the workbook we're already
        /// editing can be skipped — otherwise we'd run the clear + JSON-reload
        /// path and discard in-memory state.
        /// </summary>
        private static string? _lastActivatedWorkbookName;

        /// <summary>
        /// Runs on Excel's main thread. The order matters: settings load first, because the licence
        /// check, LoadMode and language all read AppSettingsStore.Current. Each step has its own
        /// try/catch, so one failure never stops the later steps.
        /// </summary>
        public void AutoOpen()
        {
            Diagnostics.RotateLogIfTooLarge();
            Diagnostics.Log("AutoOpen: MelvaNia.ExcelAddIn loaded.");

            // AppSettingsStore.Load runs before the license check below.
            try
            {
                AppSettingsStore.Load();
            }
            catch (Exception ex)
            {
                Diagnostics.LogException(ex, "AutoOpen: AppSettingsStore.Load");
            }

            // Best-effort cleanup of any legacy runtime artifacts. Runs after
            // AppSettingsStore.Load and before the LoadMode-dependent code paths.
            try
            {
                LoadModeManager.CleanupLegacyRuntimeArtifacts();
            }
            catch (Exception ex)
            {
                Diagnostics.LogException(ex, "AutoOpen: CleanupLegacyRuntimeArtifacts");
            }

            // Initialize the licensing gate.
            try
            {
                // A DllNotFoundException thrown here, or while the adapter is being built, skips
                // the background work entirely. It lands in the outer catch that installs the
                // dev-trial gate.
                Licensing.Native.LicenseDllLoader.Preload();

                var adapter = new MelvaNia.ExcelAddIn.Licensing.LantarioLicenseAdapter();
                // The adapter is installed as the gate before Initialize runs. Until the
                // background init finishes or fails, callers of LicenseGate see an uninitialised
                // adapter, not the dev-trial gate.
                MelvaNia.ExcelAddIn.Licensing.LicenseGate.SetGate(adapter);
                _licenseAdapter = adapter;
                // Initialization runs in the background so AutoOpen returns immediately
                // and Excel + ribbon load can settle. If Initialize fails, fall back to
                // the dev-trial gate.
                System.Action<Exception>? onInitFailure = ex =>
                {
                    // This handler runs on the background init path. It replaces the gate after a
                    // failed Initialize, so the adapter stays in _licenseAdapter only for
                    // disposal.
                    if (ex is System.DllNotFoundException)
                    {
                        Diagnostics.Log("AutoOpen(bg): License.dll not found — falling back to dev trial gate.");
                    }
                    else
                    {
                        Diagnostics.LogException(ex, "AutoOpen(bg): LantarioLicenseAdapter.Initialize");
                    }
                    try
                    {
                        MelvaNia.ExcelAddIn.Licensing.LicenseGate.SetGate(
                            new MelvaNia.ExcelAddIn.Licensing.DevTrialLicenseGate());
                    }
                    catch (Exception fallbackEx)
                    {
                        Diagnostics.LogException(fallbackEx, "AutoOpen(bg): DevTrialLicenseGate fallback");
                    }
                };

                // AB#2604: when ModelRisk.xll is loaded into the same Excel process,
                // defer the license initialization to a macro that runs after Excel's
                // startup phase instead of kicking it off directly.
                if (CoLoad.IsModelRiskLoaded())
                {
                    Diagnostics.Log("AutoOpen: ModelRisk.xll is co-loaded — deferring VSLIC init past Excel's startup phase to avoid the shared-SoftwareKey co-load crash (AB#2604).");
                    // Queuing as a macro delays the start of the background init until Excel can
                    // run macros. The init itself still runs off the main thread.
                    ExcelAsyncUtil.QueueAsMacro(new ExcelAction(() =>
                    {
                        adapter.RunInitializeOnBackground(onInitFailure);
                    }));
                }
                else
                {
                    adapter.RunInitializeOnBackground(onInitFailure);
                }

                // Schedule the post-load activation check on the thread pool so it
                // runs after Initialize has flipped IsInitialized. We poll
                // IsInitialized / IsDisposed until one of them is set.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        // Yield before polling so ribbon load can finish first.
                        await System.Threading.Tasks.Task.Yield();

                        // The loop exits only when IsInitialized or IsDisposed becomes true. If
                        // Initialize fails without setting either flag, this task keeps polling
                        // every 100 ms for the life of the process.
                        while (!adapter.IsInitialized && !adapter.IsDisposed)
                        {
                            await System.Threading.Tasks.Task.Delay(100);
                        }
                        // The checks run in a fixed priority: expired, not activated, expiring
                        // soon, welcome. The first three return once they have queued a dialog, so
                        // at most one of them is shown per launch.
                        if (adapter.IsExpired && !adapter.IsDisposed)
                        {
                            // AB#2496: silently flip LoadMode to Shortcut so the user
                            // won't get the prompt again on every unrelated Excel launch.
                            try
                            {
                                // The LoadMode switch happens before the dialog is queued. A
                                // failure here is logged and the expired dialog is still shown.
                                if (AppSettingsStore.Current.LoadMode != MelvaNia.Core.LoadMode.Shortcut)
                                {
                                    var xllPath = ExcelDna.Integration.ExcelDnaUtil.XllPath;
                                    MelvaNia.ExcelAddIn.Loading.LoadModeManager.ApplyMode(
                                        MelvaNia.Core.LoadMode.Shortcut, xllPath);
                                    AppSettingsStore.Current.LoadMode = MelvaNia.Core.LoadMode.Shortcut;
                                    AppSettingsStore.Save();
                                    Diagnostics.Log("AutoOpen: expiry detected — LoadMode auto-flipped to Shortcut so unrelated Excel launches won't pop the expired prompt (AB#2496).");
                                }
                            }
                            catch (Exception ex)
                            {
                                Diagnostics.LogException(ex, "AutoOpen: LoadMode auto-flip");
                            }

                            // Expired — show our own ExpiredDialog.
                            var expiredMode = adapter.IsLicenceExpired
                                ? ExpiredDialog.Mode.LicenceExpired
                                : ExpiredDialog.Mode.SubscriptionExpired;
                            // The expiry values are read on this pool thread and captured, so the
                            // queued macro does not touch the adapter again.
                            var expiredDate = adapter.LicenceExpirationDate;
                            ExcelAsyncUtil.QueueAsMacro(new ExcelAction(() =>
                            {
                                try
                                {
                                    ExpiredDialog.Show(null, expiredMode, expiredDate, 0);
                                }
                                catch (Exception ex)
                                {
                                    Diagnostics.LogException(ex, "AutoOpen: ExpiredDialog.Show");
                                }
                            }));
                            return;
                        }
                        if (!adapter.IsDisposed && adapter.IsNotActivated)
                        {
                            // Queue the dialog onto Excel's main thread via ExcelAsyncUtil,
                            // parented on the Excel window via DpiHelper.ExcelOwner.
                            ExcelAsyncUtil.QueueAsMacro(new ExcelAction(() =>
                            {
                                try
                                {
                                    TrialActivationDialog.Show(MelvaNia.Ui.DpiHelper.ExcelOwner);
                                }
                                catch (Exception ex)
                                {
                                    Diagnostics.LogException(ex, "AutoOpen: TrialActivationDialog.Show");
                                }
                            }));
                            return;
                        }

                        // AB#2464 — paid-licence expiry warning. Fires once per day in the
                        // 15 days preceding the expiry date.
                        if (!adapter.IsDisposed
                            && AppSettingsStore.Current.LoadMode == MelvaNia.Core.LoadMode.Shortcut
                            && adapter.IsComplete
                            && adapter.DaysLeft >= 0
                            && adapter.DaysLeft <= 15)
                        {
                            // Once-per-day guard — the string is local-date "yyyy-MM-dd"
                            // (not UTC); the user-facing notion of "today" is what matters here.
                            var today = DateTime.Now.ToString("yyyy-MM-dd");
                            // When the warning has already been shown today, nothing returns here,
                            // so the welcome dialog below can still fire on the same launch.
                            if (AppSettingsStore.Current.LastExpiryWarningDate != today)
                            {
                                // The values are captured now. The lambda runs later on Excel's
                                // thread and must show the numbers that passed the range check.
                                var daysLeftCapture = adapter.DaysLeft;
                                var expirationCapture = adapter.ExpirationDate;
                                ExcelAsyncUtil.QueueAsMacro(new ExcelAction(() =>
                                {
                                    try
                                    {
                                        ExpiredDialog.Show(
                                            null,
                                            ExpiredDialog.Mode.LicenceExpiringSoon,
                                            expirationCapture,
                                            daysLeftCapture);
                                        // The date is saved only after Show returns without
                                        // throwing. A dialog that throws is retried on the next
                                        // launch.
                                        AppSettingsStore.Current.LastExpiryWarningDate = today;
                                        AppSettingsStore.Save();
                                    }
                                    catch (Exception ex)
                                    {
                                        Diagnostics.LogException(ex, "AutoOpen: ExpiringSoon dialog");
                                    }
                                }));
                                // This returns as soon as the warning is queued, before it is
                                // shown. The welcome dialog is skipped for this launch either way.
                                return;
                            }
                        }

                        // AB#2376 — welcome dialog on cold start in Short-cut mode.
                        // Trial users always see it; paid users only when they haven't
                        // opted out via DontShowTrialWelcome.
                        if (!adapter.IsDisposed && AppSettingsStore.Current.LoadMode == MelvaNia.Core.LoadMode.Shortcut)
                        {
                            bool isTrial = adapter.IsTrial;
                            bool isComplete = adapter.IsComplete;
                            bool coldStartDontShow = AppSettingsStore.Current.DontShowTrialWelcome;

                            // Trial users always get the welcome. Paid users get it only when
                            // IsComplete is set and they haven't opted out. Any other licence
                            // state shows nothing.
                            bool shouldFireWelcome = isTrial || (isComplete && !coldStartDontShow);

                            if (shouldFireWelcome)
                            {
                                var coldStartDaysLeft = adapter.DaysLeft;
                                // The trial day is counted down from a 15-day window and clamped
                                // to 1..15. Examples: DaysLeft 12 gives day 3, DaysLeft 0 gives
                                // day 15, DaysLeft 20 gives day 1, and DaysLeft -2 clamps to day
                                // 15.
                                int dayNumber = isTrial
                                    ? Math.Max(1, Math.Min(15, 15 - coldStartDaysLeft))
                                    : 0;
                                ExcelAsyncUtil.QueueAsMacro(new ExcelAction(() =>
                                {
                                    try
                                    {
                                        TrialWelcomeDialog.Show(
                                            MelvaNia.Ui.DpiHelper.ExcelOwner,
                                            isTrial,
                                            dayNumber,
                                            coldStartDaysLeft);
                                    }
                                    catch (Exception ex)
                                    {
                                        Diagnostics.LogException(ex, "AutoOpen: TrialWelcomeDialog.Show");
                                    }
                                }));
                            }
                        }
                    }
                    catch
                    {
                        // Swallow — never let activation-check scheduling crash Excel.
                    }
                });
            }
            catch (System.DllNotFoundException)
            {
                // This path is reached when the DLL is missing at preload or construction time.
                // Failures inside the background Initialize are handled by onInitFailure instead.
                Diagnostics.Log("AutoOpen: License.dll not found — falling back to dev trial gate.");
                try
                {
                    MelvaNia.ExcelAddIn.Licensing.LicenseGate.SetGate(
                        new MelvaNia.ExcelAddIn.Licensing.DevTrialLicenseGate());
                }
                catch (Exception fallbackEx)
                {
                    Diagnostics.LogException(fallbackEx, "AutoOpen: DevTrialLicenseGate fallback");
                }
            }
            catch (Exception ex)
            {
                Diagnostics.LogException(ex, "AutoOpen: LantarioLicenseAdapter.Initialize");
                try
                {
                    MelvaNia.ExcelAddIn.Licensing.LicenseGate.SetGate(
                        new MelvaNia.ExcelAddIn.Licensing.DevTrialLicenseGate());
                }
                catch (Exception fallbackEx)
                {
                    Diagnostics.LogException(fallbackEx,
                        "AutoOpen: DevTrialLicenseGate fallback (after Initialize failure)");
                }
            }

            // Initialize the strings catalog from the saved language setting.
            try
            {
                // This runs after the licence setup has been scheduled. Dialogs queued by the
                // background task may run before or after this point, so they cannot rely on the
                // chosen culture being active.
                LocalizationManager.Initialize(AppSettingsStore.Current.Language);
                Diagnostics.Log($"AutoOpen: Localization initialized. Culture={LocalizationManager.CurrentCulture.Name}");
            }
            catch (Exception ex)
            {
                Diagnostics.LogException(ex, "AutoOpen: LocalizationManager.Initialize");
            }
            try
            {
                Diagnostics.Log($"AutoOpen: AppDomain={AppDomain.CurrentDomain.FriendlyName}");
            }
            catch { }

            // Initialize the tree interaction manager.
            try
            {
                TreeInteractionManager.Instance.Initialize();
            }
            catch (Exception ex)
            {
                Diagnostics.LogException(ex, "AutoOpen: TreeInteractionManager.Initialize");
            }

            // Capture the Excel main-window HWND into
            // DpiHelper.ExcelWindowHandle. AutoOpen runs on Excel's main thread,
            // so Application.Hwnd is live here.
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                // Application.Hwnd comes back as a 32-bit integer and is widened into an IntPtr
                // for DpiHelper.
                int hwnd = (int)app.Hwnd;
                MelvaNia.Ui.DpiHelper.ExcelWindowHandle = new System.IntPtr(hwnd);
                Diagnostics.Log($"AutoOpen: Excel HWND captured: {MelvaNia.Ui.DpiHelper.ExcelWindowHandle}");
            }
            catch (Exception ex)
            {
                Diagnostics.LogException(ex, "AutoOpen: Excel HWND capture");
            }

            // ------------------------------------------------------------------
            // FocusContext wiring.
            //
            // DpiHelper.FocusContext lives in MelvaNia.Ui, which doesn't refer
            // to ExcelDna, so we install the Excel-facing delegates here.
            // ------------------------------------------------------------------
            MelvaNia.Ui.DpiHelper.FocusContext.CaptureCallback = () =>
            {
                try
                {
                    // CaptureCallback returns either null or a two-element string[] of workbook
                    // and sheet name. RestoreCallback and the activate guard both expect exactly
                    // that shape.
                    dynamic app = ExcelDnaUtil.Application;
                    dynamic wb = app.ActiveWorkbook;
                    if (wb == null)
                    {
                        Diagnostics.Log("FocusContext.Capture: ActiveWorkbook is null.");
                        return null;
                    }
                    string wbName = null;
                    string sheetName = null;
                    // Each name is read separately, so a failing sheet lookup still leaves the
                    // workbook name usable for restore.
                    try { wbName = (string)wb.Name; } catch { }
                    try { sheetName = (string)wb.ActiveSheet?.Name; } catch { }
                    Diagnostics.Log($"FocusContext.Capture: wb='{wbName}', sheet='{sheetName}'.");
                    return new[] { wbName, sheetName };
                }
                catch (Exception ex)
                {
                    Diagnostics.Log("FocusContext.Capture: failed — " + ex.Message);
                    return null;
                }
            };
            MelvaNia.Ui.DpiHelper.FocusContext.QueueAsMacro = (Action action) =>
            {
                try
                {
                    // ExcelAsyncUtil marshals the work onto Excel's main thread.
                    ExcelAsyncUtil.QueueAsMacro(new ExcelAction(() =>
                    {
                        // Exceptions from the deferred action are logged here. They would
                        // otherwise surface inside Excel-DNA's macro queue.
                        try { action(); }
                        catch (Exception ex) { Diagnostics.LogException(ex, "QueueAsMacro: deferred action"); }
                    }));
                }
                catch (Exception ex)
                {
                    Diagnostics.LogException(ex, "QueueAsMacro: enqueue failed");
                    // Fall back to sync so callers that rely on the action running
                    // still get it, even if the deferral is missed.
                    try { action(); } catch { }
                }
            };
            MelvaNia.Ui.DpiHelper.FocusContext.RestoreCallback = (object token) =>
            {
                var arr = token as string[];
                // The token must be the string[] produced by CaptureCallback. Anything else, or a
                // shorter array, is logged and ignored.
                if (arr == null || arr.Length < 2)
                {
                    Diagnostics.Log($"FocusContext.Restore: bad token (type={token?.GetType().Name ?? "null"}).");
                    return;
                }
                string wbName = arr[0];
                string sheetName = arr[1];
                // Without a workbook name nothing can be looked up, so a null sheet alone is
                // tolerated but a null workbook ends the restore.
                if (string.IsNullOrEmpty(wbName))
                {
                    Diagnostics.Log("FocusContext.Restore: wbName is null/empty — skipping.");
                    return;
                }
                try
                {
                    dynamic app = ExcelDnaUtil.Application;
                    string wbBefore = null;
                    try { wbBefore = (string)app.ActiveWorkbook?.Name; } catch { }
                    Diagnostics.Log($"FocusContext.Restore: target wb='{wbName}' sheet='{sheetName}', current before='{wbBefore}'.");

                    dynamic wb = null;
                    try { wb = app.Workbooks[wbName]; }
                    catch (Exception ex) { Diagnostics.Log("FocusContext.Restore: Workbooks[wbName] failed — " + ex.Message); }

                    // A workbook that was closed after capture makes the lookup fail or return
                    // null. The restore then stops without touching the sheet.
                    if (wb == null) return;

                    try { wb.Activate(); }
                    catch (Exception ex) { Diagnostics.Log("FocusContext.Restore: wb.Activate failed — " + ex.Message); }

                    if (!string.IsNullOrEmpty(sheetName))
                    {
                        // The sheet is activated after the workbook, so that it is shown within
                        // the workbook that was just brought to the front.
                        try { wb.Worksheets[sheetName].Activate(); }
                        catch (Exception ex) { Diagnostics.Log("FocusContext.Restore: sheet.Activate failed — " + ex.Message); }
                    }

                    string wbAfter = null;
                    try { wbAfter = (string)app.ActiveWorkbook?.Name; } catch { }
                    Diagnostics.Log($"FocusContext.Restore: after restore active wb='{wbAfter}'.");
                }
                catch (Exception ex)
                {
                    Diagnostics.Log("FocusContext.Restore: outer failed — " + ex.Message);
                }
            };
            MelvaNia.Ui.DpiHelper.DiagSink = (string msg) => Diagnostics.Log(msg);

            // Subscribe to workbook and sheet activation events so the add-in
            // automatically loads the right tree when the user switches workbooks
            // or sheets (e.g. after a Load Library install).
            try
            {
                dynamic app2 = ExcelDnaUtil.Application;
                // The handlers are static methods. The matching -= in AutoClose builds new
                // delegates over the same methods, which compare equal, so the unsubscription
                // matches.
                app2.WorkbookOpen += new Action<object>(OnWorkbookOpen);
                app2.WorkbookActivate += new Action<object>(OnWorkbookActivate);
                app2.SheetActivate += new Action<object>(OnSheetActivate);

                Diagnostics.Log("AutoOpen: WorkbookOpen/WorkbookActivate/SheetActivate events subscribed.");
            }
            catch (Exception ex)
            {
                Diagnostics.LogException(ex, "AutoOpen: Workbook/Sheet event subscription");
            }

            // Auto-load tree models from the active workbook.
            // If the active workbook has no model, OnWorkbookOpen will handle it when
            // the user opens a workbook that does.
            try
            {
                TryLoadAllModelsFromActiveWorkbook();

                // Track the initially-active workbook so the immediately-following
                // WorkbookActivate event doesn't trigger a redundant
                // Clear → reload cycle that overwrites in-memory state.
                try
                {
                    dynamic appForName = ExcelDnaUtil.Application;
                    // This is recorded after the load, so the WorkbookActivate Excel raises right
                    // after startup sees the same name and returns early.
                    _lastActivatedWorkbookName = (string)appForName.ActiveWorkbook?.Name;
                }
                catch { /* on any binder error leave null — first event will load */ }
            }
            catch (Exception ex)
            {
                Diagnostics.LogException(ex, "AutoOpen: TryLoadAllModelsFromActiveWorkbook");
            }
        }

        public void AutoClose()
        {
            Diagnostics.Log("AutoClose: MelvaNia.ExcelAddIn unloading.");

            // Remove event handlers to prevent memory leaks
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                // Each removal is wrapped together with the others. If the first -= throws, the
                // remaining handlers stay subscribed.
                app.WorkbookOpen -= new Action<object>(OnWorkbookOpen);
                app.WorkbookActivate -= new Action<object>(OnWorkbookActivate);
                app.SheetActivate -= new Action<object>(OnSheetActivate);
            }
            catch { }

            try
            {
                TreeInteractionManager.Instance.Shutdown();
            }
            catch (Exception ex)
            {
                Diagnostics.LogException(ex, "AutoClose: TreeInteractionManager.Shutdown");
            }

            // Dispose the license adapter before Excel finishes tearing down.
            try
            {
                // The adapter is disposed after the tree manager shuts down. That sets IsDisposed,
                // which stops the background polling loop if it is still waiting.
                _licenseAdapter?.Dispose();
                _licenseAdapter = null;
            }
            catch (Exception ex)
            {
                Diagnostics.LogException(ex, "AutoClose: LantarioLicenseAdapter.Dispose");
            }
        }

        /// <summary>
        /// Handles WorkbookOpen — fires when ANY workbook opens, including the
        /// newly-created workbook from a LoadLibrary install.
        /// </summary>
        private static void OnWorkbookOpen(object workbook)
        {
            try
            {
                // Snapshot the trees of the workbook being left, then clear them so the
                // newly opened workbook's models are not mixed with the previous ones.
                var tim = TreeInteractionManager.Instance;
                string? previousWorkbook = _lastActivatedWorkbookName;
                if (!string.IsNullOrEmpty(previousWorkbook))
                {
                    tim.SnapshotTreesForWorkbook(previousWorkbook!);
                }
                tim.ClearAllTrees();

                // Load tree models from the newly opened workbook
                TryLoadAllModelsFromActiveWorkbook();
                tim.NotifyModelChanged();

                // Restore any persisted protections for the opened workbook
                TryReapplyProtection();

                // Track this workbook as last-activated so the immediately-following
                // activate event is recognised as same-workbook and skipped.
                try
                {
                    dynamic openedWorkbook = workbook;
                    // This is set after the load, so the WorkbookActivate that follows the open is
                    // treated as a same-workbook refocus and does not clear the freshly loaded
                    // trees.
                    _lastActivatedWorkbookName = (string)openedWorkbook.Name;
                }
                catch { }
            }
            catch (Exception ex)
            {
                Diagnostics.LogException(ex, "AddIn.OnWorkbookOpen");
            }
        }

        /// <summary>
        /// Handles WorkbookActivate — fires when the user switches between
        /// already-open workbooks. Restores the workbook's snapshot, or clears all
        /// trees and loads the new workbook's model.
        /// </summary>
        private static void OnWorkbookActivate(object workbook)
        {
            try
            {
                // Two cases:
                //
                //   (1) Same workbook as last-activated — just a focus refresh.
                //       Skip the clear+reload.
                //
                //   (2) Different workbook — the user actually switched. Look for
                //       a snapshot that was taken when we left it and restore
                //       from that. Only if no snapshot exists do we fall back
                //       to the clear+reload path.
                string? activatedName = null;
                try
                {
                    dynamic activatedWorkbook = workbook;
                    activatedName = (string?)activatedWorkbook.Name;
                }
                catch { /* not worth failing the activate path for a name lookup */ }
                Diagnostics.Log($"OnWorkbookActivate: fired for '{activatedName}' (last activated='{_lastActivatedWorkbookName}').");

                // If a workbook/sheet is expected to be focused and a
                // different workbook got activated, defer a re-activation of the
                // expected one onto Excel's main thread and skip the normal load
                // path, so the in-memory trees aren't cleared and reloaded.
                var expectedRaw = MelvaNia.Ui.DpiHelper.FocusContext.PeekExpectedFocus();
                // The guard runs before the same-workbook check. A switch away from the expected
                // workbook is reverted even if that workbook was the last one activated.
                if (expectedRaw is string[] expected && expected.Length >= 2)
                {
                    string expectedWb = expected[0];
                    string expectedSheet = expected[1];
                    // An activated name of null never equals a non-empty expected name, so a
                    // failed name lookup also triggers the re-activation.
                    if (!string.IsNullOrEmpty(expectedWb)
                        && !string.Equals(activatedName, expectedWb, StringComparison.OrdinalIgnoreCase))
                    {
                        Diagnostics.Log(
                            $"OnWorkbookActivate: GUARD intercepted late switch to '{activatedName}' — " +
                            $"deferring re-activation of expected '{expectedWb}' via QueueAsMacro.");
                        string wbToActivate = expectedWb;
                        string sheetToActivate = expectedSheet;
                        try
                        {
                            ExcelAsyncUtil.QueueAsMacro(new ExcelAction(() =>
                            {
                                try
                                {
                                    dynamic app = ExcelDnaUtil.Application;
                                    dynamic wb = null;
                                    try { wb = app.Workbooks[wbToActivate]; }
                                    catch (Exception ex)
                                    {
                                        Diagnostics.Log("GUARD(deferred): Workbooks[" + wbToActivate + "] — " + ex.Message);
                                    }
                                    if (wb == null) return;
                                    try { wb.Activate(); }
                                    catch (Exception ex) { Diagnostics.Log("GUARD(deferred): wb.Activate — " + ex.Message); }
                                    if (!string.IsNullOrEmpty(sheetToActivate))
                                    {
                                        try { wb.Worksheets[sheetToActivate].Activate(); }
                                        catch (Exception ex) { Diagnostics.Log("GUARD(deferred): sheet.Activate — " + ex.Message); }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Diagnostics.LogException(ex, "OnWorkbookActivate: GUARD(deferred) restore");
                                }
                            }));
                        }
                        catch (Exception ex)
                        {
                            Diagnostics.LogException(ex, "OnWorkbookActivate: GUARD enqueue failed");
                        }
                        // Disarm now that the re-activation has been queued.
                        MelvaNia.Ui.DpiHelper.FocusContext.DisarmExpectedFocus();
                        return;
                    }
                }

                // A null name never counts as the same workbook, so an activation whose name could
                // not be read always goes through snapshot/reload.
                if (activatedName != null && activatedName == _lastActivatedWorkbookName)
                {
                    // Same-workbook refocus — no-op.
                    return;
                }

                // Capture the name of the workbook we're leaving so we can
                // snapshot it before switching.
                string? previousWorkbook = _lastActivatedWorkbookName;
                _lastActivatedWorkbookName = activatedName;

                var tim = TreeInteractionManager.Instance;
                if (!string.IsNullOrEmpty(previousWorkbook))
                {
                    // The snapshot is taken before any restore or clear, because both replace the
                    // in-memory trees that belong to the workbook being left.
                    tim.SnapshotTreesForWorkbook(previousWorkbook!);
                }

                if (activatedName != null && tim.RestoreSnapshotForWorkbook(activatedName))
                {
                    Diagnostics.Log($"OnWorkbookActivate: restored snapshot for '{activatedName}' (no reload).");
                    // A restored snapshot skips the JSON reload entirely, so edits made before
                    // leaving the workbook survive the switch.
                    tim.NotifyModelChanged();
                    return;
                }

                // Fallback — no snapshot for this workbook.
                tim.ClearAllTrees();
                TryLoadAllModelsFromActiveWorkbook();
                tim.NotifyModelChanged();
            }
            catch (Exception ex)
            {
                Diagnostics.LogException(ex, "AddIn.OnWorkbookActivate");
            }
        }

        /// <summary>
        /// Handles SheetActivate — fires when the user clicks a different sheet
        /// tab within the same workbook.
        /// </summary>
        private static void OnSheetActivate(object sheet)
        {
            try
            {
                dynamic sh = sheet;
                string sheetName = sh.Name;

                var tim = TreeInteractionManager.Instance;
                // The right-click hook flag is synced for every sheet, including ones without a
                // tree, before the model check decides whether to switch.
                tim.SyncRightClickHookFlag(sheetName);

                if (tim.GetModelForSheet(sheetName) != null)
                {
                    tim.SwitchToSheet(sheetName);
                    tim.NotifyModelChanged();
                }
            }
            catch (Exception ex)
            {
                Diagnostics.LogException(ex, "AddIn.OnSheetActivate");
            }
        }

        /// <summary>
        /// Loads tree models from the active workbook's custom document properties.
        /// Each property name is the sheet name; the value is the serialized JSON.
        /// </summary>
        private static void TryLoadAllModelsFromActiveWorkbook()
        {
            var allModels = TreeJsonStore.TryLoadAllFromActiveWorkbook();
            // An empty result leaves the currently registered trees and the current sheet
            // selection untouched.
            if (allModels.Count == 0)
                return;

            // Get the workbook object for worksheet lookup
            dynamic? wb = null;
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                wb = app.ActiveWorkbook;
            }
            catch { }

            // Each sheet is parsed in its own try/catch, so one bad or unsupported model does not
            // stop the others from loading.
            foreach (var (sheetName, json) in allModels)
            {
                try
                {
                    var model = DecisionTreeModel.FromJson(json, null);
                    TreeInteractionManager.Instance.RegisterTree(sheetName, model);

                    // The calc input map is rebuilt from the model on every load rather than
                    // stored alongside the JSON.
                    var calcInputMap = CalcInputMap.Build(model);
                    TreeInteractionManager.Instance.SetCalcInputMap(sheetName, calcInputMap);

                    // Register the worksheet object so GetWorksheetForTree can find it
                    if (wb != null)
                    {
                        try
                        {
                            // A tree whose sheet no longer exists stays registered, but it has no
                            // worksheet object attached.
                            dynamic ws = wb.Worksheets[sheetName];
                            TreeInteractionManager.Instance.SetWorksheetForTree(sheetName, ws);
                        }
                        catch { }
                    }

                    Diagnostics.Log($"AddIn: Loaded model for sheet '{sheetName}'. Nodes={model.Nodes.Count}");
                }
                catch (UnsupportedNodeTypeException ex)
                {
                    // An unsupported node shows one message box per affected sheet. The MessageBox
                    // itself is guarded, so UI failure cannot abort the loop.
                    Diagnostics.LogException(ex, $"AddIn.TryLoadAllModels: Unsupported node in '{sheetName}'");
                    try
                    {
                        MessageBox.Show(
                            Strings.Format("Msg.UnsupportedNodeTypes", ex.NodeTypeName),
                            Strings.Get("Msg.Title.UnsupportedFeature"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    Diagnostics.LogException(ex, $"AddIn.TryLoadAllModels: JSON parse failed for '{sheetName}'");
                }
            }

            // Switch to the active sheet's model (or first available)
            try
            {
                if (wb == null)
                {
                    dynamic app = ExcelDnaUtil.Application;
                    wb = app.ActiveWorkbook;
                }
                if (wb != null)
                {
                    // The active sheet's tree wins. Otherwise the first name returned by
                    // GetTreeSheetNames is selected. With no registered trees, the current
                    // selection is left as it is.
                    string activeSheetName = (string)wb.ActiveSheet.Name;
                    if (TreeInteractionManager.Instance.GetModelForSheet(activeSheetName) != null)
                        TreeInteractionManager.Instance.SwitchToSheet(activeSheetName);
                    else
                    {
                        var names = TreeInteractionManager.Instance.GetTreeSheetNames();
                        if (names.Count > 0)
                            TreeInteractionManager.Instance.SwitchToSheet(names.First());
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Re-applies any persisted protections from the active workbook.
        /// Called from OnWorkbookOpen so protections survive across workbook reloads.
        /// </summary>
        private static void TryReapplyProtection()
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                dynamic wb = app.ActiveWorkbook;
                if (wb == null) return;

                // The list covers every registered tree sheet. Names with no matching worksheet in
                // the active workbook throw on lookup and are skipped silently.
                var sheetNames = TreeInteractionManager.Instance.GetTreeSheetNames();
                foreach (var sheetName in sheetNames)
                {
                    try
                    {
                        dynamic ws = wb.Worksheets[sheetName];
                        TreeInteractionManager.Instance.ProtectionManager.ReapplyProtectionOnOpen(ws);
                        Diagnostics.Log($"AddIn: Re-applied protection on '{sheetName}'.");
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
