namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Column headers of the structured tree template on the MC_Tree sheet: the node table (row 3,
/// columns A to D) and the edge table (row 10), in the column order WorksheetTreeService reads.
/// </summary>
internal static class WorksheetTreeSchema
{
    public static readonly string[] NodeHeaders = { "Id", "Name", "Type", "Value" };

    public static readonly string[] EdgeHeaders = { "FromId", "Name", "Probability", "ToId" };
}
