using System.Drawing;
using MelvaNia.Core;

namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Color scheme for decision tree rendering.
///
/// COLOR ENCODING:
///   Decision nodes  (Type=0) → green   #0F6E56 / border #085041
///   Chance nodes    (Type=1) → coral   #D85A30 / border #993C1D
///   Terminal nodes  (Type=2) → blue    #378ADD / border #185FA5
///   Optimal branches         → green   #0F6E56, weight 2.5
///   Non-optimal branches     → gray    #B4B2A9, weight 1.0
/// </summary>
internal sealed class TreeColorScheme
{
    // ── Node fill colors ────────────────────────────────────────

    public Color DecisionNodeFill { get; set; } = Color.FromArgb(0x0F, 0x6E, 0x56);    // #0F6E56
    /// <summary>
    /// ApplyFromSettings replaces the fills, but nothing in this class overrides the border
    /// colours.
    /// </summary>
    public Color ChanceNodeFill    { get; set; } = Color.FromArgb(0xD8, 0x5A, 0x30);    // #D85A30
    public Color TerminalNodeFill  { get; set; } = Color.FromArgb(0x37, 0x8A, 0xDD);    // #378ADD

    // ── Node border colors ──────────────────────────────────────

    public Color DecisionNodeStroke { get; set; } = Color.FromArgb(0x08, 0x50, 0x41);  // #085041
    public Color ChanceNodeStroke   { get; set; } = Color.FromArgb(0x99, 0x3C, 0x1D);  // #993C1D
    public Color TerminalNodeStroke { get; set; } = Color.FromArgb(0x18, 0x5F, 0xA5);  // #185FA5

    // ── Text colors ─────────────────────────────────────────────

    public static Color ValueTextColor    { get; } = Color.FromArgb(0x5F, 0x5E, 0x5A); // #5F5E5A — event name + value
    public static Color ProbabilityColor  { get; } = Color.FromArgb(0x5F, 0x5E, 0x5A); // #5F5E5A — [p.xx] label
    public static Color RollbackValueColor { get; } = Color.FromArgb(0x5F, 0x5E, 0x5A); // #5F5E5A — v.xxx rollback
    public static Color OptimalLabelColor { get; } = Color.FromArgb(15, 110, 86);       // #0F6E56 — EV headers
    public static Color McdaScoreColor    { get; } = Color.FromArgb(83, 74, 183);       // #534AB7 — McDA scores

    /// <summary>
    /// Name colours read the stroke properties live, so overriding a stroke also changes that node
    /// kind's name colour.
    /// </summary>
    public Color DecisionNameColor  => DecisionNodeStroke;
    public Color ChanceNameColor    => ChanceNodeStroke;
    public Color TerminalNameColor  => TerminalNodeStroke;

    // ── Optimal / non-optimal path highlight ─────────────────────

    public Color OptimalPathColor    { get; set; } = Color.FromArgb(15, 110, 86);   // #0F6E56
    public Color NonOptimalPathColor { get; set; } = Color.FromArgb(180, 178, 169); // #B4B2A9
    public Color ForcedBranchColor   { get; set; } = Color.FromArgb(255, 140, 0);   // #FF8C00

    public Color OptimalBranchLine    { get; set; } = Color.FromArgb(15, 110, 86);
    public Color NonOptimalBranchLine { get; set; } = Color.FromArgb(180, 178, 169);
    public float OptimalBranchWeight  { get; set; } = 2.5f;
    public float NonOptimalBranchWeight { get; set; } = 1.0f;

    // ── Node shape properties ───────────────────────────────────

    public float NodeStrokeWidth       { get; } = 1.0f;
    public float DecisionCornerRadius  { get; } = 4f; // rounded rect for square nodes

    /// <summary>
    /// Node kinds outside the three known ones get black names rather than throwing.
    /// </summary>
    public Color NodeNameColor(NodeType type) => type switch
    {
        NodeType.Decision => DecisionNameColor,
        NodeType.Chance   => ChanceNameColor,
        NodeType.Terminal => TerminalNameColor,
        _ => Color.Black
    };

    /// <summary>
    /// Unknown node kinds get a black border, matching NodeNameColor.
    /// </summary>
    public Color NodeStroke(NodeType type) => type switch
    {
        NodeType.Decision => DecisionNodeStroke,
        NodeType.Chance   => ChanceNodeStroke,
        NodeType.Terminal => TerminalNodeStroke,
        _ => Color.Black
    };

    /// <summary>
    /// Override individual colors from saved user settings.
    /// </summary>
    public void ApplyFromSettings(AppSettings settings)
    {
        DecisionNodeFill  = ParseColor(settings.DecisionNodeColor, DecisionNodeFill);
        ChanceNodeFill    = ParseColor(settings.ChanceNodeColor,    ChanceNodeFill);
        TerminalNodeFill  = ParseColor(settings.TerminalNodeColor,  TerminalNodeFill);
        OptimalPathColor  = ParseColor(settings.OptimalPathColor,   OptimalPathColor);
        NonOptimalPathColor = ParseColor(settings.NonOptimalPathColor, NonOptimalPathColor);
        // Branch line colours copy the path colours after those are parsed, so a saved path colour
        // also recolours branch lines; moving these above the path parsing would keep the old
        // values.
        OptimalBranchLine   = OptimalPathColor;
        NonOptimalBranchLine = NonOptimalPathColor;
        // Weights are taken straight from settings, with no fallback and no range check, unlike
        // the colours.
        OptimalBranchWeight = (float)settings.OptimalPathWeight;
        NonOptimalBranchWeight = (float)settings.NonOptimalPathWeight;
    }

    /// <summary>
    /// A null or empty code, or one ColorTranslator.FromHtml rejects, leaves the current value, so
    /// a bad saved code never wipes a colour; for example "#D85A30" parses and "zz" falls back.
    /// </summary>
    private static Color ParseColor(string hex, Color fallback)
    {
        if (string.IsNullOrEmpty(hex)) return fallback;
        try { return ColorTranslator.FromHtml(hex); }
        catch { return fallback; }
    }
}
