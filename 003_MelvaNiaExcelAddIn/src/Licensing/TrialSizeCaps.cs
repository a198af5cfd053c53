using System.Windows.Forms;
using MelvaNia.Core;
using MelvaNia.ExcelAddIn.Resources;

namespace MelvaNia.ExcelAddIn.Licensing;

/// <summary>
/// Size limits of a trial, in force while the licence gate's SizeCapsEnforced is set.
/// Each check tells the user why it refused and returns false.
/// </summary>
public static class TrialSizeCaps
{
    /// <summary>Most nodes a tree may have in a trial.</summary>
    public const int MaxNodes = 50;

    /// <summary>Most inputs a sensitivity run may vary in a trial.</summary>
    public const int MaxSensitivityInputs = 5;

    /// <summary>False (after telling the user) when the model has more nodes than a trial allows.</summary>
    public static bool ValidateModel(DecisionTreeModel model, IWin32Window? owner = null) =>
        CheckNodes(model.Nodes.Count, owner);

    /// <summary>False (after telling the user) when adding <paramref name="added"/> nodes would pass the cap.</summary>
    public static bool CanGrowTreeBy(int currentNodeCount, int added, IWin32Window? owner = null) =>
        CheckNodes(currentNodeCount + added, owner);

    /// <summary>False (after telling the user) when a trial may not vary that many inputs.</summary>
    public static bool CanRunSensitivity(int inputCount, IWin32Window? owner = null)
    {
        if (!LicenseGate.SizeCapsEnforced || inputCount <= MaxSensitivityInputs) return true;
        Refuse(Strings.Format("TrialCap.Sensitivity", inputCount, MaxSensitivityInputs), owner);
        return false;
    }

    private static bool CheckNodes(int nodeCount, IWin32Window? owner)
    {
        if (!LicenseGate.SizeCapsEnforced || nodeCount <= MaxNodes) return true;
        Refuse(Strings.Format("TrialCap.Nodes", nodeCount, MaxNodes), owner);
        return false;
    }

    private static void Refuse(string message, IWin32Window? owner)
    {
        Diagnostics.Log("TrialSizeCaps: " + message);
        MessageBox.Show(owner, message, Strings.Get("TrialCap.Title"),
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
