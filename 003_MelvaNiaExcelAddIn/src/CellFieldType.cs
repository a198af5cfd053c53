namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Which tree field a named cell on a tree sheet holds, as CellChangeHandler reads it from the
/// cell's name prefix.
/// </summary>
internal enum CellFieldType
{
    NodeName,
    NodeValue,
    BranchProbability,
    BranchName,
    BranchValue,
    CriteriaScore
}
