#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Holds one TreeState per worksheet name for the current workbook only; ClearAllTrees and
/// RestoreSnapshotForWorkbook replace the whole set on a workbook switch. The worksheet reference
/// in each state, not the key, decides which sheet a tree belongs to, so keys are re-synced by
/// ReconcileTreeSheetNames.
/// </summary>
internal sealed class TreeInteractionManager
{
    private readonly CellChangeHandler _changeHandler = new();
    private readonly SheetProtectionManager _protectionManager = new();
    private readonly ShapeRightClickHook _rightClickHook = new();
    /// <summary>
    /// Sheet names compare case-insensitively here, matching how Excel treats sheet tab names, so
    /// "mc_tree1" and "MC_Tree1" hit the same tree.
    /// </summary>
    private readonly Dictionary<string, TreeState> _trees = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returned whenever no tree is active, so callers of UndoManager never get null; its history
    /// is shared across every sheet without a tree.
    /// </summary>
    private readonly UndoManager _fallbackUndoManager = new();
    private readonly Dictionary<string, WorkbookSnapshot> _workbookSnapshots = new(StringComparer.OrdinalIgnoreCase);

    private string _activeSheetName;
    private bool _initialized;
    /// <summary>
    /// Model supplied before any sheet is active; GetActiveState wraps it in a throwaway TreeState,
    /// so edits made through that state are not kept.
    /// </summary>
    private DecisionTreeModel _pendingModel;

    public static readonly TreeInteractionManager Instance = new();

    public Action OnModelChanged { get; set; }
    public string ActiveSheetName => _activeSheetName;
    public DecisionTreeModel ActiveModel => GetActiveState()?.Model;
    public Dictionary<string, NodeLayout> ActiveLayouts => GetActiveState()?.Layouts;
    public ShapeRegistry ShapeRegistry => GetActiveState()?.Registry;
    public object ActiveWorksheet => GetActiveState()?.Worksheet;
    public UndoManager UndoManager => GetActiveState()?.UndoManager ?? _fallbackUndoManager;
    public SheetProtectionManager ProtectionManager => _protectionManager;
    public CellChangeHandler ChangeHandler => _changeHandler;

    private TreeInteractionManager() { }

    public void RegisterTree(string sheetName, DecisionTreeModel model)
    {
        // Re-registering an existing sheet keeps its undo history, layouts, registry and
        // simulation mode, and only swaps the model and drops the cached rollback.
        if (_trees.TryGetValue(sheetName, out var state))
        {
            state.Model = model;
            state.InvalidateCache();
        }
        else
        {
            _trees[sheetName] = new TreeState(model);
        }
        Diagnostics.Log($"TreeInteractionManager: Registered tree '{sheetName}'. Nodes={model.Nodes.Count}");
    }

    public void ClearAllTrees()
    {
        // Snapshots in _workbookSnapshots are left alone, so a later RestoreSnapshotForWorkbook
        // can still bring these trees back.
        _trees.Clear();
        _activeSheetName = null;
        _pendingModel = null;
        _rightClickHook.OnTreeSheet = false;
        Diagnostics.Log("TreeInteractionManager: All trees cleared (workbook switch).");
    }

    public void UnregisterTree(string sheetName)
    {
        _trees.Remove(sheetName);
        if (string.Equals(_activeSheetName, sheetName, StringComparison.OrdinalIgnoreCase))
        {
            _activeSheetName = null;
            _rightClickHook.OnTreeSheet = false;
        }
    }

    public DecisionTreeModel GetModelForSheet(string sheetName)
    {
        return _trees.TryGetValue(sheetName, out var state) ? state.Model : null;
    }

    public UndoManager GetUndoManagerForSheet(string sheetName)
    {
        return _trees.TryGetValue(sheetName, out var state) ? state.UndoManager : _fallbackUndoManager;
    }

    // Refresh the right-click hook's OnTreeSheet flag for a new sheet
    // activation WITHOUT re-pointing _activeSheetName (which the SheetActivate handler
    // manages).
    public void SyncRightClickHookFlag(string sheetName)
    {
        // Reconcile key <-> sheet-tab name first so neither routing nor the JSON
        // cache goes stale after a sheet rename. The per-sheet worksheet
        // reference decides membership; the rendered sheet name is just the key.
        ReconcileTreeSheetNames();
        _rightClickHook.OnTreeSheet = _trees.ContainsKey(sheetName);
    }

    /// <summary>
    /// True when <paramref name="sheetName"/> holds a live Conduct tree.
    /// The single membership test shared by right-click routing
    /// (<see cref="SyncRightClickHookFlag"/>) and the diagram-change gate
    /// (<see cref="CellChangeHandler.OnSheetChange"/>) so a Conduct sheet is never
    /// handed to the Insert Forecast / refresh path.
    /// </summary>
    public bool HasTreeForSheet(string sheetName)
    {
        return _trees.ContainsKey(sheetName);
    }

    /// <summary>
    /// Re-reads each registered tree's current sheet name from its worksheet
    /// reference and, if the sheet was renamed, re-keys the tree + the workbook
    /// JSON cache. Cheap, idempotent; safe to call on every sheet
    /// activation and every diagram change.
    /// </summary>
    public void ReconcileTreeSheetNames()
    {
        // Iterates a copy of the keys because the loop removes and adds entries in _trees.
        foreach (var key in new List<string>(_trees.Keys))
        {
            if (!_trees.TryGetValue(key, out var state) || state.Worksheet == null)
                continue;
            string current;
            try { current = (string)state.Worksheet.Name; }
            catch { continue; } // sheet object gone/invalid — leave the key as-is
            // A rename onto a name that already has a tree is skipped, so two trees never collapse
            // onto one key; the stale key stays until that slot is freed.
            if (string.IsNullOrEmpty(current)
                || string.Equals(current, key, StringComparison.OrdinalIgnoreCase)
                || _trees.ContainsKey(current))
                continue;

            // Remove before add keeps the same TreeState object, with its undo history and caches,
            // under the new name.
            _trees.Remove(key);
            _trees[current] = state;
            if (string.Equals(_activeSheetName, key, StringComparison.OrdinalIgnoreCase))
                _activeSheetName = current;
            // The workbook JSON is re-keyed after the in-memory move; if that fails the memory key
            // still changes and only a log entry records the mismatch.
            try { TreeJsonStore.RenameKeyInActiveWorkbook(key, current); }
            catch (Exception ex) { Diagnostics.Log($"ReconcileTreeSheetNames: JSON re-key '{key}'->'{current}' failed — {ex.Message}"); }
            Diagnostics.Log($"TreeInteractionManager: tree sheet renamed '{key}' -> '{current}'; re-keyed (AB#2665).");
        }
    }

    public void SwitchToSheet(string sheetName)
    {
        // Reconcile first so a just-renamed sheet is found under its new name by the lookups
        // below.
        ReconcileTreeSheetNames();
        _activeSheetName = sheetName;
        _rightClickHook.OnTreeSheet = _trees.ContainsKey(sheetName);
        Diagnostics.Log($"TreeInteractionManager: Switched to sheet '{sheetName}'.");

        // If this sheet has a tree but no rendered diagram (registry), auto re-render it so
        // the diagram appears/resizes to the data and right-click routing has a registry.
        if (_trees.TryGetValue(sheetName, out var state) && state.Registry == null && state.Worksheet != null)
        {
            Diagnostics.Log($"TreeInteractionManager: No shape registry for '{sheetName}' — auto re-rendering.");
            try { ReRenderActiveTree(); }
            catch (Exception ex) { Diagnostics.LogException(ex, "TreeInteractionManager.SwitchToSheet auto-render"); }
        }
    }

    /// <summary>Late-binds the worksheet COM object for a tree (used by deferred persisted-render paths).</summary>
    public void SetWorksheetForTree(string sheetName, object worksheet)
    {
        if (_trees.TryGetValue(sheetName, out var state))
        {
            state.Worksheet = worksheet;
        }
    }

    public IReadOnlyCollection<string> GetTreeSheetNames() => _trees.Keys;

    /// <summary>
    /// Fire OnModelChanged synchronously. Callers are responsible for invalidation before
    /// (so the recalc sees fresh state) and for any post-recalc CalcStore writes after.
    /// Example: SetOutcomeCommand.Edit mutates the model, calls InvalidateCache(), then
    /// NotifyModelChanged() → OnModelChanged → RecalcAndUpdateFormulas(); then separately
    /// writes the edited value to CalcStore. Re-invalidating after the recalc would clobber
    /// that CalcStore write.
    /// </summary>
    public void NotifyModelChanged()
    {
        // Handler exceptions are swallowed so a failing recalc never breaks the edit that
        // triggered it.
        try { OnModelChanged?.Invoke(); }
        catch { }
    }

    /// <summary>
    /// Stash the current in-memory tree state so a later switch back to this workbook can
    /// restore it without reading the workbook table (which would reinflate stale user
    /// formulas after a render-option change). The dictionary keys (sheet names) are
    /// per-workbook by construction: a new workbook starts empty, so a snapshot
    /// of tree "Tree1" can't clobber another open workbook's tree "Tree1".
    /// </summary>
    public void SnapshotTreesForWorkbook(string workbookName)
    {
        if (string.IsNullOrEmpty(workbookName)) return;
        // With no trees the old snapshot is dropped rather than stored empty, so a later restore
        // returns false and the caller reloads from the workbook.
        if (_trees.Count == 0)
        {
            _workbookSnapshots.Remove(workbookName);
            return;
        }
        _workbookSnapshots[workbookName] = new WorkbookSnapshot
        {
            Trees = new Dictionary<string, TreeState>(_trees, StringComparer.Ordinal),
            ActiveSheetName = _activeSheetName
        };
    }

    /// <summary>
    /// Restore a previously-snapshotted tree set for a workbook. Returns false if no
    /// snapshot exists, in which case the caller falls back to LoadPersistedTree.
    /// </summary>
    public bool RestoreSnapshotForWorkbook(string workbookName)
    {
        if (string.IsNullOrEmpty(workbookName)) return false;
        if (!_workbookSnapshots.TryGetValue(workbookName, out var snapshot)) return false;

        // The live set is fully replaced, dropping any trees loaded since the snapshot was taken.
        _trees.Clear();
        foreach (var (k, v) in snapshot.Trees) _trees[k] = v;
        _activeSheetName = snapshot.ActiveSheetName;
        // The hook flag is derived from the "MC_Tree" name prefix, unlike SwitchToSheet and
        // SyncRightClickHookFlag, which test membership in _trees.
        _rightClickHook.OnTreeSheet = _activeSheetName != null && _activeSheetName.StartsWith("MC_Tree", StringComparison.OrdinalIgnoreCase);
        return true;
    }

    internal bool IsRightClickHookActiveForTests => _rightClickHook.OnTreeSheet;

    /// <summary>
    /// Drop a workbook's in-memory snapshot so the next switch back re-reads its xlValue
    /// table. Called for a forecast COPY: the copy inherits the source workbook's
    /// tree state and sheet names, so a later source<->copy switch must re-bind to that
    /// workbook's own table rather than restore the shared snapshot.
    /// </summary>
    public void RemoveSnapshotForWorkbook(string workbookName)
    {
        if (string.IsNullOrEmpty(workbookName)) return;
        _workbookSnapshots.Remove(workbookName);
    }

    public void Initialize()
    {
        // Guard so SheetChange is subscribed once; a failed subscription leaves _initialized
        // false, so a later call tries again.
        if (_initialized)
        {
            return;
        }

        try
        {
            dynamic app = ExcelDnaUtil.Application;
            app.SheetChange += new Action<object, object>(OnSheetChange);

            // Right-click hook removed: WM_RBUTTONUP polling added
            // ~3% CPU, cascaded into VBA/XLC runtime crashes, and the Excel
            // Conduct right-click pane is dismissed by default anyway. We only
            // need SheetChange to detect diagram edits and auto-sync.
            // _rightClickHook retained so internal references compile;
            // Install() is no longer invoked, so it stays inert.

            _initialized = true;
            Diagnostics.Log("TreeInteractionManager: Initialized, SheetChange subscribed (right-click hook disabled, AB#2681).");
        }
        catch (Exception ex)
        {
            Diagnostics.LogException(ex, "TreeInteractionManager.Initialize");
            // On some Excel/ExcelDna combos the event sink interface fails.
            Diagnostics.Log("TreeInteractionManager: Event subscription failed. Cell edits will not auto-sync.");
        }
    }

    public void Shutdown()
    {
        if (!_initialized)
        {
            return;
        }

        try
        {
            dynamic app = ExcelDnaUtil.Application;
            // Uninstall is called even though Install is never invoked in Initialize.
            _rightClickHook.Uninstall();

            app.SheetChange -= new Action<object, object>(OnSheetChange);

            Diagnostics.Log("TreeInteractionManager: Shutdown, events unsubscribed, mouse hook removed.");
        }
        catch (Exception ex)
        {
            Diagnostics.LogException(ex, "TreeInteractionManager.Shutdown");
        }

        // Reset even when unsubscribing throws, so a later Initialize subscribes again.
        _initialized = false;
    }

    public void PresetActiveModel(DecisionTreeModel model)
    {
        if (_activeSheetName != null)
        {
            _trees.TryGetValue(_activeSheetName, out var state);
            if (state != null)
            {
                // Only a different model instance records undo history; handing in the same
                // instance again does not push a duplicate entry.
                if (!ReferenceEquals(state.Model, model))
                {
                    state.UndoManager.SaveState(state.Model.ToJson());
                }

                state.Model = model;
                state.InvalidateCache();
                return;
            }
        }

        // With no active tree the model is parked until OnTreeRendered clears it; no undo state is
        // recorded for it.
        _pendingModel = model;
    }

    /// <summary>
    /// Called after a tree has been rendered onto a worksheet; registers the tree for the
    /// worksheet's sheet name or updates the existing one.
    /// </summary>
    public void OnTreeRendered(DecisionTreeModel model, object worksheet, Dictionary<string, NodeLayout> layouts,
        ShapeRegistry registry = null)
    {
        string sheetName;
        // A worksheet whose Name cannot be read falls back to the active sheet, or "MC_TreeView"
        // when none is active, so the render is still registered.
        try { sheetName = (string)((dynamic)worksheet).Name; }
        catch { sheetName = _activeSheetName ?? "MC_TreeView"; }

        if (!_trees.TryGetValue(sheetName, out var state))
        {
            state = new TreeState(model);
            _trees[sheetName] = state;
        }
        else
        {
            // Re-render of an existing tree — snapshot the "before" so a render-option
            // change can be undone. Skip no-op calls where the model
            // instance is unchanged.
            if (!ReferenceEquals(state.Model, model))
            {
                state.UndoManager.SaveState(state.Model.ToJson());
                state.InvalidateCache();
            }
            state.Model = model;
        }
        state.Layouts = layouts;
        state.Worksheet = worksheet;

        if (registry != null)
            state.Registry = registry;

        // Cache is reset here for a fresh state; an existing tree whose model instance changed
        // had its cache reset above.
        if (state.CachedInputHash == null)
            state.InvalidateCache();

        _activeSheetName = sheetName;
        _rightClickHook.OnTreeSheet = sheetName.StartsWith("MC_Tree", StringComparison.OrdinalIgnoreCase);
        // A completed render supersedes any parked model.
        _pendingModel = null;

        Diagnostics.Log($"TreeInteractionManager: Tree rendered on '{sheetName}'. Nodes={model.Nodes.Count}");
    }

    /// <param name="skipUndo">
    /// When true (undo/redo), the current model is NOT pushed onto the undo stack — otherwise
    /// undo would compute A→redo:A and both undo and redo would no-op.
    /// </param>
    public void SetActiveModel(DecisionTreeModel model, bool skipUndo = false)
    {
        var state = GetActiveState();
        if (state != null)
        {
            if (!skipUndo)
            {
                // Pushes the model being replaced, so undo returns to it.
                state.UndoManager.SaveState(state.Model.ToJson());
            }
            state.Model = model;
            state.InvalidateCache();
        }
        else if (_activeSheetName != null)
        {
            // No undo entry is made when a tree is first created here; with no active sheet at all
            // the call only logs.
            _trees[_activeSheetName] = new TreeState(model);
        }

        Diagnostics.Log($"TreeInteractionManager: ActiveModel updated. Nodes={model.Nodes.Count}");
    }

    /// <summary>
    /// Re-render replaces all labels and formulas in the diagram, so any per-node formulas the user added directly are inflated into BOTH the diagram labels AND model.UserFormulas via the returned persistedFormulas — applying them a second time would just duplicate them. Pass modelFormulasAuthoritative: true so ApplyStyledRow skips the reapply. Other callers (SetProbability, SaveToolOutput, DoubleClick, startup restore) keep the previous behavior.
    /// </summary>
    public void ReRenderActiveTree(bool modelFormulasAuthoritative = false)
    {
        var state = GetActiveState();
        if (state == null || state.Worksheet == null)
        {
            Diagnostics.Log("TreeInteractionManager.ReRenderActiveTree: No active model or worksheet.");
            return;
        }

        dynamic excelApp = null;
        bool prevScreenUpdate = true;
        // Default used in finally only when reading the current mode fails before excelApp is
        // assigned.
        int prevCalcMode = (int)-4105; // xlCalculationAutomatic
        try
        {
            // Set before the Excel events are switched off, so this add-in's own change handler
            // ignores the writes even if EnableEvents cannot be changed.
            _changeHandler.SuppressEvents = true;

            // Screen Updating + Events off + Manual Calculation + Unprotect during the
            // entire delete + write + protect cycle. This is the biggest
            // CPU lever: every SetValue would otherwise trigger
            // SUMPRODUCT/NPV/PMT recalcs, and every Protect(...) is slow.
            try
            {
                excelApp = state.Worksheet.Application;
                prevScreenUpdate = (bool)excelApp.ScreenUpdating;
                prevCalcMode = (int)excelApp.Calculation;
                excelApp.ScreenUpdating = false;
                excelApp.EnableEvents = false;
                // Manual calculation for the whole delete, write and protect cycle; restored to
                // the saved mode in finally.
                excelApp.Calculation = -4135; // xlCalculationManual
            }
            catch { }

            // Unprotect and Activate failures are ignored so rendering is still tried; the render
            // itself may then fail and be logged below.
            try { SheetProtectionManager.Unprotect(state.Worksheet); } catch { }
            try { state.Worksheet.Activate(); } catch { }

            var renderer = new TreeShapeRenderer();
            RollbackResult rollbackResult = null;
            try
            {
                // Prefers rollback values computed from the live sheet inputs; the plain model
                // rollback is the fallback. If both fail the renderer gets null.
                rollbackResult = _activeSheetName != null
                    ? Functions.ComputeLiveRollbackResult(state.Model, _activeSheetName)
                    : null;

                if (rollbackResult == null)
                {
                    rollbackResult = state.Model.Compile().Rollback();
                }
            }
            catch { }

            state.Layouts = renderer.RenderTree(state.Model, state.Worksheet, rollbackResult, persistedFormulas: state.Model.UserFormulas, modelFormulasAuthoritative: modelFormulasAuthoritative);
            state.Registry = renderer.ShapeRegistry;
            _protectionManager.ApplyProtection(state.Worksheet, state.Model, state.Layouts);

            // Persisting after protection means the stored JSON matches what was drawn.
            TreeJsonStore.SaveToActiveWorkbook(_activeSheetName, state.Model.ToJson());

            // Rendering may have changed the model, for example user formulas, so cached values
            // are dropped before listeners recalc.
            state.InvalidateCache();
            Diagnostics.Log("TreeInteractionManager: Re-render complete.");

            try { OnModelChanged?.Invoke(); } catch { }
        }
        catch (Exception ex)
        {
            Diagnostics.LogException(ex, "TreeInteractionManager.ReRenderActiveTree");
        }
        finally
        {
            _changeHandler.SuppressEvents = false;
            try
            {
                if (excelApp != null)
                {
                    excelApp.Calculation = prevCalcMode;
                    // EnableEvents is always restored to true rather than to its earlier value.
                    excelApp.EnableEvents = true;
                    excelApp.ScreenUpdating = prevScreenUpdate;
                }
            }
            catch { }
        }
    }

    public void SetCalcInputMap(string sheetName, CalcInputMap map)
    {
        if (_trees.TryGetValue(sheetName, out var state))
            state.InputMap = map;
    }

    public CalcInputMap GetCalcInputMap(string sheetName)
    {
        return _trees.TryGetValue(sheetName, out var state) ? state.InputMap : null;
    }

    /// <summary>
    /// Gets the expected value for a node with explicit inputs, honouring the tree's simulation mode.
    /// </summary>
    public double? GetNodeExpectedValue(string sheetName, double[] inputs, string nodeId)
    {
        if (!_trees.TryGetValue(sheetName, out var state))
            return null;

        // The cache key mixes inputs with the simulation modes, so switching mode or inputs forces
        // a recompute even without InvalidateCache.
        EnsureRollbackCacheFromInputs(state, inputs);
        // Null means either an unknown node id or a failed rollback, which leaves the cache empty.
        return state.CachedNodeValues != null && state.CachedNodeValues.TryGetValue(nodeId, out var v) ? v : (double?)null;
    }

    /// <summary>Convenience: uses the active tree's model as it stands.</summary>
    public double? GetNodeExpectedValue(string nodeId)
    {
        var state = GetActiveState();
        if (state == null) return null;
        // Keyed by the model's JSON, so any model edit invalidates it, but every call still pays
        // for a full serialization.
        EnsureRollbackCache(state);
        return state.CachedNodeValues != null && state.CachedNodeValues.TryGetValue(nodeId, out var v) ? v : (double?)null;
    }

    /// <summary>
    /// Gets optimality for a specific node (true if on optimal path). Uses explicit inputs.
    /// </summary>
    public bool? GetNodeIsOptimal(string sheetName, double[] inputs, string nodeId)
    {
        if (!_trees.TryGetValue(sheetName, out var state))
            return null;

        EnsureRollbackCacheFromInputs(state, inputs);
        return state.CachedNodeOptimal != null && state.CachedNodeOptimal.TryGetValue(nodeId, out var v) ? v : (bool?)null;
    }

    /// <summary>Gets optimality for a node of the active tree.</summary>
    public bool? GetNodeIsOptimal(string nodeId)
    {
        var state = GetActiveState();
        if (state == null) return null;
        EnsureRollbackCache(state);
        return state.CachedNodeOptimal != null && state.CachedNodeOptimal.TryGetValue(nodeId, out var v) ? v : (bool?)null;
    }

    /// <summary>
    /// Gets cumulative probability for a node (product of chance branch probabilities on path from root). Uses explicit inputs.
    /// </summary>
    public double? GetNodeProbability(string sheetName, double[] inputs, string nodeId)
    {
        if (!_trees.TryGetValue(sheetName, out var state))
            return null;

        EnsureRollbackCacheFromInputs(state, inputs);
        return state.CachedNodeProbabilities != null && state.CachedNodeProbabilities.TryGetValue(nodeId, out var v) ? v : (double?)null;
    }

    /// <summary>Gets cumulative probability for a node of the active tree.</summary>
    public double? GetNodeProbability(string nodeId)
    {
        var state = GetActiveState();
        if (state == null) return null;
        EnsureRollbackCache(state);
        return state.CachedNodeProbabilities != null && state.CachedNodeProbabilities.TryGetValue(nodeId, out var v) ? v : (double?)null;
    }

    /// <summary>Invalidates the rollback cache so next GetNodeExpectedValue etc. re-compute (e.g. after input changes).</summary>
    public void InvalidateRollbackCache()
    {
        GetActiveState()?.InvalidateCache();
    }

    /// <summary>Extracts the tree base name from a calc range name (e.g. "_MC_Calc1" -> "MC_Tree1").</summary>
    public static string CalcRangeToTreeSheet(string calcRangeName)
    {
        // Only the prefix is swapped: "_MC_Calc1" becomes "MC_Tree1", and "_MC_Calc" alone becomes
        // "MC_Tree". Any other name comes back unchanged. Throws on a null name.
        if (calcRangeName.StartsWith("_MC_Calc", StringComparison.OrdinalIgnoreCase))
        {
            string suffix = calcRangeName.Substring("_MC_Calc".Length);
            return "MC_Tree" + suffix;
        }
        return calcRangeName;
    }

    /// <summary>
    /// Sets simulation mode for a tree. Invalidates the rollback cache when the mode changes.
    /// Returns a human-readable status string.
    /// </summary>
    public string SetSimulationMode(string treeSheetName, double[] inputs,
        SimulationCalculationMode calcMode, SimulationDecisionMode decisionMode)
    {
        if (!_trees.TryGetValue(treeSheetName, out var state))
            return "ERROR: Tree not found";

        // Rejected before any state is touched, so an invalid pair leaves the previous mode in
        // place.
        if (calcMode == SimulationCalculationMode.ExpectedValues && decisionMode == SimulationDecisionMode.PerfectInformation)
            return "ERROR: EV + Perfect Info is invalid";

        bool modeChanged = state.ActiveCalcMode != calcMode ||
                           state.ActiveDecisionMode != decisionMode;

        state.ActiveCalcMode = calcMode;
        state.ActiveDecisionMode = decisionMode;

        // Compute and freeze optimal decisions when entering FollowOptimal mode.
        if (decisionMode == SimulationDecisionMode.FollowCurrentOptimal)
        {
            // Decisions are frozen only on entering FollowOptimal or on a mode change; re-calling
            // with new inputs in the same mode keeps the old choices. FrozenDecisionsHash records
            // the inputs they came from but is never compared here.
            if (state.FrozenDecisions == null || modeChanged)
            {
                state.FrozenDecisions = ComputeOptimalDecisions(state, inputs);
                state.FrozenDecisionsHash = ComputeInputHash(inputs);
                Diagnostics.Log(
                    $"SetSimulationMode: Froze decisions for '{treeSheetName}': " +
                    string.Join(", ", state.FrozenDecisions.Select(kv => $"{kv.Key}={kv.Value}")));
            }
        }
        else
        {
            state.FrozenDecisions = null;
            state.FrozenDecisionsHash = null;
        }

        // A new mode also yields a new cache key, so this mostly frees memory early.
        if (modeChanged)
            state.InvalidateCache();

        string calcLabel = calcMode == SimulationCalculationMode.ExpectedValues ? "EV" : "Sampled";
        string decisionLabel = decisionMode switch
        {
            SimulationDecisionMode.FollowCurrentOptimal => "Follow Optimal",
            SimulationDecisionMode.AdaptiveExpectedValue => "Adaptive EV",
            SimulationDecisionMode.PerfectInformation => "Perfect Info",
            _ => decisionMode.ToString()
        };
        return $"{calcLabel} + {decisionLabel}";
    }

    /// <summary>Per-node optimal choices from the rollback of the tree with the given inputs.
    /// Frozen when entering FollowOptimal mode. Cross-reference: TreeSimulationEngine.BuildOptimalChoiceMap (Core).</summary>
    private static Dictionary<string, string> ComputeOptimalDecisions(
        TreeState state, double[] inputs)
    {
        try
        {
            // Empty inputs or no input map means the model's own values are used, matching
            // EnsureRollbackCacheFromInputs.
            var model = state.InputMap != null && inputs.Length > 0
                ? state.InputMap.ApplyInputs(state.Model, inputs)
                : state.Model;

            var compiled = model.Compile();
            var rollback = compiled.Rollback();
            return TreeSimulationEngine.BuildOptimalChoiceMap(rollback);
        }
        catch (Exception ex)
        {
            Diagnostics.LogException(ex, "ComputeOptimalDecisions FAILED");
            // On failure an empty map is frozen; the EV path then ignores it because it checks
            // Count > 0, and no decisions are forced.
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Walks the tree with forced decision choices for decisions in the map;
    /// free choice for unmapped decisions or unmatched options (maximize/minimize) and chance node traversal (probability-weighted).
    /// </summary>
    private static double RollbackWithForcedDecisions(
        TreeNode compiled,
        Dictionary<string, string> forcedDecisions,
        bool maximize)
    {
        switch (compiled)
        {
            case TerminalNode term:
                return term.Payoff.ExpectedValue;
            case ChanceNode chance:
                // Chance value is the probability-weighted sum of child values, e.g. 0.3 * 100 +
                // 0.7 * 20 = 44.
                return chance.Branches.Sum(b =>
                    b.Probability * RollbackWithForcedDecisions(b.Child, forcedDecisions, maximize));
            case DecisionNode dec:
                // Option names match case-insensitively. A forced name with no matching option
                // falls through to free optimization over all options.
                if (forcedDecisions.TryGetValue(dec.Name, out var forcedOption))
                {
                    foreach (var option in dec.Options)
                    {
                        if (string.Equals(option.Name, forcedOption, StringComparison.OrdinalIgnoreCase))
                            return RollbackWithForcedDecisions(option.Child, forcedDecisions, maximize);
                    }
                }

                // A decision with no options returns the starting infinity.
                double best = maximize ? double.NegativeInfinity : double.PositiveInfinity;
                foreach (var option in dec.Options)
                {
                    double value = RollbackWithForcedDecisions(option.Child, forcedDecisions, maximize);
                    if (maximize ? value > best : value < best)
                        best = value;
                }
                return best;
            default:
                // Any node type other than terminal, chance or decision is treated as an error.
                throw new InvalidOperationException($"Unknown node type: {compiled.GetType().Name}");
        }
    }

    private void EnsureRollbackCacheFromInputs(TreeState state, double[] inputs)
    {
        // A tree with no mode set behaves as EV with AdaptiveEV.
        var calcMode = state.ActiveCalcMode ?? SimulationCalculationMode.ExpectedValues;
        var decMode = state.ActiveDecisionMode ?? SimulationDecisionMode.AdaptiveExpectedValue;
        // Example key for inputs {1.5, 2} in Sampled + FollowOptimal: "1.5|2||<calc>|<dec>", the
        // modes as their integer values. "R" formatting round-trips doubles, so distinct inputs
        // never share a key.
        string hash = ComputeInputHash(inputs) + $"|{(int)calcMode}|{(int)decMode}";
        if (state.CachedInputHash == hash && state.CachedNodeValues != null)
            return;

        try
        {
            var model = state.InputMap != null && inputs.Length > 0
                ? state.InputMap.ApplyInputs(state.Model, inputs)
                : state.Model;

            var compiled = model.Compile();
            var maximize = model.Settings.Maximize;
            var rollbackResult = compiled.Rollback();

            var values = new Dictionary<string, double>(StringComparer.Ordinal);
            var optimal = new Dictionary<string, bool>(StringComparer.Ordinal);
            var probabilities = new Dictionary<string, double>(StringComparer.Ordinal);
            // Non-root values, optimal flags and probabilities always come from the plain
            // rollback; the simulation modes below only replace the root value.
            FlattenRollbackResult(model.RootId, rollbackResult, model, values, optimal, probabilities, 1.0);

            if (calcMode == SimulationCalculationMode.SampledPath)
            {
                // A sampled value is cached under the same key, so repeat calls with the same
                // inputs return the same draw until the cache is invalidated.
                double sampledEV = decMode switch
                {
                    SimulationDecisionMode.FollowCurrentOptimal =>
                        TreeSimulationEngine.SampleOnePath(compiled, maximize, state.FrozenDecisions),
                    SimulationDecisionMode.AdaptiveExpectedValue =>
                        TreeSimulationEngine.SampleOnePath(compiled, maximize),
                    SimulationDecisionMode.PerfectInformation =>
                        TreeSimulationEngine.SamplePerfectInformation(compiled, maximize),
                    _ => rollbackResult.ExpectedValue
                };

                // The root value is overwritten only if the flatten step recorded the root.
                if (values.ContainsKey(model.RootId))
                    values[model.RootId] = sampledEV;
            }
            else if (calcMode == SimulationCalculationMode.ExpectedValues
                && decMode == SimulationDecisionMode.FollowCurrentOptimal
                && state.FrozenDecisions != null
                && state.FrozenDecisions.Count > 0)
            {
                var ev = RollbackWithForcedDecisions(compiled, state.FrozenDecisions, maximize);
                if (values.ContainsKey(model.RootId))
                    values[model.RootId] = ev;
            }

            state.CachedNodeValues = values;
            state.CachedNodeOptimal = optimal;
            state.CachedNodeProbabilities = probabilities;
            state.CachedInputHash = hash;
        }
        catch (Exception ex)
        {
            // On failure the cache is cleared, so every getter returns null and the next call
            // retries.
            state.InvalidateCache();
            Diagnostics.LogException(ex, "EnsureRollbackCacheFromInputs FAILED");
        }
    }

    private void EnsureRollbackCache(TreeState state)
    {
        // The full model JSON doubles as the cache key; it shares CachedInputHash with the
        // input-based path, so the two paths evict each other.
        var json = state.Model.ToJson();
        if (state.CachedInputHash == json && state.CachedNodeValues != null)
            return;

        try
        {
            var rollbackResult = state.Model.Compile().Rollback();

            var values = new Dictionary<string, double>(StringComparer.Ordinal);
            var optimal = new Dictionary<string, bool>(StringComparer.Ordinal);
            var probabilities = new Dictionary<string, double>(StringComparer.Ordinal);
            FlattenRollbackResult(state.Model.RootId, rollbackResult, state.Model, values, optimal, probabilities, 1.0);

            state.CachedNodeValues = values;
            state.CachedNodeOptimal = optimal;
            state.CachedNodeProbabilities = probabilities;
            state.CachedInputHash = json;
        }
        catch (Exception ex)
        {
            state.InvalidateCache();
            Diagnostics.LogException(ex, "EnsureRollbackCache FAILED");
        }
    }

    private static string ComputeInputHash(double[] inputs)
    {
        var sb = new System.Text.StringBuilder(inputs.Length * 10);
        foreach (var d in inputs)
            sb.Append(d.ToString("R")).Append('|');
        return sb.ToString();
    }

    /// <summary>
    /// Walks the rollback result and the model together, recording for each node its value, whether
    /// it lies on the optimal path, and the product of chance probabilities from the root. Example:
    /// root chance 0.4 then chance 0.5 gives the grandchild 0.2.
    /// </summary>
    private static void FlattenRollbackResult(
        string nodeId,
        RollbackResult result,
        DecisionTreeModel model,
        Dictionary<string, double> values,
        Dictionary<string, bool> optimal,
        Dictionary<string, double> probabilities,
        double cumulativeProb,
        bool parentIsOptimal = true)
    {
        values[nodeId] = result.ExpectedValue;
        // A node counts as optimal only if every ancestor is optimal too, so one off-path decision
        // marks its whole subtree false.
        optimal[nodeId] = result.IsOptimalPath && parentIsOptimal;
        probabilities[nodeId] = cumulativeProb;

        if (result.Children == null)
            return;

        // A node with no definition in the model stops the walk, so its descendants get no cache
        // entries.
        if (!model.Nodes.TryGetValue(nodeId, out var nodeDef))
            return;

        foreach (var (branchName, childResult) in result.Children)
        {
            string childId = null;
            double childProb = cumulativeProb;

            if (nodeDef is DecisionNodeDefinition dec)
            {
                // Decision options pass the parent probability on unchanged; branch names are
                // matched ordinally here, unlike the forced-decision walk.
                childId = dec.Options.FirstOrDefault(o => o.Name == branchName)?.ChildId;
            }
            else if (nodeDef is ChanceNodeDefinition chance)
            {
                var branchDef = chance.Branches.FirstOrDefault(b => b.Name == branchName);
                childId = branchDef?.ChildId;
                if (branchDef != null)
                    childProb = cumulativeProb * branchDef.Probability;
            }

            // Children whose branch name matches no option or branch are skipped along with their
            // subtrees.
            if (childId != null)
                FlattenRollbackResult(childId, childResult, model, values, optimal, probabilities, childProb, optimal[nodeId]);
        }
    }

    private void OnSheetChange(dynamic sheet, dynamic target)
    {
        try
        {
            _changeHandler.OnSheetChange(sheet, target);
        }
        catch (Exception ex)
        {
            Diagnostics.LogException(ex, "TreeInteractionManager.OnSheetChange");
        }
    }

    private TreeState GetActiveState()
    {
        if (_activeSheetName != null && _trees.TryGetValue(_activeSheetName, out var state))
            return state;

        // A fresh TreeState each call means caches and undo on the pending model never persist
        // between calls.
        return _pendingModel != null ? new TreeState(_pendingModel) : null;
    }

    /// <summary>Per-workbook snapshot of tree state, captured on workbook switch.</summary>
    private sealed class WorkbookSnapshot
    {
        public Dictionary<string, TreeState> Trees = new(StringComparer.Ordinal);
        public string ActiveSheetName;
    }

    private sealed class TreeState
    {
        public DecisionTreeModel Model;
        public Dictionary<string, NodeLayout> Layouts;
        public dynamic Worksheet;
        /// <summary>
        /// Each tree owns its own undo history, so undo never crosses sheets.
        /// </summary>
        public UndoManager UndoManager = new();
        public ShapeRegistry Registry;
        public CalcInputMap InputMap;

        // Rollback cache
        public Dictionary<string, double> CachedNodeValues;
        public Dictionary<string, bool> CachedNodeOptimal;
        public Dictionary<string, double> CachedNodeProbabilities;
        /// <summary>
        /// Holds either an input-and-mode key or the model JSON, depending on which Ensure path
        /// filled the cache last.
        /// </summary>
        public string CachedInputHash;

        // Simulation mode state
        public SimulationCalculationMode? ActiveCalcMode;
        public SimulationDecisionMode? ActiveDecisionMode;
        public Dictionary<string, string> FrozenDecisions;
        public string FrozenDecisionsHash;

        public TreeState(DecisionTreeModel model) => Model = model;

        public void InvalidateCache()
        {
            CachedNodeValues = null;
            CachedNodeOptimal = null;
            CachedNodeProbabilities = null;
            CachedInputHash = null;
        }
    }
}
