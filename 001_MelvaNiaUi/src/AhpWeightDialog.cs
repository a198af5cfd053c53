using System.Globalization;
using MelvaNia.Core;
using MelvaNia.Ui.Resources;

namespace MelvaNia.Ui;

/// <summary>
/// Pairwise comparison of criteria (AHP). The user fills the upper triangle with how much more
/// important the row is than the column (1 to 9, or fractions such as 1/3); the lower triangle
/// holds the reciprocals, and <see cref="AhpCalculator"/> turns the matrix into weights.
/// </summary>
public sealed class AhpWeightDialog : DialogBase
{
    private readonly double[,] _matrix;
    private readonly int _n;
    private readonly DataGridView _grid;
    private readonly Label _crLabel;

    public AhpWeightDialog(IReadOnlyList<string> labels, double[,]? matrix)
    {
        _n = labels.Count;
        // A stored matrix is used only when it matches the criteria; it is copied, so Cancel
        // leaves the caller's matrix untouched.
        _matrix = matrix != null && matrix.GetLength(0) == _n && matrix.GetLength(1) == _n
            ? (double[,])matrix.Clone()
            : AhpCalculator.CreateIdentityMatrix(_n);

        Text = Strings.Get("Dialog.Ahp.Title");
        HelpPage = "mcda/ahp-weights.html";
        ShowIcon = false;
        Font = new Font("Segoe UI", 9f);
        SuspendLayout();

        var hint = new Label { Text = Strings.Get("Dialog.Ahp.Hint"), Location = new Point(12, 12), AutoSize = true, ForeColor = Color.FromArgb(100, 100, 110) };
        Controls.Add(hint);

        _grid = new DataGridView
        {
            Location = new Point(12, 40),
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            RowHeadersWidth = 150, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false,
            BackgroundColor = Color.White, AccessibleName = "Pairwise Comparisons",
        };
        foreach (var label in labels)
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = label, Width = 80, SortMode = DataGridViewColumnSortMode.NotSortable });
        // The last column shows the weights derived from the matrix.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Strings.Get("Dialog.Ahp.Weight"), Width = 80, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
        for (int i = 0; i < _n; i++)
        {
            int r = _grid.Rows.Add();
            _grid.Rows[r].HeaderCell.Value = labels[i];
            for (int j = 0; j < _n; j++)
            {
                // Only the upper triangle is edited; the diagonal and lower triangle follow it.
                var cell = _grid.Rows[r].Cells[j];
                cell.ReadOnly = j <= i;
                if (j <= i) cell.Style.BackColor = Color.FromArgb(240, 240, 244);
            }
            _grid.Rows[r].Cells[_n].Style.BackColor = Color.FromArgb(240, 240, 244);
        }
        _grid.Size = new Size(
            Math.Max(360, _grid.RowHeadersWidth + 80 * (_n + 1) + 3),
            Math.Min(400, _grid.ColumnHeadersHeight + 24 * _n + 30));
        _grid.CellEndEdit += OnCellEndEdit;
        Controls.Add(_grid);

        int y = _grid.Bottom + 8;
        _crLabel = new Label { Location = new Point(12, y), AutoSize = true };
        Controls.Add(_crLabel);
        y += 28;

        int right = _grid.Right;
        var cancelButton = new Button { Text = Strings.Get("Button.Cancel"), DialogResult = DialogResult.Cancel, Size = new Size(80, 28), Location = new Point(right - 80, y) };
        var okButton = new Button { Text = Strings.Get("Button.OK"), DialogResult = DialogResult.OK, Size = new Size(80, 28), Location = new Point(right - 166, y) };
        Controls.AddRange([okButton, cancelButton]);
        AcceptButton = okButton;
        CancelButton = cancelButton;
        ClientSize = new Size(right + 12, y + 28 + 12);
        ResumeLayout();

        RefreshCells();
    }

    /// <summary>The matrix as edited so far (reciprocal, ones on the diagonal).</summary>
    public double[,] Matrix => _matrix;

    /// <summary>Weights from the current matrix, one per criterion, summing to one.</summary>
    public double[] Weights => AhpCalculator.ComputeWeights(_matrix);

    private void OnCellEndEdit(object? sender, DataGridViewCellEventArgs e)
    {
        int i = e.RowIndex, j = e.ColumnIndex;
        if (j <= i || j >= _n) return;
        // Invalid or non-positive entries are dropped and the cell shows its previous judgment.
        if (TryParseJudgment(Convert.ToString(_grid.Rows[i].Cells[j].Value), out double value))
            AhpCalculator.SetJudgment(_matrix, i, j, value);
        RefreshCells();
    }

    private void RefreshCells()
    {
        var weights = Weights;
        for (int i = 0; i < _n; i++)
        {
            for (int j = 0; j < _n; j++)
                _grid.Rows[i].Cells[j].Value = FormatJudgment(_matrix[i, j]);
            _grid.Rows[i].Cells[_n].Value = weights[i].ToString("P1", CultureInfo.CurrentCulture);
        }
        double cr = AhpCalculator.ConsistencyRatio(_matrix);
        // Saaty's rule of thumb: a ratio up to 0.10 is acceptably consistent.
        _crLabel.Text = Strings.Format(cr <= 0.10 ? "Dialog.Ahp.ConsistencyOk" : "Dialog.Ahp.ConsistencyPoor", cr.ToString("0.000", CultureInfo.CurrentCulture));
        _crLabel.ForeColor = cr <= 0.10 ? Color.FromArgb(8, 80, 65) : Color.FromArgb(170, 40, 30);
    }

    /// <summary>Reads "3", "0.5" or "1/3"; the value must be positive.</summary>
    internal static bool TryParseJudgment(string? text, out double value)
    {
        value = 0;
        text = text?.Trim() ?? "";
        int slash = text.IndexOf('/');
        if (slash > 0)
        {
            if (!double.TryParse(text.Substring(0, slash), NumberStyles.Float, CultureInfo.CurrentCulture, out var num)
                || !double.TryParse(text.Substring(slash + 1), NumberStyles.Float, CultureInfo.CurrentCulture, out var den)
                || den == 0)
                return false;
            value = num / den;
        }
        else if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
        {
            return false;
        }
        return value > 0 && !double.IsInfinity(value);
    }

    /// <summary>Shows 3 as "3" and its reciprocal as "1/3".</summary>
    internal static string FormatJudgment(double value)
    {
        if (value >= 1 || value <= 0) return value.ToString("0.##", CultureInfo.CurrentCulture);
        return "1/" + (1 / value).ToString("0.##", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Shows the comparison for the labelled criteria, starting from the given matrix when it fits.
    /// Returns the weights (in label order) and the matrix, or two nulls when cancelled.
    /// </summary>
    public static (double[]? Weights, double[,]? Matrix) Show(IWin32Window? owner, IReadOnlyList<string> labels, double[,]? matrix)
    {
        return DpiHelper.RunInSystemAwareDpiContext(() =>
        {
            using var dlg = new AhpWeightDialog(labels, matrix);
            return dlg.ShowDialog(owner) == DialogResult.OK
                ? ((double[]?)dlg.Weights, (double[,]?)dlg.Matrix)
                : (null, null);
        });
    }
}
