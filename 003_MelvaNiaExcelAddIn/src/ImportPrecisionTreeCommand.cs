namespace MelvaNia.ExcelAddIn;

internal sealed partial class ImportPrecisionTreeCommand
{
    /// <summary>
    /// Parameterless entry point; starts the import with no file preselected.
    /// </summary>
    public void Execute()
    {
        // Null means no file path was chosen in advance.
        Execute(null);
    }
}
