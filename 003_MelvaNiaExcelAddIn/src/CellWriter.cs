using System.Linq;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using MelvaNia.Core;
using MSForms = System.Windows.Forms;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Writes the simulation output to named cells and formats them.
/// </summary>
internal sealed partial class CellWriter
{
    /// <summary>
    /// These prefixes begin the cell names the writer targets, so changing one stops cells named
    /// with the old prefix from being found.
    /// </summary>
    public const string NamePrefix = "MC_N_";
    public const string ValuePrefix = "MC_V_";
    public const string BranchProbPrefix = "MC_BP_";
    public const string BranchDecisionPrefix = "MC_BD_";
    public const string NodeProbPrefix = "MC_NP_";
    public const string BranchValuePrefix = "MC_BV_";
    public const string CriteriaScorePrefix = "MC_CS_";

    private const string DefaultProbabilityFormat = "0.0%";
    private const string DefaultValueFormat = "\"$\"#,##0.00";

    /// <summary>
    /// Stays null until settings are supplied; the format properties then return the defaults.
    /// </summary>
    private DisplaySettings? _display;

    /// <summary>Supply parsed display-format settings from the model workbook.</summary>
    public void SetDisplaySettings(DisplaySettings? settings) => _display = settings;

    /// <summary>
    /// Finds and remembers the simulation-settings reference for the given worksheet.
    /// </summary>
    public void DiscoverSimulationSettingsRef(dynamic worksheet)
    {
        // Replaces any reference found earlier, even when this worksheet yields none.
        _settingsParam = FindSimulationSettingsRef(worksheet);
    }

    /// <summary>
    /// Whitespace-only format strings count as unset, so a blank display setting falls back to the
    /// default instead of clearing the cell's number format.
    /// </summary>
    private string CalculatedValueFmt
        => string.IsNullOrWhiteSpace(_display?.CalculatedValueFormat) ? DefaultValueFormat : _display!.CalculatedValueFormat!;

    private string CalculatedProbFmt
        => string.IsNullOrWhiteSpace(_display?.CalculatedProbabilityFormat) ? DefaultProbabilityFormat : _display!.CalculatedProbabilityFormat!;

    private string InputValueFmt
        => string.IsNullOrWhiteSpace(_display?.InputValueFormat) ? DefaultValueFormat : _display!.InputValueFormat!;

    private string InputProbFmt
        => string.IsNullOrWhiteSpace(_display?.InputProbabilityFormat) ? DefaultProbabilityFormat : _display!.InputProbabilityFormat!;

    /// <summary>
    /// Only Decision, Chance and Terminal get a colour; any other node kind is drawn in black.
    /// </summary>
    private static System.Drawing.Color NodeNameTextColor(NodeType nodeType) => nodeType switch
    {
        NodeType.Decision => System.Drawing.Color.FromArgb(8, 80, 65),
        NodeType.Chance => System.Drawing.Color.FromArgb(153, 60, 29),
        NodeType.Terminal => System.Drawing.Color.FromArgb(24, 95, 165),
        _ => System.Drawing.Color.Black,
    };
}
