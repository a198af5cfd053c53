using MelvaNia.Core;

namespace MelvaNia.Ui;

/// <summary>
/// The terminal node to expand and the symmetric subtree to put in its place, as chosen in
/// <see cref="AppendTreeDialog"/>.
/// </summary>
public sealed record AppendTreeDialogResult(string TerminalNodeId, AppendSubtreeSpec Spec);
