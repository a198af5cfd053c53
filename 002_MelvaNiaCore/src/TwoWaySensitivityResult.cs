/*
 * Holds the outcome of varying two sensitivity inputs together: both inputs plus a grid of data
 * points, checked only for null.
 */
namespace MelvaNia.Core;

/// <summary>Two-way sensitivity analysis result</summary>
public sealed class TwoWaySensitivityResult
{
    public SensitivityInput Input1 { get; }
    public SensitivityInput Input2 { get; }
    /// <summary>Grid[row][col] = expected value — rows correspond to Input2, cols to Input1</summary>
    public IReadOnlyList<IReadOnlyList<TwoWayDataPoint>> Grid { get; }

    public TwoWaySensitivityResult(
        SensitivityInput input1,
        SensitivityInput input2,
        IReadOnlyList<IReadOnlyList<TwoWayDataPoint>> grid)
    {
        Input1 = input1 ?? throw new ArgumentNullException(nameof(input1));
        Input2 = input2 ?? throw new ArgumentNullException(nameof(input2));
        // The grid is stored as given; its row and column counts are not checked against either
        // input's Steps.
        Grid = grid ?? throw new ArgumentNullException(nameof(grid));
    }
}
