using System;
using System.Collections.Generic;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Manages worksheet protection for the canvas. Drawing objects are protected in
/// user-interface-only mode, so programmatic writes by the canvas writer stay unrestricted.
/// Named ranges (MC_NP_{nodeId}, MC_V_{nodeId}, MC_BD_{nodeId}_{childId})
/// can be locked to prevent accidental modification; protection is toggled off
/// around writer operations and re-applied afterwards.
/// </summary>
internal sealed class SheetProtectionManager
{
    /// <summary>
    /// Protects the canvas drawing objects in user-interface-only mode. The writer uses
    /// Unprotect/Protect around its own updates so programmatic writes stay unrestricted.
    /// </summary>
    public void ApplyProtection(dynamic worksheet, DecisionTreeModel model, Dictionary<string, NodeLayout> layouts)
    {
        try
        {
            // Unprotecting first means the new flags are applied from a known state rather than
            // merged into earlier settings.
            TryUnprotect(worksheet);
            // Only drawing objects are protected; cells stay editable. UserInterfaceOnly lets
            // add-in code change the sheet while the user interface is blocked. Excel does not
            // keep that mode when the workbook is saved, so it must be applied again after
            // reopening.
            worksheet.Protect(Password: "", DrawingObjects: true, Contents: false, Scenarios: false, UserInterfaceOnly: true);
        }
        catch
        {
            // Sheet protection may be unavailable; never block generation over it.
        }
    }

    /// <summary>
    /// Runs an action with worksheet protection disabled, then re-applies protection.
    /// </summary>
    public void RunUnprotected(dynamic worksheet, DecisionTreeModel model, Dictionary<string, NodeLayout> layouts, Action action)
    {
        try
        {
            TryUnprotect(worksheet);
        }
        catch
        {
            // Not protected yet; safe to proceed.
        }

        try
        {
            action();
        }
        finally
        {
            // This runs in finally, so protection comes back even if the action throws. The
            // exception still reaches the caller.
            ApplyProtection(worksheet, model, layouts);
        }
    }

    /// <summary>
    /// Re-applies protection when the workbook is reopened. Does nothing when the
    /// sheet drawing objects are not protected.
    /// </summary>
    public void ReapplyProtectionOnOpen(dynamic worksheet)
    {
        try
        {
            bool protected_ = worksheet.ProtectDrawingObjects;
            if (!protected_)
            {
                return;
            }

            TryUnprotect(worksheet);
            // These flags must match ApplyProtection so a reopened sheet behaves the same as a
            // freshly generated one.
            worksheet.Protect(Password: "", DrawingObjects: true, Contents: false, Scenarios: false, UserInterfaceOnly: true);
        }
        catch
        {
            // Worksheet may not support protection; ignore.
        }
    }

    private void LockTreeFormulaCells(dynamic worksheet, DecisionTreeModel model, Dictionary<string, NodeLayout> layouts)
    {
        foreach (var (nodeId, layout) in layouts)
        {
            // A layout can exist for an id the model no longer has. Such entries are skipped
            // rather than failing the whole pass.
            if (!model.Nodes.TryGetValue(nodeId, out var node))
            {
                continue;
            }

            // Terminal nodes lock both MC_NP and MC_V ranges; other nodes only lock MC_V.
            if (node is TerminalNodeDefinition)
            {
                TryLockCell(worksheet, $"MC_NP_{nodeId}");
                TryLockCell(worksheet, $"MC_V_{nodeId}");
            }
            else
            {
                TryLockCell(worksheet, $"MC_V_{nodeId}");
            }

            if (node is DecisionNodeDefinition decision)
            {
                foreach (var option in decision.Options)
                {
                    // Decision nodes get one MC_BD range per option, keyed by the option's child
                    // id.
                    TryLockCell(worksheet, $"MC_BD_{nodeId}_{option.ChildId}");
                }
            }
        }
    }

    private static void TryLockCell(dynamic worksheet, string namedRange)
    {
        try
        {
            var cell = worksheet.Range[namedRange];
            // Locked only takes effect while sheet contents are protected.
            cell.Locked = true;
        }
        catch
        {
            // Named range may not exist in legacy canvases; ignore.
        }
    }

    /// <summary>
    /// Unprotects the worksheet with an empty password.
    /// </summary>
    public static void Unprotect(dynamic worksheet)
    {
        try
        {
            worksheet.Unprotect(Password: "");
        }
        catch
        {
            // Worksheet may not be protected; proceed normally.
        }
    }

    private static void TryUnprotect(dynamic worksheet)
    {
        Unprotect(worksheet);
    }
}
